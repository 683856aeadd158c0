// Stand-in for the Unity engine: Instantiate's copy of objects and hierarchies (serialised fields copied, references into the copy remapped).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        private static readonly object Skip = new object();
        private static readonly Assembly Engine = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = Build(source, map);
            root.m_activeSelf = false;
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);

            Transform t = root.transform, s = source.transform;
            if (parent != null)
            {
                Vector3 worldPosition = s.position, worldScale = s.lossyScale;
                Quaternion worldRotation = s.rotation;
                t.m_parent = parent;
                parent.m_children.Add(t);
                if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
                else if (worldPositionStays)
                {
                    t.SetPositionAndRotation(worldPosition, worldRotation);
                    Vector3 ps = parent.lossyScale;
                    t.m_localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
                }
            }
            else if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
            else t.SetPositionAndRotation(s.position, s.rotation);

            root.m_activeSelf = source.m_activeSelf;
            StandIn.Engine.ActivationChanged(root, false);
            return map[original];
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        // New objects and components (field initialisers run), nothing awake yet.
        private static GameObject Build(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType())
            {
                m_activeSelf = source.m_activeSelf, layer = source.layer, tag = source.tag,
            };
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.m_components.ToArray())
            {
                if (c.m_destroyed || c is Transform) continue;
                Component copy = StandIn.Engine.Construct(c.GetType(), go);
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children.ToArray())
            {
                if (child.m_destroyed) continue;
                Transform copy = Build(child.gameObject, map).transform;
                copy.m_parent = go.transform;
                go.transform.m_children.Add(copy);
            }
            return go;
        }

        private static Object CloneAsset(Object original)
        {
            Object copy;
            switch (original)
            {
                case Material m: copy = new Material(m); break;
                // Only the bounds carry over; Unity's copy of a mesh also holds its vertices,
                // triangles and other data.
                case Mesh m: copy = new Mesh { bounds = m.bounds }; break;
                // Only the size and the pixels carry over; Unity's copy of a texture also keeps
                // settings such as its format and its filter and wrap modes.
                case Texture2D tex:
                    var t = new Texture2D(tex.width, tex.height);
                    t.SetPixels32(tex.GetPixels32());
                    copy = t;
                    break;
                default:
                    copy = (Object)Activator.CreateInstance(original.GetType(), true);
                    CopyFields(original, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance));
                    break;
            }
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject)
            {
                StandIn.Engine.Call(copy, "Awake");
                StandIn.Engine.Call(copy, "OnEnable");
            }
            return copy;
        }

        // Engine types: all their fields (except [NonSerialized]); scripts and plain data: public and [SerializeField] fields.
        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    bool engine = t.Assembly == Engine;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (!engine && !Serializable(f.FieldType, 0)) continue;
                    list.Add(f);
                }
            return s_fields[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
            {
                object value = Copy(f.GetValue(from), map, 0);
                if (value != Skip) f.SetValue(to, value);
            }
        }

        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (depth > 10) return Skip;
            if (value is Array array)
            {
                Type element = t.GetElementType();
                if (t.GetArrayRank() != 1 || !Serializable(element, 1)) return Skip;
                var result = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object v = Copy(array.GetValue(i), map, depth + 1);
                    if (v != Skip) result.SetValue(v, i);
                }
                return result;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!Serializable(t.GetGenericArguments()[0], 1)) return Skip;
                var result = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value)
                {
                    object v = Copy(item, map, depth + 1);
                    result.Add(v == Skip ? null : v);
                }
                return result;
            }
            if (t.IsValueType && t.Assembly == Engine) return value;
            if (!Plain(t)) return t.IsValueType ? value : Skip;
            object clone = t.IsValueType ? value
                : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            foreach (FieldInfo f in Fields(t))
            {
                object v = Copy(f.GetValue(value), map, depth + 1);
                if (v != Skip) f.SetValue(clone, v);
            }
            return clone;
        }

        // Data the engine would store: primitives, strings, enums, engine objects, engine structs, [Serializable] data of the
        // project (not System collections or delegates), one-dimensional arrays and List<T> of those.
        private static bool Serializable(Type t, int nesting)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return nesting == 0 && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return nesting == 0 && Serializable(t.GetGenericArguments()[0], 1);
            return Plain(t);
        }
        private static bool Plain(Type t) =>
            (t.IsValueType && t.Assembly == Engine) ||
            (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly
             && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal) && !typeof(IDictionary).IsAssignableFrom(t));
    }
}
