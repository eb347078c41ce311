// Stand-in for the Unity engine, not Unity's code: objects, components and the one scene,
// written from what 007, 008 and 010 call. AddComponent and Instantiate call Awake at once on
// objects active in the hierarchy; Start, Update and LateUpdate run in PlayerLoop.RunFrame;
// Destroy runs OnDestroy at once. Positions are plain local vectors (no rotation, scale or anchors).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

// The Serializable and NonSerialized flags are what Unity's serializer reads too.
#pragma warning disable SYSLIB0050

namespace UnityEngine
{
	public class Object
	{
		[NonSerialized] string objectName;
		[NonSerialized] internal bool destroyed;

		public virtual string name { get { return objectName; } set { objectName = value; } }

		/// <summary>
		/// As in Unity, a destroyed object equals null.
		/// </summary>
		public static bool operator ==(Object a, Object b) {
			bool aNull = (object)a == null || a.destroyed;
			bool bNull = (object)b == null || b.destroyed;
			if (aNull || bNull) return aNull && bNull;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) {
			return !(a == b);
		}

		public override bool Equals(object other) {
			return ReferenceEquals(this, other);
		}

		public override int GetHashCode() {
			return base.GetHashCode();
		}

		/// <summary>
		/// Destroys a GameObject with its children, or removes a component, running OnDestroy.
		/// </summary>
		public static void Destroy(Object obj) {
			if (obj == null) return;
			GameObject go = obj as GameObject;
			if (go != null) {
				go.DestroyTree();
				return;
			}
			Component component = obj as Component;
			// Unity never removes a transform on its own.
			if (component != null && !(component is Transform)) component.gameObject.RemoveComponent(component);
		}

		/// <summary>
		/// The stand-in has one scene that is never unloaded, so every object already survives.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) {
		}

		public static T Instantiate<T>(T original) where T : Object {
			return Instantiate(original, null, true);
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object {
			return Instantiate(original, parent, false);
		}

		/// <summary>
		/// Copies the object's whole hierarchy into the scene (a component's copy is taken from its
		/// GameObject's); references inside the hierarchy point at the copies.
		/// </summary>
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object {
			Component component = original as Component;
			GameObject source = component != null ? component.gameObject : (GameObject)(Object)original;
			GameObject copy = GameObject.Clone(source, parent);
			if (component == null) return (T)(Object)copy;
			return (T)(Object)copy.components[source.components.IndexOf(component)];
		}
	}

	public sealed class GameObject : Object
	{
		/// <summary>
		/// Every live object of the scene in creation order; assets that Resources loads are not in it.
		/// </summary>
		internal static readonly List<GameObject> scene = new List<GameObject>();

		/// <summary>
		/// The transform is always the first.
		/// </summary>
		internal readonly List<Component> components = new List<Component>();
		internal readonly bool isAsset;
		bool active = true;

		public GameObject(string name) : this(name, false) {
		}

		internal GameObject(string name, bool isAsset) {
			this.name = name;
			this.isAsset = isAsset;
			Attach(new Transform());
			if (!isAsset) scene.Add(this);
		}

		public Transform transform { get { return (Transform)components[0]; } }

		public int layer { get; set; }

		public bool activeSelf { get { return active; } }

		internal bool activeInHierarchy {
			get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive(bool value) {
			if (active == value) return;
			active = value;
			if (activeInHierarchy) PlayerLoop.AwakeTree(this);
		}

		public static GameObject Find(string name) {
			foreach (GameObject go in scene) {
				if (go.activeInHierarchy && go.transform.EndsWithPath(name)) return go;
			}
			return null;
		}

		public T AddComponent<T>() where T : Component {
			return (T)AddComponent(typeof(T));
		}

		internal Component AddComponent(Type type) {
			if (typeof(Transform).IsAssignableFrom(type)) {
				// An object has one transform: a RectTransform takes a plain Transform's place.
				if (!type.IsInstanceOfType(transform)) transform.HandOver(new RectTransform());
				return transform;
			}
			// UI components live on RectTransforms.
			if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(type)) AddComponent(typeof(RectTransform));
			Component component = (Component)Activator.CreateInstance(type);
			Attach(component);
			if (activeInHierarchy) PlayerLoop.Awake(component);
			return component;
		}

		internal void Attach(Component component) {
			component.gameObject = this;
			components.Add(component);
		}

		public T GetComponent<T>() {
			foreach (Component component in components) {
				if (component is T) return (T)(object)component;
			}
			return default(T);
		}

		internal Component GetComponent(Type type) {
			foreach (Component component in components) {
				if (type.IsInstanceOfType(component)) return component;
			}
			return null;
		}

		internal T[] GetComponents<T>() {
			List<T> found = new List<T>();
			foreach (Component component in components) {
				if (component is T) found.Add((T)(object)component);
			}
			return found.ToArray();
		}

		/// <summary>
		/// This object's components and its children's, depth first.
		/// </summary>
		public T[] GetComponentsInChildren<T>(bool includeInactive) {
			List<T> found = new List<T>();
			CollectInChildren(found, includeInactive);
			return found.ToArray();
		}

		void CollectInChildren<T>(List<T> found, bool includeInactive) {
			if (!includeInactive && !activeInHierarchy) return;
			found.AddRange(GetComponents<T>());
			foreach (Transform child in transform.children) child.gameObject.CollectInChildren(found, includeInactive);
		}

		internal void RemoveComponent(Component component) {
			PlayerLoop.Destroyed(component);
			components.Remove(component);
		}

		internal void DestroyTree() {
			foreach (Component component in components.ToArray()) PlayerLoop.Destroyed(component);
			foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
			destroyed = true;
			transform.SetParent(null);
			scene.Remove(this);
		}

		#region Instantiate
		internal static GameObject Clone(GameObject source, Transform parent) {
			Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
			GameObject copy = CopyTree(source, copies);
			copy.name = source.name + "(Clone)";
			foreach (KeyValuePair<Object, Object> pair in copies) {
				if (pair.Key is Component) CopyFields(pair.Key, pair.Value, copies);
			}
			if (parent != null) copy.transform.SetParent(parent);
			if (copy.activeInHierarchy) PlayerLoop.AwakeTree(copy);
			return copy;
		}

		static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies) {
			GameObject copy = new GameObject(source.name);
			copy.layer = source.layer;
			copy.active = source.active;
			copies[source] = copy;
			foreach (Component component in source.components) {
				Component componentCopy;
				if (component is Transform) {
					componentCopy = copy.AddComponent(component.GetType());
				} else {
					componentCopy = (Component)Activator.CreateInstance(component.GetType());
					copy.Attach(componentCopy);
				}
				copies[component] = componentCopy;
			}
			foreach (Transform child in source.transform.children) CopyTree(child.gameObject, copies).transform.SetParent(copy.transform);
			return copy;
		}

		/// <summary>
		/// Copies what Unity serializes: public fields, and the stand-in's own state, skipping
		/// [NonSerialized], readonly and delegate fields.
		/// </summary>
		static void CopyFields(object from, object to, Dictionary<Object, Object> copies) {
			for (Type type = from.GetType(); type != typeof(object); type = type.BaseType) {
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if ((field.Attributes & FieldAttributes.NotSerialized) != 0 || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
					if (!field.IsPublic && field.DeclaringType.Assembly != typeof(Object).Assembly) continue;
					field.SetValue(to, CopyValue(field.GetValue(from), copies));
				}
			}
		}

		static object CopyValue(object value, Dictionary<Object, Object> copies) {
			if (value == null) return null;
			Object obj = value as Object;
			if (obj != null) {
				Object copy;
				return copies.TryGetValue(obj, out copy) ? copy : obj;
			}
			Type type = value.GetType();
			if (type.IsValueType || value is string) return value;
			Array array = value as Array;
			if (array != null) {
				Array arrayCopy = (Array)array.Clone();
				for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), copies), i);
				return arrayCopy;
			}
			IList list = value as IList;
			if (list != null) {
				IList listCopy = (IList)Activator.CreateInstance(type);
				foreach (object item in list) listCopy.Add(CopyValue(item, copies));
				return listCopy;
			}
			// Unity keeps only [Serializable] classes; any other reference comes out null.
			if ((type.Attributes & TypeAttributes.Serializable) == 0) return null;
			object instance = Activator.CreateInstance(type);
			CopyFields(value, instance, copies);
			return instance;
		}
		#endregion
	}

	public class Component : Object
	{
		[NonSerialized] internal bool awoken;
		[NonSerialized] internal bool started;

		[field: NonSerialized] public GameObject gameObject { get; internal set; }

		public Transform transform { get { return gameObject.transform; } }

		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

		public T GetComponent<T>() {
			return gameObject.GetComponent<T>();
		}

		public T[] GetComponents<T>() {
			return gameObject.GetComponents<T>();
		}

		public T[] GetComponentsInChildren<T>() {
			return gameObject.GetComponentsInChildren<T>(false);
		}
	}

	public class Transform : Component
	{
		[NonSerialized] Transform parentTransform;
		[NonSerialized] internal List<Transform> children = new List<Transform>();

		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		public Transform parent { get { return parentTransform; } set { SetParent(value); } }

		internal void SetParent(Transform value) {
			if (parentTransform != null) parentTransform.children.Remove(this);
			parentTransform = value;
			if (value != null) value.children.Add(this);
		}

		/// <summary>
		/// A child by a relative path of names, "bg/lbl"; null when a name is missing.
		/// </summary>
		public Transform Find(string path) {
			Transform current = this;
			foreach (string part in path.Split('/')) {
				Transform next = null;
				foreach (Transform child in current.children) {
					if (child.name == part) {
						next = child;
						break;
					}
				}
				if (next == null) return null;
				current = next;
			}
			return current;
		}

		/// <summary>
		/// Whether the names up from here end with the path; a leading "/" ties it to a root.
		/// </summary>
		internal bool EndsWithPath(string path) {
			string[] parts = path.TrimStart('/').Split('/');
			Transform current = this;
			for (int i = parts.Length - 1; i >= 0; i--, current = current.parent) {
				if (current == null || current.name != parts[i]) return false;
			}
			return !path.StartsWith("/") || current == null;
		}

		/// <summary>
		/// Puts the other transform in this one's place: same position, parent and children.
		/// </summary>
		internal void HandOver(Transform other) {
			other.localPosition = localPosition;
			other.localRotation = localRotation;
			other.localScale = localScale;
			other.gameObject = gameObject;
			gameObject.components[0] = other;
			other.parentTransform = parentTransform;
			if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(this)] = other;
			other.children = children;
			foreach (Transform child in children) child.parentTransform = other;
		}

		/// <summary>
		/// The position on screen: the local positions summed up to the root.
		/// </summary>
		internal Vector2 ScreenPosition() {
			Vector2 position = Vector2.zero;
			for (Transform t = this; t != null; t = t.parent) position = position + new Vector2(t.localPosition.x, t.localPosition.y);
			return position;
		}
	}

	/// <summary>
	/// Offsets follow Unity's rules from anchoredPosition, sizeDelta and pivot; anchors are not
	/// kept, so rect is sizeDelta's size around the pivot.
	/// </summary>
	public sealed class RectTransform : Transform
	{
		Vector2 size;

		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

		public Vector2 anchoredPosition {
			get { return new Vector2(localPosition.x, localPosition.y); }
			set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
		}

		public Vector2 sizeDelta {
			get { return size; }
			set {
				bool changed = size.x != value.x || size.y != value.y;
				size = value;
				if (changed) PlayerLoop.SendToObject(gameObject, "OnRectTransformDimensionsChange");
			}
		}

		public Vector2 offsetMin {
			get { return anchoredPosition - new Vector2(size.x * pivot.x, size.y * pivot.y); }
			set { SetOffsets(value, offsetMax); }
		}

		public Vector2 offsetMax {
			get { return anchoredPosition + new Vector2(size.x * (1 - pivot.x), size.y * (1 - pivot.y)); }
			set { SetOffsets(offsetMin, value); }
		}

		public Rect rect { get { return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y); } }

		void SetOffsets(Vector2 min, Vector2 max) {
			sizeDelta = max - min;
			anchoredPosition = min + new Vector2(size.x * pivot.x, size.y * pivot.y);
		}
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public sealed class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
	}

	public sealed class Canvas : Behaviour
	{
	}

	public sealed class Camera : Behaviour
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute
	{
	}
}
