/*
 * Exercises the VehicleSeat on the AH-64 body: who may board, automatic boarding at stage start
 * and later, the ways out, and what a seated gunner gets. Boarding is started by the plug-in, by
 * an interact press through Interact, or directly through AssignPassenger and OnInteractionBegin.
 * Scene.Crew places the gunner 10 units from the pilot and steps twice, which is expected to seat
 * it at stage start. The loadout, camera and turret checks compare the gunner's state while seated
 * with its state after it leaves.
 */
using System.Linq;
using AH64.Survivors.Components;
using AH64Crew;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class SeatTests
{
	/// <summary>
	/// Holds interact for exactly one step and then lets go, so each call is a single press that
	/// toggles the ride.
	/// </summary>
	static void Interact(CharacterBody body) { body.inputBank.interact.down = true; Simulation.Step(1); body.inputBank.interact.down = false; }

	[Fact]
	public void StageStartBoardingRetriesAtAnyDistanceUntilTheGunnerRides()
	{
		using var scene = new Scene();
		var seat = scene.Pilot().GetComponent<VehicleSeat>();
		// The callback vetoes every enter request; while it is attached the gunner 500 units away
		// stays on foot, and once it is removed the retry is expected to seat it within 6 steps
		// despite the distance.
		CallbackCheck<bool, GameObject>.CallbackDelegate refuse = (GameObject passenger, ref bool? result) => result = false;
		seat.handleVehicleEnterRequestServer.AddCallback(refuse);
		var gunner = scene.Gunner(new Vector3(500, 0, 0));
		World.Seconds(1);
		Assert.False(gunner.currentVehicle);
		seat.handleVehicleEnterRequestServer.RemoveCallback(refuse);
		Simulation.Step(6);
		Assert.Same(seat, gunner.currentVehicle);
	}

	[Fact]
	public void LaterBoardingWaitsTenSecondsAndNeedsANearbySeatAndTheSetting()
	{
		using var scene = new Scene();
		var (pilot, gunner) = scene.Crew();
		Interact(gunner);
		// After leaving, 9.5 seconds is not enough for reboarding and 10.6 seconds is, which fits
		// the ten-second wait.
		World.Seconds(9.5f);
		Assert.False(gunner.currentVehicle);
		World.Seconds(1.1f);
		Assert.True(gunner.currentVehicle);
		Interact(gunner);
		// Moved 30 units away, the gunner is out of reach and 12 seconds pass without boarding.
		gunner.transform.position += new Vector3(30, 0, 0);
		World.Seconds(12);
		Assert.False(gunner.currentVehicle);
		gunner.transform.position -= new Vector3(30, 0, 0);
		Plugin.AutoBoard.Value = false;
		// Back in reach with the ten-second wait long over, turning AutoBoard off still blocks
		// boarding; the finally restores the setting, and 1.1 seconds later the gunner boards.
		try { World.Seconds(3); Assert.False(gunner.currentVehicle); }
		finally { Plugin.AutoBoard.Value = true; }
		World.Seconds(1.1f);
		Assert.True(gunner.currentVehicle);
	}

	[Fact]
	public void SeatRefusesWhatTheRulesForbid()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var seat = pilot.GetComponent<VehicleSeat>();
		var other = scene.Pilot(new Vector3(50, 0, 0)).GetComponent<VehicleSeat>();
		// Each refusal is checked three ways: the interactability, a direct assignment and the
		// body's current vehicle.
		void Refused(VehicleSeat at, CharacterBody body)
		{
			Assert.Equal(Interactability.ConditionsNotMet, at.GetInteractability(body.GetComponent<Interactor>()));
			Assert.False(at.AssignPassenger(body.gameObject));
			Assert.NotSame(at, body.currentVehicle);
		}
		// Each case gets a new gunner 20 units in front of the pilot, so earlier cases cannot leak
		// state.
		CharacterBody Fresh() => scene.Gunner(new Vector3(0, 0, 20));
		// Refused in turn: the pilot itself, a Commando, a gunner on the monster team, a dead
		// gunner, a gunner already riding another seat, the seat of a non-player pilot and the
		// seat of a dead pilot.
		Refused(seat, pilot);
		Refused(seat, scene.Spawn("CommandoBody", new Vector3(0, 0, 20)));
		Refused(seat, scene.Spawn("AH64CrewGunnerBody", new Vector3(0, 0, 20), TeamIndex.Monster));
		var dead = Fresh(); dead.healthComponent.health = 0; Refused(seat, dead);
		var riding = Fresh(); Assert.True(other.AssignPassenger(riding.gameObject)); Refused(seat, riding);
		Refused(scene.Pilot(new Vector3(-50, 0, 0), player: false).GetComponent<VehicleSeat>(), Fresh());
		// The pilot's health goes back to 1 so the allowed case below runs on a living pilot.
		pilot.healthComponent.health = 0; Refused(seat, Fresh()); pilot.healthComponent.health = 1;
		var allowed = Fresh();
		Assert.Equal(Interactability.Available, seat.GetInteractability(allowed.GetComponent<Interactor>()));
		seat.OnInteractionBegin(allowed.GetComponent<Interactor>());
		Assert.Same(seat, allowed.currentVehicle);
		// Once one gunner rides, the seat is taken and any further gunner is refused.
		Refused(seat, Fresh());
	}

	[Fact]
	public void GunnerLeavesByInteractAndIsEjectedWhenACrewMemberIsLost()
	{
		using var scene = new Scene();
		// Four crews 100 units apart, one for each way out: pressing interact, the pilot at 0
		// health, the gunner at 0 health, and the pilot destroyed.
		var crews = new[] { scene.Crew(0), scene.Crew(100), scene.Crew(200), scene.Crew(300) };
		Simulation.Step(2);
		Assert.All(crews, c => Assert.Same(c.pilot.GetComponent<VehicleSeat>(), c.gunner.currentVehicle));
		Interact(crews[0].gunner);
		crews[1].pilot.healthComponent.health = 0;
		crews[2].gunner.healthComponent.health = 0;
		Object.Destroy(crews[3].pilot.gameObject);
		Simulation.Step(1);
		Assert.All(crews, c => Assert.False(c.gunner.currentVehicle));
		// The gunner that left by interact is expected 4 units along x from the pilot; comparing
		// formatted strings ignores float noise below the printed precision.
		Assert.Equal(new Vector3(4, 0, 0).ToString(), (crews[0].gunner.transform.position - crews[0].pilot.transform.position).ToString());
	}

	[Fact]
	public void SeatSwapsTheLoadoutAndKeepsAmmoBetweenRides()
	{
		using var scene = new Scene();
		var gunner = scene.Gunner(new Vector3(10, 0, 0));
		Simulation.Step(1);
		var locator = gunner.skillLocator;
		var slots = new[] { locator.primary, locator.secondary, locator.utility, locator.special };
		Assert.Equal(AbilityContent.OnFootSkills, slots.Select(s => s.skillDef));
		var pilot = scene.Pilot(); var seat = pilot.GetComponent<VehicleSeat>();
		// The lone gunner is expected to board the pilot spawned afterwards within 8 steps and get
		// the mounted skills with 100 rounds.
		Simulation.Step(8);
		Assert.Equal(new[] { AbilityContent.Minigun, AbilityContent.Scope, AbilityContent.Laser, AbilityContent.Overdrive }, slots.Select(s => s.skillDef));
		Assert.Equal(100, locator.primary.stock);
		var crew = gunner.GetComponent<CrewGunner>();
		var weapon = Scene.Machine(gunner, "Weapon");
		weapon.SetNextState(new GunnerShot());
		Simulation.Step(1);
		// State written while seated: more rounds, an empty utility with 5 seconds recharged, and
		// scope and overdrive both on.
		locator.primary.stock = 150; locator.utility.stock = 0; locator.utility.rechargeStopwatch = 5;
		crew.Scoped = true; crew.OverdriveUntil = Time.time + 5; gunner.AddTimedBuff(AbilityContent.OverdriveDamage, 5);
		Interact(gunner);
		Assert.Equal(AbilityContent.OnFootSkills, slots.Select(s => s.skillDef));
		// Leaving restores the on-foot skills and clears scope, overdrive and the overdrive damage
		// buff; a step later the weapon machine is no longer in the shot state.
		Assert.False(crew.Scoped || crew.OverdriveActive || gunner.HasBuff(AbilityContent.OverdriveDamage));
		Simulation.Step(1);
		Assert.IsNotType<GunnerShot>(weapon.state);
		Assert.True(seat.AssignPassenger(gunner.gameObject));
		// On boarding again the primary holds 100 rather than the 150 written, while the utility's
		// 0 stock and 5-second stopwatch come back as they were left.
		Assert.Equal((100, 0, 5f), (locator.primary.stock, locator.utility.stock, locator.utility.rechargeStopwatch));
	}

	[Fact]
	public void SeatedGunnerRunsSkillsAndViewsFromTheSeat()
	{
		using var scene = new Scene();
		var gunner = scene.Gunner(new Vector3(10, 0, 0));
		Simulation.Step(1);
		var view = gunner.GetComponent<CameraTargetParams>(); var own = view.cameraPivotTransform;
		var pilot = scene.Pilot();
		Simulation.Step(8);
		// While seated, the camera uses the pilot's pivot, skips the raycast to the pivot and
		// widens to a field of view of 90.
		Assert.Same(pilot.GetComponent<CameraTargetParams>().cameraPivotTransform, view.cameraPivotTransform);
		Assert.True(view.dontRaycastToPivot);
		Assert.Equal(90f, view.currentCameraParamsData.fov);
		var input = gunner.inputBank; var crew = gunner.GetComponent<CrewGunner>();
		input.skill1.down = true; Simulation.Step(2); input.skill1.down = false;
		// One press of the primary spends one round of 100; the 6-step wait follows before the
		// laser press.
		Assert.Equal(99, gunner.skillLocator.primary.stock);
		Simulation.Step(6);
		input.skill3.down = true; Simulation.Step(2); input.skill3.down = false;
		Assert.IsType<GunnerLaser>(Scene.Machine(gunner, "Weapon").state);
		input.skill4.down = true; Simulation.Step(2); input.skill4.down = false;
		Assert.True(crew.OverdriveActive);
		input.skill2.down = true; Simulation.Step(2);
		Assert.True(crew.Scoped);
		Interact(gunner);
		Simulation.Step(1);
		Assert.Same(own, view.cameraPivotTransform);
		Assert.False(view.dontRaycastToPivot);
		// Leaving gives back the gunner's own pivot, the raycast and a field of view of 70.
		Assert.Equal(70f, view.currentCameraParamsData.fov);

		var body = Scene.Machine(gunner, "Body");
		// Forcing the seated state on a gunner that is not seated is expected to fall back to the
		// normal main state within 2 steps.
		body.SetNextState(new GunnerSeated());
		Simulation.Step(2);
		Assert.IsType<EntityStates.GenericCharacterMain>(body.state);
	}

	[Fact]
	public void PivotChangedMeanwhileStaysOnLeaving()
	{
		using var scene = new Scene();
		var (_, gunner) = scene.Crew();
		var elsewhere = new GameObject("Elsewhere").transform;
		// A pivot that something else changes during the ride is expected to stay in place when
		// the gunner leaves, not be replaced by the saved one.
		gunner.GetComponent<CameraTargetParams>().cameraPivotTransform = elsewhere;
		Interact(gunner);
		Simulation.Step(1);
		Assert.Same(elsewhere, gunner.GetComponent<CameraTargetParams>().cameraPivotTransform);
		Object.Destroy(elsewhere.gameObject);
	}

	[Fact]
	public void ChinTurretAimsWithWhoeverControlsIt()
	{
		using var scene = new Scene();
		var (pilot, gunner) = scene.Crew();
		var turret = pilot.GetComponent<AH64ChinTurret>();
		gunner.inputBank.aimDirection = new Vector3(1, 0, 0); pilot.inputBank.aimDirection = new Vector3(0, 0, 1);
		Simulation.Step(2);
		// While the gunner rides, the turret follows the gunner's aim along x; after the gunner
		// leaves, it follows the pilot's aim along z.
		Assert.Equal(1f, turret.aimDirection.x);
		Interact(gunner);
		Simulation.Step(2);
		Assert.Equal(1f, turret.aimDirection.z);
	}
}
