// Stand-in for the BepInEx loader: the chainloader that loads the plug-ins of the given assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
        public int LoadOrder;
    }

    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads plug-ins from the assemblies it is handed, when it is called, unlike BepInEx,
        /// which finds them by scanning the DLLs in its plugins folder.
        /// </summary>
        public static void Load(params Assembly[] assemblies)
        {
            var candidates = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (Type: t, Meta: t.GetCustomAttribute<BepInPlugin>()))
                .Where(c => c.Meta != null && !PluginInfos.ContainsKey(c.Meta.GUID))
                .ToList();
            var byGuid = candidates.GroupBy(c => c.Meta.GUID).ToDictionary(g => g.Key, g => g.First());

            // Depth first in the given order: each plug-in after the ones it names.
            var ordered = new List<(Type Type, BepInPlugin Meta)>();
            var seen = new HashSet<string>();
            void Visit((Type Type, BepInPlugin Meta) c)
            {
                if (!seen.Add(c.Meta.GUID))
                    return;
                foreach (var dependency in c.Type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var other))
                        Visit(other);
                ordered.Add(c);
            }
            foreach (var c in byGuid.Values)
                Visit(c);

            if (!ManagerObject)
                ManagerObject = new GameObject("BepInEx_Manager");
            foreach (var (type, meta) in ordered)
            {
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    System.Console.WriteLine($"[Error  :   BepInEx] Skipping [{meta.Name} {meta.Version}]: missing hard dependency {string.Join(", ", missing)}");
                    continue;
                }

                var info = new PluginInfo { Metadata = meta, LoadOrder = PluginInfos.Count };
                PluginInfos[meta.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine($"[Error  :   BepInEx] Error loading [{meta.Name} {meta.Version}]: {e}");
                }
            }
        }
    }
}
