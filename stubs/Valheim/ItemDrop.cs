// Stand-in for the game (Valheim): an item lying in the world, and the item data that inventories hold.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    [System.NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A prefab's reference to itself points at the copy after Instantiate; the item names its prefab.
        if (!m_itemData.m_dropPrefab || m_itemData.m_dropPrefab == gameObject)
        {
            m_itemData.m_dropPrefab = FindPrefab(Utils.GetPrefabName(gameObject));
        }
        if (m_nview && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.GetInt(ZDOVars.s_stack) > 0)
            {
                Load();
            }
            else if (m_nview.IsOwner())
            {
                Save();
            }
        }
    }

    private static GameObject FindPrefab(string name)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab || !ZNetScene.instance ? prefab : ZNetScene.instance.GetPrefab(name);
    }

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        // Only stack and quality are written to the ZDO here, and Load reads back only those two;
        // the game's item drop also stores durability, variant and crafter.
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
    }

    // Spawns the item's prefab with a copy of the item holding the amount.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab)
        {
            return null;
        }
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    [System.Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        // A copy of the item; the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// <summary>
        /// This enum has fewer members than the game's ItemType and numbers them from 0 in this
        /// order, so their int values differ from the game's.
        /// </summary>
        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            Shield,
            Tool,
            Utility,
            Misc
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            Shield
        }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public float m_weight = 1f;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public AnimationState m_animationState;
            public PieceTable m_buildPieces;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus;
            public float m_blockAdrenaline;
            public float m_perfectBlockAdrenaline;
        }
    }
}

public class HitData
{
    /// <summary>
    /// This struct is empty here; the game's pair holds a damage type and a modifier.
    /// </summary>
    [System.Serializable]
    public struct DamageModPair
    {
    }
}
