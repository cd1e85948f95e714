/*
 * Checks what the gunner sees while seated: its own crosshair, the scope's crosshair, and its
 * camera leaving out the helicopter while scoped. Crosshair managers and scene cameras are test
 * objects made through Scene, and Render lists the renderers a camera would draw. The last test
 * disposes the plug-in's view hooks, checks that the game then decides alone, and recreates the
 * hooks in finally for later tests.
 */
using System;
using System.Linq;
using AH64Crew;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class ViewTests
{
	[Fact]
	public void SeatedGunnerShowsItsOwnCrosshair()
	{
		using var scene = new Scene();
		var (pilot, gunner) = scene.Crew();
		var manager = scene.Crosshair(gunner); var pilotView = scene.Crosshair(pilot);
		Simulation.Step(1);
		Assert.True(manager.showing);
		Assert.Same(gunner.defaultCrosshairPrefab, manager.crosshairPrefab);
		Assert.Same(pilot.defaultCrosshairPrefab, pilotView.crosshairPrefab);
		gunner.inputBank.skill2.down = true; Simulation.Step(2);
		// The scoped crosshair is expected to be the one the railgunner heavy scope state carries,
		// read from a new instance of that state.
		Assert.Same(((EntityStates.Railgunner.Scope.ActiveScopeHeavy)EntityStateCatalog.InstantiateState(typeof(EntityStates.Railgunner.Scope.ActiveScopeHeavy))).crosshairOverridePrefab, manager.crosshairPrefab);
		gunner.inputBank.skill2.down = false; gunner.hideCrosshair = true; Simulation.Step(2);
		Assert.False(manager.showing);
		gunner.hideCrosshair = false;
		NetworkServer.active = false;
		// With the server inactive, the gunner at 0 health stays seated yet its crosshair is
		// hidden; the finally turns the server back on.
		try { gunner.healthComponent.health = 0; Simulation.Step(1); Assert.True(gunner.currentVehicle); Assert.False(manager.showing); }
		finally { NetworkServer.active = true; }
	}

	[Fact]
	public void ScopedGunnersCameraLeavesOutTheHelicopter()
	{
		using var scene = new Scene();
		var (pilot, gunner) = scene.Crew();
		var camera = scene.Make<SceneCamera>(); camera.cameraRigController = scene.Make<CameraRigController>(); camera.cameraRigController.target = gunner.gameObject;
		var other = scene.Make<SceneCamera>(); other.cameraRigController = scene.Make<CameraRigController>(); other.cameraRigController.target = pilot.gameObject;
		var model = pilot.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true);
		// A renderer that was forced off beforehand is expected to stay off after the scoped
		// render, while the one hidden only for that render is turned back on.
		model[1].forceRenderingOff = true;
		Assert.Contains(model[0], camera.Render());
		gunner.inputBank.skill2.down = true; Simulation.Step(2);
		Assert.Empty(camera.Render().Intersect(model));
		Assert.Equal((false, true), (model[0].forceRenderingOff, model[1].forceRenderingOff));
		// The pilot's own camera still draws the helicopter while the gunner is scoped.
		Assert.Contains(model[0], other.Render());
		gunner.inputBank.interact.down = true; Simulation.Step(2);
		Assert.Contains(model[0], camera.Render());
	}

	[Fact]
	public void DisposingTheViewHooksLeavesTheGameToDecide()
	{
		using var scene = new Scene();
		var (pilot, gunner) = scene.Crew();
		var manager = scene.Crosshair(gunner);
		// Turning the manager off and on again must not subscribe the crosshair check twice, so
		// exactly one invocation is expected.
		manager.enabled = false; manager.enabled = true;
		Assert.Single(((Delegate)World.Get(manager, "shouldShowCrosshairGlobal")).GetInvocationList());
		var camera = scene.Make<SceneCamera>(); camera.cameraRigController = manager.cameraRigController;
		var model = pilot.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true);
		gunner.inputBank.skill2.down = true; Simulation.Step(2);
		((Delegate)World.Get(typeof(SceneCamera), "onSceneCameraPreCull")).DynamicInvoke(camera);
		// Raising the pre-cull event by hand while the gunner is scoped hides the model, and
		// disposing the hooks is expected to unhide it.
		Assert.True(model[0].forceRenderingOff);
		((IDisposable)World.Get(World.Crew, "viewHooks")).Dispose();
		try
		{
			// After disposal, neither the old manager nor a newly made one shows, and the camera
			// draws the model again.
			Assert.False(model[0].forceRenderingOff);
			var later = scene.Crosshair(gunner);
			Simulation.Step(1);
			Assert.False(manager.showing || later.showing);
			Assert.Contains(model[0], camera.Render());
		}
		finally { World.Set(World.Crew, "viewHooks", new GunnerViewHooks()); }
	}
}
