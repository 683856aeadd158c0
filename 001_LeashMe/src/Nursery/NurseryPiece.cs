using System;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;
using Managers = Jotunn.Managers;
using Entities = Jotunn.Entities;

namespace LeashMe.Nursery
{
    /// <summary>
    /// Nursery piece. Cloned from the iron wall, whose New, Worn and Broken
    /// models are rebuilt as a 1x1x1 cube: four side faces and a top made of
    /// the wall, and a bottom made of the wood floor. It carries a one-slot
    /// container and an anchor at the top of the floor.
    /// </summary>
    internal static class NurseryPiece
    {
        public const string PrefabName = "LeashMe_Nursery";
        public const string ContainerName = "$leashme_nursery";
        public const string FoodAnchorName = "FoodAnchor";

        private const string BasePrefabName = "iron_wall_1x1";
        private const string FloorPrefabName = "wood_floor_1x1";
        private const string ChestPrefabName = "piece_chest_wood";
        private const string IconName = "buildmenu_icon_nursery_256";
        // Camera tilt / yaw for the build-menu icon
        private const float IconTilt = 15f;
        private const float IconYaw = 20f;
        private const int GrateParts = 5;

        public static void Register()
        {
            // Model parts come out of wood_floor_1x1, which is not available
            // earlier than OnVanillaPrefabsAvailable
            Managers.PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
        }

        private static void AddPiece()
        {
            // Unsubscribing first means the piece is added only once, even if the event is raised
            // again later.
            Managers.PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;

            GameObject floor = Managers.PrefabManager.Instance.GetPrefab(FloorPrefabName);
            if (!floor)
            {
                Jotunn.Logger.LogError($"{FloorPrefabName} not found; nursery not added.");
                return;
            }
            GameObject chestPrefab = Managers.PrefabManager.Instance.GetPrefab(ChestPrefabName);
            // The chest prefab supplies the background, effects and privacy settings for the
            // nursery's container. Without it the piece is not added.
            Container chestSetup = chestPrefab ? chestPrefab.GetComponent<Container>() : null;
            if (!chestSetup)
            {
                Jotunn.Logger.LogError($"{ChestPrefabName} not found; nursery not added.");
                return;
            }

            PieceConfig nursery = new PieceConfig
            {
                Name = ContainerName,
                Description = "$leashme_nursery_desc",
                PieceTable = PieceTables.Hammer,
                CraftingStation = "forge",
                Requirements = new[] {
                    new RequirementConfig("RoundLog", 1),
                    new RequirementConfig("Iron", 5)
                }
            };
            Sprite icon = EmbeddedSprite.Load(IconName + ".png");
            // The icon is optional. If the embedded sprite cannot be loaded, the piece keeps
            // whatever icon the clone gives it.
            if (icon) nursery.Icon = icon;

            // The piece is a clone of the base wall, so the clone's WearNTear, BoxCollider and
            // state models are the ones BuildCube reshapes below.
            Entities.CustomPiece piece = new Entities.CustomPiece(PrefabName, BasePrefabName, nursery);
            if (!piece.PiecePrefab)
            {
                Jotunn.Logger.LogError($"{BasePrefabName} not found; nursery not added.");
                return;
            }
            piece.Piece.m_category = Piece.PieceCategory.Misc;
            piece.Piece.m_usage = Piece.UsageTagFlags.Damageable;

            if (!BuildCube(piece.PiecePrefab, floor))
            {
                Jotunn.Logger.LogError($"{BasePrefabName} or {FloorPrefabName} visuals not found; nursery not added.");
                return;
            }
            ModelIcon.Export(piece.PiecePrefab, Quaternion.Euler(IconTilt, IconYaw, 0f), IconName);
            AddContainer(piece.PiecePrefab, chestSetup);
            piece.PiecePrefab.AddComponent<NurseryFoodVisual>();
            piece.PiecePrefab.AddComponent<NurseryStation>();
            Managers.PieceManager.Instance.AddPiece(piece);
        }

        // Container set up like the wood chest, reduced to a single slot
        private static void AddContainer(GameObject prefab, Container chest)
        {
            Container container = prefab.AddComponent<Container>();
            container.m_name = ContainerName;
            container.m_bkg = chest.m_bkg;
            container.m_width = 1;
            container.m_height = 1;
            container.m_openEffects = chest.m_openEffects;
            container.m_closeEffects = chest.m_closeEffects;
            container.m_privacy = chest.m_privacy;
            container.m_checkGuardStone = chest.m_checkGuardStone;
            container.m_autoDestroyEmpty = false;
        }

        // Rebuilds the prefab's New, Worn and Broken models as a 1x1x1 cube:
        // bottom = wood_floor_1x1, all other faces = the base wall. Returns
        // false if the source prefabs do not have the expected shape.
        private static bool BuildCube(GameObject prefab, GameObject floor)
        {
            Transform root = prefab.transform;
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            BoxCollider collider = prefab.GetComponent<BoxCollider>();
            // Every state must exist on both the wall and the floor, because the loop below calls
            // Find on each of them without checking.
            if (!wearNTear || !collider
                || States.Any(s => !root.Find(s) || !floor.transform.Find(s)))
            {
                return false;
            }

            int layer = prefab.layer;
            GameObject[] models = new GameObject[States.Length];
            // This is the cube's bottom face. It is only a fallback, because the first pass of the
            // loop always overwrites it.
            float floorTop = -0.5f;
            for (int i = 0; i < States.Length; i++)
            {
                GameObject wallState = root.Find(States[i]).gameObject;
                GameObject floorState = floor.transform.Find(States[i]).gameObject;
                GameObject model = new GameObject(States[i]) { layer = layer };
                model.transform.SetParent(root, false);
                // Side walls: front, back, then right and left
                AddPart(root, model.transform, wallState, Quaternion.identity, Vector3.forward);
                AddPart(root, model.transform, wallState, Quaternion.Euler(0f, 180f, 0f), Vector3.back);
                AddPart(root, model.transform, wallState, Quaternion.Euler(0f, 90f, 0f), Vector3.right);
                AddPart(root, model.transform, wallState, Quaternion.Euler(0f, -90f, 0f), Vector3.left);
                // Top: the wall laid flat
                AddPart(root, model.transform, wallState, Quaternion.Euler(90f, 0f, 0f), Vector3.up);
                // Floor under the body
                GameObject grate = AddPart(root, model.transform, floorState, Quaternion.identity, Vector3.down);
                if (i == 0)
                {
                    // Only the New floor sets the anchor height. The Worn and Broken floors do not
                    // move it.
                    floorTop = LocalBounds(root, grate).max.y;
                }
                // Each new model copies its source state's active flag, so the same state is
                // visible as on the wall before the rebuild.
                model.SetActive(wallState.activeSelf);
                models[i] = model;
            }
            // Remove the base's original state models and its destruction object
            foreach (string state in States.Concat(new[] { "Destruction" }))
            {
                // The new models are added after the originals and share their names. Find returns
                // the first match, so it still reaches the wall's own models here.
                Transform stale = root.Find(state);
                if (stale) UnityEngine.Object.DestroyImmediate(stale.gameObject);
            }

            // The cube gets five times the health of the wall it was cloned from.
            wearNTear.m_health *= 5f;
            wearNTear.m_new = models[0];
            wearNTear.m_worn = models[1];
            wearNTear.m_broken = models[2];
            // Fragment roots are cleared because the Destruction object they would come from has
            // just been removed.
            wearNTear.m_fragmentRoots = null;

            // Collider covers the whole cube
            collider.center = Vector3.zero;
            // A unit size centred on the origin matches the cube that AddPart builds, which spans
            // -0.5 to 0.5 on every axis.
            collider.size = Vector3.one;

            ReplaceSnapPoints(prefab);

            // Anchor at the x/z center, on top of the floor
            GameObject anchor = new GameObject(FoodAnchorName) { layer = layer };
            anchor.transform.SetParent(root, false);
            // The anchor sits on the upper face of the floor. If that floor is 0.1 thick at the
            // bottom face, the anchor lands at y = -0.4.
            anchor.transform.localPosition = new Vector3(0f, floorTop, 0f);
            return true;
        }

        // Copies the source model under the cube with the given rotation and
        // moves it so that it lies flush with the cube face in direction
        // "face". Returns the new part object.
        private static GameObject AddPart(Transform root, Transform cube, GameObject source,
            Quaternion rotation, Vector3 face)
        {
            // The copy is made from the source state, which may be inactive. It is activated on
            // the next lines so it shows whenever its model does.
            GameObject part = UnityEngine.Object.Instantiate(source, cube, false);
            part.name = source.name;
            part.SetActive(true);
            foreach (LODGroup group in part.GetComponentsInChildren<LODGroup>(true))
            {
                // LOD groups are removed together with the "lod" children, so only the full-detail
                // meshes are left in the cube.
                UnityEngine.Object.DestroyImmediate(group);
            }
            // Remove the lower-detail "lod" objects
            foreach (Transform lod in part.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "lod").ToList())
            {
                UnityEngine.Object.DestroyImmediate(lod.gameObject);
            }
            foreach (Transform t in part.GetComponentsInChildren<Transform>(true))
            {
                // Every child takes the cube's layer, so the copied parts share the piece's layer.
                t.gameObject.layer = cube.gameObject.layer;
            }
            part.transform.localPosition = Vector3.zero;
            part.transform.localRotation = rotation;
            Bounds bounds = LocalBounds(root, part);
            // This is the part's half-thickness along the face axis. With extents (0.5, 0.05, 0.5)
            // and face = up, the extent is 0.05.
            float extent = Vector3.Dot(bounds.extents,
                new Vector3(Mathf.Abs(face.x), Mathf.Abs(face.y), Mathf.Abs(face.z)));
            // Subtracting the center cancels the mesh's own offset, and the outer side then lands
            // on the face. With extent 0.05 and face = up, the part's center ends up at y = 0.45.
            part.transform.localPosition = -bounds.center + face * (0.5f - extent);
            return part;
        }

        // Bounds of the part's meshes in the root's local space
        public static Bounds LocalBounds(Transform root, GameObject part)
        {
            // If no mesh is found, the result stays default, a zero-size box at the origin.
            Bounds bounds = default;
            bool first = true;
            foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh) continue;
                // Bounds are measured relative to the root rather than the world, so the root's
                // placement does not change the result.
                Matrix4x4 toLocal = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Bounds b = filter.sharedMesh.bounds;
                // All eight corners are transformed, because rotated mesh bounds are no longer
                // axis-aligned in root space.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = toLocal.MultiplyPoint3x4(corner);
                    if (first) { bounds = new Bounds(p, Vector3.zero); first = false; }
                    else bounds.Encapsulate(p);
                }
            }
            return bounds;
        }

        // Replaces the base's snap points with eight inactive ones at the
        // cube's corners
        private static void ReplaceSnapPoints(GameObject prefab)
        {
            foreach (Transform old in prefab.GetComponentsInChildren<Transform>(true)
                .Where(t => t.CompareTag("snappoint")).ToList())
            {
                // The base's snap points are removed first, so that only the eight corner points
                // remain.
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            for (int i = 0; i < 8; i++)
            {
                bool top = (i & 4) != 0;
                // Bit 2 selects top or bottom, and bits 0 and 1 number the four corners 1 to 4.
                // For example, i = 6 gives "top 3".
                GameObject point = new GameObject($"$hud_snappoint_{(top ? "top" : "bottom")} {(i & 3) + 1}")
                {
                    layer = prefab.layer,
                    tag = "snappoint"
                };
                point.transform.SetParent(prefab.transform, false);
                point.transform.localPosition = new Vector3(
                    (i & 1) == 0 ? 0.5f : -0.5f, top ? 0.5f : -0.5f, (i & 2) == 0 ? 0.5f : -0.5f);
                // The points are kept inactive, as the method's name and summary describe.
                point.SetActive(false);
            }
        }

        /// <summary>
        /// The order must match the assignments m_new, m_worn and m_broken to models[0..2].
        /// </summary>
        private static readonly string[] States = { "New", "Worn", "Broken" };
    }
}
