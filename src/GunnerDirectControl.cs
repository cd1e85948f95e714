/*
 * Runs the gunner's weapons and seated control for a helicopter crew seat. GunnerSeated forwards
 * button input into the skill slots, and the entered states (GunnerShot, GunnerScope,
 * GunnerOverdrive, GunnerLaser) aim along GunnerAim.Ray, from the helicopter muzzle toward the
 * point under the reticle. These parts share state through the CrewGunner component. Scoped, set
 * by the scope state, narrows shots, picks the crosshair and hides the helicopter model from the
 * scoped camera. The overdrive end time speeds up fire and waives the extra magazine cost.
 * GunnerViewHooks owns the crosshair detour and the scope visibility object, and disposing it
 * undoes both.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace AH64Crew;

internal static class GunnerAim
{
    /// <summary>
    /// True only when the body exists, sits in a vehicle seat, and that seat's object carries a
    /// CrewSeat component; Unity's boolean conversion makes each step null-safe.
    /// </summary>
    internal static bool Seated(CharacterBody body)
        => body && body.currentVehicle && body.currentVehicle.GetComponent<CrewSeat>();

    // Reticle center in world space. Fire along the ray from the gun muzzle to it.
    internal static Ray Ray(CharacterBody body)
    {
        // The input aim ray decides where the reticle points; only the returned ray's origin is
        // moved to the seat or muzzle.
        Ray near = body.inputBank.GetAimRay();
        VehicleSeat seat = body.currentVehicle;
        Vector3 origin = seat ? seat.seatPosition.position : near.origin;
        // The fallback target is 500 units along the aim ray, used when the world raycast below
        // hits nothing, as when aiming at open sky.
        Vector3 point = near.GetPoint(500f);
        if (seat)
        {
            // The seat's own object is read as the helicopter body, and its model's ChildLocator
            // supplies "Muzzle"; if the body, model or muzzle is missing, the origin stays at the
            // seat position.
            CharacterBody helicopter = seat.GetComponent<CharacterBody>();
            ChildLocator locator = helicopter && helicopter.modelLocator && helicopter.modelLocator.modelTransform
                ? helicopter.modelLocator.modelTransform.GetComponent<ChildLocator>() : null;
            Transform muzzle = locator ? locator.FindChild("Muzzle") : null;
            if (muzzle)
            {
                origin = muzzle.position;
            }
        }
        RaycastHit hit;
        // Only world geometry shortens the target point here, so characters in the line of aim
        // don't move it; the bullet's own masks decide what it stops on.
        if (Physics.Raycast(near, out hit, 500f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
        }
        // The direction is recomputed from the new origin, so a muzzle offset from the aim origin
        // still converges on the reticle point instead of firing parallel to the aim ray.
        return new Ray(origin, (point - origin).normalized);
    }
}

/// <summary>
/// Each entry fires at most one shot and then holds the state for duration, so while primary is
/// held the fire rate is set by how fast the state returns to main and is re-entered.
/// </summary>
public sealed class GunnerShot : BaseSkillState
{
    float duration;

    public override void OnEnter()
    {
        base.OnEnter();
        CrewGunner gunner = GetComponent<CrewGunner>();
        bool scoped = gunner && gunner.Scoped;
        // Shots per second are the config rate times attack speed, times 1.5 in overdrive, clamped
        // to 1..50. For example, rate 10 at attack speed 1.2 in overdrive gives 18/s, so duration
        // is about 0.056 s; a rate of 0.5 clamps to 1, so duration is 1 s.
        duration = 1f / Mathf.Clamp(Plugin.FireRate.Value * attackSpeedStat * (gunner && gunner.OverdriveActive ? 1.5f : 1f), 1f, 50f);
        // When not seated, no bullet or sound is produced, but FixedUpdate still waits out
        // duration before returning to main.
        if (!GunnerAim.Seated(characterBody))
        {
            return;
        }
        Ray ray = GunnerAim.Ray(characterBody);
        // Only the authority instance fires the bullet; the sound below plays on every instance.
        if (isAuthority)
        {
            // Scoped shots use zero radius and spread with the sniper flag. Unscoped shots get a
            // 0.15 radius and up to 0.5 spread. The vehicle object is credited as the weapon.
            new BulletAttack
            {
                owner = gameObject,
                weapon = characterBody.currentVehicle!.gameObject,
                origin = ray.origin,
                aimVector = ray.direction,
                damage = damageStat * Plugin.Damage.Value,
                force = 4f,
                bulletCount = 1,
                maxDistance = 500f,
                radius = scoped ? 0f : 0.15f,
                maxSpread = scoped ? 0f : 0.5f,
                procCoefficient = 0.5f,
                isCrit = RollCrit(),
                sniper = scoped,
                falloffModel = BulletAttack.FalloffModel.None,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.CommonMasks.bullet,
                tracerEffectPrefab = CrewContent.Tracer,
                hitEffectPrefab = CrewContent.HitEffect,
            }.Fire();
        }
        Util.PlaySound("Play_commando_M1", gameObject);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= duration)
        {
            outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// A shot can only be cut short by a state of at least PrioritySkill.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}

public sealed class GunnerScope : EntityStates.Railgunner.Scope.BaseScopeState
{
    public override void OnEnter()
    {
        // A fresh catalog instance of the Railgunner heavy scope state is used only to borrow its
        // overlay, crosshair override and camera parameters; they are assigned before base.OnEnter
        // so the base state starts with them.
        EntityStates.Railgunner.Scope.ActiveScopeHeavy source = (EntityStates.Railgunner.Scope.ActiveScopeHeavy)EntityStateCatalog.InstantiateState(typeof(EntityStates.Railgunner.Scope.ActiveScopeHeavy));
        scopeOverlayPrefab = source.scopeOverlayPrefab;
        crosshairOverridePrefab = source.crosshairOverridePrefab;
        cameraParams = source.cameraParams;
        // Priority 100 outranks the seated view override (priority 10) that GunnerSeated adds.
        cameraOverridePriority = 100f;
        base.OnEnter();
        CrewGunner gunner = GetComponent<CrewGunner>();
        if (gunner)
        {
            // GunnerShot, the crosshair pick and the scope visibility callbacks all read this
            // flag.
            gunner.Scoped = true;
        }
        SetScopeAlpha(1f);
        if (cameraParams)
        {
            StartScopeParamsOverride(0.1f);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // The scope ends when secondary is released or the body leaves a crew seat; GunnerSeated
        // re-executes secondary each tick it is held.
        if (isAuthority && (!inputBank.skill2.down || !GunnerAim.Seated(characterBody)))
        {
            outer.SetNextStateToMain();
        }
    }

    public override void OnExit()
    {
        // Scoped is cleared on every exit path, so later shots and the crosshair return to the
        // unscoped behaviour.
        CrewGunner gunner = GetComponent<CrewGunner>();
        if (gunner)
        {
            gunner.Scoped = false;
        }
        EndScopeParamsOverride(0.1f);
        base.OnExit();
    }
}

/// <summary>
/// On entry, the overdrive end time is set six seconds ahead. Only the server adds the timed damage
/// buff. The primary magazine is refilled, and the authority leaves on the first FixedUpdate.
/// </summary>
public sealed class GunnerOverdrive : BaseSkillState
{
    public override void OnEnter()
    {
        base.OnEnter();
        CrewGunner gunner = GetComponent<CrewGunner>();
        if (gunner)
        {
            gunner.OverdriveUntil = Time.time + 6f;
        }
        // The damage bonus is a networked buff, applied only server-side.
        if (NetworkServer.active)
        {
            characterBody.AddTimedBuff(AbilityContent.OverdriveDamage, 6f);
        }
        // Refills the primary to max stock and zeroes its recharge progress, so overdrive starts
        // with a full magazine.
        skillLocator.primary.stock = skillLocator.primary.maxStock;
        skillLocator.primary.rechargeStopwatch = 0f;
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

/// <summary>
/// Charges for 2 s with the Titan charge effect, then fires a 6 s beam that deals a bullet every
/// 0.1 s, for 8 s in total. Each tick deals 1.8 times the damage stat with proc coefficient 0.1,
/// about 60 ticks over the beam.
/// </summary>
public sealed class GunnerLaser : BaseSkillState
{
    const float ChargeTime = 2f;
    const float BeamTime = 6f;
    const float Tick = 0.1f;
    GameObject visual;
    Transform end;
    bool firing;
    float nextTick;
    /// <summary>
    /// A catalog instance of the Titan FireMegaLaser state, used only as the source of its laser
    /// and hit effect prefabs; it is never entered.
    /// </summary>
    EntityStates.TitanMonster.FireMegaLaser native;

    public override void OnEnter()
    {
        base.OnEnter();
        native = (EntityStates.TitanMonster.FireMegaLaser)EntityStateCatalog.InstantiateState(typeof(EntityStates.TitanMonster.FireMegaLaser));
        EntityStates.TitanMonster.ChargeMegaLaser charge = (EntityStates.TitanMonster.ChargeMegaLaser)EntityStateCatalog.InstantiateState(typeof(EntityStates.TitanMonster.ChargeMegaLaser));
        if (charge.effectPrefab)
        {
            visual = UnityEngine.Object.Instantiate(charge.effectPrefab);
        }
        Util.PlaySound(EntityStates.TitanMonster.ChargeMegaLaser.chargeAttackSoundString, gameObject);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Leaving the seat ends the laser on the authority; other instances simply stop updating.
        if (!GunnerAim.Seated(characterBody))
        {
            if (isAuthority)
            {
                outer.SetNextStateToMain();
            }
            return;
        }
        Ray ray = GunnerAim.Ray(characterBody);
        // Switches from charge to beam once: the charge effect is destroyed and replaced by the
        // laser prefab, whose "LaserEnd" child marks the beam tip.
        if (!firing && fixedAge >= ChargeTime)
        {
            firing = true;
            // Starting nextTick at the current age makes the first damage tick land on the same
            // update the beam appears.
            nextTick = fixedAge;
            if (visual)
            {
                UnityEngine.Object.Destroy(visual);
            }
            if (native.laserPrefab)
            {
                visual = UnityEngine.Object.Instantiate(native.laserPrefab);
                ChildLocator locator = visual.GetComponent<ChildLocator>();
                end = locator ? locator.FindChild("LaserEnd") : null;
            }
            Util.PlaySound(EntityStates.TitanMonster.FireMegaLaser.playAttackSoundString, gameObject);
            Util.PlaySound(EntityStates.TitanMonster.FireMegaLaser.playLoopSoundString, gameObject);
        }
        if (visual)
        {
            // Whichever visual is live, charge or beam, follows the aim ray every fixed update.
            visual.transform.SetPositionAndRotation(ray.origin, Util.QuaternionSafeLookRotation(ray.direction));
            if (end)
            {
                // The beam tip sits on the first bullet-mask hit, or 500 units out if nothing is
                // hit.
                end.position = Physics.Raycast(ray, out RaycastHit hit, 500f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore)
                    ? hit.point : ray.GetPoint(500f);
            }
        }
        // At most one tick fires per FixedUpdate, because nextTick advances by one Tick each time;
        // ticks stop once 8 s have elapsed.
        if (isAuthority && firing && fixedAge >= nextTick && fixedAge < BeamTime + ChargeTime)
        {
            nextTick += Tick;
            new BulletAttack
            {
                owner = gameObject,
                weapon = characterBody.currentVehicle!.gameObject,
                origin = ray.origin,
                aimVector = ray.direction,
                damage = damageStat * 1.8f,
                force = 10f,
                bulletCount = 1,
                maxDistance = 500f,
                radius = 0f,
                procCoefficient = Tick,
                isCrit = RollCrit(),
                falloffModel = BulletAttack.FalloffModel.None,
                hitEffectPrefab = native.hitEffectPrefab,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.CommonMasks.bullet,
            }.Fire();
        }
        if (isAuthority && fixedAge >= BeamTime + ChargeTime)
        {
            outer.SetNextStateToMain();
        }
    }

    /// <summary>
    /// Exit destroys whichever visual exists and sends the loop-stop sound even if the beam never
    /// started.
    /// </summary>
    public override void OnExit()
    {
        if (visual)
        {
            UnityEngine.Object.Destroy(visual);
        }
        Util.PlaySound(EntityStates.TitanMonster.FireMegaLaser.stopLoopSoundString, gameObject);
        base.OnExit();
    }

    /// <summary>
    /// Only Death-priority interrupts can cut the charge or beam short.
    /// </summary>
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
}

// Hide the helicopter's model from a scoped gunner's camera while it renders,
// then restore each renderer's previous state.
internal sealed class GunnerScopeVisibility : IDisposable
{
    /// <summary>
    /// Per camera, the helicopter renderers this class forced off, each with its forceRenderingOff
    /// value from before; entries are filled before culling and emptied after rendering.
    /// </summary>
    readonly Dictionary<SceneCamera, List<KeyValuePair<Renderer, bool>>> hidden = new();

    public GunnerScopeVisibility()
    {
        SceneCamera.onSceneCameraPreCull += BeforeCamera;
        SceneCamera.onSceneCameraPostRender += AfterCamera;
    }

    void BeforeCamera(SceneCamera camera)
    {
        // Restores any entry left for this camera first, so a missed post-render can't record
        // already-forced values as the originals.
        AfterCamera(camera);
        CameraRigController rig = camera.cameraRigController;
        CharacterBody body = rig && rig.target ? rig.target.GetComponent<CharacterBody>() : null;
        CrewGunner gunner = body ? body.GetComponent<CrewGunner>() : null;
        // Only cameras whose target is a scoped, crew-seated gunner hide the helicopter.
        if (!gunner || !gunner.Scoped || !GunnerAim.Seated(body))
        {
            return;
        }
        CharacterBody aircraft = body.currentVehicle.GetComponent<CharacterBody>();
        if (!aircraft || !aircraft.modelLocator || !aircraft.modelLocator.modelTransform)
        {
            return;
        }
        List<KeyValuePair<Renderer, bool>> previous = new();
        // Inactive children are included, so renderers enabled mid-frame are still covered.
        foreach (Renderer renderer in aircraft.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer)
            {
                continue;
            }
            previous.Add(new(renderer, renderer.forceRenderingOff));
            renderer.forceRenderingOff = true;
        }
        hidden[camera] = previous;
    }

    void AfterCamera(SceneCamera camera)
    {
        if (!hidden.TryGetValue(camera, out List<KeyValuePair<Renderer, bool>> previous))
        {
            return;
        }
        foreach (KeyValuePair<Renderer, bool> pair in previous)
        {
            if (pair.Key)
            {
                pair.Key.forceRenderingOff = pair.Value;
            }
        }
        hidden.Remove(camera);
    }

    /// <summary>
    /// Unsubscribes first, then puts back any renderers still hidden, so no helicopter stays
    /// invisible after disposal.
    /// </summary>
    public void Dispose()
    {
        SceneCamera.onSceneCameraPreCull -= BeforeCamera;
        SceneCamera.onSceneCameraPostRender -= AfterCamera;
        foreach (List<KeyValuePair<Renderer, bool>> list in hidden.Values)
        {
            foreach (KeyValuePair<Renderer, bool> pair in list)
            {
                if (pair.Key)
                {
                    pair.Key.forceRenderingOff = pair.Value;
                }
            }
        }
        hidden.Clear();
    }
}

// The seated gunner views through the seat's camera pivot and parameters and
// drives the gunner's skills from input.
public sealed class GunnerSeated : GenericCharacterVehicleSeated
{
    CameraTargetParams.CameraParamsOverrideHandle viewHandle;
    Transform previousPivot;
    Transform seatPivot;
    bool previousDontRaycastToPivot;

    public override void OnEnter()
    {
        base.OnEnter();
        if (cameraTargetParams)
        {
            previousPivot = cameraTargetParams.cameraPivotTransform;
            VehicleSeat seat = characterBody.currentVehicle;
            CameraTargetParams cameraInfo = seat ? seat.GetComponent<CameraTargetParams>() : null;
            // The pivot falls back to the CameraTargetParams object's own transform when that
            // component has no explicit pivot.
            seatPivot = cameraInfo ? (cameraInfo.cameraPivotTransform ? cameraInfo.cameraPivotTransform : cameraInfo.transform) : null;
            if (seatPivot)
            {
                cameraTargetParams.cameraPivotTransform = seatPivot;
            }
            // The previous value is stored here and restored on exit.
            previousDontRaycastToPivot = cameraTargetParams.dontRaycastToPivot;
            cameraTargetParams.dontRaycastToPivot = true;
            // Uses the seat's camera parameters, or the basic defaults when it has none, at
            // priority 10 so the scope's priority-100 override wins.
            CharacterCameraParamsData view = cameraInfo && cameraInfo.cameraParams
                ? cameraInfo.cameraParams.data : CharacterCameraParamsData.basic;
            viewHandle = cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
            {
                cameraParamsData = view,
                priority = 10f,
            }, 0f);
        }
    }

    public override void OnExit()
    {
        // The pivot is put back only if it is still the seat pivot, so a pivot set by something
        // else meanwhile is left alone.
        if (cameraTargetParams && cameraTargetParams.cameraPivotTransform == seatPivot)
        {
            cameraTargetParams.cameraPivotTransform = previousPivot;
        }
        if (cameraTargetParams)
        {
            cameraTargetParams.dontRaycastToPivot = previousDontRaycastToPivot;
            if (viewHandle.isValid)
            {
                cameraTargetParams.RemoveParamsOverride(viewHandle, 0f);
            }
        }
        base.OnExit();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority)
        {
            return;
        }
        // Leaving a crew seat ends the seated state on the authority.
        if (!characterBody.currentVehicle || !characterBody.currentVehicle.GetComponent<CrewSeat>())
        {
            outer.SetNextStateToMain();
            return;
        }
        // Special and utility fire only on a fresh press. Secondary and primary are executed every
        // tick while held, which re-enters GunnerShot each time it returns to main.
        if (inputBank.skill4.justPressed)
        {
            skillLocator.special.ExecuteIfReady();
        }
        if (inputBank.skill3.justPressed)
        {
            skillLocator.utility.ExecuteIfReady();
        }
        if (inputBank.skill2.down)
        {
            skillLocator.secondary.ExecuteIfReady();
        }
        if (inputBank.skill1.down)
        {
            skillLocator.primary.ExecuteIfReady();
        }
    }
}

// Shows the seated gunner's own crosshair, except while scoped, and hides the
// helicopter from the scoped view.
internal sealed class GunnerViewHooks : IDisposable
{
    /// <summary>
    /// The hook detours CrosshairManager.OnEnable. The managers set ensures each manager subscribes
    /// once, even if it is enabled again.
    /// </summary>
    readonly Hook hook;
    readonly GunnerScopeVisibility scopeVisibility = new();
    readonly HashSet<CrosshairManager> managers = new();

    delegate void Enable(CrosshairManager self);

    public GunnerViewHooks()
    {
        hook = new Hook(
            typeof(CrosshairManager).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.NonPublic),
            new Action<Enable, CrosshairManager>(OnEnable));
    }

    void OnEnable(Enable orig, CrosshairManager self)
    {
        // The original OnEnable runs before the extra handlers are attached.
        orig(self);
        if (!managers.Add(self))
        {
            return;
        }
        self.shouldShowCrosshairGlobal += Show;
        self.pickCrosshairGlobal += Pick;
    }

    static CharacterBody Body(CrosshairManager manager)
    {
        if (!manager.cameraRigController || !manager.cameraRigController.target)
        {
            return null;
        }
        return manager.cameraRigController.target.GetComponent<CharacterBody>();
    }

    static void Show(CrosshairManager manager, ref bool show)
    {
        CharacterBody body = Body(manager);
        if (GunnerAim.Seated(body) && body.GetComponent<CrewGunner>())
        {
            // For a seated gunner, this replaces the show decision outright: the crosshair shows
            // whenever the gunner is alive and not hiding it.
            show = body.healthComponent && body.healthComponent.alive && !body.hideCrosshair;
        }
    }

    static void Pick(CrosshairManager manager, ref GameObject prefab)
    {
        CharacterBody body = Body(manager);
        CrewGunner gunner = body ? body.GetComponent<CrewGunner>() : null;
        if (gunner && GunnerAim.Seated(body) && !gunner.Scoped)
        {
            // Unscoped seated gunners get their body's default crosshair; while scoped the prefab
            // is left as picked, so the scope's override applies.
            prefab = body.defaultCrosshairPrefab;
        }
    }

    public void Dispose()
    {
        // Removes the detour and scope hiding, then detaches the handlers from every manager that
        // still exists.
        hook.Dispose();
        scopeVisibility.Dispose();
        foreach (CrosshairManager manager in managers)
        {
            if (manager)
            {
                manager.shouldShowCrosshairGlobal -= Show;
                manager.pickCrosshairGlobal -= Pick;
            }
        }
        managers.Clear();
    }
}

// The gunner's magazine: outside overdrive each shot costs one more stock, and
// an empty magazine refills whole once it recharges.
public sealed class MagazineSkillDef : RoR2.Skills.SkillDef
{
    /// <summary>
    /// After the base consumption, one more stock is taken outside overdrive, floored at 0; if the
    /// base takes one, a shot from 10 leaves 8.
    /// </summary>
    public override void OnExecute(GenericSkill slot)
    {
        base.OnExecute(slot);
        CrewGunner gunner = slot.GetComponent<CrewGunner>();
        if (!gunner || !gunner.OverdriveActive)
        {
            slot.stock = Math.Max(0, slot.stock - 1);
        }
    }

    /// <summary>
    /// Recharge runs only from empty, and as soon as the base adds any stock, the slot jumps to
    /// maxStock. With maxStock 30, the magazine goes from 0 straight to 30.
    /// </summary>
    public override void OnFixedUpdate(GenericSkill slot, float dt)
    {
        // Regenerate only an actually empty magazine.
        if (slot.stock > 0)
        {
            return;
        }
        base.OnFixedUpdate(slot, dt);
        if (slot.stock > 0)
        {
            slot.stock = slot.maxStock;
        }
    }
}
