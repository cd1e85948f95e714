/*
 * Checks what happens when a player's AH-64 pilot takes lethal damage: it is held at 1 health,
 * swapped for an on-foot ejected body on the same master, counts down 180 seconds while a stage
 * exists, and can rebuild the helicopter once ready. Eject applies the kill and one step, then
 * returns whatever body the master has afterwards. Other deaths are expected to play out normally,
 * and a failed spawn is expected to destroy the helicopter.
 */
using AH64Crew;
using RoR2;
using UnityEngine;
using Xunit;

public class RecoveryTests
{
	/// <summary>
	/// The single step lets the swap finish; afterwards the pilot passed in is no longer the
	/// master's body.
	/// </summary>
	static CharacterBody Eject(CharacterBody pilot)
	{
		Scene.Kill(pilot);
		Simulation.Step(1);
		return pilot.master.GetBody();
	}

	[Fact]
	public void LethalDamageEjectsThePilotAsCommando()
	{
		using var scene = new Scene();
		var (pilot, gunner) = scene.Crew();
		pilot.transform.position += Vector3.up * 20;
		var master = pilot.master;
		var log = World.Capture(() =>
		{
			Scene.Kill(pilot);
			// Checked before any step: the lethal hit is expected to leave exactly 1 health, with
			// god mode on while the swap is pending.
			Assert.Equal((1f, true), (pilot.healthComponent.health, pilot.healthComponent.godMode));
			Simulation.Step(1);
		});
		Assert.Contains("[Info   :AH64 Crew Prototype] Pilot ejected as Commando; ", log);
		var ejected = master.GetBody();
		Assert.Equal(("AH64CrewEjectedPilotBody(Clone)", "Ejected Pilot"), (ejected.name, Language.GetString(ejected.baseNameToken)));
		var skills = ejected.skillLocator;
		Assert.Equal(new[] { AbilityContent.OnFootSkills[0], AbilityContent.OnFootSkills[1], AbilityContent.OnFootSkills[2], PilotRecoveryContent.Rebuild },
			new[] { skills.primary.skillDef, skills.secondary.skillDef, skills.utility.skillDef, skills.special.skillDef });
		Assert.Equal(ejected.healthComponent.fullHealth, ejected.healthComponent.health);
		// Although the pilot was raised 20 before the kill, the ejected body is expected at ground
		// level, and the gunner is expected off the seat and on the ground too.
		Assert.Equal(0f, ejected.footPosition.y, 3);
		Assert.False(gunner.currentVehicle);
		Assert.Equal(0f, gunner.footPosition.y, 3);
	}

	[Fact]
	public void CountdownRunsOnlyWhileAStageExists()
	{
		using var scene = new Scene();
		var ejected = Eject(scene.Pilot());
		// One buff stack per remaining second, so 10.5 seconds takes the count from 180 to 170.
		Assert.Equal(180, ejected.GetBuffCount(PilotRecoveryContent.Countdown));
		World.Seconds(10.5f);
		Assert.Equal(170, ejected.GetBuffCount(PilotRecoveryContent.Countdown));
		Object.Destroy(Stage.instance.gameObject);
		World.Seconds(5);
		// With no Stage instance the count holds at 170 through 5 seconds.
		Assert.Equal(170, ejected.GetBuffCount(PilotRecoveryContent.Countdown));
		var next = Host.MakeStage();
		// 169.4 seconds on the new stage leaves the last stack; 0.2 more seconds swaps it for
		// Ready.
		World.Seconds(169.4f);
		Assert.Equal((1, 0), (ejected.GetBuffCount(PilotRecoveryContent.Countdown), ejected.GetBuffCount(PilotRecoveryContent.Ready)));
		World.Seconds(.2f);
		Assert.Equal((0, 1), (ejected.GetBuffCount(PilotRecoveryContent.Countdown), ejected.GetBuffCount(PilotRecoveryContent.Ready)));
		Object.Destroy(next);
	}

	[Fact]
	public void RebuildSwapsBackOnlyWhenReadyAndAskedByTheLivingPilot()
	{
		using var scene = new Scene();
		var ejected = Eject(scene.Pilot()); var master = ejected.master;
		var rebuild = ejected.skillLocator.special; var recovery = master.GetComponent<PilotRecovery>();
		World.Seconds(1.5f);
		Assert.Equal(0, rebuild.stock);
		Assert.False(rebuild.skillDef.IsReady(rebuild));
		// The rebuild slot's recharge stopwatch is expected to equal the seconds elapsed, which is
		// 180 minus the stacks left.
		Assert.Equal(180 - ejected.GetBuffCount(PilotRecoveryContent.Countdown), rebuild.rechargeStopwatch);
		ejected.inputBank.skill4.down = true; Simulation.Step(3); ejected.inputBank.skill4.down = false;
		// Cuts the private remaining time to 0.1 so the test need not wait three minutes.
		World.Set(recovery, "remaining", .1f);
		World.Seconds(.5f);
		Assert.True(rebuild.skillDef.IsReady(rebuild));
		// Neither a different body nor the ejected body at 0 health may trigger the swap; health
		// goes back to 1 so the later press comes from a living pilot.
		recovery.RequestRebuild(scene.Spawn("CommandoBody", new Vector3(20, 0, 0)));
		ejected.healthComponent.health = 0; recovery.RequestRebuild(ejected); ejected.healthComponent.health = 1;
		Simulation.Step(2);
		Assert.Same(ejected, master.GetBody());
		var log = World.Capture(() => { ejected.inputBank.skill4.down = true; Simulation.Step(3); });
		Assert.Contains("Pilot rebuilt AH-64.", log);
		var rebuilt = master.GetBody();
		Assert.Equal("AH64Body(Clone)", rebuilt.name);
		Assert.Equal(rebuilt.healthComponent.fullHealth, rebuilt.healthComponent.health);
	}

	[Fact]
	public void OthersDieAsTheGameDecides()
	{
		using var scene = new Scene();
		// A non-player pilot, a plain Commando and an already ejected pilot are each expected to
		// be destroyed within a step, with no ejection.
		var bodies = new[] { scene.Pilot(new Vector3(50, 0, 0), player: false), scene.Spawn("CommandoBody", new Vector3(100, 0, 0)), Eject(scene.Pilot(new Vector3(150, 0, 0))) };
		foreach (var body in bodies) Scene.Kill(body);
		Simulation.Step(1);
		Assert.All(bodies, body => Assert.False(body));
		var pilot = scene.Pilot();
		// A hit that is not lethal only lowers health and adds no PilotRecovery to the master.
		pilot.healthComponent.TakeDamage(new DamageInfo { damage = 10 });
		Simulation.Step(1);
		Assert.Equal((pilot.healthComponent.fullHealth - 10, false), (pilot.healthComponent.health, pilot.healthComponent.godMode));
		Assert.False(pilot.master.GetComponent<PilotRecovery>());
	}

	[Fact]
	public void FailedEjectionKillsTheHelicopter()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot();
		// Renaming the prefab is expected to make the spawn fail; the finally restores the name so
		// later ejections work.
		PilotRecoveryContent.EjectedPrefab.name = "Missing";
		string log;
		try { log = World.Capture(() => Eject(pilot)); }
		finally { PilotRecoveryContent.EjectedPrefab.name = "AH64CrewEjectedPilotBody"; }
		Assert.Contains("[Error  :AH64 Crew Prototype] Pilot ejection failed: System.InvalidOperationException: Ejected body was not spawned.", log);
		// When ejection fails, the helicopter body is expected to be destroyed.
		Assert.False(pilot);
	}
}
