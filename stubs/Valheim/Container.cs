// Stand-in for the game (Valheim): a chest. Its inventory is made in Awake (named like the container),
// saved to the ZDO when it changes and loaded back; Interact checks access and the chest then counts as
// in use until it is closed.
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public Inventory m_inventory;
    [System.NonSerialized] public bool m_inUse;
    [System.NonSerialized] public bool m_loading;
    private byte[] m_lastData;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview && m_nview.IsValid())
        {
            Load();
        }
    }

    public Inventory GetInventory() => m_inventory;

    // Patched by name ("GetHoverText"): one overload.
    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    // Patched by name ("Interact"): one overload.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid())
        {
            return false;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f))
        {
            return true;
        }
        if (!CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        Load();
        SetInUse(true);
        m_openEffects.Create(transform.position, transform.rotation);
        return true;
    }

    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private)
        {
            return true;
        }
        Piece piece = GetComponent<Piece>();
        long creator = piece ? piece.GetCreator() : 0L;
        return creator == 0L || creator == playerID;
    }

    // Open (in use) locally and in the shared ZDO flag, until SetInUse(false) closes it.
    public void SetInUse(bool inUse)
    {
        if (m_inUse == inUse)
        {
            return;
        }
        m_inUse = inUse;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
        if (!inUse)
        {
            m_closeEffects.Create(transform.position, transform.rotation);
        }
    }

    public bool IsInUse() => m_inUse;

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        ZPackage package = new ZPackage();
        m_inventory.Save(package);
        m_lastData = package.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_lastData);
    }

    // Reads the inventory back from the ZDO when its data changed since the last save or load.
    public void Load()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null || data == m_lastData)
        {
            return;
        }
        m_lastData = data;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(data));
        }
        finally
        {
            m_loading = false;
        }
    }

    private void OnContainerChanged()
    {
        if (!m_loading)
        {
            Save();
        }
    }

    // Spawns every item: into a new container of the given prefab, else as loose drops.
    public void DropAllItems(GameObject lootContainerPrefab = null)
    {
        if (lootContainerPrefab)
        {
            Container crate = Object.Instantiate(lootContainerPrefab, transform.position, transform.rotation).GetComponent<Container>();
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                crate.GetInventory().AddItem(item.Clone());
            }
        }
        else
        {
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                Vector3 offset = Random.insideUnitSphere * 0.5f;
                offset.y = Mathf.Abs(offset.y) + 0.5f;
                ItemDrop.DropItem(item, item.m_stack, transform.position + offset, Quaternion.identity);
            }
        }
        m_inventory.RemoveAll();
        Save();
    }
}

// Wards; none stand in this world, so every place may be used.
public class PrivateArea : MonoBehaviour
{
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}
