// Stands in for the engine's GameObject: a named node of the scene holding a Transform and other components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_Active = true;
        internal bool dontDestroyOnLoad;
        internal bool prefab;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, typeof(Transform), true) { }

        // A RectTransform among the types makes a UI object.
        public GameObject(string name, params Type[] components) : this(name, Array.Find(components, t => t == typeof(RectTransform)) ?? typeof(Transform), true)
        {
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, bool register)
        {
            this.name = name;
            Attach((Component)Activator.CreateInstance(transformType, true));
            if (register) Player.objects.Add(this);
        }

        /// <summary>
        /// Any string can be set here, while Unity rejects a tag that is not defined in the project
        /// with an error.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public Transform transform { get { return m_Transform; } }

        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return m_Active; } }

        public bool activeInHierarchy
        {
            get {
                if (!m_Active || m_Destroyed) return false;
                Transform p = m_Transform.m_Parent;
                return p == null ? !prefab : p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            Player.Refresh(this);
        }

        internal Component Attach(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t) {
                if (m_Transform != null) {
                    t.m_LocalPosition = m_Transform.m_LocalPosition; t.m_LocalRotation = m_Transform.m_LocalRotation; t.m_LocalScale = m_Transform.m_LocalScale;
                    t.m_Parent = m_Transform.m_Parent; t.children.AddRange(m_Transform.children);
                    foreach (Transform child in t.children) child.m_Parent = t;
                    if (t.m_Parent != null) t.m_Parent.children[t.m_Parent.children.IndexOf(m_Transform)] = t;
                    components.Remove(m_Transform);
                    m_Transform.m_Destroyed = true;
                }
                m_Transform = t;
                components.Insert(0, t);
            } else components.Add(c);
            if (c is MonoBehaviour b) Player.behaviours.Add(b);
            return c;
        }

        // Adding a Transform kind (a RectTransform) replaces the object's Transform, as the engine does.
        public Component AddComponent(Type componentType)
        {
            // Components named by [RequireComponent] on the type are not added with it, as Unity
            // would add them.
            Component c = Attach((Component)Activator.CreateInstance(componentType, true));
            Player.Refresh(this);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.m_Destroyed) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in GetComponentsInChildren(typeof(Component)))
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        // Active objects only, this one first, then its children depth first.
        public Component[] GetComponentsInChildren(Type type)
        {
            List<Component> found = new List<Component>();
            Collect(this, type, found);
            return found.ToArray();
        }

        static void Collect(GameObject go, Type type, List<Component> found)
        {
            if (!go.m_Active) return;
            foreach (Component c in go.components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) found.Add(c);
            foreach (Transform child in go.m_Transform.children) Collect(child.gameObject, type, found);
        }

        // A name, or a path of names ("a/b/c", "/root/child") through active objects.
        public static GameObject Find(string name)
        {
            string[] parts = name.TrimStart('/').Split('/');
            foreach (GameObject go in Player.objects)
                if (go.name == parts[0] && go.activeInHierarchy && (!name.StartsWith("/") || go.transform.m_Parent == null)) {
                    Transform t = go.transform;
                    for (int i = 1; i < parts.Length && t != null; i++) t = t.Find(parts[i]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            return null;
        }
    }
}
