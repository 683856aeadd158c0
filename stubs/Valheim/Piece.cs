// Stand-in for the game (Valheim): buildable pieces, their costs, the build tables and wear.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc
    }

    [System.Flags]
    public enum UsageTagFlags
    {
        Ground = 1,
        Damageable = 2
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_notOnWood;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    [System.NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // The base amount at quality 1 or less, else the per-level amount for each level above 1.
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

// A build tool's list of pieces (the hammer's).
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// A piece's health and its new, worn and broken models.
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_snow;
    public GameObject[] m_fragmentRoots;
}
