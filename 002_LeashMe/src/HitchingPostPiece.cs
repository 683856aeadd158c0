/*
 * Adds three hitching-post building pieces once vanilla prefabs exist. Each is cloned from the
 * vanilla log pole and gets a model from the embedded asset bundle, a head material chosen by
 * level, a hidden leather wrap, health and a recipe. The Pieces table is the single source: the
 * Levels and RopeHeights lookups are built from it, and HitchingPost reads them by prefab name at
 * runtime through GetLevel and GetRopeHeight. Register must run before the vanilla-prefab event
 * fires. A failure inside the loop stops there, so any pieces added before it stay registered.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LeashMe;

internal static class HitchingPostPiece
{
    private const string BasePrefabName = "wood_pole_log";
    private const string BundleName = "leashme";

    private const string SilverPrefabName = "piece_chest_treasure";
    private const string SilverMaterialName = "BlackMetalChest_silver_mat";
    private const float SilverMetalColor = 0.5f;

    public const string WrapName = "leatherwrap";
    private const string WrapModelName = "HitchingPost_LeatherWrap";
    private const string HandWrapName = "LeashMe_HandWrap";

    /// <summary>
    /// Each row holds the prefab name, name token, level, health, bundle model name, rope height in
    /// post-local units, wrap scale and wrap vertical offset, and recipe. The level picks the head
    /// material in AddPieces: 2 gets silver, 3 gets black metal, and 1 gets none.
    /// </summary>
    private static readonly (string Prefab, string Name, int Level, float Health, string Model, float RopeHeight, Vector3 WrapScale, float WrapOffsetY, (string Item, int Amount)[] Recipe)[] Pieces =
    {
        ("LeashMe_HitchingPost", "$leashme_post", 1, 1000f, "HitchingPost_Corewood", 0.674f, Vector3.one,
            0f, new[] { ("RoundLog", 3) }),
        ("LeashMe_HitchingPostSilver", "$leashme_post_silver", 2, 2000f, "HitchingPost_Silver", 0.664f, new Vector3(1.228024f, 1.051184f, 1.22486f),
            -0.043301f, new[] { ("RoundLog", 3), ("Silver", 10) }),
        ("LeashMe_HitchingPostBlackMetal", "$leashme_post_blackmetal", 3, 4000f, "HitchingPost_BlackMetal", 0.649f, new Vector3(1.58542f, 1.157886f, 1.57565f),
            -0.126443f, new[] { ("RoundLog", 3), ("BlackMetal", 20) }),
    };

    /// <summary>
    /// Keyed by prefab name so a placed copy can be matched through Utils.GetPrefabName.
    /// ToDictionary throws on a repeated key, so every row's Prefab must be unique.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> Levels = Pieces.ToDictionary(p => p.Prefab, p => p.Level);

    /// <summary>Where a leash tied here ends, in the post's own space.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, float> RopeHeights = Pieces.ToDictionary(p => p.Prefab, p => p.RopeHeight);

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
    }

    /// <summary>
    /// Unknown prefabs give level 0, which HitchingPost keeps as its strength level.
    /// </summary>
    public static int GetLevel(GameObject go)
    {
        return Levels.TryGetValue(Utils.GetPrefabName(go), out var level) ? level : 0;
    }

    /// <summary>
    /// Unknown prefabs give 0, which puts HitchingPost's rope point at the object's own origin.
    /// </summary>
    public static float GetRopeHeight(GameObject go)
    {
        return RopeHeights.TryGetValue(Utils.GetPrefabName(go), out var height) ? height : 0f;
    }

    private static void AddPieces()
    {
        // Unsubscribing first means the pieces are added once, even if the event is raised again
        // later.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

        var bundle = AssetUtils.LoadAssetBundleFromResources(BundleName, typeof(HitchingPostPiece).Assembly);
        if (!bundle)
        {
            Jotunn.Logger.LogError("Asset bundle not found; hitching posts not added.");
            return;
        }

        // A missing asset becomes a null value here and is caught by the check further down. Two
        // rows sharing a model name would make ToDictionary throw.
        var models = Pieces.ToDictionary(p => p.Model, p => bundle.LoadAsset<GameObject>(p.Model));
        var wrapModel = bundle.LoadAsset<GameObject>(WrapModelName);
        // Only the material of the hand-wrap asset is used. It is reused as the leather for the
        // post wrap.
        var wrapLeather = bundle.LoadAsset<GameObject>(HandWrapName)?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
        // Unloading with false keeps the assets already loaded, so the models and materials above
        // stay usable after the bundle is released.
        bundle.Unload(false);

        // A missing wrap is not fatal. The posts are still added, and HitchingPost skips its wrap
        // toggling when no child named WrapName exists.
        if (!wrapModel || !wrapLeather)
        {
            Jotunn.Logger.LogWarning("Hitching post leather wrap not found; posts without wrap.");
        }

        var silverScheme = VanillaMaterials.Find(SilverPrefabName, SilverMaterialName);
        var blackMetal = VanillaMaterials.BlackMetal;
        if (models.Values.Any(m => !m) || !blackMetal || !silverScheme)
        {
            Jotunn.Logger.LogError("Hitching post models or materials not found; hitching posts not added.");
            return;
        }

        // The chest's material is copied so the vanilla chest is not recoloured, and its name is
        // kept. The metal colour is set to mid grey (0.5 on each channel).
        var silver = new Material(silverScheme) { name = silverScheme.name };
        silver.SetColor("_MetalColor", new Color(SilverMetalColor, SilverMetalColor, SilverMetalColor, 1f));

        foreach (var piece in Pieces)
        {
            var config = new PieceConfig
            {
                Name = piece.Name,
                Description = "$leashme_post_desc",
                PieceTable = PieceTables.Hammer,
                CraftingStation = "piece_workbench",
                Requirements = piece.Recipe
                    .Select(r => new RequirementConfig(r.Item, r.Amount, recover: true))
                    .ToArray()
            };

            // The icon name comes from the level; level 2 gives
            // buildmenu_icon_hitchingpost2_256.png. If the icon is missing, config.Icon is left
            // unset.
            var icon = EmbeddedSprite.Load($"buildmenu_icon_hitchingpost{piece.Level}_256.png");
            if (icon)
            {
                config.Icon = icon;
            }

            // A null PiecePrefab means the base pole prefab could not be cloned.
            var custom = new CustomPiece(piece.Prefab, BasePrefabName, config);
            if (!custom.PiecePrefab)
            {
                Jotunn.Logger.LogError("wood_pole_log not found; hitching posts not added.");
                return;
            }

            custom.Piece.m_category = Piece.PieceCategory.Misc;
            custom.Piece.m_usage = Piece.UsageTagFlags.Ground;
            custom.Piece.m_notOnWood = true;

            var scheme = piece.Level == 2 ? silver : piece.Level == 3 ? blackMetal : null;
            // ReplaceModel returns false when the pole lacks the "New" material or the collider
            // child.
            if (!ReplaceModel(custom.PiecePrefab, models[piece.Model], scheme))
            {
                Jotunn.Logger.LogError("wood_pole_log has no core wood material; hitching posts not added.");
                return;
            }

            if (wrapModel && wrapLeather)
            {
                AddWrap(custom.PiecePrefab, wrapModel, wrapLeather, piece.WrapScale, piece.WrapOffsetY);
            }

            var wearNTear = custom.PiecePrefab.GetComponent<WearNTear>();
            if (wearNTear)
            {
                wearNTear.m_health = piece.Health;
            }

            // Added to the prefab, so every placed copy carries the behaviour that tracks ids and
            // tied animals.
            custom.PiecePrefab.AddComponent<HitchingPost>();
            PieceManager.Instance.AddPiece(custom);
        }
    }

    /// <summary>
    ///     Swaps the pole's model and collider for the post's, keeping the pole's core wood
    ///     material and adding the head material when there is one.
    /// </summary>
    private static bool ReplaceModel(GameObject prefab, GameObject model, Material head)
    {
        // This must be read before the loop below destroys "New", because the copied material
        // comes from it.
        var coreWood = prefab.transform.Find("New")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
        var collider = prefab.transform.Find("collider");
        if (!coreWood || !collider)
        {
            return false;
        }

        // A copy, so the vanilla pole keeps its own material; without ripple, so the post
        // does not sway.
        coreWood = new Material(coreWood) { name = coreWood.name };
        coreWood.SetFloat("_RippleDistance", 0f);

        var wearNTear = prefab.GetComponent<WearNTear>();
        // The pole's snow overlay would not fit the new model. m_snow is also cleared further
        // down.
        if (wearNTear && wearNTear.m_snow)
        {
            Object.DestroyImmediate(wearNTear.m_snow.gameObject);
        }

        // The layer and tag are saved before the collider child is destroyed, so the replacement
        // collider can reuse them.
        var layer = collider.gameObject.layer;
        var tag = collider.tag;

        foreach (var name in new[] { "New", "WornBroken", "collider" })
        {
            var child = prefab.transform.Find(name);
            if (child)
            {
                Object.DestroyImmediate(child.gameObject);
            }
        }

        // The LOD group still refers to the destroyed renderers, so it is removed as well.
        var lod = prefab.GetComponent<LODGroup>();
        if (lod)
        {
            Object.DestroyImmediate(lod);
        }

        // The name "model" is what AddWrap looks up to copy the layer, so ReplaceModel must run
        // before AddWrap.
        var visual = Object.Instantiate(model, prefab.transform, false);
        visual.name = "model";
        // Only the first renderer and mesh found in the model are used.
        var renderer = visual.GetComponentInChildren<MeshRenderer>();
        var mesh = visual.GetComponentInChildren<MeshFilter>().sharedMesh;

        // In this order the wood's own material comes out first, as the pole's
        // always has.
        renderer.sharedMaterials = head
            ? new[] { coreWood, head }
            : new[] { coreWood };

        foreach (var child in visual.GetComponentsInChildren<Transform>(true))
        {
            child.gameObject.layer = layer;
        }

        var bounds = mesh.bounds;
        // The box uses the narrower of x and z for both sides. Bounds of 0.4 by 0.3 give a 0.3 by
        // 0.3 footprint.
        var width = Mathf.Min(bounds.size.x, bounds.size.z);
        var go = new GameObject("collider") { layer = layer, tag = tag };
        go.transform.SetParent(prefab.transform, false);
        var box = go.AddComponent<BoxCollider>();
        box.center = bounds.center;
        box.size = new Vector3(width, bounds.size.y, width);

        if (wearNTear)
        {
            // All three wear states point at the same object, so the post looks the same at any
            // health.
            wearNTear.m_new = visual;
            wearNTear.m_worn = visual;
            wearNTear.m_broken = visual;
            wearNTear.m_snow = null;
        }

        // The bottom of the mesh bounds becomes the height of the one snap point that is kept.
        KeepBottomSnapPoint(prefab, bounds.min.y);
        return true;
    }

    /// <summary>Adds the leather wrap, hidden until something is tied to the post.</summary>
    private static void AddWrap(GameObject prefab, GameObject model, Material leather, Vector3 scale, float offsetY)
    {
        // Left inactive at the end; HitchingPost finds it by WrapName and shows it only while
        // something is tied.
        var go = Object.Instantiate(model, prefab.transform, false);
        go.name = WrapName;
        go.transform.localPosition = new Vector3(0, offsetY, 0);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = scale;

        var layer = prefab.transform.Find("model").gameObject.layer;
        foreach (var child in go.GetComponentsInChildren<Transform>(true))
        {
            child.gameObject.layer = layer;
        }

        foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Every renderer in the wrap gets the leather material, whatever the bundle model
            // carried.
            renderer.sharedMaterial = leather;
        }

        go.SetActive(false);
    }

    /// <summary>Keeps only the lowest snap point and moves it to the post's foot.</summary>
    private static void KeepBottomSnapPoint(GameObject prefab, float footY)
    {
        // Snap points are sorted by height in the prefab's space, lowest first; every point after
        // the first is destroyed. With no snap points, nothing changes.
        var points = prefab.GetComponentsInChildren<Transform>(true)
            .Where(t => t.CompareTag("snappoint"))
            .OrderBy(t => prefab.transform.InverseTransformPoint(t.position).y)
            .ToList();
        foreach (var point in points.Skip(1))
        {
            Object.DestroyImmediate(point.gameObject);
        }

        if (points.Count > 0)
        {
            // The kept point is centred on x and z and set to the given foot height.
            points[0].localPosition = new Vector3(0, footY, 0);
        }
    }
}
