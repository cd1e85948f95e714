// Stand-in for the game's vehicle seats, camera and crosshair (RoR2, RoR2.UI), and for its own assets
// (GameAssets: the Commando survivor, effects, scope and laser prefabs), which are plain placeholders.
// Host entry points: VehicleSeat.GetInteractability/OnInteractionBegin, SceneCamera.Render.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
	public enum Interactability { Disabled, ConditionsNotMet, Available }

	public class CallbackCheck<TResult, TArg> where TResult : struct
	{
		public delegate void CallbackDelegate(TArg argument, ref TResult? resultOverride);
		readonly List<CallbackDelegate> callbacks = new List<CallbackDelegate>();
		public void AddCallback(CallbackDelegate callback) => callbacks.Add(callback);
		public void RemoveCallback(CallbackDelegate callback) => callbacks.Remove(callback);
		// The first callback that gives a result decides.
		public void Evaluate(TArg argument, ref TResult? result)
		{
			foreach (var callback in callbacks.ToList()) { callback(argument, ref result); if (result.HasValue) return; }
		}
	}

	public class VehicleSeat : MonoBehaviour
	{
		public Transform seatPosition, exitPosition;
		public SerializableEntityStateType passengerState;
		/// <summary>
		/// Of these flags, this stub acts only on disablePassengerMotor and shouldSetIdle, and
		/// reads hidePassenger only for the crosshair. The game's seat also uses them to hide the
		/// passenger, turn off its colliders and hurtboxes, smooth its position, copy the seat's
		/// rotation and eject it on collision.
		/// </summary>
		public bool hidePassenger, disablePassengerMotor, disableAllCollidersAndHurtboxes, disableCharacterNetworkTransform, smoothPassengerPosition, inheritRotation, shouldSetIdle, ejectOnCollision;
		public string enterVehicleContextString, exitVehicleContextString;
		public CameraTargetParams targetParams;
		public readonly CallbackCheck<Interactability, CharacterBody> enterVehicleAllowedCheck = new CallbackCheck<Interactability, CharacterBody>();
		public readonly CallbackCheck<bool, GameObject> handleVehicleEnterRequestServer = new CallbackCheck<bool, GameObject>();
		public event Action<GameObject> onPassengerEnter, onPassengerExit;
		GameObject passenger;

		public bool hasPassenger => !(passenger is null);
		public CharacterBody currentPassengerBody => passenger ? passenger.GetComponent<CharacterBody>() : null;
		public InputBankTest currentPassengerInputBank => passenger ? passenger.GetComponent<InputBankTest>() : null;

		/// <summary>Refused when occupied or when the server-side request check says no.</summary>
		public bool AssignPassenger(GameObject newPassenger)
		{
			if (!newPassenger || hasPassenger) return false;
			bool? allowed = null;
			handleVehicleEnterRequestServer.Evaluate(newPassenger, ref allowed);
			if (allowed == false) return false;
			passenger = newPassenger;
			var body = newPassenger.GetComponent<CharacterBody>();
			body.currentVehicle = this;
			if (shouldSetIdle) foreach (var machine in body.vehicleIdleStateMachine) machine.SetNextState(new Idle());
			EntityStateMachine.FindByCustomName(newPassenger, "Body")?.SetNextState(EntityStateCatalog.InstantiateState(passengerState.stateType));
			if (disablePassengerMotor && body.characterMotor) body.characterMotor.enabled = false;
			newPassenger.transform.position = seatPosition.position;
			onPassengerEnter?.Invoke(newPassenger);
			return true;
		}
		public void EjectPassenger() => EjectPassenger(passenger);
		public void EjectPassenger(GameObject leaving)
		{
			if (leaving is null || leaving != passenger && !(passenger is null) && passenger) return;
			passenger = null;
			if (leaving)
			{
				var body = leaving.GetComponent<CharacterBody>();
				body.currentVehicle = null;
				if (body.characterMotor) { body.characterMotor.enabled = true; body.characterMotor.velocity = Vector3.zero; }
				leaving.transform.position = exitPosition.position;
				EntityStateMachine.FindByCustomName(leaving, "Body")?.SetNextStateToMain();
			}
			onPassengerExit?.Invoke(leaving);
		}
		// The passenger follows the seat.
		void FixedUpdate() { if (passenger) passenger.transform.position = seatPosition.position; }

		public Interactability GetInteractability(Interactor activator)
		{
			if (passenger && passenger == activator.gameObject) return Interactability.Available;
			Interactability? result = null;
			enterVehicleAllowedCheck.Evaluate(activator.GetComponent<CharacterBody>(), ref result);
			return result ?? (hasPassenger ? Interactability.Disabled : Interactability.Available);
		}
		// The passenger leaves; anyone else boards through the checks.
		public void OnInteractionBegin(Interactor activator)
		{
			if (passenger && passenger == activator.gameObject) EjectPassenger(passenger);
			else if (GetInteractability(activator) == Interactability.Available) AssignPassenger(activator.gameObject);
		}
	}

	public struct CharacterCameraParamsData
	{
		public float fov;
		public static CharacterCameraParamsData basic => new CharacterCameraParamsData { fov = 60 };
	}

	public class CharacterCameraParams : ScriptableObject { public CharacterCameraParamsData data; }

	public class CameraTargetParams : MonoBehaviour
	{
		public struct CameraParamsOverrideHandle { internal int id; public bool isValid => id != 0; }
		public struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; public float priority; }
		public Transform cameraPivotTransform;
		public bool dontRaycastToPivot;
		public CharacterCameraParams cameraParams;
		static int lastId;
		readonly List<(int id, CameraParamsOverrideRequest request)> overrides = new List<(int, CameraParamsOverrideRequest)>();

		/// <summary>
		/// transitionDuration is ignored here, so an override takes effect and ends at once. The
		/// game blends the camera into and out of an override over that duration.
		/// </summary>
		public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = .2f)
		{
			overrides.Add((++lastId, request));
			return new CameraParamsOverrideHandle { id = lastId };
		}
		public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = .2f)
		{
			overrides.RemoveAll(o => o.id == handle.id);
			return default;
		}
		/// <summary>The highest-priority override wins, else the body's own parameters.</summary>
		public CharacterCameraParamsData currentCameraParamsData => overrides.Count > 0 ? overrides.OrderBy(o => o.request.priority).Last().request.cameraParamsData
			: cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;
	}

	public class CameraRigController : MonoBehaviour { public GameObject target; }

	public class SceneCamera : MonoBehaviour
	{
		public delegate void SceneCameraDelegate(SceneCamera sceneCamera);
		public static event SceneCameraDelegate onSceneCameraPreCull, onSceneCameraPostRender;
		public CameraRigController cameraRigController;
		/// <summary>Host entry point: pre-cull, the live renderers that draw, post-render.</summary>
		public List<Renderer> Render()
		{
			onSceneCameraPreCull?.Invoke(this);
			var drawn = Simulation.Live<Renderer>().Where(r => !r.forceRenderingOff).ToList();
			onSceneCameraPostRender?.Invoke(this);
			return drawn;
		}
	}

	// The game's own content and assets; plain placeholders with invented numbers.
	public static class GameAssets
	{
		static Dictionary<string, Object> assets;
		internal static Object Find(string key)
		{
			if (assets == null) Build();
			return key != null && assets.TryGetValue(key, out var asset) ? asset : null;
		}
		static void Build()
		{
			assets = new Dictionary<string, Object>();
			var laser = Prefab("TitanLaser");
			Prefab("LaserEnd").transform.SetParent(laser.transform, false);
			laser.AddComponent<ChildLocator>();
			var overlay = Prefab("ScopeOverlay"); overlay.AddComponent<CanvasGroup>().alpha = 0;
			assets["ScopeOverlay"] = overlay; assets["TitanLaser"] = laser;
			foreach (var name in new[] { "ScopeCrosshair", "TitanLaserCharge", "TitanLaserHit", "RoR2/Base/Commando/TracerCommandoDefault.prefab", "RoR2/Base/Commando/HitsparkCommando.prefab" })
				assets[name] = Prefab(name);
			assets["ScopeCamera"] = CameraParams(20);
			var skills = new[] { "CommandoPistol", "CommandoRoll", "CommandoSlide", "CommandoBarrage" }.Select(n => Skill(n, typeof(Idle))).ToArray();
			var commando = ScriptableObject.CreateInstance<SurvivorDef>();
			commando.cachedName = "Commando"; commando.displayNameToken = "COMMANDO_BODY_NAME";
			commando.bodyPrefab = Body("CommandoBody", 7, 110, skills.Select(s => new[] { s }).ToArray());
			commando.displayPrefab = Prefab("CommandoDisplay");
			assets["RoR2/Base/Commando/Commando.asset"] = commando;
		}
		internal static ContentPack Content()
		{
			var pack = new ContentPack();
			var commando = (SurvivorDef)Find("RoR2/Base/Commando/Commando.asset");
			pack.bodyPrefabs.Add(new[] { commando.bodyPrefab }); pack.survivorDefs.Add(new[] { commando });
			pack.entityStateTypes.Add(new[] { typeof(Idle), typeof(GenericCharacterMain), typeof(GenericCharacterVehicleSeated),
				typeof(EntityStates.Railgunner.Scope.ActiveScopeHeavy), typeof(EntityStates.TitanMonster.ChargeMegaLaser), typeof(EntityStates.TitanMonster.FireMegaLaser) });
			EntityStateCatalog.configurations[typeof(EntityStates.Railgunner.Scope.ActiveScopeHeavy)] = new Dictionary<string, object>
				{ ["scopeOverlayPrefab"] = Find("ScopeOverlay"), ["crosshairOverridePrefab"] = Find("ScopeCrosshair"), ["cameraParams"] = Find("ScopeCamera") };
			EntityStateCatalog.configurations[typeof(EntityStates.TitanMonster.ChargeMegaLaser)] = new Dictionary<string, object> { ["effectPrefab"] = Find("TitanLaserCharge") };
			EntityStateCatalog.configurations[typeof(EntityStates.TitanMonster.FireMegaLaser)] = new Dictionary<string, object> { ["laserPrefab"] = Find("TitanLaser"), ["hitEffectPrefab"] = Find("TitanLaserHit") };
			return pack;
		}
		internal static GameObject Prefab(string name) => new GameObject(name, false);
		internal static CharacterCameraParams CameraParams(float fov) { var p = ScriptableObject.CreateInstance<CharacterCameraParams>(); p.data.fov = fov; return p; }
		internal static SkillDef Skill(string name, Type state, string machine = "Weapon")
		{
			var skill = ScriptableObject.CreateInstance<SkillDef>();
			skill.name = skill.skillName = name; skill.skillNameToken = name.ToUpperInvariant() + "_NAME";
			skill.activationState = new SerializableEntityStateType(state); skill.activationStateMachineName = machine;
			skill.icon = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0, 0, 2, 2), default, 100);
			return skill;
		}
		// A body prefab: stats, motor, health, input, team, camera, machines "Body" and "Weapon", a model
		// with a "Muzzle" child and renderers, and a slot per family of skill variants.
		internal static GameObject Body(string name, float speed, float health, SkillDef[][] families)
		{
			var go = Prefab(name);
			var body = go.AddComponent<CharacterBody>();
			body.baseNameToken = name.ToUpperInvariant() + "_NAME"; body.baseMoveSpeed = speed; body.baseMaxHealth = health;
			body.defaultCrosshairPrefab = Prefab(name + "Crosshair");
			go.AddComponent<CharacterMotor>(); go.AddComponent<HealthComponent>(); go.AddComponent<InputBankTest>();
			go.AddComponent<TeamComponent>(); go.AddComponent<Interactor>();
			var pivot = Prefab("CameraPivot"); pivot.transform.SetParent(go.transform, false); pivot.transform.localPosition = new Vector3(0, 2, 0);
			var view = go.AddComponent<CameraTargetParams>(); view.cameraPivotTransform = pivot.transform; view.cameraParams = CameraParams(70);
			var main = Machine(go, "Body", typeof(GenericCharacterMain)); var weapon = Machine(go, "Weapon", typeof(Idle));
			go.AddComponent<NetworkStateMachine>().stateMachines = new[] { main, weapon };
			go.AddComponent<CharacterDeathBehavior>().idleStateMachine = new[] { weapon };
			go.AddComponent<SetStateOnHurt>().idleStateMachine = new[] { weapon };
			body.vehicleIdleStateMachine = new[] { weapon };
			var model = Prefab(name + "Model"); model.transform.SetParent(go.transform, false);
			var muzzle = Prefab("Muzzle"); muzzle.transform.SetParent(model.transform, false); muzzle.transform.localPosition = new Vector3(0, -.5f, .5f);
			model.AddComponent<ChildLocator>(); model.AddComponent<Renderer>(); muzzle.AddComponent<Renderer>();
			go.AddComponent<ModelLocator>().modelTransform = model.transform;
			var slots = families.Select(variants =>
			{
				var family = ScriptableObject.CreateInstance<SkillFamily>();
				family.variants = variants.Select(s => new SkillFamily.Variant { skillDef = s, viewableNode = new ViewablesCatalog.Node(s.skillNameToken, false) }).ToArray();
				var slot = go.AddComponent<GenericSkill>();
				typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(slot, family);
				return slot;
			}).ToArray();
			var locator = go.AddComponent<SkillLocator>();
			locator.primary = slots[0]; locator.secondary = slots[1]; locator.utility = slots[2]; locator.special = slots[3];
			return go;
		}
		static EntityStateMachine Machine(GameObject go, string name, Type initial)
		{
			var machine = go.AddComponent<EntityStateMachine>();
			machine.customName = name; machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(initial);
			return machine;
		}
	}
}

namespace RoR2.UI
{
	public class CrosshairManager : MonoBehaviour
	{
		public delegate void ShouldShowCrosshairDelegate(CrosshairManager crosshairManager, ref bool shouldShow);
		public delegate void PickCrosshairDelegate(CrosshairManager crosshairManager, ref GameObject crosshairPrefab);
		public event ShouldShowCrosshairDelegate shouldShowCrosshairGlobal;
		public event PickCrosshairDelegate pickCrosshairGlobal;
		public CameraRigController cameraRigController;
		public bool showing { get; private set; }
		public GameObject crosshairPrefab { get; private set; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnEnable() { showing = false; crosshairPrefab = null; }
		// Shown for a live body that does not hide its crosshair and does not ride hidden; the prefab is a
		// scope's override, else the vehicle's crosshair while seated, else the body's own.
		void Update()
		{
			var body = cameraRigController && cameraRigController.target ? cameraRigController.target.GetComponent<CharacterBody>() : null;
			var show = body && body.healthComponent.alive && !body.hideCrosshair && !(body.currentVehicle && body.currentVehicle.hidePassenger);
			var vehicle = body && body.currentVehicle ? body.currentVehicle.GetComponent<CharacterBody>() : null;
			var prefab = !body ? null : body.crosshairOverride ? body.crosshairOverride : vehicle ? vehicle.defaultCrosshairPrefab : body.defaultCrosshairPrefab;
			shouldShowCrosshairGlobal?.Invoke(this, ref show);
			pickCrosshairGlobal?.Invoke(this, ref prefab);
			showing = show; crosshairPrefab = show ? prefab : null;
		}
	}
}
