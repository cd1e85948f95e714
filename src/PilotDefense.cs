/*
 * Pilot defense: on entry, the server adds a barrier worth 30% of full combined health plus a
 * five-second Defense buff, and the authority returns to main on the first FixedUpdate.
 */
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace AH64Crew;

public sealed class PilotDefense : BaseSkillState
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (NetworkServer.active)
        {
            healthComponent.AddBarrier(healthComponent.fullCombinedHealth * 0.3f);
            characterBody.AddTimedBuff(AbilityContent.Defense, 5f);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority)
        {
            outer.SetNextStateToMain();
        }
    }
}
