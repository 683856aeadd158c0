// Stand-in for the game (Valheim): helpers that build prefab assets (not in the scene, so their scripts
// do not run) out of named children, placeholder meshes and named materials.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace ValheimStandIn
{
    public static class Kit
    {
        private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();
        private static Sprite s_icon;

        /// <summary>
        /// Unity gives -1 for a layer name the project does not define; that becomes 0 (Default)
        /// here, so such prefabs sit on Default instead of the game's layer.
        /// </summary>
        public static int Layer(string name) => Mathf.Max(0, LayerMask.NameToLayer(name));

        public static Material Mat(string name)
        {
            if (!s_materials.TryGetValue(name, out Material material) || !material)
            {
                s_materials[name] = material = new Material(Shader.Find("Standard")) { name = name };
            }
            return material;
        }

        // A small blank icon, shared by every vanilla item, piece and map button.
        public static Sprite Icon()
        {
            if (!s_icon)
            {
                Texture2D texture = new Texture2D(8, 8) { name = "vanilla_icon" };
                s_icon = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
            }
            return s_icon;
        }

        public static GameObject Prefab(string name, string layer)
        {
            GameObject prefab = Engine.NewPrefab(name);
            prefab.layer = Layer(layer);
            return prefab;
        }

        // A child (parented before any component is added, so nothing of it runs).
        public static GameObject Child(GameObject parent, string name, Vector3 localPosition, bool active = true)
        {
            GameObject child = new GameObject(name) { layer = parent.layer };
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            child.SetActive(active);
            return child;
        }

        // A child with a box mesh of the size and renderer materials of the names.
        public static GameObject Model(GameObject parent, string name, Vector3 size, params string[] materials)
        {
            GameObject model = Child(parent, name, Vector3.zero);
            // The mesh has bounds but no vertices, so nothing is drawn; unlike the game's models,
            // only its name, bounds and materials are there to read.
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
            Material[] slots = new Material[materials.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = Mat(materials[i]);
            }
            model.AddComponent<MeshRenderer>().sharedMaterials = slots;
            return model;
        }

        public static void Box(GameObject go, Vector3 size, Vector3 center)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
        }

        public static GameObject SnapPoint(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject point = Child(parent, name, localPosition);
            point.tag = "snappoint";
            return point;
        }

        public static Piece.Requirement[] Requirements(ObjectDB db, params (string item, int amount, int perLevel)[] resources)
        {
            Piece.Requirement[] requirements = new Piece.Requirement[resources.Length];
            for (int i = 0; i < resources.Length; i++)
            {
                GameObject item = db.GetItemPrefab(resources[i].item);
                requirements[i] = new Piece.Requirement
                {
                    m_resItem = item ? item.GetComponent<ItemDrop>() : null,
                    m_amount = resources[i].amount,
                    m_amountPerLevel = resources[i].perLevel
                };
            }
            return requirements;
        }

        public static RectTransform UI(Transform parent, string name, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }
    }
}
