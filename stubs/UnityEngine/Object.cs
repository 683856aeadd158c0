// Stand-in for the Unity engine: Object (identity, destroy, the registry of live objects, Instantiate) and Resources.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public partial class Object
    {
        private static int s_nextId;
        // Every live object in creation order (id order).
        internal static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();

        [NonSerialized] private readonly int m_instanceId;
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] private string m_name = "";

        public Object()
        {
            m_instanceId = ++s_nextId;
            s_live[m_instanceId] = this;
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.m_destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.m_destroyed, yNull = ReferenceEquals(y, null) || y.m_destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        /// <summary>
        /// An Object argument is equal only when it is the same reference, so two different
        /// destroyed objects are unequal here. Unity's Equals treats two destroyed objects as
        /// equal, as the == operator above does.
        /// </summary>
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && m_destroyed;
        public override int GetHashCode() => m_instanceId;

        // Destroy: at the end of the frame; DestroyImmediate: at once.
        public static void Destroy(Object obj)
        {
            if (obj) Engine.ScheduleDestroy(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => MarkDestroyed();
        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(m_instanceId);
        }

        // Components active in the scene (enabled ones for behaviours), GameObjects active in the scene, other live objects.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            s_live.Values.OfType<T>().Where(InScene).ToArray();

        private static bool InScene(Object o) => o switch
        {
            Behaviour b => b.isActiveAndEnabled,
            Collider c => c.enabled && c.gameObject.activeInHierarchy,
            Renderer r => r.enabled && r.gameObject.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy,
            GameObject g => g.activeInHierarchy,
            _ => true,
        };

        // Instantiate: clones like the engine (see Cloner).
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, position, rotation);
    }

    public static partial class Resources
    {
        // Every live object of the type, prefabs and inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.Values.OfType<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
