// Replacement of Jotunn: the configurations of custom items, pieces and their requirements.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public Sprite[] Icons { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public Sprite Icon { get; set; }
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        /// <summary>
        /// Looks each item up right away, so an item that is not loaded yet stays null with a
        /// warning; Jotunn instead puts in placeholders and resolves them once the game's prefabs
        /// exist.
        /// </summary>
        internal static Piece.Requirement[] ToRequirements(RequirementConfig[] configs)
        {
            return (configs ?? new RequirementConfig[0]).Where(c => c != null).Select(c =>
            {
                ItemDrop item = PrefabManager.Instance.GetPrefab(c.Item)?.GetComponent<ItemDrop>();
                if (!item)
                    Logger.LogWarning($"Requirement item {c.Item} not found.");
                return new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = c.Amount,
                    m_amountPerLevel = c.AmountPerLevel,
                    m_recover = c.Recover
                };
            }).ToArray();
        }

        internal static CraftingStation Station(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            CraftingStation station = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (!station)
                Logger.LogWarning($"Crafting station {name} not found.");
            return station;
        }
    }
}
