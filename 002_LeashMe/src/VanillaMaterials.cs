/*
 * Swaps placeholder materials on a model's renderers for materials taken from the game's own
 * prefabs. ReplacePlaceholders first builds a map from placeholder material name to replacement:
 * straight lookups from Replacements, a moveable copy of the black metal chest material, and one
 * tinted copy of the cape linen for each Linens entry. It then rewrites every renderer slot whose
 * material name matches a key exactly. Lookups go through Get, which caches what Find returns for
 * each prefab and material name. Any placeholder whose source cannot be found is logged, and its
 * parts keep the bundled material.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace LeashMe
{
    // The bundled models are textured from placeholder materials; where the game
    // already has the material, we use that rather than ship pixels of our own.
    internal static class VanillaMaterials
    {
        private const string BlackMetalPrefabName = "piece_chest_blackmetal";
        private const string BlackMetalMaterialName = "BlackMetalChest_mat";
        private const string BlackMetalPlaceholderName = "blackmetal";
        /// <summary>
        /// Built from BlackMetal by MoveableBlackMetal on first need and reused until Unity
        /// destroys it.
        /// </summary>
        private static Material s_moveableBlackMetal;
        private const string LinenPrefabName = "CapeLinen";
        private const string LinenMaterialName = "CapeLinen";
        // The style set on the linen copies.
        private const float LinenStyle = 4f;
        /// <summary>
        /// Keyed as prefab name, a slash, then material name, for example "Cart/Cart_mat"; a null
        /// result is stored too, and it is searched for again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Material> s_found = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by placeholder name, so "linen" and "linen_dark" each hold their own tinted copy.
        /// </summary>
        private static readonly Dictionary<string, Material> s_linens = new Dictionary<string, Material>();

        // The vanilla chest's own black metal material.
        public static Material BlackMetal => Get(BlackMetalPrefabName, BlackMetalMaterialName);

        public static Material Find(string prefabName, string materialName)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab)
            {
                return null;
            }
            // Includes inactive children and returns the first non-null material whose name
            // matches exactly, or null when the prefab has no such material.
            return prefab.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .FirstOrDefault(m => m && m.name == materialName);
        }

        // Placeholders taken straight from a vanilla prefab's material.
        private static readonly (string Placeholder, string Prefab, string Material)[] Replacements =
        {
            ("crate_wood", "Cart", "Cart_mat"),
        };

        // The linen placeholders: the cape's material in two shades.
        private static readonly (string Placeholder, Color Color)[] Linens =
        {
            ("linen", new Color(0.9f, 0.83f, 0.7f, 1f)),
            ("linen_dark", new Color(0.75f, 0.65f, 0.5f, 1f)),
        };

        public static void ReplacePlaceholders(GameObject root)
        {
            // Later entries overwrite earlier ones with the same key, so a linen or black metal
            // placeholder named like a Replacements entry would win.
            Dictionary<string, Material> replacements = new Dictionary<string, Material>();
            foreach ((string placeholder, string prefabName, string materialName) in Replacements)
            {
                Material candidate = Get(prefabName, materialName);
                if (candidate)
                {
                    replacements[placeholder] = candidate;
                }
                else
                {
                    Jotunn.Logger.LogWarning(materialName + " not found; " + placeholder + " parts keep their own material.");
                }
            }
            Material blackMetal = MoveableBlackMetal();
            if (blackMetal)
            {
                replacements[BlackMetalPlaceholderName] = blackMetal;
            }
            else
            {
                Jotunn.Logger.LogWarning(BlackMetalMaterialName + " not found; blackmetal parts keep their own material.");
            }
            foreach ((string placeholder, Color color) in Linens)
            {
                Material candidate = Linen(placeholder, color);
                if (candidate)
                {
                    replacements[placeholder] = candidate;
                }
                else
                {
                    Jotunn.Logger.LogWarning(LinenMaterialName + " not found; " + placeholder + " parts keep their own material.");
                }
            }
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // The getter returns a copy of the array, so edits take effect only through the
                // assignment below, which happens only for renderers where a slot matched.
                Material[] slots = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < slots.Length; i++)
                {
                    // Empty slots are skipped; matching is on the exact material name, so a
                    // renamed or suffixed material is left alone.
                    if (slots[i] && replacements.TryGetValue(slots[i].name, out Material replacement))
                    {
                        slots[i] = replacement;
                        changed = true;
                    }
                }
                if (changed)
                {
                    renderer.sharedMaterials = slots;
                }
            }
        }

        private static Material MoveableBlackMetal()
        {
            if (!s_moveableBlackMetal)
            {
                Material source = BlackMetal;
                if (source)
                {
                    // A copy, so turning on the moveable flag leaves the chest's own shared
                    // material untouched; it keeps the source name.
                    s_moveableBlackMetal = new Material(source) { name = source.name };
                    s_moveableBlackMetal.SetFloat("_MoveableObject", 1f);
                    s_moveableBlackMetal.EnableKeyword("_MOVEABLEOBJECT_ON");
                }
            }
            return s_moveableBlackMetal;
        }

        // One tint per placeholder, shared by every renderer using it.
        private static Material Linen(string placeholder, Color color)
        {
            // Rebuilt when absent or destroyed; if the cape material cannot be found nothing is
            // cached and null is returned.
            if (!s_linens.TryGetValue(placeholder, out Material linen) || !linen)
            {
                Material source = Get(LinenPrefabName, LinenMaterialName);
                if (source)
                {
                    s_linens[placeholder] = linen = new Material(source) { name = source.name };
                    linen.SetFloat("_Style", LinenStyle);
                    linen.SetColor("_Color", color);
                }
            }
            return linen;
        }

        private static Material Get(string prefabName, string materialName)
        {
            string key = prefabName + "/" + materialName;
            // The second test catches a cached material that Unity has since destroyed, which
            // compares equal to null.
            if (!s_found.TryGetValue(key, out Material found) || !found)
            {
                s_found[key] = found = Find(prefabName, materialName);
            }
            return found;
        }
    }
}
