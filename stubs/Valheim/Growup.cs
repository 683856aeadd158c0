// Stand-in for the game (Valheim): young creatures that grow into adults, and breeding adults.
using System.Collections.Generic;
using UnityEngine;

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs = new List<GrownEntry>();

    [System.Serializable]
    public class GrownEntry
    {
        public GameObject m_prefab;
    }
}

public class Procreation : MonoBehaviour
{
    public float m_totalCheckRange = 10f;
}
