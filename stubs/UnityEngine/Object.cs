// Stand-in for the Unity engine's object model: live objects, GameObjects with components, the
// transform hierarchy, behaviours with coroutines, game time and the frame loop. The engine can't
// be had outside the game; EngineLoop.Step is the stand-in's own call that runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        internal bool m_destroyed;

        public string name { get; set; }

        public int GetInstanceID() => m_id;

        /// <summary>Destroys at once (the engine waits for the frame's end), calling OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                EngineLoop.Call(c, "OnDestroy");
                c.gameObject.m_components.Remove(c);
            }
            obj.m_destroyed = true;
            s_live.Remove(obj);
        }

        /// <summary>Objects of type T on active GameObjects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // A GameObject passes this filter even when it is inactive. The engine also leaves
            // inactive GameObjects out of this search.
            return s_live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => m_id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            s_live.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is called on the components here, unlike the engine, which
        /// calls them when the active state changes.
        /// </summary>
        public void SetActive(bool value) { m_active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            // The name is copied once. In the engine a component's name is its GameObject's, so a
            // later rename shows on both.
            c.name = name;
            m_components.Add(c);
            s_live.Add(c);
            // Here Awake runs even on an inactive GameObject, and OnEnable and Start are never
            // called. The engine waits for activation to call Awake, then calls OnEnable, and
            // calls Start before the first Update.
            EngineLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>(gameObject.m_components.OfType<T>());
            // Inactive children are searched too. The engine's call without includeInactive skips
            // them.
            foreach (Transform child in transform.m_children) found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }
    }

    /// <summary>Position and rotation, local to the parent; no scale.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        /// <summary>Keeps the world position and rotation.</summary>
        public void SetParent(Transform newParent)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            m_parent?.m_children.Add(this);
            position = pos;
            rotation = rot;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 local) => position + rotation * local;
        public Vector3 InverseTransformPoint(Vector3 world) => Quaternion.Inverse(rotation) * (world - position);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_resumeTime;
        internal int m_resumeFrame;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now; the frame loop resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { m_owner = this, m_routine = routine };
            if (EngineLoop.Advance(co)) EngineLoop.s_coroutines.Add(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            EngineLoop.s_coroutines.RemoveAll(co => co.m_owner == this);
        }
    }

    public static class Time
    {
        /// <summary>Game time in seconds since the start.</summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Stand-in only: runs frames as the engine's player loop does. One Step advances game time,
    /// calls Update on every enabled behaviour of an active GameObject, resumes due coroutines,
    /// then calls OnGUI and clears the frame's input.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            GUI.Drawn.Clear();

            foreach (MonoBehaviour b in Live()) Call(b, "Update");

            foreach (Coroutine co in s_coroutines.ToArray())
            {
                // Only a destroyed owner ends a coroutine here. The engine also stops coroutines
                // when the owner's GameObject is deactivated.
                if (!s_coroutines.Contains(co) || co.m_owner == null) { s_coroutines.Remove(co); continue; }
                if (Time.frameCount < co.m_resumeFrame || Time.time < co.m_resumeTime) continue;
                if (!Advance(co)) s_coroutines.Remove(co);
            }

            // OnGUI is called once per frame here. The engine calls it once for each GUI event,
            // including the layout and repaint passes.
            foreach (MonoBehaviour b in Live()) Call(b, "OnGUI");
            Input.EndFrame();
        }

        private static IEnumerable<MonoBehaviour> Live()
        {
            return Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled);
        }

        internal static bool Advance(Coroutine co)
        {
            if (!co.m_routine.MoveNext()) return false;
            co.m_resumeFrame = Time.frameCount + 1;
            // Any other yielded value, a Coroutine included, resumes on the next frame. The engine
            // waits for a yielded coroutine to finish.
            co.m_resumeTime = co.m_routine.Current is WaitForSeconds wait ? Time.time + wait.m_seconds : 0f;
            return true;
        }

        /// <summary>Calls a message method such as Awake or Update by name, private or not.</summary>
        internal static void Call(Object target, string message)
        {
            if (target.m_destroyed) return;
            Type type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception from a message and goes on with the frame.
                System.Console.Error.WriteLine($"{message} of {target.name}: {e.InnerException}");
            }
        }
    }
}
