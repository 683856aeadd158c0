// Replacement of Jotunn: the library's own plug-in and its logger.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jotunn.StandIn;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        private void Awake()
        {
            LocalizationManager.Instance.Init();
        }

        private void Update()
        {
            PrefabManager.Instance.CheckVanillaPrefabs();
        }
    }

    public static class Logger
    {
        public static readonly List<LogEntry> Entries = new List<LogEntry>();

        public static void LogInfo(object data) => Log("Info", data);
        public static void LogWarning(object data) => Log("Warning", data);
        public static void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes to the console and keeps every entry in Entries; Jotunn's logger writes through a
        /// BepInEx log source instead.
        /// </summary>
        private static void Log(string level, object data)
        {
            var entry = new LogEntry(level, data?.ToString() ?? "");
            lock (Entries)
                Entries.Add(entry);
            System.Console.WriteLine($"[{level,-7}:     Jotunn] {entry.Text}");
        }
    }
}

namespace Jotunn.StandIn
{
    public readonly record struct LogEntry(string Level, string Text);
}
