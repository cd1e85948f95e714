/*
 * The pilot's dash runs the base servo dash, and the server adds a 3-second Boost buff.
 */
using AH64.Survivors.SkillStates;
using UnityEngine.Networking;

namespace AH64Crew;

public sealed class PilotBoost : ServoDash
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (NetworkServer.active)
        {
            characterBody.AddTimedBuff(AbilityContent.Boost, 3f);
        }
    }
}
