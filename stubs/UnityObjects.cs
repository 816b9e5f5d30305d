// Stand-in for Unity's scene objects: GameObject, Component, Transform (with a parent chain),
// MonoBehaviour (Awake on being added, Update and coroutines stepped by Frames.Step), Time, and
// the few components the mod reads. Only what the mod and the stand-in game call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only the bool conversion treats a destroyed object as gone. == is not overloaded here, so a
    /// destroyed object still compares unequal to null, unlike Unity.
    /// </summary>
    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static void Destroy(Object o)
        {
            if (!o) return;
            // Destruction takes effect at once here, while Unity waits until the end of the frame.
            // A destroyed component also stays in its GameObject's list, so GetComponent can still
            // return it.
            o.destroyed = true;
            if (o is GameObject go)
            {
                foreach (Component c in go.components) c.destroyed = true;
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null);
            }
        }

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>Adds the component; a MonoBehaviour is woken at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour behaviour) Frames.Added(behaviour);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// worldPositionStays defaults to false here, while Unity's one-argument SetParent keeps
        /// the world position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = false)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = at; rotation = turn; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 own = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? own : parent.localToWorldMatrix * own;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator routine;
        internal Coroutine(IEnumerator routine) { this.routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs to the first yield now, then a step a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (routine.MoveNext()) { coroutines.Add(coroutine); Frames.Stepped(this); }
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine) => coroutines.Remove(coroutine);
    }

    /// <summary>
    /// The host's frame loop: Step advances Time, calls Update on every live, enabled behaviour,
    /// then moves each of their coroutines on by one step.
    /// </summary>
    public static class Frames
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Added(MonoBehaviour behaviour)
        {
            if (Method(behaviour.GetType(), "Update") != null) Stepped(behaviour);
            // Awake runs here even on an inactive GameObject, and Start is never called, unlike
            // Unity.
            Call(behaviour, "Awake");
        }

        internal static void Stepped(MonoBehaviour behaviour)
        {
            if (!behaviours.Contains(behaviour)) behaviours.Add(behaviour);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Method(Type type, string name)
        {
            if (!methods.TryGetValue((type, name), out MethodInfo method))
                methods[(type, name)] = method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return method;
        }

        private static void Call(MonoBehaviour behaviour, string name) => Logged(() => Method(behaviour.GetType(), name)?.Invoke(behaviour, null));

        /// <summary>An exception is printed and ends only the step it came from, as the engine does.</summary>
        private static bool Logged(Func<bool> step)
        {
            try { return step(); }
            catch (Exception e) { Console.Error.WriteLine(e is TargetInvocationException { InnerException: { } inner } ? inner : e); return false; }
        }

        private static void Logged(Action step) => Logged(() => { step(); return true; });

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            behaviours.RemoveAll(b => !b);
            foreach (MonoBehaviour behaviour in behaviours.ToList())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, "Update");
            // Each step moves a coroutine on by one frame whatever it yielded, so a wait such as
            // WaitForSeconds is not honoured as in Unity. Coroutines also keep running on an
            // inactive GameObject, which Unity stops.
            foreach (MonoBehaviour behaviour in behaviours.ToList())
                foreach (Coroutine coroutine in behaviour.coroutines.ToList())
                    if (behaviour && behaviour.coroutines.Contains(coroutine) && !Logged(coroutine.routine.MoveNext))
                        behaviour.coroutines.Remove(coroutine);
        }
    }

    public static class Time
    {
        private static readonly Stopwatch real = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)real.Elapsed.TotalSeconds;
    }

    public class Collider : Component { }

    public class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>();
        public bool isReadable = true;
        /// <summary>A copy each time, as the engine hands out.</summary>
        public Vector3[] vertices { get => (Vector3[])points.Clone(); set => points = (Vector3[])value.Clone(); }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public class Sprite : Object { }
}
