// Stands in for the engine's UnityEngine.Object: the base of scene objects and assets, compared with null the
// engine's way (a destroyed object equals null), copied by Instantiate and removed by Destroy at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool Dead(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }

        public static implicit operator bool(Object exists) { return !Dead(exists); }

        public static bool operator ==(Object x, Object y)
        {
            bool xd = Dead(x), yd = Dead(y);
            if (xd || yd) return xd && yd;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static void Destroy(Object obj)
        {
            if (!Dead(obj) && !Player.destroyQueue.Contains(obj)) Player.destroyQueue.Add(obj);
        }

        public static void DestroyObject(Object obj) { Destroy(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the tree's root even when given a child; the engine accepts only root objects
            // and warns for others.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        // The components of that type on active objects (and the active objects themselves for GameObject).
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Player.objects.ToArray())
                if (go.activeInHierarchy) {
                    if (go is T g) found.Add(g);
                    foreach (Component c in go.components)
                        if (c is T t && !c.m_Destroyed) found.Add(t);
                }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            Transform t = (original as GameObject)?.transform ?? (original as Component)?.transform;
            return (T)Clone(original, null, t == null ? Vector3.zero : t.position, t == null ? Quaternion.identity : t.rotation);
        }

        // Kept where it sits under the new parent (local values).
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // With a null parent the copy lands at the origin unrotated here; the engine keeps the
            // original's position and rotation.
            return (T)Clone(original, parent, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, position, rotation);
        }

        // A deep copy of the original's whole object tree: components' fields copied by value the way the engine's
        // serializer keeps them; references to objects inside the tree point at the copies, others stay.
        static Object Clone(Object original, Transform parent, Vector3 position, Quaternion rotation)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Anything else, such as an asset, is copied shallowly here and keeps its name; the
            // engine copies its serialized fields and names it with (Clone).
            if (source == null) return (Object)original.MemberwiseClone();
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c)
                    CopyFields(c, pair.Value, c.GetType(), typeof(Component), map);
            Player.building++;
            foreach (Transform t in copy.transform.Tree()) Player.objects.Add(t.gameObject);
            if (parent != null) copy.transform.SetParent(parent, false);
            if (parent == null) { copy.transform.position = position; copy.transform.rotation = rotation; }
            Player.building--;
            Player.Refresh(copy);
            return (Object)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(source.name, source.transform.GetType(), false);
            go.m_Active = source.m_Active;
            go.tag = source.tag;
            map[source] = go;
            map[source.transform] = go.transform;
            Transform st = source.transform, gt = go.transform;
            gt.m_LocalPosition = st.m_LocalPosition; gt.m_LocalRotation = st.m_LocalRotation; gt.m_LocalScale = st.m_LocalScale;
            foreach (Component c in source.components)
                if (!(c is Transform)) map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in st.children) {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.m_Parent = gt;
                gt.children.Add(cc.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type, Type stop)
        {
            lock (fieldCache) {
                if (fieldCache.TryGetValue(type, out FieldInfo[] found)) return found;
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && t != stop && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsLiteral && !f.IsInitOnly && Kept(f.FieldType)) list.Add(f);
                return fieldCache[type] = list.ToArray();
            }
        }

        static void CopyFields(object from, object to, Type type, Type stop, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Fields(type, stop))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        // The field types the engine's serializer keeps: values, strings, objects, [Serializable] classes and
        // structs, the engine's own plain types, and arrays and lists of these.
        static bool Kept(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Kept(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Kept(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsGenericType) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(Object).Assembly;
        }

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            // A null stays null here; the engine's serializer fills a null field of a
            // [Serializable] class type with a new instance.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            // Two fields holding one plain class instance still share a single copy here; the
            // engine's serializer gives each field its own copy.
            if (!t.IsValueType && map.TryGetValue(v, out object done)) return done;
            if (v is Array a) {
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                return na;
            }
            if (v is IList list && t.IsGenericType) {
                IList nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (object e in list) nl.Add(CopyValue(e, map));
                return nl;
            }
            object n = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            if (!t.IsValueType) map[v] = n;
            CopyFields(v, n, t, null, map);
            return n;
        }
    }
}
