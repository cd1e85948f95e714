using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plug-in loaded once for the run, as the example loads it, with a settings file of the tests' own.</summary>
static class World
{
	internal const string Settings = "[Flight]\nMaximum climb above hover = 60\n\n[Crew]\nGunner rounds per second = 10\nGunner damage coefficient = 0.5\n";
	internal static readonly AH64Crew.Plugin Crew;
	const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

	static World()
	{
		Directory.SetCurrentDirectory(Folder(Settings));
		Crew = Host.Load().GetComponent<AH64Crew.Plugin>();
	}
	static string Folder(string settings)
	{
		var folder = Directory.CreateTempSubdirectory("ah64crew").FullName;
		Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
		if (settings != null) File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "local.ah64crew.cfg"), settings);
		return folder;
	}
	/// <summary>Runs the start in a folder of its own and returns what it printed.</summary>
	internal static string RunExample(string settings)
	{
		var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll")) { WorkingDirectory = Folder(settings), RedirectStandardOutput = true };
		using var process = Process.Start(start);
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output;
	}
	internal static object Get(object target, string field) => (target as Type ?? target.GetType()).GetField(field, Any).GetValue(target is Type ? null : target);
	internal static void Set(object target, string field, object value) => target.GetType().GetField(field, Any).SetValue(target, value);
	internal static object Call(object target, string method, params object[] args) => target.GetType().GetMethod(method, Any).Invoke(target, args);
	internal static string Capture(Action action)
	{
		var writer = new StringWriter(); var console = Console.Out;
		Console.SetOut(writer);
		try { action(); } finally { Console.SetOut(console); }
		return writer.ToString();
	}
	internal static void Seconds(float seconds) => Simulation.Step((int)Math.Round(seconds * 50));
}

/// <summary>A stage with world ground and the masters a test spawns; all destroyed at the end.</summary>
sealed class Scene : IDisposable
{
	readonly GameObject stage;
	readonly List<CharacterMaster> masters = new List<CharacterMaster>();
	readonly List<GameObject> made = new List<GameObject>();
	public Scene() { _ = World.Crew; stage = Host.MakeStage(); }

	/// <summary>A live object of the test's own with one component.</summary>
	internal T Make<T>() where T : Component
	{
		var go = new GameObject(typeof(T).Name);
		made.Add(go);
		return go.AddComponent<T>();
	}
	/// <summary>A crosshair manager whose camera rig follows the body.</summary>
	internal RoR2.UI.CrosshairManager Crosshair(CharacterBody target)
	{
		var rig = Make<CameraRigController>(); rig.target = target.gameObject;
		var manager = rig.gameObject.AddComponent<RoR2.UI.CrosshairManager>();
		manager.cameraRigController = rig;
		return manager;
	}
	internal static void Kill(CharacterBody body) => body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });

	internal CharacterBody Spawn(string body, Vector3 feet = default, TeamIndex team = TeamIndex.Player, bool player = true)
	{
		var master = Host.Spawn(body, feet, team, player);
		masters.Add(master);
		return master.GetBody();
	}
	internal CharacterBody Pilot(Vector3 feet = default, bool player = true) => Spawn("AH64Body", feet, TeamIndex.Player, player);
	internal CharacterBody Gunner(Vector3 feet) => Spawn("AH64CrewGunnerBody", feet);
	/// <summary>A monster that takes a lot of damage before it dies.</summary>
	internal CharacterBody Enemy(Vector3 feet)
	{
		var enemy = Spawn("CommandoBody", feet, TeamIndex.Monster, false);
		enemy.healthComponent.health = 1e6f;
		return enemy;
	}
	/// <summary>A pilot with a gunner beside it that boards it at stage start.</summary>
	internal (CharacterBody pilot, CharacterBody gunner) Crew(float x = 0)
	{
		var pilot = Pilot(new Vector3(x, 0, 0)); var gunner = Gunner(new Vector3(x + 10, 0, 0));
		Simulation.Step(2);
		return (pilot, gunner);
	}
	internal static EntityStateMachine Machine(CharacterBody body, string name) => Array.Find(body.GetComponents<EntityStateMachine>(), m => m.customName == name);

	public void Dispose()
	{
		foreach (var master in masters)
		{
			if (master.GetBody()) Object.Destroy(master.GetBody().gameObject);
			Object.Destroy(master.gameObject);
		}
		foreach (var go in made) Object.Destroy(go);
		Object.Destroy(stage);
	}
}
