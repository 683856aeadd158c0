/*
 * Starts the game host and checks what the plug-ins have put into the game's registries: item
 * prefabs and recipes in ObjectDB, piece prefabs in ZNetScene, localized names, and console
 * commands. Every fact calls Host.Start first, and the helpers below rely on that because they
 * read the ObjectDB, ZNetScene, Localization and Console singletons. The helpers turn
 * requirements, snap points and command output into strings or arrays, so one Assert.Equal on a
 * tuple can check several values at once.
 */
using System.Linq;
using LeashMe.Example;
using LeashMe.Nursery;
using UnityEngine;
using Xunit;

namespace LeashMe.Tests
{
    /// <summary>What the plug-ins register once the world has booted (J1, J2, N1).</summary>
    public class WorldBootTests
    {
        /// <summary>
        /// Reads the shared item data from the item prefab's ItemDrop, where name, weight, max
        /// quality and recipe-facing figures live.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string item) =>
            ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// Single fails the test if no recipe makes the item or if more than one does; the m_item
        /// check skips recipes without an item before reading its name.
        /// </summary>
        private static Recipe RecipeOf(string item) => ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == item);

        /// <summary>
        /// Keeps the array order, so a comparison also checks order, e.g. "RoundLog 3, Silver 10".
        /// </summary>
        private static string Costs(Piece.Requirement[] requirements) =>
            string.Join(", ", requirements.Select(r => r.m_resItem.name + " " + r.m_amount));

        /// <summary>
        /// Passing true includes inactive children, which matters for the nursery's snap points
        /// because they are inactive.
        /// </summary>
        private static Transform[] Snaps(Component piece) => piece.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("snappoint")).ToArray();

        /// <summary>
        /// Returns only the last chat line, so this works only for commands whose reply is their
        /// final output line.
        /// </summary>
        private static string Run(string line)
        {
            Console.instance.TryRunCommand(line);
            return Console.instance.m_chatBuffer.Last();
        }

        /// <summary>J1: what is registered, its texts in English and German, the console commands.</summary>
        [Fact]
        public void BootRegistersItemsPiecesTextsAndCommands()
        {
            Host.Start();
            // Any error-level log entry, or any message saying something was not found or not
            // added, fails the boot.
            Assert.DoesNotContain(Jotunn.Logger.Entries, e => e.Level == "Error" || e.Text.Contains("not found") || e.Text.Contains("not added"));

            // The three posts are listed weakest first; the loop below uses their index to pick
            // costs, materials and health.
            Piece[] pieces = new[] { "LeashMe_HitchingPost", "LeashMe_HitchingPostSilver", "LeashMe_HitchingPostBlackMetal", NurseryPiece.PrefabName }
                .Select(n => ZNetScene.instance.GetPrefab(n).GetComponent<Piece>()).ToArray();
            Assert.All(pieces, p => Assert.Contains(p.gameObject, Shared("Hammer").m_buildPieces.m_pieces));
            // Holds localization tokens in the order leash, saddle, then the four pieces, matching
            // both expected name lists.
            string[] tokens = new[] { Shared(LeashItem.PrefabName).m_name, Shared(PackSaddleItem.PrefabName).m_name }
                .Concat(pieces.Select(p => p.m_name)).ToArray();
            Assert.Equal(new[] { "Leash", "Pack saddle", "Weak Hitching Post", "Hitching Post", "Strong Hitching Post", "Nursery Beacon" },
                tokens.Select(Localization.instance.Localize));
            try
            {
                // The finally block restores English even if the German check fails, so later
                // facts still see English names.
                Localization.instance.SetupLanguage("German");
                Assert.Equal(new[] { "Leine", "Packsattel", "Schwacher Anbindepfosten", "Anbindepfosten", "Starker Anbindepfosten", "Jungtier-Sammelplatz" },
                    tokens.Select(Localization.instance.Localize));
            }
            finally
            {
                Localization.instance.SetupLanguage("English");
            }

            // Pack saddle: a clone of the lox saddle (its weight), that saddle's station and level, own resources, parts at the ground offset.
            Recipe saddle = RecipeOf("SaddleLox"), pack = RecipeOf(PackSaddleItem.PrefabName);
            // Station, level and weight must equal the lox saddle's, while resources are the pack
            // saddle's own and max quality is 1.
            Assert.Equal((saddle.m_craftingStation, saddle.m_minStationLevel, "BlackMetal 10, LeatherScraps 20, LinenThread 10, Wood 20", 1, Shared("SaddleLox").m_weight),
                (pack.m_craftingStation, pack.m_minStationLevel, Costs(pack.m_resources), Shared(PackSaddleItem.PrefabName).m_maxQuality, Shared(PackSaddleItem.PrefabName).m_weight));
            // Both parts are moved to the same offset, so the visual and its collider stay
            // aligned.
            Assert.All(new[] { "attach", "collider" }, n => Assert.True(PackSaddleItem.Prefab.transform.Find(n).localPosition == new Vector3(0f, -0.16f, -0.4f)));

            // Cargo crate: only the crate visual as child, no LOD group.
            Transform crate = ZNetScene.instance.GetPrefab("LeashMe_CargoCrate").transform;
            // Components are tested through Unity's bool conversion; childCount 1 means the crate
            // visual is the only child.
            Assert.True(crate.GetComponent<Container>() && !crate.GetComponent<LODGroup>() && crate.childCount == 1 && crate.Find("LoxCargoCrateVisual").GetComponent<BoxCollider>());

            // Hitching posts: recipe, health, model materials, one snap point at the foot, hidden wrap.
            string[] costs = { "RoundLog 3", "RoundLog 3, Silver 10", "RoundLog 3, BlackMetal 20" };
            // Each suffix starts with a space, so joining the renderer's material names matches;
            // the weak post has only the pole material.
            string[] materials = { "", " BlackMetalChest_silver_mat", " BlackMetalChest_mat" };
            for (int i = 0; i < 3; i++)
            {
                Transform post = pieces[i].transform;
                // Health doubles per tier through 1 << i: 1000, 2000 and 4000.
                Assert.Equal(("piece_workbench", costs[i], 1000f * (1 << i)), (pieces[i].m_craftingStation.name, Costs(pieces[i].m_resources), post.GetComponent<WearNTear>().m_health));
                Assert.Equal("corewood_pole_mat" + materials[i], string.Join(" ", post.Find("model").GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name)));
                // Single also asserts there is exactly one snap point.
                Assert.Equal(new Vector3(0f, -0.5f, 0f), Snaps(post).Single().localPosition);
                Assert.True(!post.Find("leatherwrap").gameObject.activeSelf && post.GetComponent<HitchingPost>());
            }

            // With no arguments, the command answers with its usage text.
            Assert.Equal("leashme_stand <wall|floor> <coil|hanging> [px py pz rx ry rz scale [sx sy sz]]", Run("leashme_stand"));
            Assert.Equal("Placeholders: crate_wood, linen, linen_dark, leash_leather", Run("leashme_mat"));
            Assert.Equal("leashme_young <prefab> [count] [level] - spawn tamed young animals (test only)", Run("leashme_young"));
            Assert.Equal("Unknown command: leashme_nothing", Run("leashme_nothing"));
        }

        /// <summary>J2: the leash's recipe, upgrade costs, zeroed shield figures and own models.</summary>
        [Fact]
        public void LeashRecipeUpgradeCostsStatsAndModels()
        {
            Host.Start();
            Recipe recipe = RecipeOf(LeashItem.PrefabName);
            Assert.Equal(("piece_workbench", 3), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            // A zero amount here is not a free ingredient; the per-quality amounts below show
            // these items are charged only at certain upgrade levels.
            Assert.Equal("LeatherScraps 10, WolfHairBundle 0, LinenThread 0", Costs(recipe.m_resources));
            // Qualities 0 to 4: 0 costs like 1, 4 like 3.
            Assert.Equal(new[] { new[] { 10, 10, 5, 5, 5 }, new[] { 0, 0, 5, 0, 0 }, new[] { 0, 0, 0, 5, 5 } },
                recipe.m_resources.Select(r => Enumerable.Range(0, 5).Select(r.GetAmount).ToArray()));
            // Another recipe keeps the game's amount: the base up to quality 1, then (quality - 1) * per level.
            Assert.Equal(new[] { 10, 10, 5, 10 }, Enumerable.Range(0, 4).Select(RecipeOf("ShieldWood").m_resources[0].GetAmount));
            // A log entry with this text would mean the leash recipe's resources did not have the
            // expected layout.
            Assert.DoesNotContain(Jotunn.Logger.Entries, e => e.Text.Contains("Leash recipe resources not as expected"));

            ItemDrop.ItemData.SharedData leash = Shared(LeashItem.PrefabName), shield = Shared("ShieldWood");
            Assert.Equal((3, 1, 0.5f, false, false), (leash.m_maxQuality, leash.m_variants, leash.m_weight, leash.m_useDurability, leash.m_canBeReparied));
            // Every movement, stamina, block and deflection figure, set size, damage modifiers.
            float[] Figures(ItemDrop.ItemData.SharedData s) => typeof(ItemDrop.ItemData.SharedData).GetFields()
                .Where(f => f.FieldType == typeof(float) && new[] { "Modifier", "lock", "eflection", "Adrenaline" }.Any(f.Name.Contains))
                .Select(f => (float)f.GetValue(s)).Append(s.m_setSize).Append(s.m_damageModifiers.Count).ToArray();
            // Comparing with 20 zeros also fixes the count, so any new float field whose name
            // matches changes the length and fails the test.
            Assert.Equal(new float[20], Figures(leash));
            Assert.True(leash.m_setName == "" && !leash.m_setStatusEffect && !leash.m_equipStatusEffect);
            // ShieldWood keeps its own values.
            Assert.All(Figures(shield), f => Assert.NotEqual(0f, f));
            // The shield's nonzero values show the zeroing affected only the leash's shared data
            // and not the shield's.
            Assert.True(shield.m_setName != "" && shield.m_setStatusEffect && shield.m_equipStatusEffect && shield.m_useDurability && shield.m_weight == 4f);

            // The first child must be attach_back, with no children of its own and only its
            // Transform.
            Transform prefab = ObjectDB.instance.GetItemPrefab(LeashItem.PrefabName).transform, back = prefab.GetChild(0);
            Assert.Equal(("attach_back", 0, 1), (back.name, back.childCount, back.GetComponents<Component>().Length));
            Transform attach = prefab.Find("attach"), stand = attach.Find("attachobj");
            // The hand attach point, the stand object and its hanging variant all start inactive.
            Assert.False(attach.gameObject.activeSelf || stand.gameObject.activeSelf || stand.Find("hanging").gameObject.activeSelf);
            Assert.True(attach.Find("LeashMe_HandWrap").GetComponentInChildren<MeshRenderer>() && stand.Find("coil").GetComponent<MeshRenderer>());
            Transform coil = prefab.Find("LeashMe_GroundCoil");
            // Each coil mesh carries exactly one box collider; the next check is needed because
            // Assert.All passes on an empty array.
            Assert.All(coil.GetComponentsInChildren<MeshFilter>(), m => Assert.Single(m.GetComponents<BoxCollider>()));
            Assert.NotEmpty(coil.GetComponentsInChildren<MeshFilter>());
        }

        /// <summary>N1: the nursery piece's recipe, cube model, snap points, food anchor and container.</summary>
        [Fact]
        public void NurseryPieceShape()
        {
            Host.Start();
            GameObject nursery = ZNetScene.instance.GetPrefab(NurseryPiece.PrefabName);
            Piece piece = nursery.GetComponent<Piece>();
            Assert.Equal(("forge", "RoundLog 1, Iron 5"), (piece.m_craftingStation.name, Costs(piece.m_resources)));
            WearNTear wear = nursery.GetComponent<WearNTear>();
            // The beacon is built five times as strong as the iron 1x1 wall.
            Assert.Equal(5f * ZNetScene.instance.GetPrefab("iron_wall_1x1").GetComponent<WearNTear>().m_health, wear.m_health);
            GameObject[] states = { wear.m_new, wear.m_worn, wear.m_broken };
            // Only the New state is active; Worn and Broken start hidden.
            Assert.Equal("New True Worn False Broken False", string.Join(" ", states.Select(s => s.name + " " + s.activeSelf)));
            foreach (GameObject state in states)
            {
                // Inactive meshes are included, so every state must hold five iron walls and one
                // wood floor in this order.
                Assert.Equal("iron_wall_1x1 iron_wall_1x1 iron_wall_1x1 iron_wall_1x1 iron_wall_1x1 wood_floor_1x1",
                    string.Join(" ", state.GetComponentsInChildren<MeshFilter>(true).Select(m => m.name)));
                Bounds cube = NurseryPiece.LocalBounds(nursery.transform, state);
                // The cube's bounds are printed as the failure message, so a mismatch shows the
                // actual centre and size.
                Assert.True(cube.center == Vector3.zero && cube.size == Vector3.one, cube.ToString());
                Assert.Empty(state.GetComponentsInChildren<LODGroup>(true));
            }
            // Exactly one direct child is named New, so the state is not duplicated on the prefab.
            Assert.Single(nursery.transform.Cast<Transform>(), t => t.name == "New");
            Assert.Null(nursery.transform.Find("Destruction"));
            Assert.True(nursery.GetComponent<BoxCollider>().size == Vector3.one && nursery.GetComponent<BoxCollider>().center == Vector3.zero);

            Transform[] snaps = Snaps(nursery.transform);
            // Eight snap points, all distinct, with the absolute product of their coordinates
            // 0.125, as at corners such as (0.5, -0.5, 0.5) of the unit cube.
            Assert.Equal((8, 8), (snaps.Length, snaps.Select(s => s.localPosition).Distinct().Count(p => Mathf.Abs(p.x * p.y * p.z) == 0.125f)));
            Assert.All(snaps, s => Assert.False(s.gameObject.activeSelf));
            // The food anchor sits 0.4 below the cube's centre.
            Assert.True(nursery.transform.Find(NurseryPiece.FoodAnchorName).localPosition == new Vector3(0f, -0.4f, 0f));

            Container container = nursery.GetComponent<Container>();
            // The container holds a single slot and is named by a localization token.
            Assert.Equal(("$leashme_nursery", 1, 1), (container.m_name, container.m_width, container.m_height));
            Assert.True(nursery.GetComponent<NurseryFoodVisual>() && nursery.GetComponent<NurseryStation>());
        }
    }
}
