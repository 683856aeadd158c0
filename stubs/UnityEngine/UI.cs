// Stand-in for the Unity engine: UnityEvent/UnityAction, Canvas, UI.Image/Button (data only, nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public partial class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction call in m_listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine
{
    public partial class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    public partial class Image : Behaviour
    {
        /// <summary>
        /// A plain field in this stub, unlike Unity's property, whose setter also marks the image
        /// for redrawing.
        /// </summary>
        public Sprite sprite;
    }

    public partial class Button : Behaviour
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
    }
}
