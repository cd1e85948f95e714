// Stand-in for the AH-64 mod (namespace AH64, GUID com.ElleDex.AH64, version 1.3.3) that the plug-in
// extends: its plug-in, survivor and body prefab, hover flight with airtime, airtime gauge, chin turret,
// playtest setting and skill states. Plain invented numbers; not the mod's code.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AH64.Modules.Characters;
using AH64.Survivors;
using AH64.Survivors.Components;
using AH64.Survivors.SkillStates;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace AH64
{
	[BepInPlugin("com.ElleDex.AH64", "AH64", "1.3.3")]
	public sealed class AH64Plugin : BaseUnityPlugin
	{
		void Awake()
		{
			AH64Survivor.instance = new AH64Survivor();
			ContentManager.collectContentPackProviders += add => add(AH64Survivor.instance);
			Logger.LogInfo("AH-64 survivor loaded.");
		}
	}
}

namespace AH64.Modules.Characters
{
	public abstract class CharacterBase<T> where T : CharacterBase<T>
	{
		public static T instance;
		public GameObject bodyPrefab;
	}
}

namespace AH64.Survivors
{
	internal static class AH64PlaytestConfig
	{
		static bool classicAltitude = true;
		/// <summary>Playtest setting: the held altitude is not kept.</summary>
		internal static bool ClassicAltitude { [MethodImpl(MethodImplOptions.NoInlining)] get => classicAltitude; }
	}

	// Builds the body prefab and hands it, its skills and states to the game's content.
	public sealed class AH64Survivor : CharacterBase<AH64Survivor>, IContentPackProvider
	{
		public string identifier => "com.ElleDex.AH64";
		public AH64Survivor()
		{
			var rockets = GameAssets.Skill("AH64RocketPods", typeof(FireRocketPods));
			// The rocket state takes its charge itself.
			rockets.baseMaxStock = 12; rockets.stockToConsume = 0;
			var dash = GameAssets.Skill("AH64ServoDash", typeof(ServoDash), "Body");
			dash.baseRechargeInterval = 5; dash.mustKeyPress = true;
			var longbow = GameAssets.Skill("AH64PaintLongbow", typeof(PaintLongbow));
			longbow.baseRechargeInterval = 10; longbow.mustKeyPress = true;
			bodyPrefab = GameAssets.Body("AH64Body", 10, 300, new[]
			{
				new[] { GameAssets.Skill("AH64ChainGun", typeof(Idle)) }, new[] { rockets }, new[] { dash },
				new[] { GameAssets.Skill("AH64Hellfire", typeof(Idle)), longbow },
			});
			bodyPrefab.AddComponent<CanvasGroup>();
			bodyPrefab.GetComponent<CameraTargetParams>().cameraParams = GameAssets.CameraParams(90);
			bodyPrefab.AddComponent<AH64HoverController>(); bodyPrefab.AddComponent<AH64AirtimeGauge>(); bodyPrefab.AddComponent<AH64ChinTurret>();
		}
		public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
		public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
		{
			args.output.bodyPrefabs.Add(new[] { bodyPrefab });
			args.output.entityStateTypes.Add(new[] { typeof(FireRocketPods), typeof(PaintLongbow), typeof(ServoDash) });
			yield break;
		}
		public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
	}
}

namespace AH64.Survivors.Components
{
	// Flight: an outside launch skips hover until it lands; airtime drains while climbing and locks the
	// climb at zero; the climb stops at GetMaxRise above the probed ground; level flight keeps the held
	// altitude unless ClassicAltitude, which sinks slowly.
	public sealed class AH64HoverController : MonoBehaviour
	{
		const float ClimbSpeed = 12, SinkSpeed = 2;
		bool climbLocked, holdingAltitude, externalLaunchActive, lastDisableAirControl, pilotAltitudeValid, hasAnchor;
		float externalLaunchAge, pilotAltitude, anchorGroundY;
		CharacterMotor motor;
		CharacterBody body;
		public float Airtime { get; private set; }

		void Awake() { motor = GetComponent<CharacterMotor>(); body = GetComponent<CharacterBody>(); Airtime = GetAirtimeBudget(); }
		void FixedUpdate()
		{
			if (!body.healthComponent.alive || UpdateExternalLaunch(Time.fixedDeltaTime)) return;
			ApplyHover(body.inputBank.jump.down, body.inputBank.sprint.down, Time.fixedDeltaTime);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		float FeetY() => transform.position.y + motor.capsuleYOffset - motor.capsuleHeight / 2;
		[MethodImpl(MethodImplOptions.NoInlining)]
		bool UpdateExternalLaunch(float dt)
		{
			var airControlOff = motor.disableAirControlUntilCollision;
			if (airControlOff && !lastDisableAirControl && motor.velocity.y > 0) { externalLaunchActive = true; externalLaunchAge = 0; }
			lastDisableAirControl = airControlOff;
			if (externalLaunchActive) { externalLaunchAge += dt; if (motor.isGrounded) externalLaunchActive = false; }
			return externalLaunchActive;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		float GetMaxRise() => 40;
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal float GetAirtimeBudget() => 3;
		[MethodImpl(MethodImplOptions.NoInlining)]
		void UpdateAirtime(bool jump, float dt)
		{
			if (motor.isGrounded) { Airtime = GetAirtimeBudget(); climbLocked = false; return; }
			if (!jump || climbLocked) return;
			Airtime = Mathf.Max(0, Airtime - dt);
			climbLocked = Airtime <= 0;
		}
		// Height of the feet over world ground, -1 when there is none.
		[MethodImpl(MethodImplOptions.NoInlining)]
		float ProbeGround()
		{
			var p = transform.position;
			return Physics.Raycast(new Vector3(p.x, FeetY() + .5f, p.z), Vector3.down, out var hit, 4096, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.distance - .5f : -1;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void ApplyHover(bool jump, bool descend, float dt)
		{
			UpdateAirtime(jump, dt);
			var height = ProbeGround();
			// Nothing below to hover over: the motor's gravity takes the helicopter.
			if (height < 0) return;
			var feet = FeetY();
			float vy;
			if (jump && !climbLocked) vy = Mathf.Min(ClimbSpeed, (GetMaxRise() - height) / dt);
			else if (descend) vy = -ClimbSpeed;
			else if (holdingAltitude && pilotAltitudeValid && !AH64PlaytestConfig.ClassicAltitude) vy = (pilotAltitude - feet) / dt;
			else vy = -SinkSpeed;
			if (jump || descend) { pilotAltitude = feet + vy * dt; pilotAltitudeValid = holdingAltitude = true; }
			if (hasAnchor) anchorGroundY = Mathf.Min(anchorGroundY, feet - height);
			var v = motor.velocity; v.y = 0; motor.velocity = v;
			var move = motor.moveDirection; move.y = vy; motor.moveDirection = move;
		}
	}

	public sealed class AH64AirtimeGauge : MonoBehaviour
	{
		CanvasGroup group;
		AH64HoverController hover;
		public float fill;
		void Awake() { group = GetComponent<CanvasGroup>(); hover = GetComponent<AH64HoverController>(); }
		// Shows the gauge with the airtime left.
		[MethodImpl(MethodImplOptions.NoInlining)]
		void Update() { group.alpha = 1; fill = hover.Airtime / hover.GetAirtimeBudget(); }
	}

	public sealed class AH64ChinTurret : MonoBehaviour
	{
		InputBankTest inputBank;
		public Vector3 aimDirection;
		void Awake() => inputBank = GetComponent<InputBankTest>();
		// Aims where its input bank aims.
		void Update() { if (inputBank) aimDirection = inputBank.aimDirection; }
	}
}

namespace AH64.Survivors.SkillStates
{
	// Fires one rocket from the secondary slot, taking a charge from it.
	public class FireRocketPods : BaseSkillState
	{
		public override void OnEnter()
		{
			base.OnEnter();
			var pods = GetComponent<SkillLocator>().secondary;
			pods.stock -= 1;
			var aim = inputBank.GetAimRay();
			new BulletAttack { owner = gameObject, origin = aim.origin, aimVector = aim.direction, damage = damageStat * 3, maxDistance = 300, hitMask = LayerIndex.CommonMasks.bullet, stopperMask = LayerIndex.CommonMasks.bullet }.Fire();
		}
		public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= .25f) outer.SetNextStateToMain(); }
	}

	// Holding the special locks the enemy under the aim every half second; releasing it fires a missile per lock.
	public class PaintLongbow : BaseSkillState
	{
		readonly List<CharacterBody> locks = new List<CharacterBody>();
		float nextLock;
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (inputBank.skill4.down)
			{
				if (fixedAge < nextLock || !Physics.Raycast(inputBank.GetAimRay(), out var hit, 300, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore)) return;
				var target = hit.transform ? hit.transform.GetComponent<CharacterBody>() : null;
				if (target && target.teamComponent.teamIndex != characterBody.teamComponent.teamIndex) { locks.Add(target); nextLock = fixedAge + .5f; }
				return;
			}
			foreach (var target in locks)
				if (target) target.healthComponent.TakeDamage(new DamageInfo { attacker = gameObject, damage = damageStat * 2, position = target.transform.position });
			outer.SetNextStateToMain();
		}
	}

	// A short roll along the aim.
	public class ServoDash : BaseSkillState
	{
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			transform.position += inputBank.aimDirection * 20 * Time.fixedDeltaTime;
			if (fixedAge >= .5f) outer.SetNextStateToMain();
		}
	}
}
