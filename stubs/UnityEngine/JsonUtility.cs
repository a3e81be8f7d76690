// Stands in for the engine's JsonUtility: like the engine's serializer it reads and writes only public fields and
// [SerializeField] private fields (no properties), nested [Serializable] types, List<T> and arrays, the engine's
// structs (Vector3, Quaternion, ...) as their x/y/z(/w) fields, enums as ints, and never null for strings, arrays,
// lists or nested objects. The JSON work is handed on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings {
            ContractResolver = new FieldResolver(), DateParseHandling = DateParseHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static string ToJson(object obj)
        {
            // A top-level array or List is written as a JSON array here, while Unity's ToJson
            // handles only objects and gives {} for these.
            return obj == null ? "" : JsonConvert.SerializeObject(obj, settings);
        }

        public static T FromJson<T>(string json)
        {
            object o = FromJson(json, typeof(T));
            return o == null ? default(T) : (T)o;
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try {
                return JsonConvert.DeserializeObject(json, type, settings);
            } catch (JsonException e) {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        // The fields the engine's serializer would keep, base class fields first.
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            if (t == null || t == typeof(object) || t == typeof(ValueType)) yield break;
            foreach (FieldInfo f in Fields(t.BaseType)) yield return f;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && Supported(f.FieldType, true))
                    yield return f;
        }

        static bool Supported(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Supported(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && Supported(t.GetGenericArguments()[0], false);
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.Assembly == typeof(object).Assembly) return false;
            return (t.IsValueType && t.Namespace == "UnityEngine") || t.IsDefined(typeof(SerializableAttribute), false);
        }

        // What the engine's serializer holds where a field is null.
        static object Blank(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            return Activator.CreateInstance(t);
        }

        class FieldValue : IValueProvider
        {
            readonly FieldInfo field;
            public FieldValue(FieldInfo field) { this.field = field; }
            public object GetValue(object target) { return field.GetValue(target) ?? Blank(field.FieldType); }
            public void SetValue(object target, object value) { field.SetValue(target, value ?? Blank(field.FieldType)); }
        }

        class FieldResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                contract.OnDeserializedCallbacks.Add((o, context) => {
                    foreach (FieldInfo f in Fields(objectType))
                        if (f.GetValue(o) == null) f.SetValue(o, Blank(f.FieldType));
                });
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                List<JsonProperty> properties = new List<JsonProperty>();
                foreach (FieldInfo f in Fields(type))
                    properties.Add(new JsonProperty {
                        PropertyName = f.Name, UnderlyingName = f.Name, PropertyType = f.FieldType, DeclaringType = f.DeclaringType,
                        ValueProvider = new FieldValue(f), Readable = true, Writable = true
                    });
                return properties;
            }
        }
    }
}
