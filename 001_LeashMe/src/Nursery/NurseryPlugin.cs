/*
 * Entry point loaded by BepInEx, with Jotunn as a hard dependency. Awake adds the English and
 * German texts, hooks up the nursery piece and the tame-young command, then applies the assembly's
 * Harmony patches. The nursery piece is not built here. Awake only subscribes to a Jotunn event,
 * and the piece is assembled later, once the vanilla prefabs exist. The network compatibility
 * attribute makes every player in a session need the mod, with versions that agree at least to the
 * minor part.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;

namespace LeashMe.Nursery
{
    /// <summary>
    /// Plugin entry: adds the translations, registers the nursery piece and
    /// applies the Harmony patches of this assembly.
    /// </summary>
    [BepInEx.BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInEx.BepInDependency(Jotunn.Main.ModGuid, BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, Jotunn.Utils.VersionStrictness.Minor)]
    internal class NurseryPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Besides naming the plugin, this id is reused as the Harmony instance id in Awake, so
        /// patches can be told apart from other mods' patches.
        /// </summary>
        public const string PluginGUID = "de.ixtafen.valheim.leashme.nursery";
        public const string PluginName = "LeashMe Nursery";
        /// <summary>
        /// Read by both the BepInPlugin attribute and Jotunn's network version check, so a minor
        /// bump makes clients with the old build incompatible.
        /// </summary>
        public const string PluginVersion = "0.1.0";

        // Jotunn comes as hard dependency since our whole plugin depends on it
        // https://valheim-modding.github.io/Jotunn/tutorials/overview.html

        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        /// <summary>
        /// Unity calls this once when BepInEx creates the plugin component.
        /// </summary>
        private void Awake()
        {
            AddTranslations();
            // Only subscribes to OnVanillaPrefabsAvailable. AddPiece runs later and unsubscribes
            // itself, so the piece is added once even if the event fires again.
            NurseryPiece.Register();
            TameYoungCommand.Register();
            // PatchAll takes the assembly holding NurseryContainerPatches, which is this one, so
            // every Harmony-annotated class in it is applied, not just that class.
            new HarmonyLib.Harmony(PluginGUID).PatchAll(typeof(NurseryContainerPatches).Assembly);
        }

        private static void AddTranslations()
        {
            // Keys have no leading $, while the piece config and messages refer to them with it,
            // e.g. "$leashme_nursery". $1 and $2 are placeholders filled with arguments when the
            // text is localized.
            Localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "leashme_nursery", "Nursery Beacon" },
                { "leashme_nursery_desc", "Fill with adult animal food to attract youngs of that species." },
                { "leashme_nursery_now", "Nursery now attracts $1" },
                { "leashme_nursery_none", "Nursery no longer attracts animals" },
                { "leashme_nursery_show", "Show animals" },
                { "leashme_nursery_areas", "Show areas (15 s)" },
                { "leashme_nursery_lost", "$1 $2 are no longer attracted to this nursery" },
                { "leashme_nursery_young_boar", "piglets" },
                { "leashme_nursery_young_wolf", "wolf cubs" },
                { "leashme_nursery_young_lox", "lox calves" },
                { "leashme_nursery_young_hen", "chicks" },
                { "leashme_nursery_young_asksvin", "asksvin hatchlings" },
                { "leashme_nursery_young_moose", "moose calves" },
                { "leashme_nursery_station_boar", "Boar Nursery" },
                { "leashme_nursery_station_wolf", "Wolf Nursery" },
                { "leashme_nursery_station_lox", "Lox Nursery" },
                { "leashme_nursery_station_hen", "Chicken Nursery" },
                { "leashme_nursery_station_asksvin", "Asksvin Nursery" },
                { "leashme_nursery_station_moose", "Moose Nursery" }
            });
            // Holds the same keys as the English table, so a key added there should also be added
            // here to stay translated.
            Localization.AddTranslation("German", new Dictionary<string, string>
            {
                { "leashme_nursery", "Jungtier-Sammelplatz" },
                { "leashme_nursery_desc", "Mit Futter für erwachsene Tiere füllen, um Jungtiere dieser Art anzulocken." },
                { "leashme_nursery_now", "Der Sammelplatz lockt jetzt $1 an" },
                { "leashme_nursery_none", "Der Sammelplatz lockt keine Tiere mehr an" },
                { "leashme_nursery_show", "Tiere zeigen" },
                { "leashme_nursery_areas", "Bereiche zeigen (15 s)" },
                { "leashme_nursery_lost", "$1 $2 werden nicht mehr von diesem Sammelplatz angelockt" },
                { "leashme_nursery_young_boar", "Ferkel" },
                { "leashme_nursery_young_wolf", "Wolfsjunge" },
                { "leashme_nursery_young_lox", "Loxkälber" },
                { "leashme_nursery_young_hen", "Küken" },
                { "leashme_nursery_young_asksvin", "Asksvin-Jungtiere" },
                { "leashme_nursery_young_moose", "Elchkälber" },
                { "leashme_nursery_station_boar", "Wildschwein-Sammelplatz" },
                { "leashme_nursery_station_wolf", "Wolf-Sammelplatz" },
                { "leashme_nursery_station_lox", "Lox-Sammelplatz" },
                { "leashme_nursery_station_hen", "Hühner-Sammelplatz" },
                { "leashme_nursery_station_asksvin", "Asksvin-Sammelplatz" },
                { "leashme_nursery_station_moose", "Elch-Sammelplatz" }
            });
        }
    }
}
