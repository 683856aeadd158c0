/*
 * Registers a craftable pack saddle cloned from the Lox's saddle item, crafted at the same station
 * and minimum level as the Lox saddle recipe but with its own materials. AddItem runs once on
 * Jotunn's vanilla-prefabs event. It gives up with an error, leaving Prefab null, if the Lox, its
 * saddle, that saddle's recipe or the cloned prefab is missing. ReplaceModel swaps in the bundled
 * ground model, whose instance is exported as the inventory icon. IsPackSaddle recognises the item
 * by its drop prefab's name.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Linq;
using UnityEngine;

namespace LeashMe;

internal static class PackSaddleItem
{
    public const string PrefabName = "LeashMe_PackSaddle";
    private const string LoxPrefabName = "Lox";
    private const string BundleName = "leashme";
    private const string DroppedModelName = "PackSaddleDroppedVisual";
    /// <summary>
    /// Shared by the model node and the collider node so the box stays over the model.
    /// </summary>
    private static readonly Vector3 StandOffset = new(0f, -0.16f, -0.4f);

    /// <summary>
    /// Crafting cost as prefab name and count; each becomes a requirement with no per-level amount
    /// and with recovery on.
    /// </summary>
    private static readonly (string item, int amount)[] Resources =
    {
        ("BlackMetal", 10),
        ("LeatherScraps", 20),
        ("LinenThread", 10),
        ("Wood", 20),
    };

    public static GameObject Prefab { get; private set; }

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddItem;
    }

    public static bool IsPackSaddle(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab && item.m_dropPrefab.name == PrefabName;

    private static void AddItem()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

        GameObject loxPrefab = PrefabManager.Instance.GetPrefab(LoxPrefabName);
        Tameable tameable = loxPrefab ? loxPrefab.GetComponent<Tameable>() : null;
        ItemDrop saddle = tameable ? tameable.m_saddleItem : null;
        if (!saddle)
        {
            Jotunn.Logger.LogError("Lox saddle not found; pack saddle not added.");
            return;
        }

        // Scans every loaded Recipe for the one that makes the Lox saddle; the first match is
        // used.
        Recipe saddleRecipe = UnityEngine.Resources.FindObjectsOfTypeAll<Recipe>()
            .FirstOrDefault(r => r.m_item == saddle);
        if (!saddleRecipe || !saddleRecipe.m_craftingStation)
        {
            Jotunn.Logger.LogError("Lox saddle recipe not found; pack saddle not added.");
            return;
        }

        ItemConfig config = new()
        {
            Name = "$leashme_packsaddle",
            Description = "$leashme_packsaddle_desc",
            CraftingStation = saddleRecipe.m_craftingStation.name,
            MinStationLevel = saddleRecipe.m_minStationLevel,
            Requirements = Resources
                .Select(r => new RequirementConfig(r.item, r.amount, 0, true))
                .ToArray(),
        };

        Sprite icon = EmbeddedSprite.Load("inventory_icon_packsaddle_256.png");
        if (icon)
            config.Icons = new[] { icon };

        CustomItem item = new(PrefabName, saddle.name, config);
        if (!item.ItemPrefab)
        {
            Jotunn.Logger.LogError(saddle.name + " prefab not found; pack saddle not added.");
            return;
        }

        // A max quality of 1 rules out upgrades, matching the zero per-level amounts.
        item.ItemDrop.m_itemData.m_shared.m_maxQuality = 1;
        GameObject model = ReplaceModel(item.ItemPrefab);
        ModelIcon.Export(model, Quaternion.identity, "inventory_icon_packsaddle_256");
        ItemManager.Instance.AddItem(item);
        Prefab = item.ItemPrefab;
    }

    private static GameObject ReplaceModel(GameObject itemPrefab)
    {
        AssetBundle bundle = AssetUtils.LoadAssetBundleFromResources(BundleName, typeof(PackSaddleItem).Assembly);
        GameObject visual = bundle ? bundle.LoadAsset<GameObject>(DroppedModelName) : null;
        if (bundle)
            bundle.Unload(false);

        Mesh visualMesh = visual ? visual.GetComponentInChildren<MeshFilter>()?.sharedMesh : null;
        if (!visualMesh)
        {
            Jotunn.Logger.LogError("Pack saddle ground model not found in asset bundle; it keeps the saddle model.");
            return null;
        }

        int layer = itemPrefab.layer;
        // The saddle's attach and Cube children are removed where present, and the layer of the
        // last one found is kept.
        foreach (string name in new[] { "attach", "Cube" })
        {
            Transform child = itemPrefab.transform.Find(name);
            if (child)
            {
                layer = child.gameObject.layer;
                Object.DestroyImmediate(child.gameObject);
            }
        }

        // The model hangs under a new attach node shifted by StandOffset, and the collider gets
        // its own node with the same offset.
        GameObject pose = new("attach");
        pose.transform.SetParent(itemPrefab.transform, false);
        pose.transform.localPosition = StandOffset;
        GameObject visualInstance = Object.Instantiate(visual, pose.transform, false);
        VanillaMaterials.ReplacePlaceholders(visualInstance);

        GameObject colliderHost = new("collider");
        colliderHost.transform.SetParent(itemPrefab.transform, false);
        colliderHost.transform.localPosition = StandOffset;
        BoxCollider collider = colliderHost.AddComponent<BoxCollider>();
        collider.center = visualMesh.bounds.center;
        collider.size = visualMesh.bounds.size;

        // Every node, inactive ones and the new ones included, gets the kept layer.
        foreach (Transform transform in itemPrefab.GetComponentsInChildren<Transform>(true))
            transform.gameObject.layer = layer;

        // This instance, not the prefab root, is what gets exported as the icon.
        return visualInstance;
    }
}
