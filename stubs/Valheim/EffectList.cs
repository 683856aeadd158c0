// Stand-in for the game (Valheim): a list of effect prefabs spawned together.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_attach;
    }

    // Spawns every effect at the position (attached to the parent where asked).
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_prefab)
            {
                continue;
            }
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent)
            {
                go.transform.SetParent(baseParent, true);
            }
            created.Add(go);
        }
        return created.ToArray();
    }
}
