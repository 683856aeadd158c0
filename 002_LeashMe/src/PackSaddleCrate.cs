/*
 * Builds a cargo-crate prefab by cloning the game's CargoCrate, stripping its child visuals and
 * LOD group, and putting the bundled crate model in their place with a box collider sized to that
 * model's mesh. Register hooks AddCrate to Jotunn's vanilla-prefabs event, and AddCrate unhooks
 * itself so it runs once. Prefab is set only when both the bundled mesh and a cloned crate with a
 * Container are found. Otherwise it stays null and an error is logged.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LeashMe;

internal static class PackSaddleCrate
{
    private const string PrefabName = "LeashMe_CargoCrate";
    private const string BasePrefabName = "CargoCrate";
    private const string BundleName = "leashme";
    private const string VisualName = "LoxCargoCrateVisual";

    public static GameObject Prefab { get; private set; }

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddCrate;
    }

    private static void AddCrate()
    {
        // Unhooking first keeps a second event from cloning the crate again under the same name.
        PrefabManager.OnVanillaPrefabsAvailable -= AddCrate;

        AssetBundle bundle = AssetUtils.LoadAssetBundleFromResources(BundleName, typeof(PackSaddleCrate).Assembly);
        GameObject visual = bundle ? bundle.LoadAsset<GameObject>(VisualName) : null;
        // Unload(false) frees the bundle but keeps the assets already loaded, so visual stays
        // usable for Instantiate below.
        if (bundle)
            bundle.Unload(false);

        Mesh visualMesh = visual ? visual.GetComponentInChildren<MeshFilter>()?.sharedMesh : null;
        if (!visualMesh)
        {
            Jotunn.Logger.LogError("Cargo crate model not found in asset bundle; pack saddle cargo drops as loose items.");
            return;
        }

        GameObject crate = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
        if (!crate || !crate.GetComponent<Container>())
        {
            Jotunn.Logger.LogError("CargoCrate not found; pack saddle cargo drops as loose items.");
            return;
        }

        // The new visual takes the layer of the last existing child.
        int layer = crate.layer;
        foreach (Transform child in crate.transform)
            layer = child.gameObject.layer;

        // Children are removed back to front because destroying one shifts the indices of those
        // after it.
        for (int i = crate.transform.childCount - 1; i >= 0; i--)
            Object.DestroyImmediate(crate.transform.GetChild(i).gameObject);

        LODGroup lodGroup = crate.GetComponent<LODGroup>();
        if (lodGroup)
            Object.DestroyImmediate(lodGroup);

        GameObject visualInstance = Object.Instantiate(visual, crate.transform, false);
        visualInstance.name = VisualName;
        visualInstance.layer = layer;
        VanillaMaterials.ReplacePlaceholders(visualInstance);

        // The box takes the mesh's local bounds, so it encloses the model in the instance's own
        // space.
        BoxCollider collider = visualInstance.AddComponent<BoxCollider>();
        collider.center = visualMesh.bounds.center;
        collider.size = visualMesh.bounds.size;

        PrefabManager.Instance.AddPrefab(crate);
        Prefab = crate;
    }
}
