// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour), its clock (Time) and its level loads (SceneManager): a
// scene graph kept in managed memory, with Unity's null rule for destroyed objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        private static int _lastId;
        private static long _lastPointer = 0x10000;
        /// <summary>Every object not destroyed, by instance ID.</summary>
        internal static readonly Dictionary<int, Object> Live = new();

        private readonly int _id;
        private string _name = "";
        private bool _destroyed;

        public Object()
        {
            _id = ++_lastId;
            Pointer = (IntPtr)(_lastPointer += 16);
            Live[_id] = this;
        }

        /// <summary>Unique and nonzero; nothing here reads memory through it.</summary>
        public IntPtr Pointer { get; }
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        internal static Object FromInstanceID(int id) => Live.TryGetValue(id, out var o) ? o : null;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        private static bool Dead(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        internal virtual void Kill()
        {
            _destroyed = true;
            Live.Remove(_id);
        }

        public static void Destroy(Object o)
        {
            // Destroys at once in this stub, so the object compares equal to null right after the
            // call; Unity's Destroy waits until the end of the current frame.
            if (!Dead(o)) o.Kill();
        }

        public static void DestroyImmediate(Object o) => Destroy(o);

        public static void DontDestroyOnLoad(Object o)
        {
            // Marks the root of whatever object is passed. Unity applies DontDestroyOnLoad only to
            // root objects or components on them, and for others it warns and does nothing.
            if (o is GameObject g) g.transform.Root.gameObject.Kept = true;
            else if (o is Component c) c.gameObject.transform.Root.gameObject.Kept = true;
        }

        /// <summary>The components of type T on active objects.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Live.Values.OfType<GameObject>().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<T>()).ToArray());
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        /// <summary>Set on a root by DontDestroyOnLoad: it outlives level loads.</summary>
        internal bool Kept;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted in this stub, whereas Unity throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static void Collect<T>(GameObject g, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.Components.OfType<T>());
            foreach (Transform child in g.transform.Children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        internal override void Kill()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Kill();
            foreach (Component c in Components.ToArray()) c.Kill();
            transform.parent?.Children.Remove(transform);
            base.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal void Attach(GameObject owner) => gameObject = owner;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            gameObject.Components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Local position, rotation and scale under a parent; the world values are derived.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Vector3 _position, _scale = Vector3.one;
        private Quaternion _rotation = Quaternion.identity;

        public Transform parent { get; private set; }
        internal Transform Root => parent is null ? this : parent.Root;

        public Vector3 localPosition { get => _position; set => _position = value; }
        public Quaternion localRotation { get => _rotation; set => _rotation = value; }
        public Vector3 localScale { get => _scale; set => _scale = value; }

        public Vector3 position
        {
            get => parent is null ? _position : parent.TransformPoint(_position);
            set => _position = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? _rotation : parent.rotation * _rotation;
            set => _rotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent is null ? _scale : Vector3.Scale(parent.lossyScale, _scale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = _rotation * Vector3.Scale(_scale, p) + _position;
            return parent is null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = (parent is null ? p : parent.InverseTransformPoint(p)) - _position;
            q = Quaternion.Inverse(_rotation) * q;
            return new Vector3(q.x / _scale.x, q.y / _scale.y, q.z / _scale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
            Vector3 over = newParent is null ? Vector3.one : newParent.lossyScale;
            _scale = new Vector3(s.x / over.x, s.y / over.y, s.z / over.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r)
        {
            _position = p;
            _rotation = r;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>0 pauses the game: deltaTime is 0 while unscaled time goes on.</summary>
        public static float timeScale { get; set; } = 1f;

        /// <summary>The host's frame: this much real time has passed.</summary>
        public static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Destroys every object that is not under a DontDestroyOnLoad root.</summary>
        public static void LoadScene(string sceneName)
        {
            // Runs at once, never reads sceneName and only destroys objects. Unity loads the named
            // scene's contents and completes the load on the next frame.
            foreach (GameObject g in Object.Live.Values.OfType<GameObject>().ToArray())
                if (g != null && g.transform.parent is null && !g.Kept) Object.Destroy(g);
        }
    }
}
