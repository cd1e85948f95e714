using AH64.Survivors.SkillStates;

namespace AH64Crew;

// The rocket salvo, entered with the primary slot standing in for the secondary.
public sealed class PilotRockets : FireRocketPods
{
    public override void OnEnter()
    {
        // The base state reads the secondary slot, so the primary is swapped in for the call only.
        RoR2.SkillLocator skills = GetComponent<RoR2.SkillLocator>();
        RoR2.GenericSkill originalTrigger = skills.secondary;
        try
        {
            skills.secondary = skills.primary;
            base.OnEnter();
        }
        finally
        {
            // Restored even if base.OnEnter throws.
            skills.secondary = originalTrigger;
        }
    }
}

// The painting barrage, driven by the secondary button in place of the special.
public sealed class PilotBarrage : PaintLongbow
{
    public override void FixedUpdate()
    {
        // The base state reads the special button, so the secondary button stands in for one
        // update.
        RoR2.InputBankTest.ButtonState original = inputBank.skill4;
        try
        {
            inputBank.skill4 = inputBank.skill2;
            base.FixedUpdate();
        }
        finally
        {
            inputBank.skill4 = original;
        }
    }
}
