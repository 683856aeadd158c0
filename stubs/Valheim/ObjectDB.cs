// Stand-in for the game (Valheim): the item, recipe and status effect database.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    [System.NonSerialized] public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item)
        {
            return item;
        }
        // An item added straight to m_items is found by its name and remembered.
        foreach (GameObject candidate in m_items)
        {
            if (candidate && candidate.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = candidate;
                return candidate;
            }
        }
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public EffectList m_startEffects = new EffectList();
}

// The harpoon's pull; its start effect holds the rope line.
public class SE_Harpooned : StatusEffect
{
}
