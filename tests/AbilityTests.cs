/*
 * xUnit tests that build a disposable Scene of pilot, gunner and enemy bodies, drive them through
 * their input banks, and advance time with Simulation.Step (one 0.02 s frame each) or
 * World.Seconds. They then check skill stocks, buffs, stats, health, camera field of view and the
 * state held by the "Weapon", "Body" and "CrewScope" state machines. Several tests set
 * NetworkServer.active to false inside try/finally to check the client-side path, and always
 * restore it because the flag is static and shared by every test.
 */
using System;
using AH64Crew;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class AbilityTests
{
	/// <summary>
	/// The button is down for the given number of frames and then released without another step, so
	/// the release is seen on the next Step or World.Seconds.
	/// </summary>
	static void Press(ref InputBankTest.ButtonState button, int frames = 1) { button.down = true; Simulation.Step(frames); button.down = false; }

	[Fact]
	public void BuffsAddTheirBonusOnceAndRefresh()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot();
		var (speed, armor, damage) = (pilot.moveSpeed, pilot.armor, pilot.damage);
		void Buff() { foreach (var buff in new[] { AbilityContent.Boost, AbilityContent.Defense, AbilityContent.OverdriveDamage }) pilot.AddTimedBuff(buff, 3); }
		// Each of the three buffs lasts 3 s and is applied at 0 s and again at 2 s. At 4 s the
		// refreshed buffs still hold, and the bonus counts once (speed times 2, not 4). At 5.1 s
		// they are past 2 + 3 = 5 s, so every stat is back to its base value.
		Buff(); World.Seconds(2); Buff(); World.Seconds(2);
		Assert.Equal((speed * 2, armor + 100, damage * 1.1f), (pilot.moveSpeed, pilot.armor, pilot.damage));
		World.Seconds(1.1f);
		Assert.Equal((speed, armor, damage), (pilot.moveSpeed, pilot.armor, pilot.damage));
	}

	[Fact]
	public void RocketPodsFireFromThePrimarySlot()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var skills = pilot.skillLocator;
		var (primary, secondary) = (skills.primary, skills.secondary);
		var pods = secondary.stock;
		pilot.baseAttackSpeed = 2; pilot.RecalculateStats();
		Press(ref pilot.inputBank.skill1);
		Simulation.Step(1);
		// With attack speed 2, one primary press spends one of 24 rockets and leaves the secondary
		// stock unchanged. The pods come from the primary slot, and the secondary skill object
		// stays the same one.
		Assert.Equal((23, 24, pods), (primary.stock, primary.maxStock, secondary.stock));
		Assert.Same(secondary, skills.secondary);
		World.Seconds(.55f);
		Assert.Equal(24, primary.stock);
		skills.primary = null;
		// With no primary skill, entering the rocket state must fail instead of falling back to
		// another slot.
		Assert.ThrowsAny<Exception>(() => new PilotRockets { outer = Scene.Machine(pilot, "Weapon") }.OnEnter());
		skills.primary = primary;
		Assert.Same(secondary, skills.secondary);
	}

	[Fact]
	public void LockOnBarrageLocksWhileSecondaryIsHeldAndFiresOnRelease()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var enemy = scene.Enemy(new Vector3(0, 0, 15));
		Simulation.Step(1);
		var health = enemy.healthComponent.health;
		pilot.inputBank.skill2.down = true;
		// Holding the secondary for 1.2 s keeps the barrage state and deals no damage yet; the
		// missiles come only after release.
		World.Seconds(1.2f);
		Assert.IsType<PilotBarrage>(Scene.Machine(pilot, "Weapon").state);
		Assert.False(pilot.inputBank.skill4.down);
		Assert.Equal(health, enemy.healthComponent.health);
		pilot.inputBank.skill2.down = false;
		Simulation.Step(2);
		// Three locks, one a half second, each a missile of twice the pilot's damage.
		Assert.Equal(health - 3 * 2 * pilot.damage, enemy.healthComponent.health);
	}

	[Fact]
	public void BoostedRollBoostsForThreeSecondsOnTheServer()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot();
		Simulation.Step(1);
		Press(ref pilot.inputBank.skill3, 2);
		Assert.IsType<PilotBoost>(Scene.Machine(pilot, "Body").state);
		// The buff lasts 3 s, present at 2.9 s and gone at 3.1 s. The utility stock returns
		// between 7.9 s and 8.1 s after the press.
		World.Seconds(2.9f);
		Assert.True(pilot.HasBuff(AbilityContent.Boost));
		World.Seconds(.2f);
		Assert.False(pilot.HasBuff(AbilityContent.Boost));
		World.Seconds(4.8f);
		Assert.Equal(0, pilot.skillLocator.utility.stock);
		World.Seconds(.2f);
		Assert.Equal(1, pilot.skillLocator.utility.stock);
		NetworkServer.active = false;
		// On a client the roll state is still entered but no boost buff is given.
		try { Press(ref pilot.inputBank.skill3, 2); Assert.IsType<PilotBoost>(Scene.Machine(pilot, "Body").state); Assert.False(pilot.HasBuff(AbilityContent.Boost)); }
		finally { NetworkServer.active = true; }
	}

	[Fact]
	public void CountermeasuresGiveBarrierAndArmorOnTheServer()
	{
		using var scene = new Scene();
		var pilot = scene.Pilot(); var health = pilot.healthComponent;
		Simulation.Step(1);
		Press(ref pilot.inputBank.skill4, 2);
		// Barrier is 30% of full combined health, and armor stays at 100 for 5 s. The special
		// stock comes back between 17.8 s and 18 s after the press.
		Assert.Equal(health.fullCombinedHealth * .3f, health.barrier, 3);
		Assert.Equal(100f, pilot.armor);
		World.Seconds(5);
		Assert.Equal(0f, pilot.armor);
		World.Seconds(12.8f);
		Assert.Equal(0, pilot.skillLocator.special.stock);
		World.Seconds(.2f);
		Assert.Equal(1, pilot.skillLocator.special.stock);
		health.barrier = 0;
		NetworkServer.active = false;
		try { Press(ref pilot.inputBank.skill4, 2); Assert.Equal((0f, 0f), (health.barrier, pilot.armor)); }
		finally { NetworkServer.active = true; }
	}

	[Fact]
	public void MinigunShootsFromTheMuzzleAtTheReticleWhileSeated()
	{
		using var scene = new Scene();
		var (pilot, gunner) = scene.Crew(); var enemy = scene.Enemy(new Vector3(0, 0, 15));
		var health = enemy.healthComponent.health; var magazine = gunner.skillLocator.primary;
		var muzzle = new Vector3(0, .5f, .5f);
		gunner.inputBank.aimDirection = Vector3.down;
		// Aiming straight down points the ray from the muzzle at (0, 0.5, 0.5) toward (0, 0, 3);
		// aiming forward points it toward (0, 2, 503).
		Assert.Equal((muzzle, (new Vector3(0, 0, 3) - muzzle).normalized).ToString(), (GunnerAim.Ray(gunner).origin, GunnerAim.Ray(gunner).direction).ToString());
		gunner.inputBank.aimDirection = Vector3.forward;
		Assert.Equal((new Vector3(0, 2, 503) - muzzle).normalized.ToString(), GunnerAim.Ray(gunner).direction.ToString());
		gunner.inputBank.skill1.down = true; Simulation.Step(1);
		var shot = Assert.IsType<GunnerShot>(Scene.Machine(gunner, "Weapon").state);
		Assert.Equal(.1f, (float)World.Get(shot, "duration"), 4);
		World.Seconds(1); gunner.inputBank.skill1.down = false; Simulation.Step(6);
		var shots = 100 - magazine.stock;
		// Each shot lasts 0.1 s, so about 10 shots fit in the 1 s hold plus the frames after
		// release; the range 8 to 11 allows for frame rounding. Each hit deals 6.
		Assert.InRange(shots, 8, 11);
		Assert.Equal(health - shots * 6f, enemy.healthComponent.health, 2);
		// Scoped shots are weak-point crits; overdrive and attack speed shorten the shot, clamped at 50 a second.
		gunner.GetComponent<CrewGunner>().Scoped = true; gunner.GetComponent<CrewGunner>().OverdriveUntil = Time.time + 1;
		health = enemy.healthComponent.health;
		gunner.baseAttackSpeed = 10; gunner.RecalculateStats();
		Press(ref gunner.inputBank.skill1);
		// Attack speed 10 with overdrive would give a shorter shot than 0.02 s, so it is clamped
		// to 0.02 s, 50 a second. The single scoped shot deals 12, twice the normal 6.
		Assert.Equal(.02f, (float)World.Get(Scene.Machine(gunner, "Weapon").state, "duration"), 4);
		Assert.Equal(health - 12, enemy.healthComponent.health, 2);

		// A gunner made on its own instead of through Crew enters GunnerShot and returns to Idle,
		// but no shot lands on the enemy.
		var walker = scene.Gunner(new Vector3(0, 0, 5)); var weapon = Scene.Machine(walker, "Weapon");
		Simulation.Step(1);
		health = enemy.healthComponent.health;
		weapon.SetNextState(new GunnerShot()); Simulation.Step(1);
		Assert.IsType<GunnerShot>(weapon.state);
		Simulation.Step(6);
		Assert.IsType<Idle>(weapon.state);
		Assert.Equal(health, enemy.healthComponent.health);
	}

	[Fact]
	public void MinigunMagazineEmptiesOnlyOutsideOverdriveAndRefillsWhenEmpty()
	{
		using var scene = new Scene();
		var (_, gunner) = scene.Crew(); var magazine = gunner.skillLocator.primary; var crew = gunner.GetComponent<CrewGunner>();
		Press(ref gunner.inputBank.skill1, 50); Simulation.Step(6);
		var left = magazine.stock;
		// One second of firing leaves 89 to 92 rounds, and 3 s idle does not refill a magazine
		// that is not empty. Under overdrive, firing spends no rounds.
		Assert.InRange(left, 89, 92);
		World.Seconds(3);
		Assert.Equal(left, magazine.stock);
		crew.OverdriveUntil = Time.time + 2;
		Press(ref gunner.inputBank.skill1, 50);
		Assert.Equal(left, magazine.stock);
		Simulation.Step(6);
		crew.OverdriveUntil = 0; magazine.stock = 1;
		Press(ref gunner.inputBank.skill1);
		Assert.Equal(0, magazine.stock);
		World.Seconds(2.4f);
		Assert.Equal(0, magazine.stock);
		World.Seconds(.15f);
		// Once the last round is spent the magazine stays at 0 for 2.4 s, then refills to 100 by
		// 2.55 s.
		Assert.Equal(100, magazine.stock);
	}

	[Fact]
	public void ScopeHoldsWhileSecondaryIsDownAndSeated()
	{
		using var scene = new Scene();
		var (_, gunner) = scene.Crew(); var crew = gunner.GetComponent<CrewGunner>(); var view = gunner.GetComponent<CameraTargetParams>();
		var scope = Scene.Machine(gunner, "CrewScope");
		gunner.inputBank.skill2.down = true; Simulation.Step(2);
		Assert.IsType<GunnerScope>(scope.state);
		Assert.True(crew.Scoped);
		// Scoping narrows the camera field of view from 90 to 20. Pressing interact while scoped
		// drops the scope state back to Idle.
		Assert.Equal(20f, view.currentCameraParamsData.fov);
		gunner.inputBank.skill2.down = false; Simulation.Step(2);
		Assert.False(crew.Scoped);
		Assert.Equal(90f, view.currentCameraParamsData.fov);
		gunner.inputBank.skill2.down = true; Simulation.Step(2);
		gunner.inputBank.interact.down = true; Simulation.Step(2);
		Assert.IsType<Idle>(scope.state);
		Assert.False(crew.Scoped);
	}

	[Fact]
	public void TitanLaserChargesThenBurnsForSixSeconds()
	{
		using var scene = new Scene();
		var (_, gunner) = scene.Crew(); var enemy = scene.Enemy(new Vector3(0, 0, 15));
		var (_, leaver) = scene.Crew(100);
		var health = enemy.healthComponent.health; var weapon = Scene.Machine(gunner, "Weapon");
		Press(ref gunner.inputBank.skill3); Press(ref leaver.inputBank.skill3);
		Simulation.Step(1);
		var laser = Assert.IsType<GunnerLaser>(weapon.state);
		Assert.Equal(InterruptPriority.Death, laser.GetMinimumInterruptPriority());
		World.Seconds(1.9f);
		Assert.Equal(health, enemy.healthComponent.health);
		World.Seconds(.5f);
		// The beam end stops near z = 14: the enemy stands at z = 15, and the stub raycast treats
		// bodies as spheres of radius 1.
		Assert.InRange(((Transform)World.Get(laser, "end")).position.z, 13.8f, 14.2f);
		var leaving = (GunnerLaser)Scene.Machine(leaver, "Weapon").state;
		// Pressing interact mid-laser ends the second gunner's laser early and destroys its
		// visual.
		leaver.inputBank.interact.down = true; Simulation.Step(2);
		Assert.IsType<Idle>(Scene.Machine(leaver, "Weapon").state);
		Assert.False((GameObject)World.Get(leaving, "visual"));
		World.Seconds(6);
		Assert.IsType<Idle>(weapon.state);
		Assert.False((GameObject)World.Get(laser, "visual"));
		// The expected damage is 59 to 61 hits of 1.8 × 12, with a 0.1 margin for float rounding.
		Assert.InRange(health - enemy.healthComponent.health, 59 * 1.8f * 12 - .1f, 61 * 1.8f * 12 + .1f);
	}

	[Fact]
	public void OverdriveRefillsAndSpeedsUpForSixSeconds()
	{
		using var scene = new Scene();
		var (_, gunner) = scene.Crew(); var magazine = gunner.skillLocator.primary; var crew = gunner.GetComponent<CrewGunner>();
		var damage = gunner.damage;
		magazine.stock = 30; magazine.rechargeStopwatch = 1;
		Press(ref gunner.inputBank.skill4, 2);
		// Overdrive refills the magazine from 30 to 100 and resets its recharge stopwatch. It
		// raises damage by 10% for 6 s, after which damage returns to the base value.
		Assert.Equal((100, 0f), (magazine.stock, magazine.rechargeStopwatch));
		Assert.True(crew.OverdriveActive);
		Assert.Equal(damage * 1.1f, gunner.damage, 3);
		World.Seconds(6);
		Assert.False(crew.OverdriveActive);
		Assert.Equal(damage, gunner.damage);
	}
}
