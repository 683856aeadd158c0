// Stand-in for the game (Valheim): item stands (wall and ground) and armor stands. Attaching an item
// stores its prefab name in the stand's ZDO; the stand then shows the item's "attach/attachobj" (else
// "attach") as m_visualItem through "SetVisualItem".
using System.Collections.Generic;
using UnityEngine;

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_itemstand";
    public Transform m_attachOther;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public GameObject m_visualItem;
    [System.NonSerialized] public int m_visualItemHash;
    [System.NonSerialized] public int m_visualVariant;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            SetVisualItem(zdo.GetString(ZDOVars.s_item).GetStableHashCode(), zdo.GetInt(ZDOVars.s_variant), zdo.GetInt(ZDOVars.s_quality, 1));
        }
    }

    public bool HaveAttachment() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_item).Length > 0;

    // Patched by name (nameof(CanAttach)): one overload.
    public bool CanAttach(ItemDrop.ItemData item)
    {
        return item.m_dropPrefab && item.m_dropPrefab.transform.Find("attach") &&
               (m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType));
    }

    /// <summary>Takes one of the item from the user onto the stand.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment())
        {
            return false;
        }
        if (!CanAttach(item))
        {
            user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return true;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_item, item.m_dropPrefab.name);
        zdo.Set(ZDOVars.s_variant, item.m_variant);
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        if (item.m_stack <= 1)
        {
            user.UnequipItem(item);
        }
        user.GetInventory().RemoveOneItem(item);
        Update();
        return true;
    }

    /// <summary>Drops the attached item in front of the stand.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment())
        {
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        GameObject prefab = ObjectDB.instance.GetItemPrefab(zdo.GetString(ZDOVars.s_item));
        if (prefab)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_variant = zdo.GetInt(ZDOVars.s_variant);
            item.m_quality = zdo.GetInt(ZDOVars.s_quality, 1);
            ItemDrop.DropItem(item, 1, transform.position + transform.forward * 0.5f, Quaternion.identity);
        }
        zdo.Set(ZDOVars.s_item, "");
        Update();
        return true;
    }

    // Patched by name ("SetVisualItem"): one overload.
    private void SetVisualItem(int itemHash, int variant, int quality)
    {
        if (m_visualItemHash == itemHash && m_visualVariant == variant)
        {
            return;
        }
        m_visualItemHash = itemHash;
        m_visualVariant = variant;
        if (m_visualItem)
        {
            Object.Destroy(m_visualItem);
            m_visualItem = null;
        }
        GameObject prefab = itemHash != "".GetStableHashCode() && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        Transform attach = prefab ? prefab.transform.Find("attach/attachobj") ?? prefab.transform.Find("attach") : null;
        if (!attach)
        {
            return;
        }
        Transform parent = m_attachOther ? m_attachOther : transform;
        m_visualItem = Object.Instantiate(attach.gameObject, parent.position, parent.rotation, parent);
        m_visualItem.SetActive(true);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + (HaveAttachment() ? "" : " ( $piece_itemstand_empty )"));

    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class ArmorStand : MonoBehaviour
{
    // Patched by name (nameof(CanAttach)): one overload. Wearable items only.
    public bool CanAttach(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ||
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
}
