/*
 * Checks that both plug-ins load after Jotunn and are the loaded instances. It also checks that
 * Harmony holds, under each plug-in's GUID, exactly as many distinct patch methods as the
 * plug-in's assembly declares, so a patch class that failed to apply shows up as a count mismatch.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LeashMe.Example;
using LeashMe.Nursery;
using Xunit;

namespace LeashMe.Tests
{
    public class StartTests
    {
        /// <summary>J1: both plug-ins load after Jotunn, their Awakes run and apply every patch they declare.</summary>
        [Fact]
        public void PluginsLoadAfterJotunnAndApplyEveryPatch()
        {
            Host.Start();

            // In BepInEx's Chainloader, a greater LoadOrder means loaded later.
            int jotunn = Chainloader.PluginInfos[Jotunn.Main.ModGuid].LoadOrder;
            foreach (Type plugin in new[] { typeof(global::LeashMe.LeashMe), typeof(NurseryPlugin) })
            {
                string guid = plugin.GetCustomAttribute<BepInEx.BepInPlugin>().GUID;
                PluginInfo info = Chainloader.PluginInfos[guid];
                Assert.True(info.LoadOrder > jotunn, guid);
                Assert.IsType(plugin, info.Instance);

                // Distinct patch methods of any kind that Harmony records with the plug-in's GUID
                // as owner; a method patching several targets counts once.
                int applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                    .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
                    .Where(p => p.owner == guid).Select(p => p.PatchMethod).Distinct().Count();
                Assert.True(applied > 0, guid);
                Assert.Equal(DeclaredPatchMethods(plugin.Assembly), applied);
            }
        }

        private static readonly string[] PatchNames = { "Prefix", "Postfix", "Transpiler", "Finalizer" };

        /// <summary>Patch methods of the [HarmonyPatch] classes: named by kind or marked with a kind's attribute.</summary>
        private static int DeclaredPatchMethods(Assembly assembly)
        {
            // Only static methods declared on types carrying [HarmonyPatch] are counted, whether
            // matched by a kind's name or by its attribute.
            return assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Count(m => PatchNames.Contains(m.Name) || m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix))
                            || m.IsDefined(typeof(HarmonyTranspiler)) || m.IsDefined(typeof(HarmonyFinalizer)));
        }
    }
}
