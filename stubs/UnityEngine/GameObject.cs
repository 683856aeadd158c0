// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        [NonSerialized] internal bool m_activeSelf = true;
        // Set on the root of a prefab asset (see Engine.NewPrefab): it and its children are not in the scene.
        [NonSerialized] internal bool m_prefabAsset;
        [NonSerialized] private int m_layer;
        [NonSerialized] private string m_tag = "Untagged";

        public GameObject(string name) : this(name, typeof(Transform)) { }
        public GameObject(string name, params Type[] components) : this(name, typeof(Transform))
        {
            foreach (Type type in components) AddComponent(type);
        }
        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            m_transform = (Transform)Engine.Construct(transformType, this);
            m_components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here without a range check. Unity instead rejects a layer outside 0 to
        /// 31 with an error.
        /// </summary>
        public int layer { get => m_layer; set => m_layer = value; }
        /// <summary>
        /// Any string is stored here, and null becomes Untagged, without checking the value against
        /// defined tags. Unity instead throws when the tag is not defined.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_prefabAsset && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            Engine.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            Component component = Engine.Construct(componentType, this);
            m_components.Add(component);
            Engine.Added(component);
            return component;
        }

        // Adding a RectTransform turns the object's Transform into one (same place, parent and children).
        private Transform ReplaceTransform(Type type)
        {
            if (type.IsInstanceOfType(m_transform)) return m_transform;
            Transform old = m_transform, t = (Transform)Engine.Construct(type, this);
            t.m_localPosition = old.m_localPosition;
            t.m_localRotation = old.m_localRotation;
            t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent;
            if (t.m_parent != null) t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
            t.m_children.AddRange(old.m_children);
            foreach (Transform child in t.m_children) child.m_parent = t;
            m_components[m_components.IndexOf(old)] = t;
            m_transform = t;
            old.MarkDestroyed();
            return t;
        }

        // Components of a type (classes or interfaces), in component order.
        internal IEnumerable<T> Own<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>();

        public T GetComponent<T>() => Own<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Below<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below<T>(includeInactive).ToArray();

        // Depth first, the object itself first; an inactive object (activeSelf) and what is below it is skipped unless includeInactive.
        internal IEnumerable<T> Below<T>(bool includeInactive)
        {
            if (!includeInactive && !m_activeSelf) yield break;
            foreach (T c in Own<T>()) yield return c;
            foreach (Transform child in m_transform.m_children.ToArray())
                foreach (T c in child.gameObject.Below<T>(includeInactive)) yield return c;
        }
        internal IEnumerable<T> Above<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.m_activeSelf)
                    foreach (T c in t.gameObject.Own<T>()) yield return c;
        }

        internal override void DestroyNow() => Engine.DestroyGameObject(this);
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public Component() { m_gameObject = Engine.s_constructingFor; }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.m_transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.Own<T>().ToArray();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.Above<T>(false).FirstOrDefault();

        internal override void DestroyNow() => Engine.DestroyComponent(this);
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour script && !m_destroyed) Engine.EnabledChanged(script);
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started, m_enabledCalled;

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var created = (T)Activator.CreateInstance(typeof(T), true);
            Engine.Call(created, "Awake");
            Engine.Call(created, "OnEnable");
            return created;
        }
    }
}
