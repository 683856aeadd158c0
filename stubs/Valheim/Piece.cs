// Stand-in for the game (Valheim): buildable pieces, their costs, the build tables and wear.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture
    }

    [System.Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Ground = 1,
        Damageable = 2,
        Wall = 4
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_notOnWood;
    public bool m_groundOnly;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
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

        /// <summary>The base amount at quality 1 or less, else the per-level amount for each level above 1.</summary>
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

/// <summary>A build tool's list of pieces (the hammer's).</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A piece's health and its new, worn and broken models.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_snow;
    public GameObject[] m_fragmentRoots;
    public EffectList m_destroyedEffect = new EffectList();
    [System.NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    public float GetHealthPercentage() =>
        m_nview && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    /// <summary>Takes damage; at no health left the piece is removed from the world.</summary>
    public void ApplyDamage(float damage)
    {
        if (!m_nview || !m_nview.IsOwner())
        {
            return;
        }
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            Remove();
        }
    }

    public void Remove()
    {
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
