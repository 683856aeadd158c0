// Stand-in for the game (Valheim): the world's ground. The floor is the nearest solid surface (flat
// terrain, pieces, static objects) below a point.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    private int m_floorMask;

    private void Awake()
    {
        instance = this;
    }

    // The height of the floor below the point (looking from one metre above it).
    public bool FindFloor(Vector3 p, out float height)
    {
        if (m_floorMask == 0)
        {
            m_floorMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        }
        int count = Physics.RaycastNonAlloc(p + Vector3.up, Vector3.down, s_hits, 1000f, m_floorMask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        height = 0f;
        for (int i = 0; i < count; i++)
        {
            if (s_hits[i].distance < best)
            {
                best = s_hits[i].distance;
                height = s_hits[i].point.y;
            }
        }
        return count > 0;
    }
}
