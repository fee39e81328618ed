// Stand-in for Unity's object model: objects, GameObjects, components, transforms and script
// messages. Unity cannot run here; the host creates GameObjects and adds components as the engine
// would, and Destroy takes effect at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object that has been created and not destroyed.
        internal static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public Object() { live.Add(this); }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            live.Remove(obj);
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component comp)
            {
                comp.gameObject.components.Remove(comp);
                if (comp is Transform t) t.SetParent(null, true);
                // Unity also calls OnDisable on an enabled script before OnDestroy; here only
                // OnDestroy is sent.
                if (comp is MonoBehaviour) SendMessage(comp, "OnDestroy");
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        // Like the engine, components on inactive GameObjects are not found.
        public static Object[] FindObjectsOfType(Type type) =>
            live.Where(o => type.IsInstanceOfType(o) && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();

        // Calls a script message (Awake, Update, OnPostRender, ...) the way the engine finds it: a
        // method of that name with no parameters, private or public, on the class or a base class.
        internal static void SendMessage(object target, string message)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // An exception thrown by the message reaches the caller wrapped in a
                // TargetInvocationException; Unity logs it and carries on.
                m.Invoke(target, null);
                return;
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, as Unity would send.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        // The component's Awake runs at once, as the engine does for an active GameObject.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            // Awake is sent even on an inactive GameObject, where Unity waits until it is
            // activated; here no OnEnable or Start follows.
            if (c is MonoBehaviour) SendMessage(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, result);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
    }

    // Positions and rotations are world values; a parent groups children but does not move them.
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }
}
