/*
 * A developer console command that finds loaded materials by name and edits them in place. With no
 * arguments it prints the hint list, and with find it searches every loaded material. Every other
 * form first gathers the live materials whose name is the first argument, or starts with it plus a
 * space, leaving out the backup copies. It then sets a float or _Color on them, copies a prefab's
 * material over them, or restores them. Backups is shared across calls and filled only on a
 * material's first prefab copy. Reset therefore returns to the state just before that copy and
 * also undoes any later set or color edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace LeashMe
{
    /// <summary>
    /// Devtool: leashme_mat copies whole materials from a prefab onto loaded placeholder materials,
    /// sets single float or colour properties on them, and restores them from backups taken before
    /// the first copy.
    /// </summary>
    internal class MaterialTestCommand : ConsoleCommand
    {
        /// <summary>
        /// Only printed as a hint when the command runs with no arguments; the name matching below
        /// never checks against this list.
        /// </summary>
        private static readonly string[] Placeholders =
        {
            "crate_wood", "linen", "linen_dark", "leash_leather"
        };

        /// <summary>
        /// Maps each live material to a snapshot taken before its first prefab copy. The snapshots
        /// are loaded materials too, so Run filters them out by identity. Being static, it lasts
        /// for the whole session.
        /// </summary>
        private static readonly Dictionary<Material, Material> Backups = new Dictionary<Material, Material>();

        public override string Name => "leashme_mat";
        public override string Help => "leashme_mat <placeholder> <prefab> [material] | <placeholder> reset";

        /// <summary>
        /// Each call adds a new instance to the console.
        /// </summary>
        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new MaterialTestCommand());
        }

        public override void Run(string[] args)
        {
            if (args.Length == 0)
            {
                Print("Placeholders: " + string.Join(", ", Placeholders));
                return;
            }

            // Matches any substring, ignoring case. Same-named materials with the same shader are
            // grouped, so three copies of 'linen' on one shader show as 'linen [<shader>] x3'.
            if (args[0] == "find" && args.Length == 2)
            {
                var matches = Resources.FindObjectsOfTypeAll<Material>()
                    .Where(m => m.name.IndexOf(args[1], StringComparison.OrdinalIgnoreCase) >= 0)
                    .GroupBy(m => m.name + " [" + m.shader.name + "]")
                    .Select(g => $"{g.Key} x{g.Count()}")
                    .ToList();
                // Only the count goes to the console; the full grouped list goes to the log.
                Console.instance?.AddString($"find {args[1]}: {matches.Count} materials, see BepInEx log.");
                Jotunn.Logger.LogInfo("find " + args[1] + ": " + string.Join(", ", matches));
                return;
            }

            // A name matches exactly or with a space-separated suffix, so 'linen' matches 'linen
            // (Instance)' but not 'linen_dark'. A backup of 'linen (Instance)' is named 'linen
            // (Instance)_backup', which would also match, hence the identity filter.
            var live = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m.name == args[0] || m.name.StartsWith(args[0] + " "))
                .Where(m => !Backups.ContainsValue(m))
                .ToList();
            if (live.Count == 0)
            {
                Print($"No loaded material '{args[0]}'.");
                return;
            }

            // The float is written to every match. HasProperty is checked only on the first match
            // and only reported, so a false result does not stop the write.
            if (args.Length == 4 && args[1] == "set")
            {
                // Invariant culture makes '0.5' parse the same whatever the system locale.
                if (!float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    Print($"Not a number: '{args[3]}'.");
                    return;
                }

                foreach (var material in live)
                {
                    material.SetFloat(args[2], value);
                }

                Print($"{args[0]}: {args[2]} = {value} ({live.Count} materials, property known: {live[0].HasProperty(args[2])}).");
                return;
            }

            // Three channels, not clamped; alpha takes the Color constructor's default of 1.
            if (args.Length == 5 && args[1] == "color")
            {
                var channels = new float[3];
                for (var i = 0; i < 3; i++)
                {
                    if (!float.TryParse(args[2 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out channels[i]))
                    {
                        Print($"Not a number: '{args[2 + i]}'.");
                        return;
                    }
                }

                foreach (var material in live)
                {
                    material.SetColor("_Color", new Color(channels[0], channels[1], channels[2]));
                }

                Print($"{args[0]}: _Color = {channels[0]} {channels[1]} {channels[2]} ({live.Count} materials).");
                return;
            }

            // Only materials with a backup are restored, but the printed count includes every
            // match.
            if (args.Length == 2 && args[1] == "reset")
            {
                foreach (var material in live.Where(Backups.ContainsKey))
                {
                    Copy(Backups[material], material);
                }

                Print($"{args[0]}: reset ({live.Count} materials).");
                return;
            }

            // Reached with a single argument that is not a keyword.
            if (args.Length < 2)
            {
                Print(Help);
                return;
            }

            var prefab = PrefabManager.Instance.GetPrefab(args[1]);
            if (!prefab)
            {
                Print($"No prefab '{args[1]}'.");
                return;
            }

            // Includes inactive renderers and drops empty material slots; Distinct removes
            // materials shared by several renderers.
            var palette = prefab.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                .Where(m => m).Distinct().ToList();
            // Placeholder plus prefab only lists the prefab's materials with their shaders.
            if (args.Length == 2)
            {
                Print($"{args[1]}: " + string.Join(", ", palette.Select(m => $"{m.name} [{m.shader.name}]")));
                return;
            }

            // Exact name; when several share it, the first found wins.
            var source = palette.FirstOrDefault(m => m.name == args[2]);
            if (!source)
            {
                Print($"{args[1]} has no material '{args[2]}'.");
                return;
            }

            foreach (var material in live)
            {
                if (!Backups.ContainsKey(material))
                {
                    // The snapshot is taken only on the first copy, so repeated copies keep the
                    // original to reset to.
                    Backups[material] = new Material(material) { name = material.name + "_backup" };
                }

                Copy(source, material);
            }

            Print($"{args[0]}: {args[1]}/{args[2]} [{source.shader.name}] ({live.Count} materials).");
        }

        private static void Print(string text)
        {
            Console.instance?.AddString(text);
            Jotunn.Logger.LogInfo(text);
        }

        /// <summary>
        /// The shader is set before the properties are copied, and keywords and render queue are
        /// copied separately. The target's name is saved and put back so later lookups in Run still
        /// find it by its placeholder name.
        /// </summary>
        private static void Copy(Material source, Material target)
        {
            var name = target.name;
            target.shader = source.shader;
            target.CopyPropertiesFromMaterial(source);
            target.shaderKeywords = source.shaderKeywords;
            target.renderQueue = source.renderQueue;
            target.name = name;
        }
    }
}
