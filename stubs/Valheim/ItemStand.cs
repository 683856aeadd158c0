// Stand-in for the game (Valheim): item stands (wall and ground) and armor stands. Attaching an item
// stores its prefab name in the stand's ZDO; the stand then shows the item's "attach/attachobj" (else
// "attach") as m_visualItem through "SetVisualItem".
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public Transform m_attachOther;
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public GameObject m_visualItem;
    [System.NonSerialized] public int m_visualItemHash;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            SetVisualItem(zdo.GetString(ZDOVars.s_item).GetStableHashCode(), 0, 1);
        }
    }

    public bool HaveAttachment() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_item).Length > 0;

    // Patched by name (nameof(CanAttach)): one overload.
    public bool CanAttach(ItemDrop.ItemData item) => item.m_dropPrefab && item.m_dropPrefab.transform.Find("attach");

    // Takes one of the item from the user onto the stand.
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
        if (item.m_stack <= 1)
        {
            user.UnequipItem(item);
        }
        user.GetInventory().RemoveOneItem(item);
        Update();
        return true;
    }

    // Patched by name ("SetVisualItem"): one overload.
    private void SetVisualItem(int itemHash, int variant, int quality)
    {
        if (m_visualItemHash == itemHash)
        {
            return;
        }
        m_visualItemHash = itemHash;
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
}

public class ArmorStand : MonoBehaviour
{
    // Patched by name (nameof(CanAttach)): one overload. Items with a model to show ("attach"), as on item stands.
    public bool CanAttach(ItemDrop.ItemData item) => item.m_dropPrefab && item.m_dropPrefab.transform.Find("attach");
}
