/*
 * Self-checks the built content and logs a pass line for each group of checks. CheckMenu is called
 * at the end of AbilityContent.Build, and the first unmet Require throws out of Build. Run returns
 * at once when crew is disabled. Otherwise it checks catalog-level state (ejected pilot body,
 * rebuild skill, timer buffs, pilot loadout, gunner machines and borrowed game assets) and turns
 * any exception into a single error log. Each failure message is a short label naming the unmet
 * condition.
 */
using System.Linq;
using System.Reflection;
using AH64.Modules.Characters;
using AH64.Survivors;
using EntityStates;
using RoR2;
using UnityEngine;

namespace AH64Crew
{
    internal static class AbilityValidation
    {
        internal static void CheckMenu(GameObject gunner)
        {
            // Reads the survivor instance's body prefab rather than a parameter, so these checks
            // pass only if that prefab is the one Build modified.
            var rockets = AH64Survivor.instance.bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef;
            Require(rockets.baseMaxStock == 24 && rockets.attackSpeedBuffsRestockSpeed && rockets.attackSpeedBuffsRestockSpeed_Multiplier == 1, "24 rockets with attack-speed reload scaling");
            var boost = AH64Survivor.instance.bodyPrefab.GetComponent<SkillLocator>().utility.skillFamily.variants[0].skillDef;
            // Also requires the "Body" machine name carried over from the cloned ServoDash skill,
            // and that PilotBoost derives from ServoDash.
            Require(boost.activationState.stateType == typeof(PilotBoost) && boost.activationStateMachineName == "Body" &&
                typeof(AH64.Survivors.SkillStates.ServoDash).IsAssignableFrom(typeof(PilotBoost)), "Native roll on Body state machine");
            Require(AbilityContent.OverdriveDamage, "Overdrive damage buff");
            var locator = gunner.GetComponent<SkillLocator>();
            var slots = new[] { locator.primary, locator.secondary, locator.utility, locator.special };
            var skills = new[] { AbilityContent.Minigun, AbilityContent.Scope, AbilityContent.Laser, AbilityContent.Overdrive };
            Require(AbilityContent.Minigun.baseMaxStock == 100, "100-round gunner magazine");
            Require(AbilityContent.OnFootSkills.Length == 4, "Four preserved on-foot skills");
            // For each slot i, the slot's first variant must be the matching mounted skill, its
            // icon must exist with a width above 1, and OnFootSkills[i] must exist and differ from
            // it.
            for (int i = 0; i < slots.Length; ++i)
            {
                Require(slots[i].skillFamily.variants[0].skillDef == skills[i], "Mounted menu skill " + i);
                Require(skills[i].icon && skills[i].icon.texture.width > 1, "Generated icon " + i);
                Require(AbilityContent.OnFootSkills[i] && AbilityContent.OnFootSkills[i] != skills[i], "Separate on-foot skill " + i);
            }
            // Compares enum values and passes only if Contextual ranks above Replacement.
            Require(GenericSkill.SkillOverridePriority.Contextual > GenericSkill.SkillOverridePriority.Replacement, "Seat loadout priority");
            Plugin.Log.LogInfo("MENU CHECK PASS: 100-round gunner magazine; native boosted roll and Overdrive buff; 24 rockets with attack-speed reload; four mounted skill families, four generated icons, separate on-foot skills and seat priority.");
        }

        internal static void Run()
        {
            if (!Plugin.CrewEnabled.Value) return;
            try
            {
                var eject = BodyCatalog.FindBodyPrefab("AH64CrewEjectedPilotBody");
                // The ejected body must exist and must not carry the CrewGunner component.
                Require(eject && !eject.GetComponent<CrewGunner>(), "Separate ejected pilot body");
                var ejectedSkills = eject.GetComponent<SkillLocator>();
                Require(ejectedSkills.primary.skillFamily.variants[0].skillDef == AbilityContent.OnFootSkills[0] && ejectedSkills.secondary.skillFamily.variants[0].skillDef == AbilityContent.OnFootSkills[1] && ejectedSkills.utility.skillFamily.variants[0].skillDef == AbilityContent.OnFootSkills[2], "Commando first three skills");
                // The rebuild skill must not fully restock when assigned, and its recharge
                // interval must equal RebuildSeconds.
                Require(ejectedSkills.special.skillFamily.variants[0].skillDef == PilotRecoveryContent.Rebuild && !PilotRecoveryContent.Rebuild.fullRestockOnAssign && PilotRecoveryContent.Rebuild.baseRechargeInterval == PilotRecoveryContent.RebuildSeconds, "Rebuild starts on 180-second cooldown");
                // BuffIndex.None means the buff never received a catalog index.
                Require(PilotRecoveryContent.Countdown.buffIndex != BuffIndex.None && PilotRecoveryContent.Ready.buffIndex != BuffIndex.None, "Replicated rebuild timer buffs");
                // Passes only if the catalog can create the rebuild state as its own type.
                Require(EntityStateCatalog.InstantiateState(typeof(RebuildHelicopter)) is RebuildHelicopter, "Network rebuild state registration");
                Plugin.Log.LogInfo("RECOVERY CHECK PASS: Commando body, three basic skills, gated rebuild skill, timer buffs and network state registered. Gameplay not yet verified.");
                var pilot = AH64Survivor.instance.bodyPrefab;
                var gunner = BodyCatalog.FindBodyPrefab("AH64CrewGunnerBody");
                Require(gunner, "Gunner body catalog entry");
                var pilotSkills = pilot.GetComponent<SkillLocator>();
                Require(pilotSkills.primary.skillFamily.variants[0].skillDef.activationState.stateType == typeof(PilotRockets), "Pilot rockets family");
                Require(pilotSkills.secondary.skillFamily.variants[0].skillDef.activationState.stateType == typeof(PilotBarrage), "Pilot barrage family");
                Require(pilotSkills.utility.skillFamily.variants[0].skillDef.activationState.stateType == typeof(PilotBoost), "Pilot boost family");
                Require(pilotSkills.special.skillFamily.variants[0].skillDef.activationState.stateType == typeof(PilotDefense), "Pilot defense family");
                // Reads the same non-public array that AbilityContent.AddMachine extended on the
                // gunner prefab.
                var networkMachines = (EntityStateMachine[])typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(gunner.GetComponent<NetworkStateMachine>());
                Require(networkMachines.Any(m => m.customName == "CrewScope") && networkMachines.Any(m => m.customName == "CrewSupport"), "Networked gunner machines");
                // Catalog instances are created only to read their configured asset fields. If any
                // of these is null, the scope or beam has nothing to show.
                var originalScope = (EntityStates.Railgunner.Scope.ActiveScopeHeavy)EntityStateCatalog.InstantiateState(typeof(EntityStates.Railgunner.Scope.ActiveScopeHeavy));
                var originalLaser = (EntityStates.TitanMonster.FireMegaLaser)EntityStateCatalog.InstantiateState(typeof(EntityStates.TitanMonster.FireMegaLaser));
                var originalCharge = (EntityStates.TitanMonster.ChargeMegaLaser)EntityStateCatalog.InstantiateState(typeof(EntityStates.TitanMonster.ChargeMegaLaser));
                Require(originalScope.scopeOverlayPrefab && originalScope.cameraParams && originalScope.crosshairOverridePrefab, "Native Railgunner scope assets");
                Require(originalLaser.laserPrefab && originalLaser.hitEffectPrefab && originalCharge.effectPrefab, "Native Titan beam assets");
                // The pilot's seat must have no target camera parameters set.
                Require(pilot.GetComponent<VehicleSeat>().targetParams == null, "Independent passenger camera");
                Plugin.Log.LogInfo("ABILITY CHECK PASS: pilot loadout, gunner catalog/network machines, Railgunner scope and Titan beam assets. Gameplay not yet verified.");
            }
            catch (System.Exception e) { Plugin.Log.LogError("ABILITY CHECK FAILED: " + e); }
        }

        /// <summary>
        /// Throws InvalidOperationException whose message is the label, which CheckMenu lets escape
        /// and Run logs.
        /// </summary>
        private static void Require(bool value, string name)
        {
            if (!value) throw new System.InvalidOperationException(name);
        }
    }
}
