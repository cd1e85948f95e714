using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

/// <summary>The host's part: loads the plug-ins as the loader does, loads the content, makes a stage, spawns masters.</summary>
public static class Host
{
	/// <summary>Loads the AH-64 mod, then the crew plug-in, each on its own manager object, then the game's content.</summary>
	public static GameObject Load()
	{
		new GameObject("BepInEx_Manager").AddComponent(typeof(AH64.AH64Plugin));
		var crew = new GameObject("BepInEx_Manager");
		crew.AddComponent(typeof(AH64Crew.Plugin));
		ContentManager.LoadContent();
		return crew;
	}

	/// <summary>A stage whose world ground is a flat box with its top at height 0.</summary>
	public static GameObject MakeStage()
	{
		var stage = new GameObject("Stage") { layer = LayerIndex.world.intVal };
		stage.AddComponent<Stage>();
		var ground = stage.AddComponent<BoxCollider>();
		ground.center = new Vector3(0, -.5f, 0); ground.size = new Vector3(2000, 1, 2000);
		return stage;
	}

	public static CharacterMaster Spawn(string bodyName, Vector3 feet, TeamIndex team = TeamIndex.Player, bool player = true)
	{
		var go = new GameObject("Master");
		if (player) go.AddComponent<PlayerCharacterMasterController>();
		var master = go.AddComponent<CharacterMaster>();
		master.bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName); master.teamIndex = team;
		master.SpawnBody(feet, Quaternion.identity);
		return master;
	}
}
