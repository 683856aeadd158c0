/*
 * Checks the pack saddle on a lox: strapping it on and the cargo container it brings. It also
 * covers who may open the cargo, taking the saddle off, the bags and bedroll that show as the
 * cargo fills, its clash with the game's own saddle and that saddle's leash option. The class has
 * no setup or teardown, so every test calls Host.Start itself and removes its animals and dropped
 * saddles in a finally block. Helpers spawn the lox 3 m ahead of the player, strap the saddle on
 * and wait a frame for its parts to appear, then find the cargo container and hover component
 * under the lox.
 */
using System.Linq;
using LeashMe.Example;
using UnityEngine;
using Xunit;
using static LeashMe.Tests.Support;

namespace LeashMe.Tests
{
    public class PackSaddleTests
    {
        /// <summary>
        /// Hash of the ZDO key under which the lox stores the id of the player who strapped the
        /// pack saddle on; 0 means no pack saddle.
        /// </summary>
        private static readonly int OwnerKey = "LeashMe_packOwner".GetStableHashCode();
        private static Player Player => Support.Player;
        private static long Me => Game.instance.GetPlayerProfile().GetPlayerID();

        /// <summary>
        /// Spawns 3 m in front of the player so UseItem and Interact are in reach; the tamed flag
        /// and the prefab vary for the refusal cases.
        /// </summary>
        private static Tameable Lox(bool tamed = true, string prefab = "Lox") =>
            Spawn(prefab, Player.transform.position + Player.transform.forward * 3f, tamed).GetComponent<Tameable>();

        private static long Owner(Tameable lox) => lox.m_nview.GetZDO().GetLong(OwnerKey);

        /// <summary>A tamed lox ahead with the pack saddle strapped on by the player, one frame later.</summary>
        private static Tameable Strapped()
        {
            Tameable lox = Lox();
            // Give puts the saddle in the player's inventory, and UseItem must accept it.
            Assert.True(lox.UseItem(Player, Give(PackSaddleItem.PrefabName)));
            // One frame lets the saddle's visual and cargo container appear.
            Host.Frame();
            return lox;
        }

        /// <summary>
        /// Single also asserts that the lox carries exactly one container.
        /// </summary>
        private static Container Cargo(Tameable lox) => lox.GetComponentsInChildren<Container>().Single();

        private static PackSaddleHover Hover(Tameable lox) => lox.GetComponentInChildren<PackSaddleHover>();

        private static void Fill(Container cargo, int count)
        {
            Inventory inventory = cargo.GetInventory();
            // Adds one wood per slot, from the current item count up to count, filling rows left
            // to right. With a width of 6, the eighth item goes to column 1 of row 1. It only ever
            // adds, so callers pass rising counts.
            for (int i = inventory.NrOfItems(); i < count; i++)
                inventory.AddItem(Item("Wood"), 1, i % inventory.GetWidth(), i / inventory.GetWidth(), false);
        }

        /// <summary>
        /// Drops stay in the scene after a test, so both the pack saddle items and the game's lox
        /// saddle items are removed.
        /// </summary>
        private static void RemoveDrops() => Remove(Instances(PackSaddleItem.PrefabName).Concat(Instances("SaddleLox")).ToArray());

        /// <summary>J7: strap on a tamed lox, hover and open the cargo, and on death the cargo drops in a crate with the saddle.</summary>
        [Fact]
        public void PackSaddleCarriesCargoAndDropsItOnDeath()
        {
            Host.Start();
            Inventory inventory = Player.GetInventory();
            ItemDrop.ItemData saddle = Give(PackSaddleItem.PrefabName);
            Tameable lox = Lox();
            GameObject crate = null;
            try
            {
                // Strapping consumes the saddle from the inventory and records the player as
                // owner.
                Assert.True(lox.UseItem(Player, saddle));
                Assert.Equal("Lox is ready to carry cargo.", LastMessage);
                Assert.DoesNotContain(saddle, inventory.GetAllItems());
                Assert.Equal(Me, Owner(lox));

                Host.Frame();
                Transform visual = lox.transform.Find("Visual/Armature/Spine/Mount/LeashMe_PackSaddle");
                Assert.True(visual.gameObject.activeInHierarchy);
                Container cargo = Cargo(lox);
                Assert.Equal("$leashme_packsaddle", cargo.m_name);
                // The cargo is a 6 by 4 container, 24 slots.
                Assert.Equal((6, 4), (cargo.m_width, cargo.m_height));

                PackSaddleHover hover = Hover(lox);
                // While the cargo is empty, the saddle's hover begins with the cargo's hover and
                // ends with the remove hint.
                Assert.StartsWith(cargo.GetHoverText(), hover.GetHoverText());
                Assert.EndsWith("$hud_saddle_remove", hover.GetHoverText());
                // Plain use by the owner opens the cargo.
                Assert.True(hover.Interact(Player, false, false));
                Assert.True(cargo.IsInUse());
                cargo.SetInUse(false);

                Fill(cargo, 2);
                // The drop point, taken before death while the lox still stands there.
                Vector3 offset = lox.transform.TransformPoint(lox.m_dropSaddleOffset);
                // Damage of float.MaxValue kills the lox outright.
                lox.m_character.Damage(float.MaxValue);
                Host.Frame();
                // One frame after death a single crate stands at the saddle drop point holding
                // both wood items, and one pack saddle item is dropped as well.
                crate = Instances("LeashMe_CargoCrate").Single();
                Assert.Equal(offset, crate.transform.position);
                Assert.Equal(2, crate.GetComponent<Container>().GetInventory().CountItems("$item_wood"));
                Assert.Single(Instances(PackSaddleItem.PrefabName));
            }
            finally
            {
                Remove(lox.gameObject, crate);
                RemoveDrops();
            }
        }

        [Fact]
        public void OnlyTheOwnerOpensTheCargo()
        {
            Host.Start();
            Tameable lox = Strapped();
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            long me = profile.m_playerID;
            try
            {
                Container cargo = Cargo(lox);
                // Only the owner's id passes; another id and 0 are refused.
                Assert.True(cargo.CheckAccess(me));
                Assert.False(cargo.CheckAccess(me + 1));
                Assert.False(cargo.CheckAccess(0L));

                // Poses as another player by changing the profile id, which finally restores.
                profile.m_playerID = me + 1;
                PackSaddleHover hover = Hover(lox);
                // For a non-owner the saddle's hover is just the lox's hover, and use pets the lox
                // instead of opening the cargo.
                Assert.Equal(lox.GetHoverText(), hover.GetHoverText());
                Assert.True(hover.Interact(Player, false, false));
                // The petting message is the one before the newest.
                Assert.Equal("Lox $hud_tamelove", MessageHud.instance.m_messages[^2]);
                Assert.False(cargo.IsInUse());
            }
            finally
            {
                profile.m_playerID = me;
                Remove(lox.gameObject);
            }
        }

        [Fact]
        public void SaddleComesOffOnlyWithEmptyCargo()
        {
            Host.Start();
            Tameable lox = Strapped();
            try
            {
                PackSaddleHover hover = Hover(lox);
                Container cargo = Cargo(lox);
                // With one item in the cargo the remove hint is gone and the alternate use is
                // refused, keeping the owner.
                Fill(cargo, 1);
                Assert.DoesNotContain("$hud_saddle_remove", hover.GetHoverText());
                Assert.False(hover.Interact(Player, false, true));
                Assert.Equal(Me, Owner(lox));

                cargo.GetInventory().RemoveAll();
                Vector3 offset = lox.transform.TransformPoint(lox.m_dropSaddleOffset);
                // Once the cargo is empty, the alternate use removes the saddle: the owner key
                // goes back to 0 and the hover component is deactivated.
                Assert.True(hover.Interact(Player, false, true));
                Host.Frame();
                Assert.Equal(0L, Owner(lox));
                Assert.False(hover.gameObject.activeInHierarchy);
                GameObject drop = Instances(PackSaddleItem.PrefabName).Single();
                Assert.Equal(offset, drop.transform.position);
                Vector3 velocity = drop.GetComponent<Rigidbody>().linearVelocity;
                // The dropped saddle starts at the drop point and is thrown upward, toward the
                // player's side of the lox.
                Assert.True(velocity.y > 0f && Vector3.Dot(velocity, Player.transform.position - lox.transform.position) > 0f);
            }
            finally
            {
                Remove(lox.gameObject);
                RemoveDrops();
            }
        }

        [Fact]
        public void LowerBagsAndBedrollShowAsTheCargoFills()
        {
            Host.Start();
            Tameable lox = Strapped();
            try
            {
                Transform pack = lox.transform.Find("Visual/Armature/Spine/Mount/LeashMe_PackSaddle");
                bool Shown(string part) => pack.GetComponentsInChildren<Transform>(true).Single(t => t.name == part).gameObject.activeSelf;
                // 24 slots: any item shows the bedroll, more than 12 the left bag, more than 18 the right one.
                foreach ((int items, bool bedroll, bool left, bool right) in new[]
                         { (0, false, false, false), (1, true, false, false), (12, true, false, false), (13, true, true, false), (18, true, true, false), (19, true, true, true) })
                {
                    // Fill only adds, so each ascending count builds on the items left by the
                    // previous row of the table.
                    Fill(Cargo(lox), items);
                    Assert.Equal((bedroll, left, right), (Shown("Cargo_Bedroll"), Shown("Cargo_Left_Bottom"), Shown("Cargo_Right_Bottom")));
                }
            }
            finally
            {
                Remove(lox.gameObject);
            }
        }

        [Fact]
        public void PackAndVanillaSaddlesExcludeEachOther()
        {
            Host.Start();
            Inventory inventory = Player.GetInventory();
            Tameable packed = Strapped();
            Tameable saddled = Lox(), wild = Lox(false), boar = Lox(true, "Boar");
            ItemDrop.ItemData vanilla = Give("SaddleLox"), pack = Give(PackSaddleItem.PrefabName);
            try
            {
                // The vanilla saddle on a pack-saddled lox is handled, so UseItem returns true,
                // but it only reports that a saddle is already on; a direct AddSaddle call has no
                // effect either.
                Assert.True(packed.UseItem(Player, vanilla));
                Assert.Equal("Lox $hud_saddle_already", LastMessage);
                packed.m_nview.InvokeRPC("AddSaddle");
                Assert.False(packed.HaveSaddle());

                saddled.m_nview.InvokeRPC("AddSaddle");
                // The same refusal holds the other way round, and no owner is recorded.
                Assert.True(saddled.UseItem(Player, pack));
                Assert.Equal("Lox $hud_saddle_already", LastMessage);
                Assert.Equal(0L, Owner(saddled));

                // An untamed lox and a boar refuse the pack saddle outright; both saddles remain
                // in the inventory until finally removes them.
                Assert.False(wild.UseItem(Player, pack));
                Assert.False(boar.UseItem(Player, pack));
                Assert.Equal(0L, Owner(wild));
                Assert.Contains(vanilla, inventory.GetAllItems());
                Assert.Contains(pack, inventory.GetAllItems());
            }
            finally
            {
                inventory.RemoveItem(vanilla);
                inventory.RemoveItem(pack);
                Remove(packed.gameObject, saddled.gameObject, wild.gameObject, boar.gameObject);
            }
        }

        [Fact]
        public void WithALeashTheSaddleLeadsToTheLeash()
        {
            Host.Start();
            Tameable lox = Lox();
            ItemDrop.ItemData leash = Give(LeashItem.PrefabName, 3);
            try
            {
                // Puts on a vanilla saddle through its RPC, then advances one frame.
                lox.m_nview.InvokeRPC("AddSaddle");
                Host.Frame();
                // With a leash equipped, the saddle hover adds a Leash line after the lox's own
                // hover, and plain use leashes the lox to the player.
                Player.EquipItem(leash);
                Sadle sadle = lox.m_saddle;
                Assert.StartsWith(lox.GetHoverText(), sadle.GetHoverText());
                Assert.Contains("] Leash", sadle.GetHoverText());
                Assert.True(sadle.Interact(Player, false, false));
                Assert.Equal(Player.GetZDOID(), LeashLink.GetHolder(lox));
                // The alternate use still removes the vanilla saddle and drops one SaddleLox item.
                Assert.True(sadle.Interact(Player, false, true));
                Assert.False(lox.HaveSaddle());
                Assert.Single(Instances("SaddleLox"));
            }
            finally
            {
                // Releases every leash held locally, so the leash does not outlive the test.
                LocalLeash.ReleaseAll();
                Player.UnequipItem(leash);
                Player.GetInventory().RemoveItem(leash);
                Remove(lox.gameObject);
                RemoveDrops();
            }
        }
    }
}
