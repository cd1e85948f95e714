// Stand-in for the game engine (UnityEngine, UnityEngine.Networking, UnityEngine.AddressableAssets):
// objects and components, prefab copies, the frame loop (Simulation.Step), box-collider rays, textures.
// Not the engine: only what the plug-in calls, doing the least that lets its code run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		public virtual string name { get; set; }
		public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
		public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
		public static T Instantiate<T>(T original) where T : Object
		{
			if (original is GameObject go) return (T)(Object)GameObject.Copy(go, true, go.name + "(Clone)");
			// Unity's Instantiate of a component clones its whole GameObject and returns the
			// copy's component; here a non-GameObject is only memberwise-cloned, so a copied
			// component still points at the original gameObject.
			var copy = (T)original.MemberwiseClone();
			copy.name = original.name + "(Clone)";
			return copy;
		}
		public static void Destroy(Object o)
		{
			if (!o) return;
			// Unity defers destruction to the end of the frame; here the object and its tree are
			// marked destroyed at once, so a check later in the same frame already sees them as
			// gone.
			if (o is GameObject go) go.DestroyTree(); else o.destroyed = true;
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal readonly bool live;
		public int layer;
		public Transform transform { get; }
		public GameObject gameObject => this;
		public GameObject(string name) : this(name, true) { }
		// A prefab (live = false) runs no Awake; a live object wakes each component as it is added.
		internal GameObject(string name, bool live)
		{
			this.name = name; this.live = live;
			transform = new Transform { gameObject = this };
			components.Add(transform);
		}
		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this; components.Add(c);
			if (live) Simulation.Wake(c);
			return c;
		}
		public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
		public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
		/// <summary>
		/// includeInactive is ignored and objects here have no active flag, so every non-destroyed
		/// component in the tree is returned.
		/// </summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().SelectMany(g => g.GetComponents<T>()).ToArray();
		internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(t => t.gameObject.Tree()));

		// Copies the tree with all components; fields that point into the original tree point into the copy.
		internal static GameObject Copy(GameObject original, bool live, string name)
		{
			var map = new Dictionary<Object, Object>();
			var root = CopyTree(original, live, map);
			root.name = name;
			foreach (var pair in map.ToList())
				if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
			if (live) foreach (var go in root.Tree().ToList()) foreach (var c in go.components.ToList()) Simulation.Wake(c);
			return root;
		}
		static GameObject CopyTree(GameObject original, bool live, Dictionary<Object, Object> map)
		{
			var copy = new GameObject(original.name, live) { layer = original.layer };
			map[original] = copy; map[original.transform] = copy.transform;
			copy.transform.localPosition = original.transform.localPosition; copy.transform.localRotation = original.transform.localRotation;
			foreach (var c in original.components.Where(c => !(c is Transform)))
			{
				var n = (Component)Activator.CreateInstance(c.GetType(), true);
				n.gameObject = copy; copy.components.Add(n); map[c] = n;
			}
			foreach (var child in original.transform.children) CopyTree(child.gameObject, live, map).transform.SetParent(copy.transform, false);
			return copy;
		}
		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					var type = f.FieldType;
					// Other class-typed fields (lists, events, callback sets) keep the copy's own fresh value.
					if (!type.IsValueType && type != typeof(string) && type != typeof(Type) && !type.IsArray && !typeof(Object).IsAssignableFrom(type)) continue;
					f.SetValue(to, Map(f.GetValue(from), map));
				}
		}
		static object Map(object value, Dictionary<Object, Object> map)
		{
			if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
			if (!(value is Array a)) return value;
			var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
			for (var i = 0; i < a.Length; i++) copy.SetValue(Map(a.GetValue(i), map), i);
			return copy;
		}
		internal void DestroyTree()
		{
			var all = Tree().ToList();
			foreach (var go in all) foreach (var c in go.components.ToList()) if (go.live) Simulation.Call(c, "OnDestroy");
			transform.SetParent(null, false);
			foreach (var go in all) { go.destroyed = true; foreach (var c in go.components) c.destroyed = true; }
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
	}

	public class Behaviour : Component
	{
		bool isEnabled = true;
		public bool enabled
		{
			get => isEnabled;
			set { if (isEnabled == value) return; isEnabled = value; if (gameObject.live) Simulation.Call(this, value ? "OnEnable" : "OnDisable"); }
		}
	}

	public class MonoBehaviour : Behaviour { }

	public sealed class Transform : Component
	{
		Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Transform parent { get => parentTransform; set => SetParent(value, true); }
		public Vector3 position
		{
			// Unlike Unity, the parent's rotation and scale are not applied: world position is the
			// plain sum of the local positions up the chain, and rotation below is just
			// localRotation.
			get => (parentTransform ? parentTransform.position : Vector3.zero) + localPosition;
			set => localPosition = value - (parentTransform ? parentTransform.position : Vector3.zero);
		}
		public Quaternion rotation { get => localRotation; set => localRotation = value; }
		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			var world = position;
			parentTransform?.children.Remove(this);
			parentTransform = newParent;
			newParent?.children.Add(this);
			if (worldPositionStays) position = world;
		}
		public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
	}

	// The frame loop and the engine's message calls (Awake, OnEnable, Start, FixedUpdate, Update, OnDestroy).
	public static class Simulation
	{
		static readonly List<Behaviour> behaviours = new List<Behaviour>(), unstarted = new List<Behaviour>();
		static readonly List<Component> parts = new List<Component>();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

		internal static void Wake(Component c)
		{
			if (!(c is Behaviour b)) { parts.Add(c); return; }
			behaviours.Add(b); unstarted.Add(b);
			Call(b, "Awake");
			if (b.enabled) Call(b, "OnEnable");
		}
		/// <summary>Runs frames: time advances by the fixed step, then Start, FixedUpdate and Update.</summary>
		public static void Step(int frames = 1)
		{
			for (var i = 0; i < frames; i++)
			{
				Time.time += Time.fixedDeltaTime;
				behaviours.RemoveAll(b => b.destroyed); unstarted.RemoveAll(b => b.destroyed);
				parts.RemoveAll(c => c.destroyed);
				foreach (var b in unstarted.Where(b => b.enabled).ToList()) { unstarted.Remove(b); Call(b, "Start"); }
				foreach (var name in new[] { "FixedUpdate", "Update" })
					foreach (var b in behaviours.ToList()) if (b && b.enabled && !unstarted.Contains(b)) Call(b, name);
			}
		}
		internal static IEnumerable<T> Live<T>() => behaviours.Concat(parts).Where(c => c).OfType<T>();
		internal static void Call(object target, string name)
		{
			var type = target.GetType();
			if (!methods.TryGetValue((type, name), out var method))
			{
				for (var t = type; method == null && t != null; t = t.BaseType)
					method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				methods[(type, name)] = method;
			}
			// As in the engine, an exception in one message is logged and the frame goes on.
			try { method?.Invoke(target, null); }
			catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + e.InnerException); }
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float fixedDeltaTime => 0.02f;
		/// <summary>
		/// Every frame lasts exactly the fixed 0.02 s, so deltaTime equals fixedDeltaTime, while in
		/// Unity deltaTime varies with the real frame time.
		/// </summary>
		public static float deltaTime => fixedDeltaTime;
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero => default;
		public static Vector3 up => new Vector3(0, 1, 0);
		public static Vector3 down => new Vector3(0, -1, 0);
		public static Vector3 forward => new Vector3(0, 0, 1);
		public float sqrMagnitude => x * x + y * y + z * z;
		public float magnitude => (float)Math.Sqrt(sqrMagnitude);
		public Vector3 normalized => magnitude > 1e-6f ? this / magnitude : zero;
		public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
		public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion identity => new Quaternion(0, 0, 0, 1);
		// The shortest rotation that turns the forward axis onto the direction.
		public static Quaternion LookRotation(Vector3 direction)
		{
			var d = direction.normalized; var axis = Vector3.Cross(Vector3.forward, d);
			var q = new Quaternion(axis.x, axis.y, axis.z, 1 + d.z);
			var n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
			return n < 1e-6f ? new Quaternion(0, 1, 0, 0) : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
		}
	}

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
		public Vector3 GetPoint(float distance) => origin + direction * distance;
	}

	public struct RaycastHit
	{
		public Vector3 point;
		public float distance;
		public Collider collider;
		public Transform transform;
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public static class Mathf
	{
		public static float Max(float a, float b) => Math.Max(a, b);
		public static float Min(float a, float b) => Math.Min(a, b);
		public static int Min(int a, int b) => Math.Min(a, b);
		public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
		public static int CeilToInt(float v) => (int)Math.Ceiling(v);
	}

	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

	public class Collider : Component { public bool enabled = true; }

	// Axis-aligned box; rotation is ignored.
	public class BoxCollider : Collider
	{
		public Vector3 center, size = new Vector3(1, 1, 1);
		internal bool Intersect(Ray ray, out float distance)
		{
			float near = 0, far = float.MaxValue;
			var c = transform.position + center;
			var o = new[] { ray.origin.x, ray.origin.y, ray.origin.z }; var d = new[] { ray.direction.x, ray.direction.y, ray.direction.z };
			var lo = new[] { c.x - size.x / 2, c.y - size.y / 2, c.z - size.z / 2 }; var hi = new[] { c.x + size.x / 2, c.y + size.y / 2, c.z + size.z / 2 };
			for (var i = 0; i < 3; i++)
			{
				if (Math.Abs(d[i]) < 1e-9) { if (o[i] < lo[i] || o[i] > hi[i]) { distance = 0; return false; } continue; }
				float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
				near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
			}
			distance = near;
			return near <= far;
		}
	}

	public static class Physics
	{
		public static Vector3 gravity => new Vector3(0, -30, 0);
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
			=> Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask, query);
		/// <summary>
		/// The query argument is ignored, so trigger colliders are not treated differently as Unity
		/// would.
		/// </summary>
		public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
			=> Cast(ray, maxDistance, layerMask, 0, null, out hit, out _);

		// Nearest hit among live boxes on the mask's layers and, on the hurt-box layer, live bodies as
		// spheres of radius 1 (+ radius) that pass the filter. A ray that starts inside a sphere misses it.
		internal static bool Cast(Ray ray, float maxDistance, int layerMask, float radius, Func<RoR2.CharacterBody, bool> filter, out RaycastHit hit, out RoR2.CharacterBody body)
		{
			hit = default; body = null;
			var best = maxDistance; var found = false;
			foreach (var box in Simulation.Live<BoxCollider>())
				if (box && box.enabled && (layerMask & 1 << box.gameObject.layer) != 0 && box.Intersect(ray, out var d) && d <= best)
				{ best = d; found = true; hit = new RaycastHit { point = ray.GetPoint(d), distance = d, collider = box, transform = box.transform }; }
			if ((layerMask & RoR2.LayerIndex.entityPrecise.mask) == 0) return found;
			foreach (var b in Simulation.Live<RoR2.CharacterBody>())
			{
				if (b.currentVehicle && b.currentVehicle.disableAllCollidersAndHurtboxes || filter != null && !filter(b)) continue;
				var r = 1 + radius; var to = b.transform.position - ray.origin;
				if (to.sqrMagnitude <= r * r) continue;
				var along = Vector3.Dot(to, ray.direction); var miss = to.sqrMagnitude - along * along;
				if (along < 0 || miss > r * r) continue;
				var d = along - (float)Math.Sqrt(r * r - miss);
				if (d > best) continue;
				best = d; found = true; body = b;
				hit = new RaycastHit { point = ray.GetPoint(d), distance = d, transform = b.transform };
			}
			return found;
		}
	}

	public class Renderer : Component { public bool forceRenderingOff; }

	public class CanvasGroup : Behaviour { public float alpha = 1; }

	public enum TextureFormat { RGBA32 = 4 }
	public enum TextureWrapMode { Repeat, Clamp }
	public enum FilterMode { Point, Bilinear }

	public class Texture2D : Object
	{
		public int width { get; internal set; }
		public int height { get; internal set; }
		public TextureWrapMode wrapMode;
		public FilterMode filterMode;
		/// <summary>
		/// The format and mipChain arguments are ignored and no pixel data is kept; only the size
		/// is stored.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
	}

	public static class ImageConversion
	{
		// Decodes the PNG and takes its size; false on data that is not a PNG.
		public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
		{
			try
			{
				// Unity's LoadImage also accepts JPG data and fills in the pixels; here only PNG
				// is read, and only its width and height are taken.
				var png = BigGustave.Png.Open(data);
				texture.width = png.Width; texture.height = png.Height;
				return true;
			}
			catch (Exception) { return false; }
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		/// <summary>
		/// Unlike Unity, the rect, pivot and pixelsPerUnit arguments are dropped; the sprite keeps
		/// only its texture.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
	}
}

namespace UnityEngine.Networking
{
	public static class NetworkServer
	{
		/// <summary>The host is the server; a test may clear it to run a client-side path.</summary>
		public static bool active = true;
	}
}

namespace UnityEngine.AddressableAssets
{
	public struct AsyncOperationHandle<T>
	{
		readonly T result;
		internal AsyncOperationHandle(T result) { this.result = result; }
		public T WaitForCompletion() => result;
	}

	public static class Addressables
	{
		// The game's assets by key; an unknown key gives null.
		public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
			=> new AsyncOperationHandle<T>(RoR2.GameAssets.Find(key as string) as T);
	}
}
