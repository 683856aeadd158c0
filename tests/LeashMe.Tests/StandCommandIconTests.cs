/*
 * Checks how the leash and pack saddle show on item and armor stands, the leashme_stand and
 * leashme_mat console commands, and the icons a debug build exports at start. A module initializer
 * points the export variable at a per-process temp folder before any host starts, and deletes that
 * folder when the process exits. The export tests then read the PNGs written there. Console output
 * is captured by diffing Console's chat buffer around each typed line. Tests that spawn stands
 * remove them in a finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using LeashMe.Example;
using UnityEngine;
using Xunit;
using static LeashMe.Tests.Support;

namespace LeashMe.Tests
{
    public class StandCommandIconTests
    {
        /// <summary>
        /// The process id in the folder name keeps concurrent test processes from sharing or
        /// deleting each other's icons.
        /// </summary>
        private static readonly string IconFolder = Path.Combine(Path.GetTempPath(), "leashme-icons-" + Environment.ProcessId);
        /// <summary>
        /// Names without extension of the icons expected in IconFolder; their count is also
        /// compared with the files found there.
        /// </summary>
        private static readonly string[] Icons = { "inventory_icon_leine_256", "inventory_icon_packsaddle_256", "buildmenu_icon_nursery_256" };

        // A debug build's start exports the icons when the variable is set: set it before any test starts the host.
        [ModuleInitializer]
        internal static void ExportIconsAtStart()
        {
            // A module initializer runs when the assembly loads, ahead of every test, so the
            // variable is set whatever order the tests run in.
            Environment.SetEnvironmentVariable("LEASHME_ICON_EXPORT", IconFolder);
            // The folder is deleted only at process exit, since the icons are written once at host
            // start and several later tests read them.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                if (Directory.Exists(IconFolder))
                    Directory.Delete(IconFolder, true);
            };
        }

        private static Player Player => Support.Player;

        /// <summary>
        /// Stands go 5 m ahead along z at the given x, so several fit side by side.
        /// </summary>
        private static ItemStand Stand(string prefab, float x) =>
            Spawn(prefab, new Vector3(x, 0f, 5f)).GetComponent<ItemStand>();

        private static (bool coil, bool hanging) Shown(ItemStand stand)
        {
            // Inactive children are searched too, so a hidden pose is still found.
            Transform[] parts = stand.m_visualItem.GetComponentsInChildren<Transform>(true);
            // Single throws if a pose node is missing or duplicated; the pair reports whether coil
            // and hanging are active.
            return (parts.Single(t => t.name == "coil").gameObject.activeInHierarchy, parts.Single(t => t.name == "hanging").gameObject.activeInHierarchy);
        }

        // The lines a typed console line printed.
        private static string[] Type(string line)
        {
            // Only lines added after the command are returned, so earlier output does not leak
            // into the comparison.
            int before = Console.instance.m_chatBuffer.Count;
            Console.instance.TryRunCommand(line);
            return Console.instance.m_chatBuffer.Skip(before).ToArray();
        }

        /// <summary>J10: a leash shows coiled on ground stands and hanging on wall stands; leashme_stand poses them.</summary>
        [Fact]
        public void LeashOnStandsShowsItsPoseAndTheCommandSetsIt()
        {
            Host.Start();
            // Two itemstandh floor stands and two itemstand wall stands, 2 m apart.
            ItemStand[] stands = { Stand("itemstandh", -2f), Stand("itemstandh", 0f), Stand("itemstand", 2f), Stand("itemstand", 4f) };
            try
            {
                foreach (ItemStand stand in stands)
                    Assert.True(stand.UseItem(Player, Give(LeashItem.PrefabName)));
                Host.Frame();
                Assert.Equal((true, false), Shown(stands[0]));
                Assert.Equal((true, false), Shown(stands[1]));
                Assert.Equal((false, true), Shown(stands[2]));
                Assert.Equal((false, true), Shown(stands[3]));

                // Pose-only arguments print the current values, then how many stands carry that
                // pose; these are the floor coil defaults.
                Assert.Equal(new[] { "floor coil: pos -0.140 0.000 -0.125, rot 0 270 0, scale 2.50, stretch 1.00 1.00 1.00", "floor coil: 2 leash stands." },
                    Type("leashme_stand floor coil"));
                // Twelve arguments set position, rotation, scale and stretch. The loop below
                // checks on both wall stands that stretch lands on the hanging node's localScale
                // and scale and position land on its first child.
                Assert.Equal(new[] { "wall hanging: pos 0.100 0.000 0.000, rot 0 90 0, scale 1.50, stretch 1.00 2.00 1.00", "wall hanging: 2 leash stands." },
                    Type("leashme_stand wall hanging 0.1 0 0 0 90 0 1.5 1 2 1"));
                foreach (Transform hanging in stands.Skip(2).Select(s => s.m_visualItem.transform.Find("hanging")))
                    Assert.Equal((new Vector3(1f, 2f, 1f), Vector3.one * 1.5f, new Vector3(0.1f, 0f, 0f)),
                        (hanging.localScale, hanging.GetChild(0).localScale, hanging.GetChild(0).localPosition));
            }
            finally
            {
                Remove(stands.Select(s => s.gameObject).ToArray());
            }
        }

        [Fact]
        public void PackSaddleStaysOffWallStandsAndBothOffArmorStands()
        {
            ItemStand wall = Stand("itemstand", 0f), floor = Stand("itemstandh", 2f);
            GameObject armor = Spawn("ArmorStand", new Vector3(-2f, 0f, 5f));
            ItemDrop.ItemData saddle = Give(PackSaddleItem.PrefabName);
            try
            {
                // UseItem returns true even on the wall stand, but the saddle is refused there
                // with the cantattach message and no attachment, while the floor stand takes it.
                Assert.True(wall.UseItem(Player, saddle));
                Assert.Equal("$piece_itemstand_cantattach", LastMessage);
                Assert.False(wall.HaveAttachment());
                Assert.True(floor.UseItem(Player, saddle));
                Assert.True(floor.HaveAttachment());

                ArmorStand stand = armor.GetComponent<ArmorStand>();
                // Armor stands take neither leash nor saddle, while a wooden shield still
                // attaches.
                Assert.False(stand.CanAttach(Item(LeashItem.PrefabName)));
                Assert.False(stand.CanAttach(Item(PackSaddleItem.PrefabName)));
                Assert.True(stand.CanAttach(Item("ShieldWood")));
            }
            finally
            {
                Player.GetInventory().RemoveItem(saddle);
                Remove(wall.gameObject, floor.gameObject, armor);
            }
        }

        [Fact]
        public void StandCommandTakesTwoNineOrTwelveArguments()
        {
            ItemStand stand = Stand("itemstandh", 0f);
            try
            {
                Assert.True(stand.UseItem(Player, Give(LeashItem.PrefabName)));
                Host.Frame();
                // The help line alone answers one, five or thirteen arguments, and also an unknown
                // stand kind such as roof.
                string help = "leashme_stand <wall|floor> <coil|hanging> [px py pz rx ry rz scale [sx sy sz]]";
                foreach (string line in new[] { "leashme_stand floor", "leashme_stand floor coil 1 2 3", "leashme_stand roof coil", "leashme_stand floor coil 0 0 0 0 0 0 1 1 1 1 1" })
                    Assert.Equal(new[] { help }, Type(line));
                // A bad number gets only its own message, without the help line.
                Assert.Equal("Not a number: 'a'.", Type("leashme_stand floor coil a 0 0 0 0 0 1").Single());
                // Twelve arguments with stretch 3 3 3 apply to the one leash stand, which the
                // count line reports.
                Assert.Equal("floor coil: 1 leash stands.", Type("leashme_stand floor coil 0 0 0 0 0 0 1 3 3 3").Last());
                // Nine arguments leave no stretch, and the printed stretch is back to 1 1 1 after
                // the 3 3 3 just set.
                Assert.Equal("floor coil: pos 0.000 0.000 0.000, rot 0 0 0, scale 1.00, stretch 1.00 1.00 1.00", Type("leashme_stand floor coil 0 0 0 0 0 0 1")[0]);
                // Two arguments switch the floor stand's pose to hanging, as Shown confirms.
                Assert.Equal("floor hanging: 1 leash stands.", Type("leashme_stand floor hanging").Last());
                Assert.Equal((false, true), Shown(stand));
            }
            finally
            {
                Remove(stand.gameObject);
            }
        }

        /// <summary>J11: leashme_mat lists, finds, shows a prefab's materials, copies one onto the placeholders, sets, tints and resets them.</summary>
        [Fact]
        public void MaterialCommandCopiesSetsAndResetsPlaceholders()
        {
            Host.Start();
            // Every loaded material named linen; n is the count each command reports, and the
            // asserts check all of them.
            Material[] linens = Resources.FindObjectsOfTypeAll<Material>().Where(m => m.name == "linen").ToArray();
            int n = linens.Length;
            Assert.True(n > 0);
            try
            {
                // With no arguments the command lists the placeholders.
                Assert.Equal("Placeholders: crate_wood, linen, linen_dark, leash_leather", Type("leashme_mat").Single());
                // find writes its matches to the log; the reply's count must equal the parts of
                // the last log entry split on ", ".
                string found = Type("leashme_mat find cape").Single(), log = Jotunn.Logger.Entries.Last().Text;
                Assert.Contains("CapeLinen [Standard] x", log);
                Assert.Equal($"find cape: {log.Split(", ").Length} materials, see BepInEx log.", found);
                // A prefab alone prints its materials; a prefab plus a material copies it onto
                // every linen material.
                Assert.Equal("CapeLinen: CapeLinen [Standard]", Type("leashme_mat linen CapeLinen").Single());

                Assert.Equal($"linen: CapeLinen/CapeLinen [Standard] ({n} materials).", Type("leashme_mat linen CapeLinen CapeLinen").Single());
                // After the copy each linen material has _Style, which reset removes again at the
                // end.
                Assert.All(linens, m => Assert.True(m.HasProperty("_Style")));
                Assert.Equal($"linen: _Style = 2 ({n} materials, property known: True).", Type("leashme_mat linen set _Style 2").Single());
                Assert.Equal($"linen: _Color = 1 0 0 ({n} materials).", Type("leashme_mat linen color 1 0 0").Single());
                // Both the set value and the color tint reach all n materials.
                Assert.All(linens, m => Assert.Equal((2f, Color.red), (m.GetFloat("_Style"), m.color)));

                Assert.Equal("No loaded material 'x'.", Type("leashme_mat x CapeLinen").Single());
                Assert.Equal("No prefab 'x'.", Type("leashme_mat linen x").Single());
                Assert.Equal("CapeLinen has no material 'x'.", Type("leashme_mat linen CapeLinen x").Single());
                Assert.Equal("Not a number: 'x'.", Type("leashme_mat linen set _Style x").Single());
                Assert.Equal("Not a number: 'x'.", Type("leashme_mat linen color 1 x 0").Single());

                Assert.Equal($"linen: reset ({n} materials).", Type("leashme_mat linen reset").Single());
                Assert.All(linens, m => Assert.False(m.HasProperty("_Style")));
            }
            finally
            {
                // Resets even after a failed assert, so the copied material does not stay on the
                // placeholders for later tests.
                Type("leashme_mat linen reset");
            }
        }

        [Fact]
        public void MaterialCommandArgumentCounts()
        {
            Host.Start();
            string help = "leashme_mat <placeholder> <prefab> [material] | <placeholder> reset";
            // With one argument the help line answers.
            Assert.Equal(help, Type("leashme_mat linen").Single());
            // Counts that fit no subcommand fall back to the placeholder/prefab reading: a lone
            // "find" is taken as a placeholder, and a short set or color as a prefab name.
            Assert.Equal("No loaded material 'find'.", Type("leashme_mat find").Single());
            Assert.Equal("No prefab 'set'.", Type("leashme_mat linen set _Style").Single());
            Assert.Equal("No prefab 'color'.", Type("leashme_mat linen color 1 0").Single());
        }

        /// <summary>J12: the debug build's start wrote the three icons, each a square PNG.</summary>
        [Fact]
        public void StartExportsTheIcons()
        {
            // The export happened at the first host start, into the module initializer's folder.
            Host.Start();
            foreach (string icon in Icons)
            {
                string path = Path.Combine(IconFolder, icon + ".png");
                // The log names the exact path written.
                Assert.Contains(Jotunn.Logger.Entries, e => e.Text == "Exported icon: " + path);
                Texture2D png = Png(path);
                // Each icon must be square and have at least one fully opaque pixel.
                Assert.Equal(png.width, png.height);
                Assert.Contains(png.GetPixels32(), p => p.a == 255);
            }
        }

        private static Texture2D Png(string path)
        {
            // LoadImage replaces the 1×1 texture with the PNG's own size.
            var png = new Texture2D(1, 1);
            Assert.True(png.LoadImage(File.ReadAllBytes(path)));
            return png;
        }

        /// <summary>The icon is the square around the rendered model, 4 % of its longer side added each side, the model centred;
        /// without the variable nothing is exported.</summary>
        [Fact]
        public void IconIsCroppedAroundTheModelAndNeedsTheVariable()
        {
            Host.Start();
            Texture2D png = Png(Path.Combine(IconFolder, "buildmenu_icon_nursery_256.png"));
            Color32[] pixels = png.GetPixels32();
            int size = png.width;
            // Pixel index i maps to x = i % size and y = i / size; any pixel with alpha above zero
            // counts as model.
            var opaque = Enumerable.Range(0, pixels.Length).Where(i => pixels[i].a > 0).Select(i => (x: i % size, y: i / size)).ToArray();
            int minX = opaque.Min(p => p.x), maxX = opaque.Max(p => p.x), minY = opaque.Min(p => p.y), maxY = opaque.Max(p => p.y);
            // The model's longer extent in pixels, both end pixels included.
            int longer = Math.Max(maxX - minX, maxY - minY) + 1;
            // The sides differ, so the size check below shows it was the longer side that was
            // used.
            Assert.NotEqual(maxX - minX, maxY - minY);
            // The size is the longer side plus 4 % of it rounded up on each side; for example a
            // longer side of 200 gives 8 + 200 + 8 = 216.
            Assert.Equal(longer + 2 * (int)Math.Ceiling(longer * 0.04), size);
            // Margins on opposite sides may differ by at most one pixel, so the model is centred.
            Assert.InRange(minX - (size - 1 - maxX), -1, 1);
            Assert.InRange(minY - (size - 1 - maxY), -1, 1);

            // ModelIcon.Export is reached by reflection and run once with the variable unset and
            // once with it blank.
            var export = typeof(LeashItem).Assembly.GetType("LeashMe.ModelIcon").GetMethod("Export");
            int logs = Jotunn.Logger.Entries.Count;
            try
            {
                Environment.SetEnvironmentVariable("LEASHME_ICON_EXPORT", null);
                export.Invoke(null, new object[] { PackSaddleItem.Prefab, Quaternion.identity, "unset", 0, 1f });
                Environment.SetEnvironmentVariable("LEASHME_ICON_EXPORT", " ");
                export.Invoke(null, new object[] { PackSaddleItem.Prefab, Quaternion.identity, "blank", 0, 1f });
            }
            finally
            {
                // Restored so any later export still has its folder.
                Environment.SetEnvironmentVariable("LEASHME_ICON_EXPORT", IconFolder);
            }
            // Neither call may log or write a file: the log count is unchanged and the folder
            // still holds only the three icons.
            Assert.Equal(logs, Jotunn.Logger.Entries.Count);
            Assert.Equal(Icons.Length, Directory.GetFiles(IconFolder).Length);
        }
    }
}
