// Stand-in for the game (Valheim): a character with an inventory and hands. Equipping puts an item in a
// hand and writes the item prefab's hash to the ZDO (s_leftItem, or s_leftBackItem while the hands are
// hidden).
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();
    public VisEquipment m_visEquipment;
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    [System.NonSerialized] public Inventory m_inventory;
    [System.NonSerialized] public ItemDrop.ItemData m_leftItem;
    [System.NonSerialized] public ItemDrop.ItemData m_rightItem;
    [System.NonSerialized] public ItemDrop.ItemData m_hiddenLeftItem;
    [System.NonSerialized] public ItemDrop.ItemData m_hiddenRightItem;
    [System.NonSerialized] public ItemDrop.ItemData.AnimationState m_animationState;

    protected override void Awake()
    {
        base.Awake();
        if (!m_visEquipment)
        {
            m_visEquipment = GetComponent<VisEquipment>();
        }
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public Inventory GetInventory() => m_inventory;

    // An item that left the inventory cannot stay in a hand.
    private void OnInventoryChanged()
    {
        foreach (ItemDrop.ItemData item in new[] { m_leftItem, m_rightItem, m_hiddenLeftItem, m_hiddenRightItem })
        {
            if (item != null && !m_inventory.m_inventory.Contains(item))
            {
                UnequipItem(item);
            }
        }
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem);
                UnequipItem(m_hiddenLeftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem);
                UnequipItem(m_hiddenRightItem);
                m_rightItem = item;
                break;
            default:
                return false;
        }
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return;
        }
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_leftItem, m_rightItem, m_hiddenLeftItem, m_hiddenRightItem })
        {
            UnequipItem(item);
        }
    }

    // Patched by name (nameof(HideHandItems)): one overload. The hand items go to the back.
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null)
        {
            return;
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
        }
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            m_rightItem = null;
        }
        SetupEquipment();
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (!onlyRightHand && m_hiddenLeftItem != null && m_leftItem == null)
        {
            m_leftItem = m_hiddenLeftItem;
            m_hiddenLeftItem = null;
        }
        if (m_hiddenRightItem != null && m_rightItem == null)
        {
            m_rightItem = m_hiddenRightItem;
            m_hiddenRightItem = null;
        }
        SetupEquipment();
    }

    // Patched by name (nameof(GetCurrentBlocker)): one overload.
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? (m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null);

    // Writes the equipped items' prefab hashes to the ZDO and updates the stance.
    public void SetupEquipment()
    {
        if (m_nview && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(ZDOVars.s_leftItem, PrefabHash(m_leftItem));
            zdo.Set(ZDOVars.s_leftBackItem, PrefabHash(m_hiddenLeftItem));
        }
        SetupAnimationState();
    }

    private static int PrefabHash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    // Patched by name ("SetupAnimationState"): one overload. An item alone in the left hand sets the
    // stance, else the right-hand item or the unarmed weapon.
    private void SetupAnimationState()
    {
        ItemDrop.ItemData item = m_leftItem != null && m_rightItem == null ? m_leftItem : GetCurrentWeapon();
        if (item != null)
        {
            SetAnimationState(item.m_shared.m_animationState);
        }
    }

    public void SetAnimationState(ItemDrop.ItemData.AnimationState state)
    {
        m_animationState = state;
    }

    public virtual bool InPlaceMode() => false;
}

// The bones that equipped items hang on.
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
}
