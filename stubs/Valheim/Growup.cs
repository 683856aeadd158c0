// Stand-in for the game (Valheim): young creatures that grow into adults, and breeding adults.
using System.Collections.Generic;
using UnityEngine;

public class Growup : MonoBehaviour
{
    public float m_growTime = 3000f;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs = new List<GrownEntry>();

    [System.Serializable]
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }
}

public class Procreation : MonoBehaviour
{
    public float m_totalCheckRange = 10f;
    public float m_partnerCheckRange = 3f;
    public int m_maxCreatures = 4;
    public GameObject m_offspring;
}
