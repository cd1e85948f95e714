/*
 * Registers a Crew Gunner survivor and turns every AH-64 body into a two-seat vehicle whose
 * passenger fires the chin turret. CrewContent fits a VehicleSeat and CrewSeat onto the AH-64 body
 * prefab in Initialize. At static-load time it clones Commando's body, attaches CrewGunner, and
 * fills the one pack that GenerateContentPackAsync copies out. On the server, CrewGunner scans
 * CrewSeat.Active and asks the nearest seat that passes CanBoard to take it. CrewSeat swaps the
 * gunner's four skills to the mounted set on entry and back on exit, and routes turret input to
 * whoever sits in it.
 */
#nullable enable
using EntityStates;
using AH64.Modules.Characters;
using AH64.Survivors;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace AH64Crew
{
    /// <summary>
    /// Initialize has to run before content loading, because it subscribes the provider and fits
    /// the seat onto the AH-64 body prefab, which must already exist.
    /// </summary>
    internal sealed class CrewContent : IContentPackProvider
    {
        private readonly ContentPack pack = new ContentPack();
        public string identifier => "local.ah64crew";
        /// <summary>
        /// These are null until LoadStaticContentAsync has run.
        /// </summary>
        internal static GameObject? Tracer, HitEffect;
        internal static SeatBlockedSkill? BlockedSkill;

        public void Initialize()
        {
            ContentManager.collectContentPackProviders += add => add(this);
            var body = CharacterBase<AH64Survivor>.instance.bodyPrefab;
            // Both points are parented to the body with worldPositionStays false, so they move
            // with the helicopter. The anchor sits 1 up and 3 forward, and the exit sits 4 along
            // local x.
            var anchor = new GameObject("CrewSeatAnchor").transform;
            anchor.SetParent(body.transform, false);
            anchor.localPosition = new Vector3(0f, 1f, 3f);
            var exit = new GameObject("CrewExit").transform;
            exit.SetParent(body.transform, false);
            exit.localPosition = new Vector3(4f, 0f, 0f);
            // This affects every AH-64 spawned from the prefab. The passenger is hidden, with its
            // motor, colliders and hurtboxes off, so it cannot be hit while seated, and collisions
            // do not eject it.
            var seat = body.AddComponent<VehicleSeat>();
            seat.seatPosition = anchor; seat.exitPosition = exit;
            seat.passengerState = new SerializableEntityStateType(typeof(GunnerSeated));
            seat.hidePassenger = true; seat.disablePassengerMotor = true; seat.disableAllCollidersAndHurtboxes = true;
            seat.disableCharacterNetworkTransform = false; seat.smoothPassengerPosition = true; seat.inheritRotation = false;
            seat.shouldSetIdle = true; seat.ejectOnCollision = false;
            seat.enterVehicleContextString = "AH64CREW_BOARD"; seat.exitVehicleContextString = "AH64CREW_EXIT";
            body.AddComponent<CrewSeat>();
            LanguageAPI.Add("AH64CREW_BOARD", "Board gunner seat");
            LanguageAPI.Add("AH64CREW_EXIT", "Leave gunner seat");
            LanguageAPI.Add("AH64CREW_NAME", "Crew Gunner");
            LanguageAPI.Add("AH64CREW_DESCRIPTION", "The <style=cIsUtility>Crew Gunner</style> turns an allied AH-64 into a flying weapons platform. Let your pilot handle the flight while you track targets, exploit weak points, and unleash sustained fire.\n\n<style=cIsDamage>Minigun</style> supplies steady fire. <style=cIsUtility>Weak-Point Scope</style> rewards precise aim. <style=cIsDamage>Titan Laser</style> burns down tough targets, while <style=cIsUtility>Ammo Overdrive</style> keeps the gun firing.\n\n<style=cSub>The abilities shown here are the mounted loadout. Requires another player to choose AH-64. Automatically boards at each stage start. Interact exits; on foot, uses Commando's basic kit.</style>");
            LanguageAPI.Add("AH64CREW_OUTRO", "...and so they left, watching each other's backs.");
        }
        public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // ContentPack's identifier setter is non-public, so it is set through reflection.
            typeof(ContentPack).GetProperty("identifier")!.GetSetMethod(true)!.Invoke(pack, new object[] { identifier });
            // WaitForCompletion blocks, so the whole coroutine finishes in one step without
            // yielding.
            Tracer = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/TracerCommandoDefault.prefab").WaitForCompletion();
            HitEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/HitsparkCommando.prefab").WaitForCompletion();
            BlockedSkill = ScriptableObject.CreateInstance<SeatBlockedSkill>();
            BlockedSkill.skillName = "AH64CrewSeated"; BlockedSkill.name = "AH64CrewSeated"; BlockedSkill.skillNameToken = "AH64CREW_BOARD";
            pack.skillDefs.Add(new[] { BlockedSkill });
            var commando = Addressables.LoadAssetAsync<SurvivorDef>("RoR2/Base/Commando/Commando.asset").WaitForCompletion();
            // Without Commando's body the gunner cannot be built, so loading aborts instead of
            // registering a half-built survivor.
            if (!commando) throw new InvalidOperationException("Could not load Commando survivor for the gunner.");
            var body = PrefabAPI.InstantiateClone(commando.bodyPrefab, "AH64CrewGunnerBody", true);
            body.GetComponent<CharacterBody>().baseNameToken = "AH64CREW_NAME";
            body.AddComponent<CrewGunner>();
            // Both builders add their defs to this same pack, so they must run before
            // GenerateContentPackAsync copies it.
            AbilityContent.Build(pack, CharacterBase<AH64Survivor>.instance.bodyPrefab, body);
            PilotRecoveryContent.Build(pack, commando.bodyPrefab);
            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.cachedName = "AH64CrewGunner"; def.bodyPrefab = body; def.displayPrefab = commando.displayPrefab;
            def.primaryColor = new Color(.25f, .5f, .35f); def.displayNameToken = "AH64CREW_NAME"; def.descriptionToken = "AH64CREW_DESCRIPTION";
            def.outroFlavorToken = "AH64CREW_OUTRO"; def.mainEndingEscapeFailureFlavorToken = "AH64CREW_OUTRO"; def.desiredSortPosition = 101f;
            pack.bodyPrefabs.Add(new[] { body }); pack.survivorDefs.Add(new[] { def }); pack.entityStateTypes.Add(new[] { typeof(GunnerSeated) });
            Plugin.Log.LogInfo("Crew Gunner body, survivor, seat state and effects registered."); args.ReportProgress(1f); yield break;
        }
        public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
        public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }

    /// <summary>
    /// Holds per-gunner state: boarding timers that only the server reads, the scope and overdrive
    /// flags, and the ammo snapshot kept between rides.
    /// </summary>
    public sealed class CrewGunner : MonoBehaviour
    {
        private CharacterBody body = null!;
        private float nextBoard;
        private bool initialBoardPending = true;
        private Stage? boardingStage;
        internal bool Scoped;
        /// <summary>
        /// This is a Time.time deadline, and 0 means overdrive is off.
        /// </summary>
        internal float OverdriveUntil;
        internal bool OverdriveActive => Time.time < OverdriveUntil;
        /// <summary>
        /// Stays null until the first exit, so RestoreAmmo does nothing on the first boarding.
        /// </summary>
        private int[]? savedStock;
        private float[]? savedRecharge;
        /// <summary>
        /// CrewSeat.OnExit calls this while the mounted overrides are still set, so it records the
        /// mounted skills' stock and recharge.
        /// </summary>
        internal void SaveAmmo()
        {
            var locator = body.skillLocator; var slots = new[] { locator.primary, locator.secondary, locator.utility, locator.special };
            savedStock = new int[4]; savedRecharge = new float[4];
            for (var i = 0; i < 4; i++) { savedStock[i] = slots[i].stock; savedRecharge[i] = slots[i].rechargeStopwatch; }
            Scoped = false; OverdriveUntil = 0f;
            if (NetworkServer.active && AbilityContent.OverdriveDamage) body.ClearTimedBuffs(AbilityContent.OverdriveDamage);
        }
        internal void RestoreAmmo()
        {
            if (savedStock == null) return;
            var locator = body.skillLocator; var slots = new[] { locator.primary, locator.secondary, locator.utility, locator.special };
            // Stock is clamped to the current maxStock: a saved 5 against a max of 3 restores 3.
            for (var i = 0; i < 4; i++) { slots[i].stock = Mathf.Min(savedStock[i], slots[i].maxStock); slots[i].rechargeStopwatch = savedRecharge![i]; }
        }
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }
        /// <summary>
        /// Replacement ranks below Contextual, so the seat's mounted overrides win while riding and
        /// these on-foot skills return once those are unset.
        /// </summary>
        private void Start()
        {
            var locator = body.skillLocator;
            var slots = new[] { locator.primary, locator.secondary, locator.utility, locator.special };
            for (var i = 0; i < slots.Length; i++)
                slots[i].SetSkillOverride(this, AbilityContent.OnFootSkills[i], GenericSkill.SkillOverridePriority.Replacement);
        }
        /// <summary>
        /// Called on exit. It ends the stage-start search and keeps auto-boarding off for 10
        /// seconds, so leaving is not undone on the next tick.
        /// </summary>
        public void PauseBoarding() { initialBoardPending = false; nextBoard = Time.time + 10f; }
        private void FixedUpdate()
        {
            if (!NetworkServer.active || !Stage.instance) return;
            // A new Stage rearms the stage-start search, and nextBoard 0 lets it run this same
            // tick.
            if (boardingStage != Stage.instance) { boardingStage = Stage.instance; initialBoardPending = true; nextBoard = 0f; }
            if (!body || !body.isPlayerControlled || !body.healthComponent || !body.healthComponent.alive) return;
            if (body.currentVehicle) { initialBoardPending = false; return; }
            // && binds before ||, so this returns when the start search is over and AutoBoard is
            // off, or when the retry time has not come.
            if (!initialBoardPending && !Plugin.AutoBoard.Value || Time.time < nextBoard) return;
            // The retry interval is 0.1 s while the stage-start search is pending and 1 s
            // afterwards.
            nextBoard = Time.time + (initialBoardPending ? .1f : 1f);
            CrewSeat? nearest = null;
            // Distances are squared. The start search has no range limit, while later
            // auto-boarding accepts seats within 25 units (625 is 25 squared).
            var best = initialBoardPending ? float.PositiveInfinity : 625f;
            foreach (var candidate in CrewSeat.Active)
            {
                if (!candidate || !candidate.CanBoard(body)) continue;
                var distance = (candidate.transform.position - transform.position).sqrMagnitude;
                if (distance < best) { nearest = candidate; best = distance; }
            }
            if (nearest)
            {
                nearest!.Seat.AssignPassenger(gameObject);
                // Pending is cleared only if the seat actually took the gunner, so a refused
                // request retries 0.1 s later.
                if (body.currentVehicle == nearest.Seat) initialBoardPending = false;
            }
        }
    }

    /// <summary>
    /// Added to every AH-64 body beside its VehicleSeat, this decides who may board, swaps the
    /// passenger's skills and hands the chin turret's input over.
    /// </summary>
    public sealed class CrewSeat : MonoBehaviour
    {
        /// <summary>
        /// Each seat joins this set in Awake and leaves it in OnDestroy.
        /// </summary>
        internal static readonly HashSet<CrewSeat> Active = new HashSet<CrewSeat>();
        private static readonly FieldInfo? TurretInput = typeof(AH64.Survivors.Components.AH64ChinTurret).GetField("inputBank", BindingFlags.Instance | BindingFlags.NonPublic);
        private CharacterBody pilot = null!;
        private AH64.Survivors.Components.AH64ChinTurret? turret;
        public VehicleSeat Seat { get; private set; } = null!;
        private void Awake()
        {
            Seat = GetComponent<VehicleSeat>();
            pilot = GetComponent<CharacterBody>();
            Seat.targetParams = null;
            turret = GetComponent<AH64.Survivors.Components.AH64ChinTurret>();
            Seat.onPassengerExit += OnExit;
            Seat.onPassengerEnter += OnEnter;
            // Both the interaction prompt and the server's enter request use CanBoard, so
            // auto-boarding and manual boarding follow the same rule.
            Seat.enterVehicleAllowedCheck.AddCallback(CheckBoard);
            Seat.handleVehicleEnterRequestServer.AddCallback(CheckRequest);
            Active.Add(this);
        }
        /// <summary>
        /// Boarding needs a living player pilot and an empty seat. The passenger must be alive,
        /// carry CrewGunner, be in no vehicle, not be the pilot, and share the pilot's team.
        /// </summary>
        internal bool CanBoard(CharacterBody passenger) => pilot && pilot.isPlayerControlled && pilot.healthComponent && pilot.healthComponent.alive &&
            passenger && passenger.GetComponent<CrewGunner>() && passenger.healthComponent.alive && !passenger.currentVehicle && passenger != pilot &&
            passenger.teamComponent.teamIndex == pilot.teamComponent.teamIndex && !Seat.hasPassenger;
        private void CheckBoard(CharacterBody passenger, ref Interactability? result)
        {
            // Only a failure writes the result; a pass leaves it as the other callbacks set it.
            if (!CanBoard(passenger)) result = Interactability.ConditionsNotMet;
        }
        private void CheckRequest(GameObject? passenger, ref bool? result)
        {
            if (!passenger || !CanBoard(passenger!.GetComponent<CharacterBody>())) result = false;
        }
        private void OnEnter(GameObject? passenger)
        {
            if (!passenger) return;
            // Skills are switched first and ammo is restored after, so the saved counts land on
            // the mounted skills.
            ApplyLoadout(passenger!, true);
            passenger!.GetComponent<CrewGunner>()?.RestoreAmmo();
        }
        private void ApplyLoadout(GameObject passenger, bool seated)
        {
            var locator = passenger.GetComponent<SkillLocator>();
            Apply(locator.primary, AbilityContent.Minigun, seated); Apply(locator.secondary, AbilityContent.Scope, seated);
            Apply(locator.utility, AbilityContent.Laser, seated); Apply(locator.special, AbilityContent.Overdrive, seated);
        }
        private void Apply(GenericSkill slot, SkillDef skill, bool seated)
        {
            // The overrides use this seat as their source, so unsetting with the same skill and
            // priority removes exactly what entering added.
            if (seated) slot.SetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Contextual);
            else slot.UnsetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Contextual);
        }
        private void Update()
        {
            // Each frame the turret reads the passenger's input if the seat is occupied, and the
            // pilot's input otherwise.
            if (turret && pilot) TurretInput!.SetValue(turret, Seat.hasPassenger ? Seat.currentPassengerInputBank : pilot.inputBank);
            // The server ejects the passenger if the pilot dies, or if the passenger's body is
            // gone or dead.
            if (NetworkServer.active && Seat.hasPassenger && (!pilot.healthComponent.alive || !Seat.currentPassengerBody || !Seat.currentPassengerBody.healthComponent.alive)) Seat.EjectPassenger();
        }
        private void OnExit(GameObject? passenger)
        {
            if (!passenger) return;
            var gunner = passenger!.GetComponent<CrewGunner>();
            gunner?.SaveAmmo();
            foreach (var machine in passenger.GetComponents<EntityStateMachine>())
                if (machine.state is GunnerScope || machine.state is GunnerLaser || machine.state is GunnerShot || machine.state is GunnerOverdrive) machine.SetNextStateToMain();
            ApplyLoadout(passenger, false);
            gunner?.PauseBoarding();
        }
        private void OnDestroy()
        {
            Active.Remove(this);
            // Ejection happens while OnExit is still subscribed.
            if (Seat && NetworkServer.active && Seat.hasPassenger) Seat.EjectPassenger();
            if (!Seat) return;
            Seat.onPassengerExit -= OnExit; Seat.onPassengerEnter -= OnEnter;
            Seat.enterVehicleAllowedCheck.RemoveCallback(CheckBoard); Seat.handleVehicleEnterRequestServer.RemoveCallback(CheckRequest);
        }
    }

    /// <summary>
    /// Holds per-body ground memory written by FlightHooks. NextRecoveryLog is a Time.time throttle
    /// for the recovery log line.
    /// </summary>
    public sealed class CrewGroundReference : MonoBehaviour
    {
        internal bool HasGround;
        internal float GroundY, NextRecoveryLog;
    }
}
