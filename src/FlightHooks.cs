/*
 * Patches the AH-64 hover controller, the airtime gauge and a config property with MonoMod hooks,
 * reaching those types only by reflection. The constructor installs every detour at once, and
 * Dispose removes them. The gauge is always hidden, and the Boost buff speeds up vertical hover
 * input. With Unlimited on, airtime stays at its budget, altitude hold is kept on, missing ground
 * is replaced by a floor tracked below the helicopter, and external launches end early. MaxRise
 * reshapes the climb limit, and the config values are read on every call.
 */
#nullable enable
using AH64.Survivors.Components;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AH64Crew
{
    internal sealed class FlightHooks : IDisposable
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private readonly List<Hook> hooks = new List<Hook>();
        /// <summary>
        /// GetType with true throws if the type is missing, so construction fails right away.
        /// </summary>
        private readonly Type hover = typeof(AH64.AH64Plugin).Assembly.GetType("AH64.Survivors.Components.AH64HoverController", true)!;
        /// <summary>
        /// These are looked up once here and used on each hooked call.
        /// </summary>
        private readonly FieldInfo? locked, holding, externalActive, externalAge, lastAirControl, altitude, altitudeValid;
        private readonly MethodInfo? feetY, setAirtime, getBudget;

        public FlightHooks()
        {
            var gauge = typeof(AH64.AH64Plugin).Assembly.GetType("AH64.Survivors.Components.AH64AirtimeGauge", true)!;
            var gaugeGroup = gauge.GetField("group", Flags)!;
            // The original Update is never called; the hook only zeroes the canvas alpha.
            hooks.Add(new Hook(gauge.GetMethod("Update", Flags)!, new Action<GaugeUpdate, Component>((orig, self) =>
            {
                var group = gaugeGroup.GetValue(self) as CanvasGroup;
                if (group) group!.alpha = 0f;
            })));
            locked = hover.GetField("climbLocked", Flags); holding = hover.GetField("holdingAltitude", Flags);
            externalActive = hover.GetField("externalLaunchActive", Flags); externalAge = hover.GetField("externalLaunchAge", Flags);
            lastAirControl = hover.GetField("lastDisableAirControl", Flags); altitude = hover.GetField("pilotAltitude", Flags);
            altitudeValid = hover.GetField("pilotAltitudeValid", Flags); feetY = hover.GetMethod("FeetY", Flags);
            hooks.Add(new Hook(hover.GetMethod("UpdateExternalLaunch", Flags)!, new Func<UpdateLaunch, Component, float, bool>(ExternalLaunch)));
            var classicAltitude = typeof(AH64.AH64Plugin).Assembly.GetType("AH64.Survivors.AH64PlaytestConfig", true)!
                .GetProperty("ClassicAltitude", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
            // With Unlimited on, this returns false without calling the original getter.
            hooks.Add(new Hook(classicAltitude.GetGetMethod(true)!, new Func<GetBool, bool>(orig => !Plugin.Unlimited.Value && orig())));
            setAirtime = hover.GetProperty("Airtime", Flags)!.GetSetMethod(true)!;
            getBudget = hover.GetMethod("GetAirtimeBudget", Flags)!;
            hooks.Add(new Hook(hover.GetMethod("GetMaxRise", Flags)!, new Func<GetFloat, Component, float>(Rise)));
            hooks.Add(new Hook(hover.GetMethod("UpdateAirtime", Flags)!, new Action<UpdateAir, Component, bool, float>(Airtime)));
            hooks.Add(new Hook(hover.GetMethod("ProbeGround", Flags)!, new Func<GetFloat, Component, float>(Ground)));
            hooks.Add(new Hook(hover.GetMethod("ApplyHover", Flags)!, new Action<ApplyHover, Component, bool, bool, float>(BoostHover)));
        }
        private void BoostHover(ApplyHover orig, Component self, bool jump, bool descend, float dt)
        {
            // Under Unlimited, each hover step first forces altitude hold on, lifts the climb lock
            // and refills airtime to its budget.
            if (Plugin.Unlimited.Value) { holding!.SetValue(self, true); locked!.SetValue(self, false); setAirtime!.Invoke(self, new[] { getBudget!.Invoke(self, null) }); }
            var body = self.GetComponent<RoR2.CharacterBody>();
            var boosted = body && AbilityContent.Boost && body.HasBuff(AbilityContent.Boost) && (jump || descend);
            // A boosted step, which needs jump or descend held, passes double time to the original
            // (0.02 becomes 0.04) and then doubles the vertical move direction.
            orig(self, jump, descend, boosted ? dt * 2f : dt);
            if (boosted)
            {
                var motor = self.GetComponent<RoR2.CharacterMotor>();
                if (motor) { var v = motor.moveDirection; v.y *= 2f; motor.moveDirection = v; }
            }
        }

        private float Ground(GetFloat orig, Component self)
        {
            var motor = self.GetComponent<RoR2.CharacterMotor>();
            if (!motor) return orig(self);
            // The probe starts 2 units above the bottom of the capsule, so the ray begins inside
            // the body.
            var probe = self.transform.position; probe.y += motor.capsuleYOffset - motor.capsuleHeight * .5f + 2f;
            var sensor = self.GetComponent<CrewGroundReference>();
            if (!sensor) sensor = self.gameObject.AddComponent<CrewGroundReference>();
            if (Physics.Raycast(probe, Vector3.down, out var hit, 4096f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                sensor.GroundY = hit.point.y; sensor.HasGround = true;
                // Removing the 2-unit lift gives the height of the feet above ground, floored at
                // 0: a hit 7 away reads 5.
                return Mathf.Max(hit.distance - 2f, 0f);
            }
            if (Plugin.Unlimited.Value)
            {
                var y = probe.y - 2f;
                if (!sensor.HasGround)
                {
                    // On the first miss, the floor is seeded and the controller's altitude hold
                    // and anchor are pinned to the current height.
                    sensor.GroundY = y - 20f; sensor.HasGround = true;
                    altitude!.SetValue(self, y); altitudeValid!.SetValue(self, true); holding!.SetValue(self, true);
                    hover.GetField("anchorGroundY", Flags)!.SetValue(self, sensor.GroundY);
                    hover.GetField("hasAnchor", Flags)!.SetValue(self, true);
                }
                // The floor only moves down. At feet height 100 it is 80 and reads 20; at 90 it
                // drops to 70 and still reads 20; at 110 it stays 80 and reads 30.
                sensor.GroundY = Mathf.Min(sensor.GroundY, y - 20f);
                return y - sensor.GroundY;
            }
            // A miss without Unlimited reads -1, and the original probe is not called.
            return -1f;
        }
        private bool ExternalLaunch(UpdateLaunch orig, Component self, float dt)
        {
            if (!Plugin.Unlimited.Value) return orig(self, dt);
            var motor = self.GetComponent<RoR2.CharacterMotor>();
            var body = self.GetComponent<RoR2.CharacterBody>();
            if (!motor || !body || !body.healthComponent || !body.healthComponent.alive || (motor.useCustomGravity && motor.CustomGravity > 0f)) return orig(self, dt);
            var active = (bool)externalActive!.GetValue(self);
            var boosted = AbilityContent.Boost && body.HasBuff(AbilityContent.Boost);
            // A launch or air-control lock counts as interrupted once vertical velocity is no
            // longer positive. Resume means Boost is on while air control is unlocked.
            var interrupted = (active || motor.disableAirControlUntilCollision) && motor.velocity.y <= 0f;
            var resume = boosted && !motor.disableAirControlUntilCollision;
            if (!interrupted && !resume) return orig(self, dt);
            externalActive.SetValue(self, false); externalAge!.SetValue(self, 0f); lastAirControl!.SetValue(self, false); motor.disableAirControlUntilCollision = false;
            if (interrupted || (resume && active))
            {
                // Altitude hold is rearmed at the current feet height, so the helicopter hovers
                // where the impulse left it.
                altitude!.SetValue(self, (float)feetY!.Invoke(self, null)); altitudeValid!.SetValue(self, true); holding!.SetValue(self, true);
                var sensor = self.GetComponent<CrewGroundReference>();
                if (sensor && Time.time >= sensor.NextRecoveryLog)
                {
                    sensor.NextRecoveryLog = Time.time + 5f;
                    Plugin.Log.LogInfo("FLIGHT RECOVERY: resumed altitude hold after external impulse/boost. Airtime=" + hover.GetProperty("Airtime", Flags)!.GetValue(self));
                }
            }
            // False reports the launch as over, and the original is skipped.
            return false;
        }
        private float Rise(GetFloat orig, Component self)
        {
            // The result is the original limit minus 12, floored at 0, plus MaxRise. An original
            // of 20 with MaxRise 8 gives 16, and an original of 10 gives 8.
            return Mathf.Max(0f, orig(self) - 12f) + Plugin.MaxRise.Value;
        }
        private void Airtime(UpdateAir orig, Component self, bool jump, float dt)
        {
            // Under Unlimited the original is skipped and airtime is set straight to the budget,
            // so it never drains.
            if (!Plugin.Unlimited.Value) { orig(self, jump, dt); return; }
            locked!.SetValue(self, false);
            setAirtime!.Invoke(self, new[] { getBudget!.Invoke(self, null) });
        }

        public void Dispose() { foreach (var hook in hooks) hook.Dispose(); }
        /// <summary>
        /// These delegate signatures mirror the hooked methods, with Component standing in for the
        /// hover or gauge instance.
        /// </summary>
        private delegate void ApplyHover(Component self, bool jump, bool descend, float dt);
        private delegate void GaugeUpdate(Component self);
        private delegate bool GetBool();
        private delegate float GetFloat(Component self);
        private delegate void UpdateAir(Component self, bool jump, float dt);
        private delegate bool UpdateLaunch(Component self, float dt);
    }
}
