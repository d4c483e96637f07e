// Stand-in for the Unity engine's core (namespace UnityEngine), written from the plug-in's calls so that
// it builds and runs without the engine. Every object is tracked in one list; Engine.Step plays a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

#pragma warning disable 660, 661 // == compares liveness as the engine does; Equals stays by reference

namespace UnityEngine
{
    public class Object
    {
        // Every live object, so that lookups find them; Destroy takes them out.
        internal static readonly List<Object> All = new List<Object>();
        internal bool destroyed;
        public string name;

        public Object() { All.Add(this); }

        // The GameObject this object belongs to, or null for assets such as clips.
        internal GameObject Owner => this as GameObject ?? (this as Component)?.gameObject;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b) => !(Alive(a) || Alive(b)) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Takes a GameObject with its children and components, or one component, calling OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            var go = obj as GameObject;
            if (go != null)
            {
                go.transform.SetParent(null);
                foreach (var child in go.transform.children.ToArray())
                    Destroy(child.gameObject);
                foreach (var c in go.components.ToArray())
                    Destroy(c);
            }
            else if (obj is Component)
            {
                ((Component)obj).gameObject.components.Remove((Component)obj);
                Engine.Send(obj, "OnDestroy");
            }
            obj.destroyed = true;
            All.Remove(obj);
        }

        /// <summary>Marks the object's GameObject to survive scene loads.</summary>
        public static void DontDestroyOnLoad(Object target) => target.Owner.survives = true;

        /// <summary>Finds an object on an active GameObject.</summary>
        public static T FindObjectOfType<T>() where T : Object =>
            All.OfType<T>().FirstOrDefault(o => o.Owner != null && o.Owner.activeInHierarchy);

        /// <summary>
        /// Clones the GameObject with its children and components, keeping its active state. Fields that
        /// point at parts of the original are pointed at the same parts of the clone.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var copy = original.Owner.Copy(map);
            foreach (var o in map.Values)
                for (var t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(o) as Object;
                        if (!ReferenceEquals(v, null) && map.ContainsKey(v))
                            f.SetValue(o, map[v]);
                    }
            copy.survives = false;
            copy.transform.parent = null;
            copy.transform.position = position;
            return (T)map[original];
        }

        internal Object Clone(Dictionary<Object, Object> map)
        {
            var c = (Object)MemberwiseClone();
            All.Add(c);
            map[this] = c;
            c.Cloned();
            return c;
        }

        // Lets a clone drop state it must not share with its original.
        internal virtual void Cloned() { }
    }

    public class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        internal bool survives;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds a component and calls its Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal GameObject Copy(Dictionary<Object, Object> map)
        {
            var c = (GameObject)Clone(map);
            c.components = components.Select(x => (Component)x.Clone(map)).ToList();
            foreach (var child in transform.children)
                child.gameObject.Copy(map);
            ((Transform)map[transform]).children = transform.children.Select(t => (Transform)map[t]).ToList();
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        Vector3 local;
        public Vector3 right = new Vector3(1f, 0f, 0f);

        public Transform parent { get; internal set; }

        public Vector3 position
        {
            get { return parent == null ? local : parent.position + local; }
            set { local = parent == null ? value : value - parent.position; }
        }

        /// <summary>Moves this transform under another, keeping its place in the world.</summary>
        public void SetParent(Transform newParent)
        {
            var p = position;
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
            position = p;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position;
        public Vector3 velocity;
        public bool isKinematic;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static bool Approximately(float a, float b) =>
            Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    /// <summary>The host's side of the engine: plays frames as the engine's player loop does.</summary>
    public static class Engine
    {
        // Messages go to private methods by name, as the engine sends them.
        internal static void Send(Object target, string message)
        {
            var m = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(target, null);
        }

        /// <summary>
        /// One frame: Update on the enabled behaviours of active objects, the agents' moves, then LateUpdate.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            SendAll("Update");
            foreach (var agent in Live<AI.NavMeshAgent>())
                agent.Move(deltaTime);
            SendAll("LateUpdate");
        }

        // Listed before the calls, since a call may add or destroy objects.
        static List<T> Live<T>() where T : Behaviour =>
            Object.All.OfType<T>().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToList();

        static void SendAll(string message)
        {
            foreach (var b in Live<MonoBehaviour>())
                if (b != null && b.enabled)
                    Send(b, message);
        }
    }
}
