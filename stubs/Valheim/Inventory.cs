// Stand-in for the game (Valheim): an item grid that really stacks items, is saved to and loaded from
// a package, and raises m_onChanged on every change; the inventory screen's grid of slots.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public System.Action m_onChanged;

    /// <summary>
    /// The background sprite is ignored, while the game's Inventory keeps it for its screen.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    // Whether the whole stack fits onto existing stacks and into empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int left = stack < 0 ? item.m_stack : stack;
        foreach (ItemDrop.ItemData slot in m_inventory)
        {
            if (Stacks(slot, item))
            {
                left -= Mathf.Max(0, slot.m_shared.m_maxStackSize - slot.m_stack);
            }
        }
        int free = m_width * m_height - m_inventory.Count;
        return left <= free * Mathf.Max(1, item.m_shared.m_maxStackSize);
    }

    // Adds the whole item: onto existing stacks first, the rest into empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData slot in m_inventory)
        {
            if (left > 0 && Stacks(slot, item))
            {
                int add = Mathf.Min(left, slot.m_shared.m_maxStackSize - slot.m_stack);
                slot.m_stack += add;
                left -= add;
            }
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = FindEmptySlot();
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    // Puts the item in the slot: an empty one, or onto a stack of its kind with room for all of it.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        ItemDrop.ItemData target = GetItemAt(pos.x, pos.y);
        if (target == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else if (Stacks(target, item) && target.m_stack + item.m_stack <= target.m_shared.m_maxStackSize)
        {
            target.m_stack += item.m_stack;
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    // Adds an amount of the item to the slot (a copy in an empty slot); true when all of it went in.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowOverStack)
    {
        ItemDrop.ItemData target = GetItemAt(x, y);
        int added;
        if (target == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = allowOverStack ? amount : Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
            added = copy.m_stack;
        }
        else if (Stacks(target, item))
        {
            added = allowOverStack ? amount : Mathf.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (added <= 0)
            {
                return false;
            }
            target.m_stack += added;
        }
        else
        {
            return false;
        }
        Changed();
        return added == amount;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // Patched by name ("Changed"): one overload.
    public void Changed()
    {
        // Only the callback is raised, whereas the game's Changed also recomputes the inventory's
        // total weight first.
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        // Writes only a count and each item's prefab name, stack, slot and quality. The game's own
        // format also starts with a version and stores more per item, such as durability and
        // equipped state, so a package written by one does not load in the other.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_quality);
        }
    }

    public void Load(ZPackage pkg)
    {
        Load(pkg, true);
    }

    // Reads the items back (after emptying the grid when asked), then raises Changed once.
    public void Load(ZPackage pkg, bool clear)
    {
        if (clear)
        {
            m_inventory.Clear();
        }
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            Vector2i pos = pkg.ReadVector2i();
            int quality = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_gridPos = pos;
            item.m_quality = quality;
            m_inventory.Add(item);
        }
        Changed();
    }
}

// The inventory screen's grid: one element per slot showing the item's amount; dropping moves items.
public class InventoryGrid : MonoBehaviour
{
    [System.NonSerialized] public Inventory m_inventory;
    [System.NonSerialized] public List<InventoryElement> m_elements = new List<InventoryElement>();

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // Patched by name ("UpdateGui"): one overload.
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // Only each slot's amount text is kept, while the game also builds slot objects and sets
        // their icons, durability bars and other marks.
        int width = m_inventory.GetWidth();
        int count = width * m_inventory.GetHeight();
        while (m_elements.Count < count)
        {
            m_elements.Add(new InventoryElement());
        }
        m_elements.RemoveRange(count, m_elements.Count - count);
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(i % width, i / width);
            m_elements[i].m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    // Patched by name ("DropItem"): one overload. Moves an amount onto an empty slot or a stack of its
    // kind; a whole stack dropped on another item swaps the two.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item)
        {
            return true;
        }
        if (target != null && (target.m_shared.m_name != item.m_shared.m_name || target.m_quality != item.m_quality || target.m_shared.m_maxStackSize == 1))
        {
            if (item.m_stack != amount)
            {
                return false;
            }
            Vector2i from = item.m_gridPos;
            fromInventory.m_inventory.Remove(item);
            m_inventory.m_inventory.Remove(target);
            target.m_gridPos = from;
            fromInventory.m_inventory.Add(target);
            item.m_gridPos = pos;
            m_inventory.m_inventory.Add(item);
            fromInventory.Changed();
            if (fromInventory != m_inventory)
            {
                m_inventory.Changed();
            }
            return true;
        }
        int before = target != null ? target.m_stack : 0;
        m_inventory.AddItem(item, amount, pos.x, pos.y, false);
        ItemDrop.ItemData placed = m_inventory.GetItemAt(pos.x, pos.y);
        int moved = placed != null ? placed.m_stack - before : 0;
        if (moved > 0)
        {
            fromInventory.RemoveItem(item, moved);
        }
        return moved > 0;
    }
}

public class InventoryElement
{
    public ValheimStandIn.TextLabel m_amount = new ValheimStandIn.TextLabel();
}

namespace ValheimStandIn
{
    // A text shown in the game's UI (nothing is drawn).
    public class TextLabel
    {
        public string text = "";
    }
}
