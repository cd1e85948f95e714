/*
 * Builds the ejected pilot as a networked clone of the Commando body, with two hidden buffs and
 * the Rebuild special skill, and registers them all in the content pack. Rebuild's readiness
 * follows the Ready buff, and its shown progress follows the Countdown stack count rather than
 * cooldown reduction. IsEjected recognises the clone by body index.
 */
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace AH64Crew;

internal static class PilotRecoveryContent
{
    internal const float RebuildSeconds = 180f;
    internal static GameObject EjectedPrefab;
    internal static BuffDef Countdown;
    internal static BuffDef Ready;
    internal static RebuildSkillDef Rebuild;

    internal static void Build(ContentPack pack, GameObject commando)
    {
        EjectedPrefab = R2API.PrefabAPI.InstantiateClone(commando, "AH64CrewEjectedPilotBody", true);
        EjectedPrefab.GetComponent<CharacterBody>().baseNameToken = "AH64CREW_EJECTED_NAME";
        R2API.LanguageAPI.Add("AH64CREW_EJECTED_NAME", "Ejected Pilot");
        Countdown = ScriptableObject.CreateInstance<BuffDef>();
        Countdown.name = "AH64CrewRebuildCountdown";
        // Countdown stacks so its count can stand for seconds left; RebuildSkillDef reads that
        // count.
        Countdown.canStack = true;
        Countdown.isHidden = true;
        Ready = ScriptableObject.CreateInstance<BuffDef>();
        Ready.name = "AH64CrewRebuildReady";
        Ready.isHidden = true;
        pack.buffDefs.Add(new[] { Countdown, Ready });
        Rebuild = ScriptableObject.CreateInstance<RebuildSkillDef>();
        Rebuild.name = Rebuild.skillName = "AH64CrewRebuild";
        Rebuild.skillNameToken = "AH64CREW_REBUILD_NAME";
        Rebuild.skillDescriptionToken = "AH64CREW_REBUILD_DESCRIPTION";
        R2API.LanguageAPI.Add(Rebuild.skillNameToken, "Rebuild AH-64");
        R2API.LanguageAPI.Add(Rebuild.skillDescriptionToken, "Return to your <style=cIsUtility>AH-64</style> at full health. Starts unavailable after ejection: survive <style=cIsUtility>180 seconds</style> on foot to rebuild. This timer persists between stages and cannot be shortened by cooldown items.");
        Rebuild.icon = AbilityIcons.Load("overdrive");
        Rebuild.activationState = new SerializableEntityStateType(typeof(RebuildHelicopter));
        Rebuild.activationStateMachineName = "Weapon";
        Rebuild.baseRechargeInterval = RebuildSeconds;
        // With no restock on assign, the skill starts empty after ejection.
        Rebuild.fullRestockOnAssign = false;
        Rebuild.mustKeyPress = true;
        Rebuild.cancelSprintingOnActivation = false;
        SkillLocator skills = EjectedPrefab.GetComponent<SkillLocator>();
        // The first three on-foot families fill primary, secondary and utility, and the special
        // slot is replaced by Rebuild.
        AbilityContent.SetFamily(pack, skills.primary, AbilityContent.OnFootSkills[0]);
        AbilityContent.SetFamily(pack, skills.secondary, AbilityContent.OnFootSkills[1]);
        AbilityContent.SetFamily(pack, skills.utility, AbilityContent.OnFootSkills[2]);
        AbilityContent.SetFamily(pack, skills.special, Rebuild);
        pack.bodyPrefabs.Add(new[] { EjectedPrefab });
        pack.skillDefs.Add(new SkillDef[] { Rebuild });
        pack.entityStateTypes.Add(new[] { typeof(RebuildHelicopter) });
        Plugin.Log.LogInfo("Commando ejected pilot and 180-second rebuild registered.");
    }

    /// <summary>
    /// Returns false if the body is missing or the ejected prefab has not been built yet.
    /// </summary>
    internal static bool IsEjected(CharacterBody body)
        => body && EjectedPrefab && body.bodyIndex == EjectedPrefab.GetComponent<CharacterBody>().bodyIndex;
}
