// Replacement of Jotunn: the managers that register prefabs, items, pieces, translations and commands with the game.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_holder;
        private bool m_available;

        internal void CheckVanillaPrefabs()
        {
            if (m_available || !ZNetScene.instance || !ObjectDB.instance)
                return;
            m_available = true;
            LocalizationManager.Instance.Apply();
            foreach (GameObject prefab in m_prefabs.Values)
                AddToScene(prefab);
            if (OnVanillaPrefabsAvailable == null)
                return;
            // Each handler on its own, so one that fails does not stop the others.
            foreach (Action handler in OnVanillaPrefabsAvailable.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Logger.LogError($"OnVanillaPrefabsAvailable handler {handler.Method.DeclaringType}.{handler.Method.Name} failed: {e}");
                }
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab)
                return prefab;
            // Only the scene's prefabs and the object database's items are searched next; Jotunn's
            // GetPrefab also falls back to every prefab loaded in memory.
            prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!prefab && ObjectDB.instance)
                prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        // Kept below a holder that is a prefab asset (not in the scene), so that none of its scripts wake up.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (!source)
                return null;
            if (!m_holder)
                m_holder = Engine.NewPrefab("Jotunn_Prefabs");
            GameObject clone = Object.Instantiate(source, m_holder.transform, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!prefab)
                return;
            m_prefabs[prefab.name] = prefab;
            AddToScene(prefab);
        }

        private static void AddToScene(GameObject prefab)
        {
            if (ZNetScene.instance)
                ZNetScene.instance.AddPrefab(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            ObjectDB db = ObjectDB.instance;
            // Works only while an object database exists and adds to it at once; Jotunn keeps the
            // item and adds it to each object database as the game sets one up.
            if (customItem == null || !customItem.ItemDrop || !db)
                return false;
            GameObject prefab = customItem.ItemPrefab;
            PrefabManager.Instance.AddPrefab(prefab);
            if (!db.m_items.Contains(prefab))
                db.m_items.Add(prefab);
            Recipe recipe = customItem.Recipe?.Recipe;
            if (recipe && !db.m_recipes.Contains(recipe))
                db.m_recipes.Add(recipe);
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.Piece)
                return false;
            // The table must be loaded now and match by exact object name; Jotunn keeps the piece
            // and adds it to its table once the tables exist.
            PieceTable table = Resources.FindObjectsOfTypeAll<PieceTable>()
                .FirstOrDefault(t => t.name == customPiece.PieceTable);
            if (!table)
            {
                Logger.LogError($"Piece table {customPiece.PieceTable} not found; {customPiece.PiecePrefab.name} not added.");
                return false;
            }
            if (!table.m_pieces.Contains(customPiece.PiecePrefab))
                table.m_pieces.Add(customPiece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly List<CustomLocalization> m_localizations = new List<CustomLocalization>();

        public CustomLocalization GetLocalization()
        {
            var localization = new CustomLocalization();
            m_localizations.Add(localization);
            return localization;
        }

        internal void Init()
        {
            new Harmony(Main.ModGuid).Patch(AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage)),
                postfix: new HarmonyMethod(typeof(LocalizationManager), nameof(SetupLanguagePostfix)));
        }

        private static void SetupLanguagePostfix(Localization __instance) => Instance.Apply(__instance);

        internal void Apply() => Apply(Localization.instance);

        private void Apply(Localization localization)
        {
            if (localization == null)
                return;
            string language = localization.GetSelectedLanguage();
            foreach (string current in language == "English" ? new[] { "English" } : new[] { "English", language })
                foreach (CustomLocalization custom in m_localizations)
                    if (custom.Translations.TryGetValue(current, out var words))
                        foreach (var pair in words)
                            localization.AddWord(pair.Key, pair.Value);
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args), cmd.CommandOptionList);
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
