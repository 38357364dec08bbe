// Stand-in for the Unity engine (UnityEngine.CoreModule): Object, GameObject, Component, Behaviour,
// MonoBehaviour and ScriptableObject, with Unity's null semantics (a destroyed object compares equal
// to null and converts to false), deferred Destroy, Instantiate (a copy of the object with its
// components and children: public and [SerializeField] fields copied like Unity's serializer does,
// references into the copied hierarchy remapped), and the messages sent through the frame loop (Loop.cs).
// Prefabs built by code: keep them under an inactive holder object, so that they get no messages
// and are not found by FindObjectOfType; Instantiate makes an active copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
	[Serializable]
	public class Object
	{
		static int nextId = 1;
		/// <summary>
		/// A destroyed object's members can still be read without an exception in this stub,
		/// whereas Unity throws MissingReferenceException when an engine member of a destroyed
		/// object is accessed.
		/// </summary>
		[NonSerialized] internal bool destroyed;
		[NonSerialized] int instanceId = nextId++;
		[NonSerialized] string objectName;

		public virtual string name { get => objectName; set => objectName = value; }
		internal void NewIdentity() { instanceId = nextId++; destroyed = false; }

		static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn) return an && bn;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !IsNull(o);
		public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
		public override int GetHashCode() => instanceId;
		public override string ToString() => destroyed ? "null" : (name ?? "") + " (" + GetType().FullName + ")";

		public static void Destroy(Object obj) => Destroy(obj, 0f);
		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj)) return;
			Engine.QueueDestroy(obj, t);
		}
		public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
		/// <summary>
		/// allowDestroyingAssets is ignored here, so any live object is destroyed at once; Unity
		/// refuses to destroy an asset unless that argument is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (IsNull(obj)) return;
			Engine.DestroyNow(obj);
		}
		/// <summary>
		/// Given a child, this stub moves the child's whole root hierarchy to the DontDestroyOnLoad
		/// scene; Unity only does this for a root object and logs a warning without moving anything
		/// when given a child.
		/// </summary>
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go == null) return;
			go.transform.root.gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
		}

		internal virtual void OnDestroyedInternal() { }

		public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
			(T)Instantiate((Object)original, parent, worldPositionStays);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
			(T)Instantiate((Object)original, position, rotation);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
			(T)Instantiate((Object)original, position, rotation, parent);
		public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
		public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
		public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) =>
			Cloner.Clone(original, parent, worldPositionStays, null, null);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
			Cloner.Clone(original, null, false, position, rotation);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
			Cloner.Clone(original, parent, false, position, rotation);

		public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
		public static Object FindObjectOfType(Type type) => Engine.FindObjects(type, false).FirstOrDefault();
		public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindObjects(typeof(T), false).Cast<T>().ToArray();
		public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
			Engine.FindObjects(typeof(T), includeInactive).Cast<T>().ToArray();
		public static Object[] FindObjectsOfType(Type type) => Engine.FindObjects(type, false).ToArray();
	}

	public class GameObject : Object
	{
		[NonSerialized] internal readonly List<Component> components = new List<Component>();
		[NonSerialized] internal bool activeSelfFlag = true;
		[NonSerialized] internal int sceneHandle;
		/// <summary>
		/// Any integer is accepted as a layer here, whereas Unity logs an error for a layer outside
		/// the range 0 to 31.
		/// </summary>
		public int layer;
		public bool isStatic;
		/// <summary>
		/// Any string is accepted as a tag here, unlike Unity, which throws for a tag that is not
		/// defined in the project.
		/// </summary>
		public string tag = "Untagged";

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, null) { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			sceneHandle = SceneManagement.SceneManager.activeHandle;
			bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
			Attach(rect ? new RectTransform() : new Transform());
			Engine.objects.Add(this);
			if (components != null)
				foreach (Type t in components)
					if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
		}
		// Used by Instantiate: a bare object whose components are added without messages.
		internal GameObject(string name, bool rect)
		{
			this.name = name;
			sceneHandle = SceneManagement.SceneManager.activeHandle;
			Attach(rect ? new RectTransform() : new Transform());
			Engine.objects.Add(this);
		}

		internal void Attach(Component c)
		{
			c.owner = this;
			components.Add(c);
			if (c is MonoBehaviour mb) Engine.Register(mb);
		}

		public GameObject gameObject => this;
		public Transform transform => (Transform)components[0];
		public SceneManagement.Scene scene => new SceneManagement.Scene(transform.root.gameObject.sceneHandle);
		public bool activeSelf => activeSelfFlag;
		public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			if (activeSelfFlag == value) return;
			activeSelfFlag = value;
			Engine.RefreshTree(this);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type type)
		{
			if (destroyed) return null;
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
					if (t != null && GetComponent(t) == null) AddComponent(t);
			if (typeof(Transform).IsAssignableFrom(type))
			{
				if (type == typeof(RectTransform) && !(transform is RectTransform)) transform.BecomeRect();
				return transform;
			}
			var c = AddComponentSilently(type);
			if (c is MonoBehaviour mb) mb.Refresh();
			return c;
		}
		internal Component AddComponentSilently(Type type)
		{
			var c = (Component)Activator.CreateInstance(type, true);
			Attach(c);
			return c;
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
		public Component GetComponent(Type type)
		{
			foreach (var c in components)
				if (!c.destroyed && type.IsInstanceOfType(c)) return c;
			return null;
		}
		public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
		public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
		public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
		// As in Unity, the object itself is searched even when inactive; only inactive children are skipped.
		public Component GetComponentInChildren(Type type, bool includeInactive) =>
			GetComponent(type) ?? Tree(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
			Tree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
		public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
		public Component GetComponentInParent(Type type)
		{
			for (Transform t = transform; t != null; t = t.parent)
				if (t.gameObject.activeInHierarchy)
				{
					var c = t.gameObject.GetComponent(type);
					if (c != null) return c;
				}
			return null;
		}

		// This object and its descendants, depth first; inactive branches skipped unless asked.
		internal IEnumerable<GameObject> Tree(bool includeInactive)
		{
			if (destroyed || (!includeInactive && !activeInHierarchy)) yield break;
			yield return this;
			foreach (Transform c in transform.children.ToArray())
				foreach (var g in c.gameObject.Tree(includeInactive)) yield return g;
		}


		public static GameObject Find(string name)
		{
			foreach (var g in Engine.objects)
				if (g.activeInHierarchy && g.transform.parent == null)
				{
					var found = name.Contains("/") ? g.transform.FindPath(name, true) : null;
					if (found != null) return found.gameObject;
				}
			foreach (var g in Engine.objects)
				if (g.activeInHierarchy && g.name == name) return g;
			return null;
		}
	}

	public class Component : Object
	{
		[NonSerialized] internal GameObject owner;

		public GameObject gameObject => owner;
		public Transform transform => owner?.transform;
		public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }
		public string tag { get => owner.tag; set => owner.tag = value; }

		public T GetComponent<T>() => owner.GetComponent<T>();
		public Component GetComponent(Type type) => owner.GetComponent(type);
		public T[] GetComponents<T>() => owner.GetComponents<T>();
		public Component[] GetComponents(Type type) => owner.GetComponents(type);
		public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
		public Component GetComponentInChildren(Type type) => owner.GetComponentInChildren(type);
		public Component GetComponentInChildren(Type type, bool includeInactive) => owner.GetComponentInChildren(type, includeInactive);
		public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
		public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
		public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
		public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type);
	}

	public class Behaviour : Component
	{
		bool enabledFlag = true;
		public bool enabled
		{
			get => enabledFlag;
			set
			{
				if (enabledFlag == value) return;
				enabledFlag = value;
				if (this is MonoBehaviour mb) mb.Refresh();
			}
		}
		public bool isActiveAndEnabled => !destroyed && enabledFlag && owner != null && owner.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal bool awoken, started, running;
		[NonSerialized] internal int executionOrder;

		// Sends Awake, OnEnable or OnDisable as the object's state asks.
		internal void Refresh()
		{
			if (destroyed || owner == null) return;
			bool active = owner.activeInHierarchy;
			if (active && !awoken)
			{
				awoken = true;
				Engine.Send(this, "Awake");
				if (destroyed) return;
				active = owner.activeInHierarchy;
			}
			bool run = active && enabled;
			if (run && !running)
			{
				running = true;
				Engine.Send(this, "OnEnable");
			}
			else if (!run && running)
			{
				running = false;
				Engine.Send(this, "OnDisable");
				if (!owner.activeInHierarchy) StopAllCoroutines();
			}
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (destroyed || owner == null || !owner.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				return null;
			}
			var co = new Coroutine(this, routine);
			Engine.coroutines.Add(co);
			co.Step();
			return co;
		}
		public void StopCoroutine(Coroutine routine) { routine?.Stop(); }
		public void StopCoroutine(IEnumerator routine)
		{
			foreach (var c in Engine.coroutines.ToArray())
				if (c.owner == this && c.root == routine) c.Stop();
		}
		public void StopAllCoroutines()
		{
			foreach (var c in Engine.coroutines.ToArray())
				if (c.owner == this) c.Stop();
		}

	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			so.name = "";
			Engine.Send(so, "Awake");
			Engine.Send(so, "OnEnable");
			return so;
		}
	}

	// Instantiate: copies an object, or a game object with its components and children.
	static class Cloner
	{
		internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject go = original as GameObject ?? (original as Component)?.gameObject;
			if (go == null)
			{
				Object copy;
				if (original is Material material) copy = new Material(material);
				else
				{
					Type type = original.GetType();
					copy = (Object)(type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
						? Activator.CreateInstance(type, true) : FormatterServices.GetUninitializedObject(type));
					copy.NewIdentity();
					CopyFields(original, copy, new Dictionary<object, object>(), 0);
				}
				copy.name = original.name + "(Clone)";
				if (copy is ScriptableObject)
				{
					Engine.Send(copy, "Awake");
					Engine.Send(copy, "OnEnable");
				}
				return copy;
			}
			var map = new Dictionary<object, object>();
			var pairs = new List<KeyValuePair<Component, Component>>();
			GameObject clone = CloneTree(go, map, pairs);
			clone.name = go.name + "(Clone)";
			foreach (var p in pairs) CopyFields(p.Key, p.Value, map, 0);
			Transform t = clone.transform;
			if (position.HasValue)
			{
				if (parent != null) t.SetParentSilently(parent, false);
				t.position = position.Value;
				t.rotation = rotation.Value;
			}
			else if (parent != null)
			{
				if (worldPositionStays)
				{
					Vector3 p = go.transform.position;
					Quaternion r = go.transform.rotation;
					t.SetParentSilently(parent, false);
					t.position = p;
					t.rotation = r;
				}
				else t.SetParentSilently(parent, false);
			}
			clone.sceneHandle = parent != null ? 0 : SceneManagement.SceneManager.activeHandle;
			Engine.RefreshTree(clone);
			return original is Component oc ? (Object)map[oc] : clone;
		}

		static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			var dst = new GameObject(src.name, src.transform is RectTransform);
			dst.activeSelfFlag = src.activeSelfFlag;
			dst.layer = src.layer;
			dst.tag = src.tag;
			dst.isStatic = src.isStatic;
			map[src] = dst;
			map[src.transform] = dst.transform;
			pairs.Add(new KeyValuePair<Component, Component>(src.transform, dst.transform));
			foreach (var c in src.components)
			{
				if (c is Transform || c.destroyed) continue;
				var copy = dst.AddComponentSilently(c.GetType());
				map[c] = copy;
				pairs.Add(new KeyValuePair<Component, Component>(c, copy));
			}
			foreach (Transform child in src.transform.children)
			{
				if (child.destroyed) continue;
				var cc = CloneTree(child.gameObject, map, pairs);
				cc.transform.SetParentSilently(dst.transform, false);
			}
			return dst;
		}

		static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
		static FieldInfo[] Fields(Type type)
		{
			lock (fieldCache)
			{
				if (fieldCache.TryGetValue(type, out var f)) return f;
				var list = new List<FieldInfo>();
				// Static fields are left out by the Instance flag, but readonly fields are still
				// copied here, whereas Unity's serializer never serializes readonly fields and so
				// leaves them as the constructor set them.
				for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
					foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (!fi.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(fi.FieldType)
							&& (fi.IsPublic || fi.IsDefined(typeof(SerializeField), false) || IsEngineType(t)))
							list.Add(fi);
				return fieldCache[type] = list.ToArray();
			}
		}
		// The stand-in assemblies keep their state in private fields, which Unity's native side would copy.
		static bool IsEngineType(Type t)
		{
			string n = t.Assembly.GetName().Name;
			return n.StartsWith("UnityEngine") || n.StartsWith("Unity.") || n == "DOTween";
		}

		static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
		{
			foreach (var f in Fields(src.GetType()))
			{
				try
				{
					object value = f.GetValue(src);
					// Unity's serializer has no null string: the copy holds an empty one.
					if (value == null && f.FieldType == typeof(string)) value = "";
					if (CopyValue(value, map, depth, out object v)) f.SetValue(dst, v);
				}
				catch (Exception) { }
			}
		}

		static bool CopyValue(object v, Dictionary<object, object> map, int depth, out object result)
		{
			result = v;
			// A null array, List or serializable class stays null in the copy here, whereas
			// Unity's serializer turns such a null field into an empty array or list or a new
			// instance.
			if (v == null || v is string) return true;
			Type t = v.GetType();
			if (v is Object o)
			{
				if (map.TryGetValue(o, out var m)) result = m;
				return true;
			}
			if (t.IsValueType) return true;
			if (v is Delegate || depth > 7) return false;
			if (t.IsArray && t.GetArrayRank() == 1)
			{
				var a = (Array)v;
				var n = Array.CreateInstance(t.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++)
					if (CopyValue(a.GetValue(i), map, depth + 1, out object e)) n.SetValue(e, i);
				result = n;
				return true;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				var l = (IList)Activator.CreateInstance(t);
				foreach (var item in (IList)v)
					l.Add(CopyValue(item, map, depth + 1, out object e) ? e : null);
				result = l;
				return true;
			}
			if (t.IsSerializable && !(v is IEnumerable) && !t.IsAbstract)
			{
				object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
					? Activator.CreateInstance(t, true) : FormatterServices.GetUninitializedObject(t);
				CopyFields(v, copy, map, depth + 1);
				result = copy;
				return true;
			}
			return false;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class HideInInspector : Attribute { }
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class RangeAttribute : Attribute
	{
		public readonly float min, max;
		public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
	}
	[AttributeUsage(AttributeTargets.Field)]
	public class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0, m_Type1, m_Type2;
		public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
		public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
	}
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CreateAssetMenuAttribute : Attribute
	{
		public string menuName { get; set; }
		public string fileName { get; set; }
		public int order { get; set; }
	}
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DefaultExecutionOrder : Attribute
	{
		public int order { get; }
		public DefaultExecutionOrder(int order) { this.order = order; }
	}
}
