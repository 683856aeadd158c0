// Replacement of Jotunn: custom items, pieces, recipes and localizations.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (!ItemDrop)
                return;

            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null)
                shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null)
                shared.m_description = itemConfig.Description;
            if (itemConfig.Icons != null)
                shared.m_icons = itemConfig.Icons;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_craftingStation = RequirementConfig.Station(itemConfig.CraftingStation);
            recipe.m_minStationLevel = itemConfig.MinStationLevel;
            recipe.m_resources = RequirementConfig.ToRequirements(itemConfig.Requirements);
            Recipe = new CustomRecipe(recipe);
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        /// <summary>
        /// Takes only the recipe; Jotunn's constructor also has flags that ask it to replace
        /// placeholder references, which this stub does not have.
        /// </summary>
        public CustomRecipe(Recipe recipe)
        {
            Recipe = recipe;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            PieceTable = pieceConfig.PieceTable;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Piece = PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
            if (!Piece)
                return;

            if (pieceConfig.Name != null)
                Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null)
                Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon)
                Piece.m_icon = pieceConfig.Icon;
            Piece.m_resources = RequirementConfig.ToRequirements(pieceConfig.Requirements);
            Piece.m_craftingStation = RequirementConfig.Station(pieceConfig.CraftingStation);
        }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations =
            new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> localization)
        {
            if (!Translations.TryGetValue(language, out var words))
                Translations[language] = words = new Dictionary<string, string>();
            foreach (var pair in localization)
                words[pair.Key] = pair.Value;
            LocalizationManager.Instance.Apply();
        }
    }
}
