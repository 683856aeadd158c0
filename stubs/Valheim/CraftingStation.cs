// Stand-in for the game (Valheim): crafting stations, their area circle and their extensions.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public GameObject m_areaMarker;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}

// Upgrades a nearby station; the connection prefab is the beam drawn to it.
public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}
