// Stand-in for the game's entity states and skills (EntityStates, RoR2.Skills): state machines, skill
// definitions and slots with their overrides and recharge, the Railgunner scope and Titan laser states.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EntityStates
{
	/// <summary>
	/// Entity states, state machines, skill definitions and skill slots reduced to what the host
	/// needs: a machine swaps states on fixed frames, a slot picks its skill from overrides and
	/// recharges its stock, and the Railgunner and Titan states carry fields and the scope overlay.
	/// </summary>
	public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

	public struct SerializableEntityStateType
	{
		public Type stateType { get; set; }
		public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
	}

	public class EntityState
	{
		public EntityStateMachine outer;
		public float fixedAge, age;
		protected GameObject gameObject => outer.gameObject;
		protected Transform transform => outer.transform;
		/// <summary>
		/// Always true in this stub, whereas the game checks network authority, so every state here
		/// acts as the authority.
		/// </summary>
		protected bool isAuthority => true;
		protected CharacterBody characterBody => GetComponent<CharacterBody>();
		protected HealthComponent healthComponent => GetComponent<HealthComponent>();
		protected InputBankTest inputBank => GetComponent<InputBankTest>();
		protected SkillLocator skillLocator => GetComponent<SkillLocator>();
		protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
		protected CameraTargetParams cameraTargetParams => GetComponent<CameraTargetParams>();
		protected T GetComponent<T>() => outer.GetComponent<T>();
		public virtual void OnEnter() { }
		public virtual void OnExit() { }
		public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
		public virtual void Update() => age += Time.deltaTime;
		public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
	}

	public class Idle : EntityState { }

	public class BaseState : EntityState
	{
		protected float attackSpeedStat = 1, damageStat, critStat;
		public override void OnEnter()
		{
			base.OnEnter();
			if (!characterBody) return;
			attackSpeedStat = characterBody.attackSpeed; damageStat = characterBody.damage; critStat = characterBody.crit;
		}
		protected bool RollCrit() => Util.CheckRoll(critStat);
	}

	public class BaseSkillState : BaseState { }

	// The Body machine's main state: a slot runs while its button is down, on a fresh press only if its
	// skill must be pressed.
	public class GenericCharacterMain : BaseState
	{
		/// <summary>
		/// Only fires skills here; the game's main state also drives movement, jumping, sprinting
		/// and aiming.
		/// </summary>
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!isAuthority || !inputBank || !skillLocator) return;
			Run(skillLocator.primary, inputBank.skill1); Run(skillLocator.secondary, inputBank.skill2);
			Run(skillLocator.utility, inputBank.skill3); Run(skillLocator.special, inputBank.skill4);
		}
		static void Run(GenericSkill slot, InputBankTest.ButtonState button)
		{
			if (slot && slot.skillDef && button.down && (!slot.skillDef.mustKeyPress || button.justPressed)) slot.ExecuteIfReady();
		}
	}

	// A fresh interact press leaves the seat.
	public class GenericCharacterVehicleSeated : BaseState
	{
		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (isAuthority && inputBank && inputBank.interact.justPressed && characterBody.currentVehicle)
				characterBody.currentVehicle.EjectPassenger(gameObject);
		}
	}
}

namespace EntityStates.Railgunner.Scope
{
	public class BaseScopeState : BaseSkillState
	{
		public GameObject scopeOverlayPrefab, crosshairOverridePrefab;
		public CharacterCameraParams cameraParams;
		public float cameraOverridePriority;
		GameObject overlay;
		CameraTargetParams.CameraParamsOverrideHandle handle;

		public override void OnEnter()
		{
			base.OnEnter();
			if (scopeOverlayPrefab) overlay = Object.Instantiate(scopeOverlayPrefab);
			if (characterBody) characterBody.crosshairOverride = crosshairOverridePrefab;
		}
		protected void SetScopeAlpha(float alpha) { var group = overlay ? overlay.GetComponent<CanvasGroup>() : null; if (group) group.alpha = alpha; }
		protected void StartScopeParamsOverride(float transitionDuration)
		{
			if (cameraTargetParams && !handle.isValid)
				handle = cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = cameraParams.data, priority = cameraOverridePriority }, transitionDuration);
		}
		protected void EndScopeParamsOverride(float transitionDuration)
		{
			if (handle.isValid && cameraTargetParams) cameraTargetParams.RemoveParamsOverride(handle, transitionDuration);
			handle = default;
		}
		public override void OnExit()
		{
			EndScopeParamsOverride(0);
			if (overlay) Object.Destroy(overlay);
			if (characterBody && characterBody.crosshairOverride == crosshairOverridePrefab) characterBody.crosshairOverride = null;
			base.OnExit();
		}
	}

	public class ActiveScopeHeavy : BaseScopeState { }
}

namespace EntityStates.TitanMonster
{
	public class ChargeMegaLaser : BaseState
	{
		public static string chargeAttackSoundString = "Play_titanboss_shift_charge";
		public GameObject effectPrefab;
	}

	public class FireMegaLaser : BaseState
	{
		public static string playAttackSoundString = "Play_titanboss_shift_shoot", playLoopSoundString = "Play_titanboss_R_laser_loop", stopLoopSoundString = "Stop_titanboss_R_laser_loop";
		public GameObject laserPrefab, hitEffectPrefab;
	}
}

namespace RoR2
{
	using EntityStates;

	public class EntityStateMachine : MonoBehaviour
	{
		public string customName;
		public SerializableEntityStateType initialStateType, mainStateType;
		public EntityState state { get; private set; }
		EntityState nextState;

		void Start() { if (state == null && nextState == null) SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType)); }
		// The next state is entered on the next fixed frame.
		void FixedUpdate() { if (nextState != null) SetState(nextState); state?.FixedUpdate(); }
		void Update() => state?.Update();
		void OnDestroy() => state?.OnExit();
		void SetState(EntityState newState)
		{
			nextState = null;
			state?.OnExit();
			state = newState; newState.outer = this;
			newState.OnEnter();
		}
		public void SetNextState(EntityState newState) { newState.outer = this; nextState = newState; }
		public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType));
		public bool CanInterruptState(InterruptPriority priority) { var s = nextState ?? state; return s == null || s.GetMinimumInterruptPriority() <= priority; }
		public bool SetInterruptState(EntityState newState, InterruptPriority priority)
		{
			if (!CanInterruptState(priority)) return false;
			SetNextState(newState);
			return true;
		}
		internal static EntityStateMachine FindByCustomName(GameObject go, string name) => go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name);
	}

	public class SkillLocator : MonoBehaviour
	{
		public GenericSkill primary, secondary, utility, special;
	}

	public class GenericSkill : MonoBehaviour
	{
		public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }
		private SkillFamily _skillFamily;
		public int stock;
		public float rechargeStopwatch;
		readonly List<(object source, SkillDef skill, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();
		public SkillFamily skillFamily => _skillFamily;
		/// <summary>
		/// Takes the first variant, while the game uses the family's default variant index.
		/// </summary>
		public SkillDef baseSkill => _skillFamily ? _skillFamily.variants[0].skillDef : null;
		public SkillDef skillDef { get; private set; }
		/// <summary>
		/// Ignores bonus stock from the body, which the game adds to the base maximum.
		/// </summary>
		public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
		public CharacterBody characterBody => GetComponent<CharacterBody>();
		public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

		void Awake() => Assign();
		void FixedUpdate() { if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime); }
		public bool ExecuteIfReady()
		{
			if (!skillDef || !skillDef.CanExecute(this)) return false;
			skillDef.OnExecute(this);
			return true;
		}
		// The highest priority wins; a newly assigned skill starts full if it restocks on assign, else empty.
		public void SetSkillOverride(object source, SkillDef skill, SkillOverridePriority priority) { overrides.Add((source, skill, priority)); Assign(); }
		public void UnsetSkillOverride(object source, SkillDef skill, SkillOverridePriority priority)
		{
			var at = overrides.FindIndex(o => o.source == source && o.skill == skill && o.priority == priority);
			if (at >= 0) overrides.RemoveAt(at);
			Assign();
		}
		void Assign()
		{
			var next = overrides.Count == 0 ? baseSkill : overrides.OrderBy(o => o.priority).Last().skill;
			if (next == skillDef) return;
			skillDef = next;
			stock = next && next.fullRestockOnAssign ? maxStock : 0;
			rechargeStopwatch = 0;
		}
		/// <summary>
		/// Returns the base interval without the body's cooldown reductions that the game applies.
		/// </summary>
		public float GetFinalRechargeInterval() => skillDef ? skillDef.baseRechargeInterval : 0;
		internal void RunRecharge(float dt)
		{
			if (stock >= maxStock) return;
			rechargeStopwatch += skillDef.attackSpeedBuffsRestockSpeed ? dt * (1 + (characterBody.attackSpeed - 1) * skillDef.attackSpeedBuffsRestockSpeed_Multiplier) : dt;
			if (rechargeStopwatch < GetFinalRechargeInterval()) return;
			stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
			rechargeStopwatch -= GetFinalRechargeInterval();
		}
	}

	public class ViewablesCatalog
	{
		public class Node
		{
			public readonly string name;
			public Node(string name, bool isFolder, Node parent = null) { this.name = name; }
		}
	}
}

namespace RoR2.Skills
{
	using EntityStates;

	public class SkillDef : ScriptableObject
	{
		public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName = "Weapon";
		public Sprite icon;
		public SerializableEntityStateType activationState;
		public InterruptPriority interruptPriority = InterruptPriority.Any;
		public float baseRechargeInterval = 1, attackSpeedBuffsRestockSpeed_Multiplier = 1;
		public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
		public bool fullRestockOnAssign = true, mustKeyPress, resetCooldownTimerOnUse, attackSpeedBuffsRestockSpeed, cancelSprintingOnActivation = true, canceledFromSprinting, autoHandleLuminousShot = true;

		public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
		public virtual bool CanExecute(GenericSkill skillSlot) => IsReady(skillSlot) && skillSlot.stateMachine && skillSlot.stateMachine.CanInterruptState(interruptPriority);
		// Enters the state, takes the stock, and resets the timer if the skill says so.
		public virtual void OnExecute(GenericSkill skillSlot)
		{
			// cancelSprintingOnActivation is not read here, whereas the game ends sprinting on
			// activation when it is set.
			skillSlot.stateMachine.SetInterruptState(EntityStateCatalog.InstantiateState(activationState.stateType), interruptPriority);
			skillSlot.stock -= stockToConsume;
			if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0;
		}
		public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) => skillSlot.RunRecharge(deltaTime);
	}

	public class SkillFamily : ScriptableObject
	{
		public struct Variant
		{
			public SkillDef skillDef;
			public ViewablesCatalog.Node viewableNode;
		}
		public Variant[] variants = new Variant[0];
	}
}
