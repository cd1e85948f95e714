// Stand-in for the game (RoR2, RoR2.ContentManagement): bodies, masters, health and damage, motor,
// input, buffs, bullets, stage, teleport, content loading and catalogs, and the game's own assets.
// Host entry points: ContentManager.LoadContent, CharacterMaster.SpawnBody, HealthComponent.TakeDamage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using R2API;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
	/// <summary>
	/// Game classes reduced to single-process behaviour: content providers are run synchronously
	/// into catalogs, bodies take damage through barrier, shield and health, and motors, bullets
	/// and teleports act with plain raycasts against the world layer.
	/// </summary>
	public enum TeamIndex { None = -1, Neutral, Player, Monster }
	public enum BodyIndex { None = -1 }
	public enum BuffIndex { None = -1 }

	public class BuffDef : ScriptableObject
	{
		public Color buffColor;
		public bool canStack, isHidden;
		public BuffIndex buffIndex = BuffIndex.None;
	}

	public class SurvivorDef : ScriptableObject
	{
		public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
		public GameObject bodyPrefab, displayPrefab;
		public Color primaryColor;
		public float desiredSortPosition;
	}

	public class CharacterBody : MonoBehaviour
	{
		public string baseNameToken;
		public float baseMoveSpeed = 7, baseMaxHealth = 110, baseMaxShield, baseDamage = 12, baseAttackSpeed = 1, baseArmor, baseCrit;
		public float moveSpeed { get; private set; }
		public float maxHealth { get; private set; }
		public float maxShield { get; private set; }
		public float damage { get; private set; }
		public float attackSpeed { get; private set; }
		public float armor { get; private set; }
		public float crit { get; private set; }
		public bool hideCrosshair;
		public GameObject defaultCrosshairPrefab;
		internal GameObject crosshairOverride;
		public EntityStateMachine[] vehicleIdleStateMachine = new EntityStateMachine[0];
		public VehicleSeat currentVehicle;
		public CharacterMaster master;
		public BodyIndex bodyIndex = BodyIndex.None;
		readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
		readonly List<(BuffIndex index, float timer)> timedBuffs = new List<(BuffIndex, float)>();

		public bool isPlayerControlled => master && master.playerCharacterMasterController;
		public Vector3 footPosition => transform.position + Vector3.down * (characterMotor ? characterMotor.capsuleHeight / 2 : 1);
		public SkillLocator skillLocator => GetComponent<SkillLocator>();
		public HealthComponent healthComponent => GetComponent<HealthComponent>();
		public InputBankTest inputBank => GetComponent<InputBankTest>();
		public TeamComponent teamComponent => GetComponent<TeamComponent>();
		public ModelLocator modelLocator => GetComponent<ModelLocator>();
		public CharacterMotor characterMotor => GetComponent<CharacterMotor>();

		void Awake() => RecalculateStats();
		void FixedUpdate()
		{
			for (var i = timedBuffs.Count - 1; i >= 0; i--)
			{
				var (index, timer) = timedBuffs[i];
				timer -= Time.fixedDeltaTime;
				if (timer > 0) { timedBuffs[i] = (index, timer); continue; }
				timedBuffs.RemoveAt(i);
				SetBuffCount(index, GetBuffCount(index) - 1);
			}
		}
		/// <summary>Stats from the base values and the R2API stat hook.</summary>
		public void RecalculateStats()
		{
			// No level scaling, items or buff stat effects apply, unlike the game; only the base
			// values and a few hook fields count, and max health ignores the hook.
			var args = RecalculateStatsAPI.Raise(this);
			moveSpeed = baseMoveSpeed * (1 + args.moveSpeedMultAdd);
			maxHealth = baseMaxHealth; maxShield = baseMaxShield;
			damage = baseDamage * (1 + args.damageMultAdd);
			attackSpeed = baseAttackSpeed; armor = baseArmor + args.armorAdd; crit = baseCrit;
		}
		// A buff that does not stack is refreshed, not added again.
		public void AddTimedBuff(BuffDef buff, float duration)
		{
			if (!buff || buff.buffIndex == BuffIndex.None) return;
			var at = timedBuffs.FindIndex(t => t.index == buff.buffIndex);
			if (!buff.canStack && at >= 0) { timedBuffs[at] = (buff.buffIndex, Mathf.Max(duration, timedBuffs[at].timer)); return; }
			timedBuffs.Add((buff.buffIndex, duration));
			SetBuffCount(buff.buffIndex, buff.canStack ? GetBuffCount(buff.buffIndex) + 1 : 1);
		}
		public void ClearTimedBuffs(BuffDef buff)
		{
			if (!buff || timedBuffs.RemoveAll(t => t.index == buff.buffIndex) == 0) return;
			SetBuffCount(buff.buffIndex, 0);
		}
		public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
		public int GetBuffCount(BuffDef buff) => buff ? GetBuffCount(buff.buffIndex) : 0;
		int GetBuffCount(BuffIndex index) => buffs.TryGetValue(index, out var n) ? n : 0;
		public void SetBuffCount(BuffIndex index, int count)
		{
			if (index == BuffIndex.None) return;
			buffs[index] = Math.Max(0, count);
			RecalculateStats();
		}
	}

	public class CharacterMotor : MonoBehaviour
	{
		public Vector3 moveDirection, velocity;
		public float capsuleHeight = 2, capsuleYOffset;
		public bool useCustomGravity, disableAirControlUntilCollision, isGrounded;
		public float CustomGravity;

		// Moves by moveDirection (units per second, dropped while air control is off) and velocity; gravity
		// pulls velocity while airborne; the feet stop on world ground, which clears the air-control lock.
		void FixedUpdate()
		{
			// Only a downward ray against world ground is checked, so walls and ceilings do not
			// stop the body, unlike the game's kinematic controller.
			var dt = Time.fixedDeltaTime;
			if (!isGrounded) velocity.y += (useCustomGravity ? -CustomGravity : Physics.gravity.y) * dt;
			var step = ((disableAirControlUntilCollision ? Vector3.zero : moveDirection) + velocity) * dt;
			var feet = transform.position.y + capsuleYOffset - capsuleHeight / 2;
			var next = transform.position + step;
			isGrounded = false;
			if (step.y <= 0 && Physics.Raycast(new Vector3(next.x, feet + .5f, next.z), Vector3.down, out var hit, .5f - step.y, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
			{
				next.y = hit.point.y - capsuleYOffset + capsuleHeight / 2;
				isGrounded = true; disableAirControlUntilCollision = false;
				if (velocity.y < 0) velocity.y = 0;
			}
			transform.position = next;
		}
	}

	public class HealthComponent : MonoBehaviour
	{
		public float health, shield, barrier;
		public bool godMode;
		public CharacterBody body => GetComponent<CharacterBody>();
		public float fullHealth => body.maxHealth;
		public float fullShield => body.maxShield;
		public float fullCombinedHealth => fullHealth + fullShield;
		public bool alive => health > 0;
		public float Networkhealth { get => health; set => health = value; }
		public float Networkshield { get => shield; set => shield = value; }

		void Awake() { health = fullHealth; shield = fullShield; }
		public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(barrier + value, fullCombinedHealth); }
		public void TakeDamage(DamageInfo damageInfo) => TakeDamageProcess(damageInfo);

		// Armor scales the damage; barrier, then shield, then health take it; then the damage event;
		// only after that a death is handled.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void TakeDamageProcess(DamageInfo damageInfo)
		{
			if (!alive) return;
			var armor = body.armor;
			var damage = godMode ? 0 : damageInfo.damage * (armor >= 0 ? 100 / (100 + armor) : 2 - 100 / (100 - armor));
			var left = damage;
			var taken = Mathf.Min(barrier, left); barrier -= taken; left -= taken;
			taken = Mathf.Min(shield, left); shield -= taken; left -= taken;
			health = Mathf.Max(0, health - left);
			GlobalEventManager.ServerDamageDealt(new DamageReport { damageInfo = damageInfo, victim = this, damageDealt = damage });
			// The body is destroyed at once, whereas the game passes death to the body's death
			// state.
			if (!alive) Object.Destroy(gameObject);
		}
		public void Suicide()
		{
			health = 0;
			Object.Destroy(gameObject);
		}
	}

	public class DamageInfo
	{
		public GameObject attacker, inflictor;
		public float damage, procCoefficient = 1;
		public bool crit;
		public Vector3 position;
	}

	public class DamageReport
	{
		public DamageInfo damageInfo;
		public HealthComponent victim;
		public float damageDealt;
	}

	public class GlobalEventManager
	{
		/// <summary>The game's server damage event; nothing in the stand-in listens to it.</summary>
		public static void ServerDamageDealt(DamageReport damageReport) { }
	}

	public class InputBankTest : MonoBehaviour
	{
		public struct ButtonState
		{
			public bool down, wasDown;
			public bool justPressed => down && !wasDown;
		}
		public ButtonState skill1, skill2, skill3, skill4, jump, sprint, interact;
		public Vector3 aimDirection = Vector3.forward;
		public Ray GetAimRay() => new Ray(transform.position, aimDirection);
		// A press is fresh for the frame it is made in.
		void Update()
		{
			skill1.wasDown = skill1.down; skill2.wasDown = skill2.down; skill3.wasDown = skill3.down; skill4.wasDown = skill4.down;
			jump.wasDown = jump.down; sprint.wasDown = sprint.down; interact.wasDown = interact.down;
		}
	}

	public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.Neutral; }
	public class Interactor : MonoBehaviour { }
	public class PlayerCharacterMasterController : MonoBehaviour { }
	public class ModelLocator : MonoBehaviour { public Transform modelTransform; }
	public class CharacterDeathBehavior : MonoBehaviour { public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0]; }
	public class SetStateOnHurt : MonoBehaviour { public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0]; }
	public class NetworkStateMachine : MonoBehaviour { internal EntityStateMachine[] stateMachines = new EntityStateMachine[0]; }

	public class ChildLocator : MonoBehaviour
	{
		public Transform FindChild(string childName)
			=> gameObject.Tree().Select(g => g.transform).FirstOrDefault(t => t.name == childName);
	}

	public class CharacterMaster : MonoBehaviour
	{
		public GameObject bodyPrefab;
		public TeamIndex teamIndex;
		CharacterBody body;
		public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
		public CharacterBody GetBody() => body;
		/// <summary>Spawns a live copy of bodyPrefab whose feet stand at the position.</summary>
		public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
		{
			var go = Object.Instantiate(bodyPrefab);
			body = go.GetComponent<CharacterBody>();
			body.master = this; body.teamComponent.teamIndex = teamIndex;
			go.transform.SetPositionAndRotation(position + (go.transform.position - body.footPosition), rotation);
			return body;
		}
		// Swaps the body in place; the new prefab stays the master's.
		public void TransformBody(string bodyName)
		{
			var prefab = BodyCatalog.FindBodyPrefab(bodyName);
			if (!prefab) return;
			var old = body; var feet = old ? old.footPosition : transform.position;
			bodyPrefab = prefab;
			if (old) Object.Destroy(old.gameObject);
			SpawnBody(feet, Quaternion.identity);
		}
	}

	public class Stage : MonoBehaviour
	{
		public static Stage instance { get; private set; }
		void Awake() => instance = this;
		void OnDestroy() { if (instance == this) instance = null; }
	}

	public struct LayerIndex
	{
		public int intVal;
		public int mask => 1 << intVal;
		public static readonly LayerIndex world = new LayerIndex { intVal = 11 }, entityPrecise = new LayerIndex { intVal = 22 };
		public static class CommonMasks { public static readonly int bullet = world.mask | entityPrecise.mask; }
	}

	public class Xoroshiro128Plus
	{
		ulong s0, s1;
		public Xoroshiro128Plus(ulong seed) { s0 = seed ^ 0x9E3779B97F4A7C15UL; s1 = seed * 0xBF58476D1CE4E5B9UL + 1; }
		public ulong Next()
		{
			ulong a = s0, b = s1, result = a + b;
			b ^= a; s0 = (a << 55 | a >> 9) ^ b ^ b << 14; s1 = b << 36 | b >> 28;
			return result;
		}
		public float nextNormalizedFloat => (Next() >> 40) / (float)(1UL << 24);
	}

	public static class RoR2Application { public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(1); }

	public static class Util
	{
		/// <summary>No sound engine in the stand-in: nothing plays.</summary>
		public static uint PlaySound(string soundString, GameObject gameObject) => 0;
		public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude < 1e-9f ? Quaternion.identity : Quaternion.LookRotation(forward);
		internal static bool CheckRoll(float percentChance) => RoR2Application.rng.nextNormalizedFloat * 100 < percentChance;
	}

	public static class TeleportHelper
	{
		// A safe spot is the world ground below the position.
		public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng)
			=> Physics.Raycast(characterFootPosition + Vector3.up, Vector3.down, out var hit, 4096, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : (Vector3?)null;
		public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
		{
			if (forceOutOfVehicle && body.currentVehicle) body.currentVehicle.EjectPassenger(body.gameObject);
			body.transform.position = targetFootPosition + (body.transform.position - body.footPosition);
			if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
		}
	}

	// Hits the nearest body of another team, or the world, along each ray; a crit doubles the damage and a
	// sniper hit counts as a weak-point crit.
	public class BulletAttack
	{
		public enum FalloffModel { None, DefaultBullet, Buckshot }
		public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
		public Vector3 origin, aimVector;
		public float damage, force, maxDistance = 200, radius, maxSpread, procCoefficient = 1;
		public uint bulletCount = 1;
		public bool isCrit, sniper;
		public FalloffModel falloffModel;
		public int hitMask, stopperMask;

		public void Fire()
		{
			var shooter = owner ? owner.GetComponent<CharacterBody>() : null;
			var team = shooter ? shooter.teamComponent.teamIndex : TeamIndex.None;
			for (var i = 0; i < bulletCount; i++)
			{
				var spread = new Vector3(Random(), Random(), Random()) * (float)Math.Tan(maxSpread * Math.PI / 180);
				var ray = new Ray(origin, aimVector.normalized + spread);
				// falloffModel, force and the effect prefabs are not used, whereas the game lowers
				// damage over distance by falloff model.
				if (!Physics.Cast(ray, maxDistance, stopperMask | hitMask, radius, b => b != shooter && b.teamComponent.teamIndex != team, out var hit, out var victim) || !victim) continue;
				var crit = isCrit || sniper;
				victim.healthComponent.TakeDamage(new DamageInfo { attacker = owner, inflictor = weapon, damage = crit ? damage * 2 : damage, crit = crit, position = hit.point, procCoefficient = procCoefficient });
			}
		}
		static float Random() => RoR2Application.rng.nextNormalizedFloat * 2 - 1;
	}

	public static class Language
	{
		public static string GetString(string token) => LanguageAPI.Strings.TryGetValue(token, out var text) ? text : token;
	}

	public class ResourceAvailability
	{
		Action callbacks;
		public bool available { get; private set; }
		public void CallWhenAvailable(Action callback) { if (available) callback(); else callbacks += callback; }
		internal void MakeAvailable() { available = true; var run = callbacks; callbacks = null; run?.Invoke(); }
	}

	public static class BodyCatalog
	{
		public static readonly ResourceAvailability availability = new ResourceAvailability();
		static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
		public static GameObject FindBodyPrefab(string bodyName) => prefabs.TryGetValue(bodyName, out var prefab) ? prefab : null;
		internal static void Register(IEnumerable<GameObject> bodies)
		{
			foreach (var body in bodies)
			{
				body.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)prefabs.Count;
				prefabs[body.name] = body;
			}
		}
	}

	public static class BuffCatalog
	{
		internal static void Register(IEnumerable<BuffDef> buffs)
		{
			var i = 0;
			foreach (var buff in buffs) buff.buffIndex = (BuffIndex)i++;
		}
	}

	public static class EntityStateCatalog
	{
		public static readonly ResourceAvailability availability = new ResourceAvailability();
		static readonly HashSet<Type> registered = new HashSet<Type>();
		// The game's state configurations: field values that a new state of that type gets.
		internal static readonly Dictionary<Type, Dictionary<string, object>> configurations = new Dictionary<Type, Dictionary<string, object>>();
		internal static void Register(IEnumerable<Type> types) => registered.UnionWith(types);
		/// <summary>Refuses a state type that no content registered; applies the type's configuration.</summary>
		public static EntityState InstantiateState(Type stateType)
		{
			if (stateType == null || !registered.Contains(stateType)) throw new ArgumentException("Entity state not registered: " + stateType);
			var state = (EntityState)Activator.CreateInstance(stateType);
			if (configurations.TryGetValue(stateType, out var fields))
				foreach (var field in fields) stateType.GetField(field.Key).SetValue(state, field.Value);
			return state;
		}
	}
}

namespace RoR2.ContentManagement
{
	public sealed class NamedAssetCollection<T> : IEnumerable<T>
	{
		readonly List<T> items = new List<T>();
		public void Add(T[] assets) => items.AddRange(assets);
		public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class ContentPack
	{
		public string identifier { get; internal set; }
		public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
		public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
		public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
		public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
		public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
		public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
		public static void Copy(ContentPack src, ContentPack dest)
		{
			dest.identifier = src.identifier;
			dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray()); dest.survivorDefs.Add(src.survivorDefs.ToArray());
			dest.skillDefs.Add(src.skillDefs.ToArray()); dest.skillFamilies.Add(src.skillFamilies.ToArray());
			dest.buffDefs.Add(src.buffDefs.ToArray()); dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
		}
	}

	public interface IContentPackProvider
	{
		string identifier { get; }
		IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
		IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
		IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
	}

	public class ContentAsyncArgs { public void ReportProgress(float progress) { } }
	public sealed class LoadStaticContentAsyncArgs : ContentAsyncArgs { }
	public sealed class GetContentPackAsyncArgs : ContentAsyncArgs { public readonly ContentPack output = new ContentPack(); }
	public sealed class FinalizeAsyncArgs : ContentAsyncArgs { }

	public static class ContentManager
	{
		public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
		public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
		public static List<SurvivorDef> survivorDefs { get; private set; } = new List<SurvivorDef>();

		/// <summary>
		/// Host entry point: the game's content, then every provider's three steps, then the catalogs,
		/// which are then made available.
		/// </summary>
		public static void LoadContent()
		{
			var packs = new List<ContentPack> { GameAssets.Content() };
			var providers = new List<IContentPackProvider>();
			collectContentPackProviders?.Invoke(providers.Add);
			foreach (var provider in providers)
			{
				var generate = new GetContentPackAsyncArgs();
				Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
				Run(provider.GenerateContentPackAsync(generate));
				Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
				packs.Add(generate.output);
			}
			BodyCatalog.Register(packs.SelectMany(p => p.bodyPrefabs));
			BuffCatalog.Register(packs.SelectMany(p => p.buffDefs));
			EntityStateCatalog.Register(packs.SelectMany(p => p.entityStateTypes));
			survivorDefs = packs.SelectMany(p => p.survivorDefs).ToList();
			EntityStateCatalog.availability.MakeAvailable();
			BodyCatalog.availability.MakeAvailable();
		}
		/// <summary>
		/// Runs each step to completion at once, so loading never spans frames and reported
		/// progress goes nowhere, unlike the game's asynchronous loading.
		/// </summary>
		static void Run(IEnumerator steps) { while (steps.MoveNext()) { } }
	}
}
