/*
 * Registers the leash item once vanilla prefabs are available by cloning the wood shield, zeroing
 * its shield stats and swapping its models for a hand wrap, stand poses and a ground coil from an
 * embedded asset bundle. One per-level cost table seeds the base recipe and answers upgrade cost
 * lookups through TryGetAmount, which only returns amounts after AddItem has stored the recipe.
 * The query methods report whether a humanoid or a player's ZDO holds a leash, and whether a
 * leash's quality is high enough for a tameable's prefab. OnStandVisual and IsWallStand pick the
 * coiled or hanging pose on item stands.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace LeashMe;

/// <summary>
///     Registers the leash as a Jotunn custom item cloned from Valheim's wood shield. The
///     visuals come from the bundled leashme asset bundle: the wrap in the hand, and the coiled
///     rope on the ground and on item stands.
/// </summary>
internal static class LeashItem
{
    public const string PrefabName = "LeashMe_Leash";
    /// <summary>
    /// Stable hash of the prefab name, compared against the item hashes stored in player ZDO ints
    /// and passed in for item stands, so every client computes the same value.
    /// </summary>
    public static readonly int PrefabHash = PrefabName.GetStableHashCode();

    private const string BundleName = "leashme";
    private const string HandWrapName = "LeashMe_HandWrap";
    private const string GroundCoilName = "LeashMe_GroundCoil";

    // Child names of the item stand visual.
    private const string StandObjectName = "attachobj";
    private const string StandCoilName = "coil"; // ground pose: coiled rope
    private const string StandHangingName = "hanging"; // wall pose: hanging rope
    /// <summary>
    /// Stand prefab name that selects the hanging pose; a stand with any other prefab name gets the
    /// coiled pose.
    /// </summary>
    private const string WallStandName = "itemstand";
    private const int MaxLevel = 3;

    // Crafting cost of each resource, per level.
    private static readonly string[] Resources = ["LeatherScraps", "WolfHairBundle", "LinenThread"];
    /// <summary>
    /// Rows follow the order of Resources and columns are level minus one. Leather costs 10 at
    /// level 1, and 5 at each upgrade; wolf hair costs 5 only for level 2, and linen costs 5 only
    /// for level 3.
    /// </summary>
    private static readonly int[][] AmountsPerLevel =
    [
        [10, 5, 5],
        [0, 5, 0],
        [0, 0, 5]
    ];

    // Leash level each tameable type needs; unlisted types need the maximum level.
    private static readonly Dictionary<string, int> RequiredLevels = new()
    {
        { "Boar", 1 },
        { "Hen", 1 },
        { "Wolf", 2 }
    };

    /// <summary>
    /// Set by AddItem and null until then; TryGetAmount returns false while it is null.
    /// </summary>
    private static Recipe s_recipe;

    public static void Register()
    {
        // AddItem unsubscribes itself, so the item is added only once even if the event is raised
        // again.
        PrefabManager.OnVanillaPrefabsAvailable += AddItem;
    }

    public static bool IsEquipped(Humanoid humanoid)
    {
        // The leash counts as equipped only in the left-hand slot, where the cloned shield goes. A
        // destroyed or null humanoid yields false.
        return IsLeash(humanoid ? humanoid.m_leftItem : null);
    }

    public static bool IsHeld(Humanoid humanoid)
    {
        // Also counts a leash sitting in the hidden left slot, not just the equipped one.
        return IsEquipped(humanoid) || IsLeash(humanoid ? humanoid.m_hiddenLeftItem : null);
    }

    public static bool IsHeld(ZDO playerZdo)
    {
        // Reads the equipment hashes from network data, so it also works for remote players whose
        // inventory is not local; either the left-hand or the left-back slot counts.
        return playerZdo.GetInt(ZDOVars.s_leftItem) == PrefabHash ||
               playerZdo.GetInt(ZDOVars.s_leftBackItem) == PrefabHash;
    }

    public static bool IsLeash(ItemDrop.ItemData item)
    {
        // Matches on the drop prefab's name; an item without a drop prefab is never a leash.
        return item != null && item.m_dropPrefab && item.m_dropPrefab.name == PrefabName;
    }

    public static bool IsStrongEnough(Humanoid humanoid, Tameable tameable)
    {
        // The short-circuit guarantees m_leftItem is a leash before its quality is read as the
        // level.
        return IsEquipped(humanoid) && IsStrongEnough(humanoid.m_leftItem.m_quality, tameable);
    }

    public static bool IsStrongEnough(int level, Tameable tameable)
    {
        // Looks up the prefab name with the clone suffix stripped. For example, a wolf needs 2, so
        // a level-1 leash fails (1 < 2); an unlisted Lox needs 3.
        if (!RequiredLevels.TryGetValue(Utils.GetPrefabName(tameable.gameObject), out int requiredLevel))
        {
            requiredLevel = MaxLevel;
        }

        return level >= requiredLevel;
    }

    /// <summary>Current cost of a resource requirement for a leash at the level, counted off the recipe.</summary>
    public static bool TryGetAmount(Piece.Requirement requirement, int quality, out int amount)
    {
        amount = 0;
        Piece.Requirement[] resources = s_recipe ? s_recipe.m_resources : null;
        if (resources == null)
        {
            return false;
        }

        // The requirement's position in the recipe is used as the row of AmountsPerLevel. This
        // relies on the recipe keeping the order of Resources, and AddItem warns when the counts
        // differ.
        int index = System.Array.IndexOf(resources, requirement);
        if (index < 0 || index >= AmountsPerLevel.Length)
        {
            return false;
        }

        // Quality is clamped to 1..3, so quality 5 reads column 2. For example, the wolf hair
        // requirement (row 1) at quality 2 gives 5.
        amount = AmountsPerLevel[index][Mathf.Clamp(quality, 1, MaxLevel) - 1];
        return true;
    }

    private static void AddItem()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

        // MinStationLevel reuses MaxLevel, so crafting needs a level-3 workbench.
        ItemConfig config = new()
        {
            Name = "$leashme_leash",
            Description = "$leashme_leash_desc",
            CraftingStation = "piece_workbench",
            MinStationLevel = MaxLevel,
            Requirements = new RequirementConfig[Resources.Length]
        };
        for (int i = 0; i < Resources.Length; ++i)
        {
            // Only the level-1 amounts go into the base recipe, with an amount per level of 1 and
            // no recovery on deconstruction.
            config.Requirements[i] = new RequirementConfig(Resources[i], AmountsPerLevel[i][0], 1, false);
        }

        Sprite icon = EmbeddedSprite.Load("inventory_icon_leine_256.png");
        if (icon)
        {
            config.Icons = [icon];
        }

        // Clones the vanilla ShieldWood prefab. If it is missing, nothing is registered and
        // s_recipe stays null, so TryGetAmount always fails.
        CustomItem item = new(PrefabName, "ShieldWood", config);
        if (!item.ItemPrefab)
        {
            Jotunn.Logger.LogError("ShieldWood prefab not found; leash item not added.");
            return;
        }

        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        // Max quality matches the cost table's three columns. The assignments below strip every
        // shield effect the clone inherited: blocking, deflection, stamina and other modifiers,
        // damage modifiers, and set and equip status effects.
        shared.m_maxQuality = MaxLevel;
        shared.m_variants = 1;
        shared.m_useDurability = false;
        shared.m_canBeReparied = false;
        shared.m_weight = 0.5f;
        shared.m_movementModifier = 0;
        shared.m_eitrRegenModifier = 0;
        shared.m_homeItemsStaminaModifier = 0;
        shared.m_heatResistanceModifier = 0;
        shared.m_jumpStaminaModifier = 0;
        shared.m_attackStaminaModifier = 0;
        shared.m_blockStaminaModifier = 0;
        shared.m_dodgeStaminaModifier = 0;
        shared.m_swimStaminaModifier = 0;
        shared.m_sneakStaminaModifier = 0;
        shared.m_runStaminaModifier = 0;
        shared.m_damageModifiers.Clear();
        shared.m_equipStatusEffect = null;
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;
        shared.m_blockPower = 0;
        shared.m_blockPowerPerLevel = 0;
        shared.m_deflectionForce = 0;
        shared.m_deflectionForcePerLevel = 0;
        shared.m_timedBlockBonus = 0;
        shared.m_blockAdrenaline = 0;
        shared.m_perfectBlockAdrenaline = 0;

        // ReplaceModels returns the ground coil, or null when the bundle or its models are
        // missing; the return value is passed to ModelIcon.Export.
        GameObject model = ReplaceModels(item.ItemPrefab);
        ModelIcon.Export(model, Quaternion.identity, "inventory_icon_leine_256");
        ItemManager.Instance.AddItem(item);

        // Item.Recipe can be null, which is why the null-conditional is used. A resource count
        // other than three breaks the index-to-row mapping TryGetAmount relies on, so that case is
        // logged.
        s_recipe = item.Recipe?.Recipe;
        if (!s_recipe || s_recipe.m_resources == null || s_recipe.m_resources.Length != Resources.Length)
        {
            Jotunn.Logger.LogWarning("Leash recipe resources not as expected; upgrade costs fall back to vanilla scaling.");
        }
    }

    /// <summary>
    ///     Shows the leash on an item stand: coiled on a ground stand, hanging on a wall stand.
    /// </summary>
    public static void OnStandVisual(ItemStand stand, int itemHash)
    {
        // Ignores other items, and stands without a visual.
        if (itemHash != PrefabHash || !stand.m_visualItem)
        {
            return;
        }

        // The visual is forced active before the children are toggled, so exactly one pose shows.
        // When either child is missing, for example because the shield model was kept, the visual
        // is left as it is.
        stand.m_visualItem.SetActive(true);
        bool wall = IsWallStand(stand);
        Transform coil = stand.m_visualItem.transform.Find(StandCoilName);
        Transform hanging = stand.m_visualItem.transform.Find(StandHangingName);
        if (coil && hanging)
        {
            coil.gameObject.SetActive(!wall);
            hanging.gameObject.SetActive(wall);
        }
    }

    /// <summary>Whether the stand shows the leash in the wall pose instead of the ground pose.</summary>
    public static bool IsWallStand(ItemStand stand)
    {
        // Uses the network view's object when there is one, otherwise the stand's own object, as
        // the source of the prefab name.
        return Utils.GetPrefabName(stand.m_nview ? stand.m_nview.gameObject : stand.gameObject) == WallStandName;
    }

    /// <summary>
    ///     Replaces the shield attach models (hand and back) with the leash hand wrap and the
    ///     stand poses from the leashme asset bundle, and gives the prefab a coiled rope ground
    ///     model, which it returns.
    /// </summary>
    private static GameObject ReplaceModels(GameObject itemPrefab)
    {
        // Loads the bundle on each call. It is unloaded with false on every path after loading,
        // which keeps the instantiated copies alive.
        AssetBundle bundle = AssetUtils.LoadAssetBundleFromResources(BundleName, typeof(LeashItem).Assembly);
        if (!bundle)
        {
            return null;
        }

        GameObject attachPrefab = bundle.LoadAsset<GameObject>(HandWrapName);
        GameObject coilPrefab = bundle.LoadAsset<GameObject>(GroundCoilName);
        if (!attachPrefab || !coilPrefab)
        {
            Jotunn.Logger.LogError("Leash models not found in asset bundle; leash keeps the shield model.");
            bundle.Unload(false);
            return null;
        }

        // Starts with the prefab's layer and takes the shield's attach layer when found; the
        // dropped coil is put on this layer later.
        int layer = itemPrefab.layer;
        foreach (string name in new[] { "attach", "attach_back" })
        {
            Transform child = itemPrefab.transform.Find(name);
            if (child)
            {
                if (name == "attach")
                {
                    layer = child.gameObject.layer;
                }

                // Uses DestroyImmediate because Destroy is deferred, which would leave two
                // children with the same names as the new ones created just below.
                Object.DestroyImmediate(child.gameObject);
            }
        }

        // An empty back attach, so nothing is shown on the back slot.
        GameObject attachBack = new GameObject("attach_back");
        attachBack.transform.SetParent(itemPrefab.transform, false);
        attachBack.transform.SetSiblingIndex(0);

        GameObject attach = new GameObject("attach");
        attach.transform.SetParent(itemPrefab.transform, false);
        // An intermediate transform carrying the hand pose, so the wrap itself can be offset to
        // centre it without disturbing that pose.
        Transform held = new GameObject(HandWrapName).transform;
        held.SetParent(attach.transform, false);
        held.localPosition = new Vector3(0.09f, 0.03f, -0.027f);
        held.localEulerAngles = new Vector3(60f, 130f, 220f);
        held.localScale = Vector3.one * 1.9f;
        GameObject handWrap = Object.Instantiate(attachPrefab, held, false);

        // Centre the hand wrap on the middle of its mesh.
        MeshFilter wrapFilter = handWrap.GetComponentInChildren<MeshFilter>();
        if (wrapFilter && wrapFilter.sharedMesh)
        {
            // Turns the mesh bounds centre into world space, then into held's local space. The
            // wrap's local position is set to the negation of that offset; for example, a centre
            // at (0.1, 0, 0) gives (-0.1, 0, 0).
            Vector3 pivot = wrapFilter.transform.TransformPoint(wrapFilter.sharedMesh.bounds.center);
            handWrap.transform.localPosition = -held.InverseTransformPoint(pivot);
        }

        // The stand looks for the coil and hanging children by name, and OnStandVisual toggles
        // them.
        Transform standObject = new GameObject(StandObjectName).transform;
        standObject.gameObject.SetActive(false);
        standObject.SetParent(attach.transform, false);

        GameObject ground = Object.Instantiate(coilPrefab, standObject, false);
        ground.name = StandCoilName;
        ground.transform.localScale = Vector3.one * 2.5f;
        ground.transform.localEulerAngles = new Vector3(0f, 270f, 0f);
        ground.transform.localPosition = new Vector3(-0.14f, 0f, -0.125f);

        // Wall pose.
        Transform hanging = new GameObject(StandHangingName).transform;
        hanging.SetParent(standObject, false);
        hanging.localScale = new Vector3(1f, 1f, 1.5f);
        GameObject wall = Object.Instantiate(coilPrefab, hanging, false);
        wall.transform.localPosition = new Vector3(-0.05f, -0.11f, -0.242f);
        wall.transform.localEulerAngles = new Vector3(0f, 250f, 0f);
        wall.transform.localScale = Vector3.one * 1.9f;
        // The hanging pose starts hidden, so the coiled pose shows unless OnStandVisual switches
        // them.
        hanging.gameObject.SetActive(false);

        // Coil dropped on the ground, with colliders.
        GameObject drop = Object.Instantiate(coilPrefab, itemPrefab.transform, false);
        drop.name = GroundCoilName;
        drop.transform.localScale = Vector3.one * 2.5f;
        foreach (MeshFilter mesh in drop.GetComponentsInChildren<MeshFilter>())
        {
            // Each mesh gets its own BoxCollider, sized by Unity to that mesh's bounds.
            mesh.gameObject.AddComponent<BoxCollider>();
        }

        foreach (Transform child in drop.GetComponentsInChildren<Transform>())
        {
            child.gameObject.layer = layer;
        }

        // With attach disabled on the item prefab, only the coil under the root shows on the
        // dropped item.
        attach.SetActive(false);
        bundle.Unload(false);
        return drop;
    }
}
