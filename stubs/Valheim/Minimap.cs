// Stand-in for the game (Valheim): the map's pins, the icon filter and the UI objects the code reads
// (the icon buttons and the player markers). Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
    }

    [System.Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public List<SpriteData> m_icons = new List<SpriteData>();
    public Image m_selectedIcon3;
    public Image m_selectedIcon4;
    public Image m_selectedIconBoss;
    public RectTransform m_smallMarker;
    public RectTransform m_smallShipMarker;
    public RectTransform m_largeMarker;
    public RectTransform m_largeShipMarker;
    [System.NonSerialized] public List<PinData> m_pins = new List<PinData>();
    [System.NonSerialized] public bool m_pinUpdateRequired;
    [System.NonSerialized] public bool[] m_visibleIconTypes;
    [System.NonSerialized] public PinType m_selectedType;
    [System.NonSerialized] public Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();

    private void Awake()
    {
        instance = this;
        m_visibleIconTypes = new bool[System.Enum.GetValues(typeof(PinType)).Length];
        System.Array.Fill(m_visibleIconTypes, true);
    }

    // Patched by name ("Start"): one overload.
    private void Start()
    {
        m_selectedIcons[PinType.Icon3] = m_selectedIcon3;
        m_selectedIcons[PinType.Icon4] = m_selectedIcon4;
        m_selectedIcons[PinType.Boss] = m_selectedIconBoss;
        IconPressed(PinType.Icon3);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_type = type, m_name = name, m_pos = pos, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pinUpdateRequired |= m_pins.Remove(pin);
    }

    // Patched by name (nameof(GetSprite)): one overload.
    public Sprite GetSprite(PinType type) => m_icons.Find(data => data.m_name == type)?.m_icon;

    // A click on an icon button selects that pin type for new pins and highlights its button.
    public void IconPressed(PinType type)
    {
        m_selectedType = type;
        foreach (KeyValuePair<PinType, Image> selected in m_selectedIcons)
        {
            selected.Value.enabled = selected.Key == type;
        }
    }

    // Shows or hides the pins of a type.
    public void ToggleIconFilter(PinType type)
    {
        m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];
        m_pinUpdateRequired = true;
    }
}

// Left, middle and right clicks on a UI element.
public class MouseClick : MonoBehaviour
{
    public UnityEvent m_leftClick = new UnityEvent();
    public UnityEvent m_middleClick = new UnityEvent();
    public UnityEvent m_rightClick = new UnityEvent();
}
