/*
 * Registers the plugin and binds the configuration entries that other classes read through static
 * fields. It scales the AH-64 pilot prefab's base speed and health, then installs the flight and
 * gunner-view hooks. Only when the crew option is on at load does it also set up crew content and
 * the lethal-damage ejection hook. Ability validation waits until both the entity-state and body
 * catalogs are available, and OnDestroy disposes the hooks and ability content.
 */
using System;
using AH64.Modules.Characters;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API.Utils;
using RoR2;
using RoR2.Skills;

namespace AH64Crew
{
	/// <summary>
	/// A skill that is never ready and can never execute, so any slot holding it stays blocked.
	/// </summary>
	public sealed class SeatBlockedSkill : SkillDef
	{
		public override bool IsReady(GenericSkill skillSlot) { return false; }
		public override bool CanExecute(GenericSkill skillSlot) { return false; }
	}

	[BepInPlugin(Guid, "AH64 Crew Prototype", Version)]
	[BepInDependency("com.ElleDex.AH64", "1.3.3")]
	[BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency), BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency), BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
	[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
	public sealed class Plugin : BaseUnityPlugin
	{
		/// <summary>
		/// Guid is the plugin id used in BepInPlugin. NetworkCompatibility requires every player to
		/// run this same Version.
		/// </summary>
		public const string Guid = "local.ah64crew", Version = "0.3.1";
		/// <summary>
		/// Static so hooks and content classes can read the current values without a Plugin
		/// reference.
		/// </summary>
		internal static ConfigEntry<bool> Unlimited, CrewEnabled, AutoBoard;
		internal static ConfigEntry<float> MaxRise, FireRate, Damage;
		internal static ManualLogSource Log;
		private FlightHooks hooks;
		private GunnerViewHooks viewHooks;
		private PilotRecoveryHooks recoveryHooks;

		private void Awake()
		{
			Log = Logger;
			Unlimited = Config.Bind("Flight", "Unlimited airtime", true, "Keep altitude hold without draining airtime.");
			// The range limits accepted values to between 12 and 300.
			MaxRise = Config.Bind("Flight", "Maximum climb above hover", 100f, new ConfigDescription("Base climb allowance above resting hover, in world units. Extra jumps still add their normal bonus. Stage boundaries still apply.", new AcceptableValueRange<float>(12f, 300f)));
			// Read only once in Awake, which is why changing it needs a restart.
			CrewEnabled = Config.Bind("Crew", "Enable prototype gunner", true, "Adds the selectable Crew Gunner and a passenger seat. Requires restart.");
			AutoBoard = Config.Bind("Crew", "Automatically board nearby pilot", true, "After exiting, automatically reboard a free allied helicopter within 25 units, with a 10-second grace period. Initial boarding on each stage/spawn always occurs regardless of distance once a pilot is available.");
			FireRate = Config.Bind("Crew", "Gunner rounds per second", 12f, new ConfigDescription("Base fire rate, scaled by the gunner's attack speed.", new AcceptableValueRange<float>(1f, 30f)));
			Damage = Config.Bind("Crew", "Gunner damage coefficient", 0.4f, new ConfigDescription("Damage per round, using the gunner's damage and items.", new AcceptableValueRange<float>(0.1f, 3f)));
			CharacterBody pilot = CharacterBase<AH64.Survivors.AH64Survivor>.instance.bodyPrefab.GetComponent<CharacterBody>();
			// Changes the shared prefab, so every body spawned from it is affected. For example,
			// base health 100 becomes 110.
			pilot.baseMoveSpeed *= 1.1f;
			pilot.baseMaxHealth *= 1.1f;
			Logger.LogInfo("Pilot base stats: speed=" + pilot.baseMoveSpeed + ", health=" + pilot.baseMaxHealth);
			hooks = new FlightHooks();
			viewHooks = new GunnerViewHooks();
			if (CrewEnabled.Value) { new CrewContent().Initialize(); recoveryHooks = new PilotRecoveryHooks(); }
			// Nested waits ensure AbilityValidation.Run starts only after entity states and then
			// bodies are cataloged.
			EntityStateCatalog.availability.CallWhenAvailable(() => BodyCatalog.availability.CallWhenAvailable(AbilityValidation.Run));
			Logger.LogInfo("AH64 Crew 0.3.1 loaded. Prototype: multiplayer playtesting required.");
		}
		/// <summary>
		/// recoveryHooks is null when crew is disabled, which the null-conditional call tolerates.
		/// </summary>
		private void OnDestroy() { recoveryHooks?.Dispose(); hooks?.Dispose(); viewHooks?.Dispose(); AbilityContent.Dispose(); }
	}
}
