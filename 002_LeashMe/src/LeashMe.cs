/*
 * Plugin entry point that adds English and German strings, registers the leash and pack-saddle
 * items, the pack-saddle crate, the hitching-post piece and two console commands, then applies
 * every Harmony patch class in the assembly. After start-up, its per-frame Update drives the local
 * leash bookkeeping and the tame map pins. All later behavior comes either from that tick or from
 * the patched game methods.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LeashMe
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class LeashMe : BaseUnityPlugin
    {
        public const string PluginGUID = "de.ixtafen.valheim.leashme";
        public const string PluginName = "LeashMe";
        public const string PluginVersion = "1.3.8";

        /// <summary>
        /// The tables below key their tokens without the leading $ that game text uses to reference
        /// them, as in $leashme_limit.
        /// </summary>
        public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

        private void Awake()
        {
            // Translations are added first, ahead of the item, piece and command registrations
            // that follow.
            AddTranslations();
            LeashItem.Register();
            PackSaddleItem.Register();
            PackSaddleCrate.Register();
            HitchingPostPiece.Register();
            StandPoseCommand.Register();
            MaterialTestCommand.Register();

            // The Harmony id is the plugin GUID. PatchAll on the assembly that holds LeashPatches
            // picks up every [HarmonyPatch] class in this assembly, including the nested classes
            // inside LeashPatches.
            Harmony harmony = new Harmony(PluginGUID);
            harmony.PatchAll(typeof(LeashPatches).Assembly);
        }

        private static void AddTranslations()
        {
            // In these messages, $1 is filled by the argument passed to Localize: an animal's name
            // for leashme_lost, or a count for leashme_lost_many. leashme_post_no_room has the
            // number 1 written into the text and takes no argument.
            Localization.AddTranslation("English", new System.Collections.Generic.Dictionary<string, string>
            {
                { "leashme_leash", "Leash" },
                { "leashme_leash_desc", "Equip in the off-hand to lead tamed animals." },
                { "leashme_attach", "Leash" },
                { "leashme_detach", "Unleash" },
                { "leashme_too_weak", "This animal needs a stronger leash" },
                { "leashme_limit", "You can't lead more than 5 animals." },
                { "leashme_lost", "$1 is no longer leashed." },
                { "leashme_lost_many", "$1 animals are no longer leashed." },
                { "leashme_portal_too_big", "This portal is too small for one of your leashed animals." },
                { "leashme_packsaddle", "Pack saddle" },
                { "leashme_packsaddle_desc", "Use on a Lox to transport cargo. The cargo can only be accessed by the person who put the saddle on." },
                { "leashme_packsaddle_ready", "is ready to carry cargo." },
                { "leashme_post", "Weak Hitching Post" },
                { "leashme_post_silver", "Hitching Post" },
                { "leashme_post_blackmetal", "Strong Hitching Post" },
                { "leashme_post_desc", "Tie up leashed animals here." },
                { "leashme_tie", "Tie up" },
                { "leashme_untie", "Untie all" },
                { "leashme_post_too_weak", "$1 needs a stronger hitching post" },
                { "leashme_post_too_weak_many", "$1 animals need a stronger hitching post" },
                { "leashme_post_too_far", "$1 is too far away to be hitched to the post" },
                { "leashme_post_too_far_many", "$1 animals are too far away to be hitched to the post" },
                { "leashme_post_no_room", "There was no room for 1 animal" },
                { "leashme_post_no_room_many", "There was no room for $1 animals" }
            });
            Localization.AddTranslation("German", new System.Collections.Generic.Dictionary<string, string>
            {
                { "leashme_leash", "Leine" },
                { "leashme_leash_desc", "In der Nebenhand ausrüsten, um gezähmte Tiere zu führen." },
                { "leashme_attach", "Anleinen" },
                { "leashme_detach", "Ableinen" },
                { "leashme_too_weak", "Dieses Tier braucht eine stärkere Leine" },
                { "leashme_limit", "Du kannst nicht mehr als 5 Tiere führen." },
                { "leashme_lost", "$1 ist nicht mehr angeleint." },
                { "leashme_lost_many", "$1 Tiere sind nicht mehr angeleint." },
                { "leashme_portal_too_big", "Dieses Portal ist zu klein für eines deiner angeleinten Tiere." },
                { "leashme_packsaddle", "Packsattel" },
                { "leashme_packsaddle_desc", "Auf einen Lox anwenden, um Fracht zu transportieren. Nur wer den Sattel angelegt hat, kommt an die Fracht." },
                { "leashme_packsaddle_ready", "ist bereit, Fracht zu tragen." },
                { "leashme_post", "Schwacher Anbindepfosten" },
                { "leashme_post_silver", "Anbindepfosten" },
                { "leashme_post_blackmetal", "Starker Anbindepfosten" },
                { "leashme_post_desc", "Hier angeleinte Tiere anbinden." },
                { "leashme_tie", "Anbinden" },
                { "leashme_untie", "Alle losmachen" },
                { "leashme_post_too_weak", "$1 braucht einen stärkeren Anbindepfosten" },
                { "leashme_post_too_weak_many", "$1 Tiere brauchen einen stärkeren Anbindepfosten" },
                { "leashme_post_too_far", "$1 ist zu weit weg, um am Pfosten angebunden zu werden" },
                { "leashme_post_too_far_many", "$1 Tiere sind zu weit weg, um am Pfosten angebunden zu werden" },
                { "leashme_post_no_room", "Für 1 Tier war kein Platz mehr" },
                { "leashme_post_no_room_many", "Für $1 Tiere war kein Platz mehr" }
            });
        }

        /// <summary>
        /// Unity calls this every frame. LocalLeash.Update confirms pending leash requests and
        /// drops lost ones, so leash state only advances while this plugin object is alive.
        /// </summary>
        private void Update()
        {
            LocalLeash.Update();
            TamePins.Update();
        }
    }
}
