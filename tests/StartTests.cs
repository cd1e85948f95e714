/*
 * Checks start-up from two sides: running the example program in a separate process with its own
 * settings folder and reading what it prints, and inspecting the content the in-process plug-in
 * registered. WrongContent swaps skill families on the shared prefabs so the ability checks fail.
 * It then restores those families through a private field so other tests see the original content.
 */
using System;
using System.Linq;
using AH64Crew;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void StartPrintsThePlugInsLinesAndSeatsTheGunner()
	{
		// A null settings string writes no config file, so this run uses the defaults.
		var output = World.RunExample(null);
		foreach (var line in new[] { "Pilot base stats: speed=11, health=330", "Crew Gunner body, survivor, seat state and effects registered.", "Commando ejected pilot and 180-second rebuild registered.",
			"MENU CHECK PASS: ", "RECOVERY CHECK PASS: ", "ABILITY CHECK PASS: ", "AH64 Crew 0.3.1 loaded. ", "Player: body AH64CrewGunnerBody(Clone), vehicle AH64Body(Clone)" })
			Assert.Contains(line, output);
		// Any FAILED check or exception text in the output fails the test.
		Assert.DoesNotContain("FAILED", output);
		Assert.DoesNotContain("Exception", output);
	}

	[Fact]
	public void CrewContentIsRegistered()
	{
		// Reading World.Crew runs World's static constructor, which loads the plug-in and
		// registers its content.
		_ = World.Crew;
		var survivor = ContentManager.survivorDefs.Single(s => s.cachedName == "AH64CrewGunner");
		Assert.Equal("Crew Gunner", Language.GetString(survivor.displayNameToken));
		Assert.True(BodyCatalog.FindBodyPrefab("AH64CrewEjectedPilotBody"));
		string[] Names(GameObject body)
		{
			var s = body.GetComponent<SkillLocator>();
			// Takes the first variant of each slot's family and resolves its name token.
			return new[] { s.primary, s.secondary, s.utility, s.special }.Select(slot => Language.GetString(slot.skillFamily.variants[0].skillDef.skillNameToken)).ToArray();
		}
		var pilot = BodyCatalog.FindBodyPrefab("AH64Body");
		var gunner = BodyCatalog.FindBodyPrefab("AH64CrewGunnerBody");
		Assert.Equal(new[] { "Rocket Pods", "Lock-On Barrage", "Boosted Evasive Roll", "Defensive Countermeasures" }, Names(pilot));
		Assert.Equal(new[] { "Minigun", "Weak-Point Scope", "Titan Laser", "Ammo Overdrive" }, Names(gunner));
		// Each mounted gunner icon is expected to be a texture 4 pixels wide.
		Assert.All(new[] { AbilityContent.Minigun, AbilityContent.Scope, AbilityContent.Laser, AbilityContent.Overdrive }, s => Assert.Equal(4, s.icon.texture.width));
		Assert.True(pilot.GetComponent<VehicleSeat>() && pilot.GetComponent<CrewSeat>());
	}

	[Fact]
	public void SettingsFileTurnsTheGunnerOffAndSetsValues()
	{
		// With the gunner disabled, the load line is still expected while every listed crew line
		// must be absent.
		var output = World.RunExample("[Crew]\nEnable prototype gunner = false\n");
		Assert.Contains("AH64 Crew 0.3.1 loaded.", output);
		foreach (var line in new[] { "Crew Gunner body", "Commando ejected", "ejection hook", "CHECK", "AH64CrewGunnerBody" })
			Assert.DoesNotContain(line, output);
		// The tests' own file: values in range are taken, and the climb is read from [Flight].
		Assert.Equal(60f, Plugin.MaxRise.Value);
		Assert.Equal(10f, Plugin.FireRate.Value);
		Assert.Equal(0.5f, Plugin.Damage.Value);
		Assert.True(Plugin.Unlimited.Value && Plugin.CrewEnabled.Value && Plugin.AutoBoard.Value);
	}

	[Fact]
	public void WrongContentFailsTheChecks()
	{
		_ = World.Crew;
		var gunner = BodyCatalog.FindBodyPrefab("AH64CrewGunnerBody").GetComponent<SkillLocator>().primary;
		var pilot = BodyCatalog.FindBodyPrefab("AH64Body").GetComponent<SkillLocator>().primary;
		var families = new[] { gunner.skillFamily, pilot.skillFamily };
		try
		{
			// Putting the scope skill in the gunner's primary family makes the menu check throw
			// for slot 0; the same swap on the pilot makes the full run log a failure and no pass.
			AbilityContent.SetFamily(new ContentPack(), gunner, AbilityContent.Scope);
			var error = Assert.Throws<InvalidOperationException>(() => AbilityValidation.CheckMenu(gunner.gameObject));
			Assert.Equal("Mounted menu skill 0", error.Message);
			AbilityContent.SetFamily(new ContentPack(), pilot, AbilityContent.Scope);
			var log = World.Capture(AbilityValidation.Run);
			Assert.Contains("[Error  :AH64 Crew Prototype] ABILITY CHECK FAILED: System.InvalidOperationException: Pilot rockets family", log);
			Assert.DoesNotContain("ABILITY CHECK PASS", log);
		}
		finally { World.Set(gunner, "_skillFamily", families[0]); World.Set(pilot, "_skillFamily", families[1]); }
	}
}
