/*
 * Builds the crew mod's skills and buffs and installs them on the pilot and gunner body prefabs.
 * Build first creates three non-stacking buffs and hooks their stat bonuses. It then adds extra
 * entity state machines to both prefabs, clones three of the pilot's existing skills with new
 * states and creates the rest fresh. Finally it replaces every skill slot's family with a
 * single-variant family. The gunner's original default skills are captured into OnFootSkills
 * before their slots are replaced, so the order of steps inside Build matters. Dispose removes the
 * stat hook again.
 */
using System;
using System.Linq;
using System.Reflection;
using AH64.Modules.Characters;
using AH64.Survivors;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace AH64Crew
{
    internal static class AbilityContent
    {
        /// <summary>
        /// Null until Build runs; AbilityValidation reads them to confirm the gunner menu and the
        /// Overdrive buff.
        /// </summary>
        internal static SkillDef Minigun, Scope, Laser, Overdrive;
        internal static BuffDef Boost, Defense, OverdriveDamage;
        /// <summary>
        /// The gunner's default skills from before Build swapped the families, in primary,
        /// secondary, utility, special order, so index i matches slot i and the mounted skill at
        /// the same index.
        /// </summary>
        internal static SkillDef[] OnFootSkills;

        internal static void Build(ContentPack pack, GameObject pilot, GameObject gunner)
        {
            Boost = Buff("AH64CrewBoost", new Color(.2f, .8f, 1));
            Defense = Buff("AH64CrewDefense", new Color(.3f, 1, .4f));
            OverdriveDamage = Buff("AH64CrewOverdriveDamage", new Color(1, .75f, .2f));
            // Registering the buffs in the content pack puts them into the buff catalog, which
            // gives them indices that HasBuff can test in Stats.
            pack.buffDefs.Add(new[] { Boost, Defense, OverdriveDamage });
            // Stats is a static method, so Dispose can remove exactly the same delegate that is
            // added here.
            RecalculateStatsAPI.GetStatCoefficients += Stats;

            // Adds "CrewSupport" to the pilot and "CrewScope" plus "CrewSupport" to the gunner;
            // skills that name these machines run on them independently of the "Weapon" and "Body"
            // machines.
            AddMachine(pilot, "CrewSupport"); AddMachine(gunner, "CrewScope"); AddMachine(gunner, "CrewSupport");
            var pilotSkills = pilot.GetComponent<SkillLocator>(); var gunnerSkills = gunner.GetComponent<SkillLocator>();
            // Must run before the gunner's SetFamily calls below, because afterwards variants[0]
            // of each slot is the new mounted skill.
            OnFootSkills = new[] { gunnerSkills.primary, gunnerSkills.secondary, gunnerSkills.utility, gunnerSkills.special }.Select(slot =>
                    slot.skillFamily.variants[0].skillDef).ToArray();
            // Instantiate copies the pilot's stock secondary, so fields not set here, such as its
            // icon and machine name, carry over. The source slot is still unreplaced at this
            // point, because the pilot families are swapped only further down.
            var rockets = UnityEngine.Object.Instantiate(pilotSkills.secondary.skillFamily.variants[0].skillDef);
            Name(rockets, "CrewRocketPods", "Rocket Pods", "Hold <style=cIsUtility>Primary</style> to fire explosive, unguided rockets from the wing pods. <style=cIsUtility>24 rocket charges.</style> Reload speed increases with <style=cIsDamage>attack speed</style>. Aim ahead of moving enemies and use the explosions to hit clustered targets.");
            rockets.activationState = new SerializableEntityStateType(typeof(PilotRockets));
            // CheckMenu later requires these exact values: 24 charges and restock scaling with
            // attack speed at multiplier 1.
            rockets.baseMaxStock = 24; rockets.attackSpeedBuffsRestockSpeed = true; rockets.attackSpeedBuffsRestockSpeed_Multiplier = 1;
            // Picks the variant whose state is PaintLongbow rather than variants[0]; First throws
            // if there is none, which aborts Build.
            var barrage = UnityEngine.Object.Instantiate(pilotSkills.special.skillFamily.variants.First(
                v => v.skillDef.activationState.stateType == typeof(AH64.Survivors.SkillStates.PaintLongbow)).skillDef);
            Name(barrage, "CrewMissileBarrage", "Lock-On Barrage", "Hold <style=cIsUtility>Secondary</style> and aim at enemies to acquire locks. Release to launch <style=cIsDamage>homing missiles</style> at the marked targets. Stack multiple locks on one enemy for focused damage.");
            barrage.activationState = new SerializableEntityStateType(typeof(PilotBarrage));
            var boost = UnityEngine.Object.Instantiate(pilotSkills.utility.skillFamily.variants.First(
                v => v.skillDef.activationState.stateType == typeof(AH64.Survivors.SkillStates.ServoDash)).skillDef);
            Name(boost, "CrewFlightBoost", "Boosted Evasive Roll", "Perform the AH-64's evasive barrel roll with its flares and brief protection. Gain <style=cIsUtility>+100% movement speed</style> and faster climbing and descent for <style=cIsUtility>3 seconds</style>. <style=cSub>Base cooldown: 8 seconds.</style>");
            boost.activationState = new SerializableEntityStateType(typeof(PilotBoost));
            // Replaces the cloned recharge interval with 8 seconds, matching the description text.
            boost.baseRechargeInterval = 8;
            // Borrows the icon of the pilot special's default variant, which is read before that
            // slot is replaced on the next line.
            var defense = Skill<SkillDef, PilotDefense>("CrewCountermeasures", "Defensive Countermeasures", "Immediately gain <style=cIsHealing>barrier equal to 30% of maximum health and shields</style>. Gain <style=cIsHealing>100 armor</style> for <style=cIsUtility>5 seconds</style>. Barrier decays normally. <style=cSub>Base cooldown: 18 seconds.</style>", "CrewSupport", 18,
                pilotSkills.special.skillFamily.variants[0].skillDef.icon);
            // Each pilot slot ends up with a one-variant family, so these skills replace the
            // pilot's original choices rather than joining them.
            SetFamily(pack, pilotSkills.primary, rockets); SetFamily(pack, pilotSkills.secondary, barrage); SetFamily(pack, pilotSkills.utility, boost); SetFamily(pack, pilotSkills.special, defense);

            // Invariant culture keeps a period as the decimal separator. For example, FireRate
            // 12.5 and Damage 0.35 render as "12.5 rounds per second" and "35% damage".
            Minigun = Skill<MagazineSkillDef, GunnerShot>("CrewMinigun", "Minigun",
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "Hold to fire the mounted minigun at <style=cIsDamage>{0:0.#} rounds per second</style> for <style=cIsDamage>{1:0.#}% damage per round</style>. Attack speed increases fire rate. <style=cIsUtility>100-round magazine</style>; reloads automatically when empty in <style=cIsUtility>2.5 seconds</style>. Scoped weak-point hits critically strike.",
                    Plugin.FireRate.Value, Plugin.Damage.Value * 100), "Weapon", 2.5f, AbilityIcons.Load("minigun"));
            // With stockToConsume 0, activating the skill spends no stock. With mustKeyPress false
            // it fires again while held, and each use restarts the 2.5-second recharge timer.
            Minigun.baseMaxStock = 100; Minigun.stockToConsume = 0; Minigun.mustKeyPress = false; Minigun.resetCooldownTimerOnUse = true; Minigun.autoHandleLuminousShot = false;
            // Has cooldown 0, and with stockToConsume 0 set below, holding or re-pressing the
            // scope never waits on charges.
            Scope = Skill<SkillDef, GunnerScope>("CrewScope", "Weak-Point Scope",
                "Hold to zoom into a <style=cIsUtility>precision targeting scope</style> and reveal enemy weak points. Minigun hits on highlighted weak points <style=cIsDamage>critically strike</style>. Release to return to third-person aim. <style=cSub>No cooldown.</style>", "CrewScope", 0, AbilityIcons.Load("scope"));
            Scope.stockToConsume = 0; Scope.mustKeyPress = false;
            Laser = Skill<SkillDef, GunnerLaser>("CrewTitanLaser", "Titan Laser",
                "Charge for <style=cIsUtility>2 seconds</style>, then aim a continuous Stone Titan beam for <style=cIsUtility>6 seconds</style>, dealing <style=cIsDamage>1800% damage per second</style>. Minigun fire pauses during the attack. <style=cSub>Base cooldown: 12 seconds.</style>", "Weapon", 12,
                AbilityIcons.Load("laser"));
            // Checks activation at PrioritySkill instead of Skill, so the laser can interrupt
            // states on the Weapon machine that would block an ordinary Skill-priority activation.
            Laser.interruptPriority = InterruptPriority.PrioritySkill;
            Overdrive = Skill<SkillDef, GunnerOverdrive>("CrewAmmoOverdrive", "Ammo Overdrive",
                "Instantly <style=cIsUtility>refill the minigun magazine</style>. For <style=cIsUtility>6 seconds</style>, gain <style=cIsDamage>+10% damage</style> in addition to <style=cIsDamage>50% faster minigun fire</style>, and consume <style=cIsUtility>no ammunition</style>. Can refill during reload. <style=cSub>Base cooldown: 18 seconds.</style>", "CrewSupport", 18, AbilityIcons.Load("overdrive"));
            SetFamily(pack, gunnerSkills.primary, Minigun); SetFamily(pack, gunnerSkills.secondary, Scope); SetFamily(pack, gunnerSkills.utility, Laser); SetFamily(pack, gunnerSkills.special, Overdrive);
            // Runs after every family swap, because it reads the slots together with the static
            // skill fields.
            AbilityValidation.CheckMenu(gunner);
            pack.skillDefs.Add(new[] { rockets, barrage, boost, defense, Minigun, Scope, Laser, Overdrive });
            // Registers each custom state type so the entity state catalog can create it.
            pack.entityStateTypes.Add(new[] { typeof(PilotRockets), typeof(PilotBarrage), typeof(PilotBoost), typeof(PilotDefense), typeof(GunnerShot), typeof(GunnerScope), typeof(GunnerLaser), typeof(GunnerOverdrive) });
        }

        /// <summary>
        /// With canStack false, reapplying a buff keeps a single stack, so Stats adds each bonus at
        /// most once.
        /// </summary>
        private static BuffDef Buff(string name, Color color)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name; b.buffColor = color; b.canStack = false; return b;
        }

        /// <summary>
        /// Boost adds 1 to moveSpeedMultAdd (+100% speed), Defense adds 100 flat armor, and
        /// OverdriveDamage adds 0.1 to damageMultAdd (+10% damage). Each def is tested first, so a
        /// missing def is skipped rather than queried.
        /// </summary>
        private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (Boost && body.HasBuff(Boost)) ++args.moveSpeedMultAdd;
            if (Defense && body.HasBuff(Defense)) args.armorAdd += 100;
            if (OverdriveDamage && body.HasBuff(OverdriveDamage)) args.damageMultAdd += .1f;
        }

        /// <summary>
        /// Removes only the stat hook; the buff and skill defs stay referenced in the static
        /// fields.
        /// </summary>
        internal static void Dispose()
        {
            RecalculateStatsAPI.GetStatCoefficients -= Stats;
        }

        /// <summary>
        /// Creates a T (a MagazineSkillDef for the minigun) with shared defaults: one charge used
        /// per activation, full restock on assign, press to activate, no sprint interaction and
        /// Skill priority. Callers override these defaults afterwards for each skill.
        /// </summary>
        private static T Skill<T, S>(string name, string title, string description, string machine, float cooldown, Sprite icon) where T : SkillDef where S : EntityState
        {
            var s = ScriptableObject.CreateInstance<T>();
            Name(s, name, title, description);
            s.activationState = new SerializableEntityStateType(typeof(S));
            s.activationStateMachineName = machine;
            // The chained assignment sets max stock, recharge stock, required stock and stock
            // consumed to 1.
            s.baseMaxStock = s.rechargeStock = s.requiredStock = s.stockToConsume = 1;
            s.baseRechargeInterval = cooldown;
            s.fullRestockOnAssign = true;
            s.mustKeyPress = true;
            s.cancelSprintingOnActivation = false;
            s.canceledFromSprinting = false;
            s.interruptPriority = InterruptPriority.Skill;
            s.icon = icon;
            return s;
        }

        /// <summary>
        /// Uses the id as both the asset name and skillName and derives the tokens from it. For
        /// example, "CrewScope" gives "CrewScope_NAME" and "CrewScope_DESCRIPTION", which
        /// LanguageAPI maps to the English title and text.
        /// </summary>
        private static void Name(SkillDef s, string name, string title, string description)
        {
            s.name = name; s.skillName = name;
            s.skillNameToken = name + "_NAME"; s.skillDescriptionToken = name + "_DESCRIPTION";
            R2API.LanguageAPI.Add(s.skillNameToken, title);
            R2API.LanguageAPI.Add(s.skillDescriptionToken, description);
        }

        /// <summary>
        /// Writes a family holding only this skill into the slot's non-public "_skillFamily" field
        /// by reflection. If that field is absent, GetField returns null and SetValue throws. The
        /// family is named from skillName, for example "CrewMinigunFamily".
        /// </summary>
        internal static void SetFamily(ContentPack pack, GenericSkill slot, SkillDef skill)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = skill.skillName + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null) } };
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(slot, family);
            pack.skillFamilies.Add(new[] { family });
        }

        /// <summary>
        /// Adds a named machine to the prefab and appends it to every list that has to include it:
        /// the network state machines and the body's vehicle idle list always, and the death and
        /// hurt idle lists when those components exist.
        /// </summary>
        private static void AddMachine(GameObject prefab, string name)
        {
            var m = prefab.AddComponent<EntityStateMachine>();
            m.customName = name;
            // Idle is both the initial and the main state, so the machine returns to Idle after
            // each skill state ends.
            m.initialStateType = m.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var network = prefab.GetComponent<NetworkStateMachine>();
            var field = typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var machines = (EntityStateMachine[])field.GetValue(network);
            // Arrays cannot grow, so a new array with the machine appended replaces the stored
            // one.
            field.SetValue(network, machines.Concat(new[] { m }).ToArray());
            // These components put their listed machines into an idle state on death and on
            // hurt-stun; adding the new machine makes its skills stop in the same way.
            var death = prefab.GetComponent<CharacterDeathBehavior>(); if (death) death.idleStateMachine = death.idleStateMachine.Concat(new[] { m }).ToArray();
            var hurt = prefab.GetComponent<SetStateOnHurt>(); if (hurt) hurt.idleStateMachine = hurt.idleStateMachine.Concat(new[] { m }).ToArray();
            var body = prefab.GetComponent<CharacterBody>();
            body.vehicleIdleStateMachine = body.vehicleIdleStateMachine.Concat(new[] { m }).ToArray();
        }
    }
}
