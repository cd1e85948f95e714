using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace AH64Crew;

// The ejected pilot's rebuild skill. It is ready only while the pilot holds the ready
// buff, and its cooldown follows the countdown buff instead of cooldown reduction.
public sealed class RebuildSkillDef : RoR2.Skills.SkillDef
{
    public override bool IsReady(GenericSkill slot)
        => PilotRecoveryContent.IsEjected(slot.characterBody) && slot.characterBody.HasBuff(PilotRecoveryContent.Ready) && base.IsReady(slot);

    public override void OnFixedUpdate(GenericSkill slot, float dt)
    {
        CharacterBody body = slot.characterBody;
        bool ready = body && body.HasBuff(PilotRecoveryContent.Ready);
        // Stock follows the ready buff each frame, not the recharge.
        slot.stock = ready ? 1 : 0;
        int remaining = body ? body.GetBuffCount(PilotRecoveryContent.Countdown) : 0;
        // The stopwatch shows progress from the countdown stacks as a share of the final interval:
        // 60 of 180 stacks left shows two thirds elapsed; no stacks shows zero unless ready.
        slot.rechargeStopwatch = ready ? 0f : slot.GetFinalRechargeInterval() * (PilotRecoveryContent.RebuildSeconds - (remaining > 0 ? remaining : PilotRecoveryContent.RebuildSeconds)) / PilotRecoveryContent.RebuildSeconds;
    }
}

// Asks the server-side recovery state on the pilot's master to rebuild the helicopter.
public sealed class RebuildHelicopter : BaseSkillState
{
    public override void OnEnter()
    {
        base.OnEnter();
        // Only the server asks for the rebuild; a master without PilotRecovery does nothing.
        if (NetworkServer.active && characterBody && characterBody.master)
        {
            characterBody.master.GetComponent<PilotRecovery>()?.RequestRebuild(characterBody);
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
