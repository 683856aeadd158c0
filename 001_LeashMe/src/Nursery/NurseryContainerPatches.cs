/*
 * Limits each nursery container to one kind of recognised food item, capped at that food's species
 * limit, and shows the stack as count/limit, a hover text with capacity and hints, and a mesh copy
 * of the stored food. The Harmony patches on Inventory.AddItem and InventoryGrid.DropItem enforce
 * the cap, and NurseryFood lazily maps item names to species for those checks. s_loading is set
 * for the length of any Inventory.Load so the caps and centre messages are skipped while saved
 * contents are read. s_filled records which nursery inventories held items at their last change,
 * so a message appears only when an inventory goes from empty to filled or back.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LeashMe.Nursery;

[HarmonyPatch]
internal static class NurseryContainerPatches
{
    /// <summary>
    /// One flag shared by every inventory: any Load call on any inventory suspends the nursery caps
    /// until that call ends.
    /// </summary>
    private static bool s_loading;
    /// <summary>
    /// Sentinel value for s_filled; only whether a key is present matters.
    /// </summary>
    private static readonly object Filled = new();
    /// <summary>
    /// Weak keys, so an entry does not keep its inventory alive. Presence means the inventory held
    /// at least one item at its last Changed call.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, object> s_filled = new();

    [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage))]
    [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage), typeof(bool))]
    [HarmonyPrefix]
    private static void LoadPrefix()
    {
        s_loading = true;
    }

    /// <summary>
    /// A finalizer runs whether or not Load throws, so the flag cannot stay stuck at true after a
    /// failed load.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage))]
    [HarmonyPatch(typeof(Inventory), "Load", typeof(ZPackage), typeof(bool))]
    [HarmonyFinalizer]
    private static void LoadFinalizer()
    {
        s_loading = false;
    }

    /// <summary>
    /// Clamps the amount for the positioned overload. Example: limit 20 with 15 carrots stored,
    /// adding 10 carrots gives allowed 5, so only 5 are passed on. When allowed is 0 or less, the
    /// original is skipped and reports false.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    private static bool AddAmountPrefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, ref bool __result)
    {
        if (s_loading || !IsNursery(__instance))
        {
            return true;
        }

        // Allowed is recomputed on every call, so the nested call from WholeItemPrefix is clamped
        // again with the same result.
        int allowed = Allowed(__instance, item);
        if (allowed <= 0)
        {
            __result = false;
            return false;
        }

        amount = Mathf.Min(amount, allowed);
        return true;
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData))]
    [HarmonyPrefix]
    private static bool AddItemPrefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        return WholeItemPrefix(__instance, item, ref __result);
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(Vector2i))]
    [HarmonyPrefix]
    private static bool AddItemAtPrefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        return WholeItemPrefix(__instance, item, ref __result);
    }

    /// <summary>
    /// Shared by both whole-item overloads. Example: limit 10 Barley with 7 stored, and a stack of
    /// 5 arrives. allowed is 3, so 3 go in through the amount overload, the caller's item keeps 2,
    /// and false tells the caller it was not fully added.
    /// </summary>
    private static bool WholeItemPrefix(Inventory inventory, ItemDrop.ItemData item, ref bool result)
    {
        if (s_loading || !IsNursery(inventory))
        {
            return true;
        }

        int allowed = Allowed(inventory, item);
        if (allowed >= item.m_stack)
        {
            return true;
        }
        if (allowed > 0)
        {
            // Using the slot of the stored item lets the positioned overload stack onto it. On an
            // empty grid it falls back to 0,0.
            Vector2i slot = inventory.m_inventory.Count > 0 ? inventory.m_inventory[0].m_gridPos : new Vector2i(0, 0);
            inventory.AddItem(item, allowed, slot.x, slot.y, false);
            // The leftover stays on the caller's item, which the original method never takes
            // because it is skipped.
            item.m_stack -= allowed;
        }
        result = false;
        return false;
    }

    /// <summary>
    /// Applies when either side of a grid drag is a nursery. It blocks only the case where a whole
    /// stack is dropped onto a different item that would be swapped instead of merged: different
    /// name, different quality on items with quality levels, or an unstackable target. Partial
    /// drops and merges run the original.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    [HarmonyPrefix]
    private static bool DropItemPrefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
    {
        if (!IsNursery(__instance.m_inventory) && !IsNursery(fromInventory))
        {
            return true;
        }

        ItemDrop.ItemData target = __instance.m_inventory.GetItemAt(pos.x, pos.y);
        bool swap = target != null && target != item && item.m_stack == amount
            && (target.m_shared.m_name != item.m_shared.m_name
                || (item.m_shared.m_maxQuality > 1 && target.m_quality != item.m_quality)
                || target.m_shared.m_maxStackSize == 1);
        if (!swap)
        {
            return true;
        }
        __result = false;
        return false;
    }

    /// <summary>
    /// Tracks empty/filled transitions. The table is updated before the loading check, so the state
    /// after a load is correct while no message is shown during the load itself or without a local
    /// player.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Changed")]
    [HarmonyPostfix]
    private static void ChangedPostfix(Inventory __instance)
    {
        if (!IsNursery(__instance))
        {
            return;
        }

        // Only presence is read; the stored value is the sentinel.
        bool wasFilled = s_filled.TryGetValue(__instance, out _);
        bool filled = __instance.m_inventory.Count > 0;
        if (filled == wasFilled)
        {
            return;
        }
        if (filled)
        {
            s_filled.Add(__instance, Filled);
        }
        else
        {
            s_filled.Remove(__instance);
        }
        if (s_loading || !Player.m_localPlayer)
        {
            return;
        }

        // A filled inventory whose first item is not recognised food gives no message at all.
        NurseryFood.Species species = filled ? NurseryFood.Find(__instance.m_inventory[0]) : null;
        if (filled && species == null)
        {
            return;
        }
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            filled ? Localization.instance.Localize("$leashme_nursery_now", Localization.instance.Localize(species.YoungName))
                : "$leashme_nursery_none");
    }

    /// <summary>
    /// Overwrites the amount label of the first stored item with count/limit, for example "15/20".
    /// The element is looked up by that item's grid position and the inventory width.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    [HarmonyPostfix]
    private static void UpdateGuiPostfix(InventoryGrid __instance)
    {
        Inventory inventory = __instance.m_inventory;
        if (inventory == null || !IsNursery(inventory) || inventory.m_inventory.Count == 0)
        {
            return;
        }

        ItemDrop.ItemData item = inventory.m_inventory[0];
        NurseryFood.Species species = NurseryFood.Find(item);
        InventoryElement element = species != null ? __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, inventory.GetWidth()) : null;
        if (element != null)
        {
            element.m_amount.text = $"{item.m_stack}/{species.Limit}";
        }
    }

    /// <summary>
    /// Replaces the hover text of nursery containers only when the guard-stone check passes. Every
    /// hover call also shows the station's areas, for the longer key duration when N is pressed
    /// this frame and the player accepts input.
    /// </summary>
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    [HarmonyPostfix]
    private static void GetHoverTextPostfix(Container __instance, ref string __result)
    {
        if (!TryGetStation(__instance, out NurseryStation station) || (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, flash: false, wardCheck: false)))
        {
            return;
        }

        Player player = Player.m_localPlayer;
        station.ShowAreas(player && player.TakeInput() && ZInput.GetKeyDown(KeyCode.N, requireNonAlternate: true) ? NurseryStation.AreaKeySeconds : NurseryStation.AreaHoverSeconds);

        string text = station.DisplayName;
        if (__instance.m_inventory.NrOfItems() == 0)
        {
            text += Localization.instance.Localize(" ( $piece_container_empty )");
        }

        NurseryFood.Species species = station.Species;
        if (species != null)
        {
            string young = Localization.instance.Localize(species.YoungName);
            if (young.Length > 0)
            {
                // The length check avoids indexing an empty localised name before the first letter
                // is capitalised.
                young = char.ToUpper(young[0]) + young.Substring(1);
            }
            text += $"\n{young}: {station.Occupied}/{station.Capacity}";
        }

        text += Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover");
        if (species != null)
        {
            // The show hint names the alternate key that Interact reads as alt, which differs for
            // the gamepad layout.
            text += Localization.instance.Localize(ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] $leashme_nursery_show" : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $leashme_nursery_show");
            if (!ZInput.IsGamepadActive())
            {
                text += Localization.instance.Localize("\n[<color=yellow><b>N</b></color>] $leashme_nursery_areas");
            }
        }

        __result = text;
    }

    /// <summary>
    /// Intercepts only alternate use on a station; normal use opens the container as usual. Once
    /// intercepted, the original never runs, and a held key or a failed access check simply returns
    /// false.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Interact")]
    [HarmonyPrefix]
    private static bool InteractPrefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        if (!alt || !TryGetStation(__instance, out NurseryStation station))
        {
            return true;
        }

        __result = false;
        if (hold || (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f)))
        {
            return false;
        }
        if (!__instance.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
        {
            // The container's own access check, separate from the guard-stone check, gets a
            // visible refusal message.
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return false;
        }

        if (station.Species != null)
        {
            station.ShowConnections();
        }
        return false;
    }

    /// <summary>
    /// The cheap name comparison runs first, so the component lookup happens only on nursery
    /// containers.
    /// </summary>
    private static bool TryGetStation(Container container, out NurseryStation station)
    {
        station = null;
        return container.m_name == NurseryPiece.ContainerName && container.TryGetComponent(out station);
    }

    /// <summary>
    /// Nurseries are recognised only by their inventory name matching the container name.
    /// </summary>
    private static bool IsNursery(Inventory inventory)
    {
        return inventory.m_name == NurseryPiece.ContainerName;
    }

    /// <summary>
    /// Returns how many of item can still go in. On an empty inventory it is the item's species
    /// limit, or 0 for food not in the table. Otherwise it is 0 for a different item name or
    /// unrecognised stored food, else limit minus stored. A stack above the limit, possible because
    /// loading skips the caps, gives a negative value that callers treat like 0.
    /// </summary>
    private static int Allowed(Inventory inventory, ItemDrop.ItemData item)
    {
        if (inventory.m_inventory.Count == 0)
        {
            return NurseryFood.Find(item)?.Limit ?? 0;
        }

        ItemDrop.ItemData stored = inventory.m_inventory[0];
        NurseryFood.Species species = NurseryFood.Find(stored);
        if (species == null || stored.m_shared.m_name != item.m_shared.m_name)
        {
            return 0;
        }
        return species.Limit - stored.m_stack;
    }
}

/// <summary>
/// Static species table, with lookups from a food item or a young creature prefab to its Species.
/// </summary>
internal static class NurseryFood
{
    internal sealed class Species
    {
        public readonly string AdultPrefab;
        public readonly string YoungName;
        public readonly string StationName;
        public readonly int Limit;
        public readonly float MoveRadius;
        public readonly float PickupRadius;
        public readonly string[] FoodPrefabs;
        /// <summary>
        /// Below zero means not computed yet.
        /// </summary>
        private float m_breedFreeRadius = -1f;

        public Species(string adultPrefab, string youngName, int limit, float moveRadius, float pickupRadius, params string[] foodPrefabs)
        {
            AdultPrefab = adultPrefab;
            YoungName = youngName;
            // Example: "$leashme_nursery_young_boar" becomes "$leashme_nursery_station_boar".
            StationName = youngName.Replace("_young_", "_station_");
            Limit = limit;
            MoveRadius = moveRadius;
            PickupRadius = pickupRadius;
            FoodPrefabs = foodPrefabs;
        }

        /// <summary>Radius clear of breeding. Until the adult prefab is loaded this is unknown, i.e. allow anywhere.</summary>
        public float BreedFreeRadius
        {
            get
            {
                // Computed once ZNetScene exists and then cached, including a 0 when the adult
                // prefab or its Procreation is missing. Example: check range 10 plus MoveRadius 5
                // gives 15. Before computation the Max call makes the getter return 0.
                if (m_breedFreeRadius < 0f && ZNetScene.instance)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(AdultPrefab);
                    m_breedFreeRadius = prefab && prefab.TryGetComponent(out Procreation procreation) ? procreation.m_totalCheckRange + MoveRadius : 0f;
                }
                return Mathf.Max(0f, m_breedFreeRadius);
            }
        }
    }

    /// <summary>
    /// Arguments: adult prefab name, young name token, stack limit, move radius, pickup radius,
    /// then the food item prefab names.
    /// </summary>
    private static readonly Species[] All =
    {
        new Species("Boar", "$leashme_nursery_young_boar", 20, 5f, 30f,
            "Blueberries", "Carrot", "Onion", "Raspberry", "Mushroom", "Turnip"),
        new Species("Wolf", "$leashme_nursery_young_wolf", 20, 5f, 30f,
            "RawMeat", "DeerMeat", "LoxMeat", "NeckTail", "FishRaw", "ChickenMeat", "Sausages"),
        new Species("Lox", "$leashme_nursery_young_lox", 10, 10f, 45f,
            "Barley", "Cloudberry", "Flax"),
        new Species("Hen", "$leashme_nursery_young_hen", 20, 5f, 30f,
            "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "BeechSeeds", "BirchSeeds", "Dandelion"),
        new Species("Asksvin", "$leashme_nursery_young_asksvin", 10, 10f, 35f,
            "MushroomSmokePuff", "Vineberry", "Fiddleheadfern"),
        new Species("Moose", "$leashme_nursery_young_moose", 10, 10f, 35f,
            "Lingonberry")
    };

    /// <summary>
    /// Keyed by the item's shared m_name rather than its prefab name. Null means Resolve has not
    /// run.
    /// </summary>
    private static Dictionary<string, Species> s_byItemName;
    private static Dictionary<string, GameObject> s_prefabByItemName;

    /// <summary>
    /// Accepts a prefab with Growup whose adult is unambiguous. When alternative adults are listed,
    /// they must all be the same prefab. An adult that itself has Growup is rejected, so only
    /// single-stage young match; the adult's prefab name then selects the species.
    /// </summary>
    public static Species FindYoung(GameObject prefab)
    {
        if (!prefab || !prefab.TryGetComponent(out Growup growup))
        {
            return null;
        }

        GameObject adult = growup.m_grownPrefab;
        if (growup.m_altGrownPrefabs is { Count: > 0 })
        {
            adult = growup.m_altGrownPrefabs[0].m_prefab;
            foreach (Growup.GrownEntry entry in growup.m_altGrownPrefabs)
            {
                if (entry.m_prefab != adult)
                {
                    return null;
                }
            }
        }
        if (!adult || adult.GetComponent<Growup>())
        {
            return null;
        }

        string adultName = Utils.GetPrefabName(adult);
        foreach (Species species in All)
        {
            if (species.AdultPrefab == adultName)
            {
                return species;
            }
        }
        return null;
    }

    public static Species Find(ItemDrop.ItemData item)
    {
        Resolve();
        return s_byItemName.TryGetValue(item.m_shared.m_name, out Species species) ? species : null;
    }

    public static GameObject GetPrefab(ItemDrop.ItemData item)
    {
        Resolve();
        return s_prefabByItemName.TryGetValue(item.m_shared.m_name, out GameObject prefab) ? prefab : null;
    }

    /// <summary>Unknown food is simply not accepted.</summary>
    private static void Resolve()
    {
        // Built once, on the first lookup. A food prefab missing at that moment stays unaccepted,
        // because the maps are never rebuilt. An item listed under two species would map to the
        // later one.
        if (s_byItemName != null)
        {
            return;
        }

        s_byItemName = new Dictionary<string, Species>();
        s_prefabByItemName = new Dictionary<string, GameObject>();
        foreach (Species species in All)
        {
            foreach (string name in species.FoodPrefabs)
            {
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!drop)
                {
                    Jotunn.Logger.LogWarning($"Nursery food {name} not found; it is not accepted.");
                    continue;
                }
                s_byItemName[drop.m_itemData.m_shared.m_name] = species;
                s_prefabByItemName[drop.m_itemData.m_shared.m_name] = prefab;
            }
        }
    }
}

/// <summary>Mesh copy of the loaded food item.</summary>
internal class NurseryFoodVisual : MonoBehaviour
{
    private Inventory m_inventory;
    private Transform m_anchor;
    private GameObject m_visual;
    private GameObject m_shownPrefab;

    /// <summary>
    /// Without a container or the food anchor child, no handler is attached and no visual is ever
    /// shown.
    /// </summary>
    private void Start()
    {
        Container container = GetComponent<Container>();
        m_inventory = container ? container.GetInventory() : null;
        m_anchor = transform.Find(NurseryPiece.FoodAnchorName);
        if (m_inventory == null || !m_anchor)
        {
            return;
        }
        m_inventory.m_onChanged += Refresh;
        Refresh();
    }

    /// <summary>
    /// Unsubscribes so the inventory does not keep calling Refresh on a destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (m_inventory != null)
        {
            m_inventory.m_onChanged -= Refresh;
        }
    }

    /// <summary>
    /// Rebuilds only when the displayed food prefab changes, so a change in stack count alone
    /// leaves the existing copy in place.
    /// </summary>
    private void Refresh()
    {
        GameObject prefab = m_inventory.m_inventory.Count > 0 ? NurseryFood.GetPrefab(m_inventory.m_inventory[0]) : null;
        if (prefab == m_shownPrefab)
        {
            return;
        }

        if (m_visual)
        {
            Destroy(m_visual);
        }
        m_shownPrefab = prefab;
        m_visual = prefab ? Build(prefab) : null;
    }

    /// <summary>
    /// fromPrefab maps world space into the prefab root's space and reapplies the root's scale.
    /// Each copied mesh therefore keeps its placement relative to the root, and the root's own
    /// scale, but not the root's world position or rotation. Only enabled renderers with a mesh in
    /// active children are copied.
    /// </summary>
    private GameObject Build(GameObject prefab)
    {
        GameObject root = new GameObject("FoodVisual") { layer = gameObject.layer };
        root.transform.SetParent(m_anchor, false);

        Transform prefabTransform = prefab.transform;
        Matrix4x4 fromPrefab = Matrix4x4.Scale(prefabTransform.localScale) * prefabTransform.worldToLocalMatrix;
        foreach (MeshRenderer source in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter filter = source.GetComponent<MeshFilter>();
            if (!source.enabled || !filter || !filter.sharedMesh || !IsActive(source.transform, prefabTransform))
            {
                continue;
            }

            Matrix4x4 pieceSpace = fromPrefab * source.transform.localToWorldMatrix;
            GameObject child = new GameObject(source.name) { layer = root.layer };
            child.transform.SetParent(root.transform, false);
            child.transform.localPosition = pieceSpace.GetColumn(3);
            child.transform.localRotation = pieceSpace.rotation;
            child.transform.localScale = pieceSpace.lossyScale;
            child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = source.sharedMaterials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        // Centres the copy on the anchor in x and z and rests its lowest point on the anchor.
        Bounds bounds = NurseryPiece.LocalBounds(m_anchor, root);
        root.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
        return root;
    }

    /// <summary>
    /// Walks up to the prefab root but does not check the root's own active flag.
    /// </summary>
    private static bool IsActive(Transform t, Transform root)
    {
        for (; t && t != root; t = t.parent)
        {
            if (!t.gameObject.activeSelf)
            {
                return false;
            }
        }
        return true;
    }
}
