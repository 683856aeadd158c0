// Stand-in for the game (Valheim): an item lying in the world, and the item data that inventories hold.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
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
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
    }

    /// <summary>Spawns the item's prefab with a copy of the item holding the amount.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab)
        {
            return null;
        }
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && user.Pickup(gameObject);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    [System.Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy of the item; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Misc;

        public enum ItemType
        {
            None,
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
            public float m_maxDurability = 100f;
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
    public enum DamageType
    {
        Blunt,
        Slash,
        Pierce,
        Fire,
        Poison
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak
    }

    [System.Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}
