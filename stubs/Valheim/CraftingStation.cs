// Stand-in for the game (Valheim): crafting stations, their area circle and their extensions.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 20f;
    public GameObject m_areaMarker;
}

/// <summary>A circle drawn on the ground, made of segments.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}

/// <summary>Upgrades a nearby station; the connection prefab is the beam drawn to it.</summary>
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public GameObject m_connectionPrefab;
}
