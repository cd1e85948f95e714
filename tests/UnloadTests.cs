/*
 * Destroys the shared plug-in object and checks that the game then acts alone: a maximum rise of
 * 40, classic altitude, a visible airtime gauge, a crosshair manager that does not show, boost
 * without extra speed, and death without ejection. The finally puts back the three hook objects
 * and the stats handler by reflection, so later tests still see the plug-in's behaviour.
 */
using System;
using System.Reflection;
using AH64.Survivors.Components;
using AH64Crew;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class UnloadTests
{
	[Fact]
	public void DestroyingThePlugInRemovesEveryHook()
	{
		using var scene = new Scene();
		Object.Destroy(World.Crew.gameObject);
		try
		{
			var (pilot, gunner) = scene.Crew();
			var manager = scene.Crosshair(gunner);
			Simulation.Step(1);
			Assert.Equal(40f, (float)World.Call(pilot.GetComponent<AH64HoverController>(), "GetMaxRise"));
			Assert.True(FlightTests.ClassicAltitude());
			Assert.Equal(1f, pilot.GetComponent<CanvasGroup>().alpha);
			Assert.False(manager.showing);
			var speed = pilot.moveSpeed;
			pilot.AddTimedBuff(AbilityContent.Boost, 3);
			Assert.Equal(speed, pilot.moveSpeed);
			Scene.Kill(pilot);
			Assert.False(pilot);
		}
		finally
		{
			World.Set(World.Crew, "hooks", new FlightHooks());
			World.Set(World.Crew, "viewHooks", new GunnerViewHooks());
			World.Set(World.Crew, "recoveryHooks", new PilotRecoveryHooks());
			RecalculateStatsAPI.GetStatCoefficients += (RecalculateStatsAPI.StatHookEventHandler)Delegate.CreateDelegate(typeof(RecalculateStatsAPI.StatHookEventHandler),
				typeof(AbilityContent).GetMethod("Stats", BindingFlags.Static | BindingFlags.NonPublic));
		}
	}
}
