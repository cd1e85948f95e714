/*
 * Drives AH-64 hover flight through a shared Scene and World's fixed-step clock, then reads
 * private controller state by reflection to check climbing, airtime, ground probing, launch
 * recovery and boost. Unlimited airtime is the setting these tests run with by default, and
 * Limited turns it off only for the code it wraps. ClassicAltitude is also used by UnloadTests,
 * where the same property is expected to read true once the plug-in's hooks are gone.
 */
using System;
using System.Reflection;
using AH64.Survivors.Components;
using AH64Crew;
using RoR2;
using UnityEngine;
using Xunit;

public class FlightTests
{
	/// <summary>
	/// Reads a non-public static property on a type looked up by name in the AH64 plug-in's
	/// assembly; the cast expects a bool.
	/// </summary>
	internal static bool ClassicAltitude() => (bool)typeof(AH64.AH64Plugin).Assembly.GetType("AH64.Survivors.AH64PlaytestConfig")
		.GetProperty("ClassicAltitude", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

	/// <summary>
	/// The finally sets the value back to true even when run throws or an assertion inside it
	/// fails, so later tests still see unlimited airtime.
	/// </summary>
	static T Limited<T>(Func<T> run)
	{
		Plugin.Unlimited.Value = false;
		try { return run(); } finally { Plugin.Unlimited.Value = true; }
	}

	[Fact]
	public void UnlimitedAirtimeNeverLocksTheClimb()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var hover = pilot.GetComponent<AH64HoverController>();
		pilot.inputBank.jump.down = true;
		// Five seconds is 250 fixed steps at World's 50 steps per second.
		World.Seconds(5);
		Assert.False((bool)World.Get(hover, "climbLocked"));
		Assert.Equal(3f, hover.Airtime);
		Assert.True((bool)World.Get(hover, "holdingAltitude"));
		Assert.False(ClassicAltitude());
		// A second pilot at x = 50 keeps the two climbs apart; with limits on, five seconds of
		// climbing is expected to use all 3 units of airtime, lock the climb and switch to classic
		// altitude.
		var limited = Limited(() =>
		{
			var other = scene.Pilot(new Vector3(50, 0, 0)).GetComponent<AH64HoverController>();
			other.GetComponent<CharacterBody>().inputBank.jump.down = true;
			World.Seconds(5);
			return (locked: (bool)World.Get(other, "climbLocked"), other.Airtime, classic: ClassicAltitude());
		});
		// Compared as one tuple so a mismatch reports all three values together.
		Assert.Equal((true, 0f, true), limited);
	}

	[Fact]
	public void ClimbStopsAtTheRaisedMaximum()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var hover = pilot.GetComponent<AH64HoverController>();
		// The AH-64 mod's 40, less 12, plus the tests' setting of 60.
		Assert.Equal(88f, (float)World.Call(hover, "GetMaxRise"));
		pilot.inputBank.jump.down = true;
		World.Seconds(10);
		// Ten seconds is long enough to reach the cap; the half-unit band allows for the last step
		// overshooting or settling.
		Assert.InRange(pilot.footPosition.y, 87.5f, 88.5f);
	}

	[Fact]
	public void AirtimeGaugeIsHidden()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot();
		Simulation.Step(3);
		Assert.Equal(0f, pilot.GetComponent<CanvasGroup>().alpha);
		Assert.Equal(0f, pilot.GetComponent<AH64AirtimeGauge>().fill);
	}

	[Fact]
	public void GroundProbeMeasuresFromTheFeetAndInventsGroundOverTheVoid()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var hover = pilot.GetComponent<AH64HoverController>();
		Simulation.Step(1);
		pilot.transform.position += Vector3.up * 5;
		// The feet start on ground at y 0 and are raised 5, so the probe is expected to measure
		// from the feet down and give 5 to three decimals.
		Assert.Equal(5f, (float)World.Call(hover, "ProbeGround"), 3);
		var reference = pilot.GetComponent<CrewGroundReference>();
		Assert.True(reference.HasGround);
		Assert.Equal(0f, reference.GroundY, 3);

		// Spawned far out at x = 5000 and 50 up, the pilot is expected to hold near 50 after a
		// second and anchor invented ground at y 30.
		var lost = scene.Pilot(new Vector3(5000, 50, 0)); var lostHover = lost.GetComponent<AH64HoverController>();
		World.Seconds(1);
		Assert.InRange(lost.footPosition.y, 49.8f, 50.2f);
		Assert.True((bool)World.Get(lostHover, "hasAnchor"));
		Assert.Equal(30f, (float)World.Get(lostHover, "anchorGroundY"), 1);
		lost.transform.position += Vector3.up * 10;
		// Feet near 60 above ground at 30 read 30; lowered to near 40, the probe is expected to
		// read 20 rather than the 10 that a fixed anchor at 30 would give.
		Assert.Equal(30f, (float)World.Call(lostHover, "ProbeGround"), 1);
		lost.transform.position += Vector3.down * 20;
		Assert.Equal(20f, (float)World.Call(lostHover, "ProbeGround"), 1);
		// With unlimited airtime off, the probe over the void is expected to report -1.
		Assert.Equal(-1f, Limited(() => (float)World.Call(lostHover, "ProbeGround")));
	}

	[Fact]
	public void FallingAfterALaunchResumesAltitudeHold()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var hover = pilot.GetComponent<AH64HoverController>(); var motor = pilot.characterMotor;
		Simulation.Step(2);
		// An upward shove of 15 with air control cut acts as an outside launch; 1.5 seconds is 75
		// steps.
		void Launch() { motor.velocity = new Vector3(0, 15, 0); motor.disableAirControlUntilCollision = true; World.Seconds(1.5f); }
		var log = World.Capture(Launch);
		// Splitting on the message and dropping the first piece leaves one piece per occurrence,
		// so Single means exactly one recovery was logged.
		Assert.Single(log.Split("FLIGHT RECOVERY: resumed altitude hold")[1..]);
		Assert.False(motor.disableAirControlUntilCollision);
		Assert.False((bool)World.Get(hover, "externalLaunchActive"));
		var held = pilot.footPosition.y;
		Assert.True(held > 3);
		World.Seconds(1);
		Assert.InRange(pilot.footPosition.y, held - .2f, held + .2f);
		// A second launch from the held altitude is expected to log no recovery.
		Assert.DoesNotContain("FLIGHT RECOVERY", World.Capture(Launch));

		var heavy = scene.Pilot(new Vector3(50, 0, 0)).characterMotor;
		Simulation.Step(2);
		// With gravity 30 the upward speed of 15 is gone after 0.5 s, peaking near 3.75 under
		// plain ballistics, so within the 2 seconds this pilot is expected back on the ground
		// rather than held.
		heavy.useCustomGravity = true; heavy.CustomGravity = 30;
		heavy.velocity = new Vector3(0, 15, 0); heavy.disableAirControlUntilCollision = true;
		World.Seconds(2);
		Assert.InRange(heavy.GetComponent<CharacterBody>().footPosition.y, -.01f, .01f);
	}

	[Fact]
	public void BoostDoublesVerticalHoverOnly()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var hover = pilot.GetComponent<AH64HoverController>(); var motor = pilot.characterMotor;
		var steps = Limited(() =>
		{
			// Drain reports how much airtime a single step uses.
			float Drain() { var before = hover.Airtime; Simulation.Step(1); return before - hover.Airtime; }
			pilot.inputBank.jump.down = true;
			Simulation.Step(5);
			var plain = (Drain(), motor.moveDirection.y);
			pilot.AddTimedBuff(AbilityContent.Boost, 3);
			var boosted = (Drain(), motor.moveDirection.y);
			pilot.inputBank.jump.down = false;
			Simulation.Step(1);
			var level = motor.moveDirection.y;
			pilot.inputBank.sprint.down = true;
			Simulation.Step(1);
			return (plain, boosted, level, descent: motor.moveDirection.y);
		});
		// 0.02 airtime per step is 1 per second at 50 steps; boost doubles both that drain and the
		// climb speed of 12.
		Assert.Equal(.02f, steps.plain.Item1, 4); Assert.Equal(12f, steps.plain.y);
		Assert.Equal(.04f, steps.boosted.Item1, 4); Assert.Equal(24f, steps.boosted.y);
		// With jump released the pilot sinks gently at -2 even while boosted; holding sprint
		// descends at -24, the boosted rate.
		Assert.Equal(-2f, steps.level);
		Assert.Equal(-24f, steps.descent);
	}
}
