/*
 * Checks how leashed tamed animals follow the player through portals. The helpers spawn a linked
 * pair of portals and leash animals with a quality-3 leash. Each test then drives host frames
 * through a teleport and checks where each animal's ZDO ends up, who holds its leash and which hud
 * messages appeared. Every test ends in a finally with CleanUp. It waits for the teleport to end,
 * removes the animals and both portal prefabs, puts the leash away and asserts that no leash link
 * is left. That way the next test starts with the player at the origin and nothing leashed.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LeashMe.Example;
using UnityEngine;
using Xunit;
using static LeashMe.Tests.Support;

namespace LeashMe.Tests
{
    public class PortalTests
    {
        /// <summary>
        /// Compared word for word with Support's LastMessage whenever a portal refuses the
        /// teleport.
        /// </summary>
        private const string TooSmall = "This portal is too small for one of your leashed animals.";
        private static Player Player => Support.Player;
        /// <summary>
        /// Target of the linked portal and of the portal-less teleport, far enough away that the
        /// later distance checks over 18 m and 400 m tell arriving apart from staying behind.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(500f, 0f, 0f);

        /// <summary>A portal of the prefab 3 m ahead of the player, linked to one 500 m off.</summary>
        private static TeleportWorld Portal(string prefab)
        {
            // The near portal stands 3 m ahead along z, so Teleport can be called from where the
            // player stands; SetTarget links it to a second portal of the same prefab at Far.
            TeleportWorld near = Spawn(prefab, new Vector3(0f, 0f, 3f)).GetComponent<TeleportWorld>();
            near.SetTarget(Spawn(prefab, Far).GetComponent<TeleportWorld>());
            return near;
        }

        /// <summary>Tamed animals of the prefabs behind the player, each leashed by use with a quality-3 leash.</summary>
        private static Tameable[] Lead(params string[] prefabs)
        {
            // Interacting with the leash equipped is what leashes each animal, so the leash goes
            // in hand before the animals are spawned and the Interact calls are asserted to
            // succeed.
            Player.EquipItem(Give(LeashItem.PrefabName, 3));
            // The animals stand 3 m behind the player at x = 4i - 4, so indices 0, 1 and 2 stand
            // at x -4, 0 and 4.
            Tameable[] tames = prefabs.Select((p, i) => Spawn(p, new Vector3(4f * i - 4f, 0f, -3f), true).GetComponent<Tameable>()).ToArray();
            foreach (Tameable tame in tames)
                Assert.True(tame.Interact(Player, false, false));
            Host.Frame();
            return tames;
        }

        private static List<LeashLink> Links()
        {
            List<LeashLink> links = new List<LeashLink>();
            // GetLinks fills the list passed to it rather than returning one, so each call starts
            // from a fresh list.
            LocalLeash.GetLinks(links, true);
            return links;
        }

        /// <summary>
        /// After a jump the animal's old object is destroyed and a new one stands for the same ZDO,
        /// so arrivals are found through the ZDO's uid.
        /// </summary>
        private static GameObject InstanceOf(ZDO zdo) => ZNetScene.instance.FindInstance(zdo.m_uid);

        /// <summary>
        /// Expected landing spot of a ported animal: one metre plus its radius ahead along the
        /// rotation, raised one metre; for example the origin, the identity rotation and radius 0.5
        /// give (0, 1, 1.5).
        /// </summary>
        private static Vector3 InFront(Vector3 pos, Quaternion rot, float radius) => pos + rot * Vector3.forward * (1f + radius) + Vector3.up;

        private static void RunUntilLanded()
        {
            // Bounded at 300 frames so a teleport that never ends cannot hang the test; returns at
            // once when no teleport is running.
            for (int i = 0; i < 300 && Player.IsTeleporting(); i++)
                Host.Frame();
        }

        /// <summary>Ends the teleport, removes animals and portals, puts the leash away and the player back at the origin.</summary>
        private static void CleanUp(params string[] prefabs)
        {
            // The teleport must finish first, because landing moves the player to the target and
            // would undo the reset below.
            RunUntilLanded();
            Player.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Host.Frame();
            // Removes every instance of the given animal prefabs and of both portal prefabs, the
            // far target portals included.
            Remove(prefabs.Concat(new[] { "portal_wood", "portal_stone" }).SelectMany(Instances).ToArray());
            // The leash is the left-hand item; it is unequipped before it is taken out of the
            // inventory.
            ItemDrop.ItemData leash = Player.m_leftItem;
            Player.UnequipItem(leash);
            Player.GetInventory().RemoveItem(leash);
            Host.Frame();
            List<LeashLink> links = new List<LeashLink>();
            // With the leash put away no link may remain, which catches a link a test left behind
            // before the next test runs.
            LocalLeash.GetLinks(links, false);
            Assert.Empty(links);
        }

        /// <summary>J8: two leashed boars go through the wood portal, reappear at the target still leashed and land before the player.</summary>
        [Fact]
        public void LeashedBoarsTravelThroughThePortal()
        {
            TeleportWorld portal = Portal("portal_wood");
            Tameable[] boars = Lead("Boar", "Boar");
            // The ZDOs are kept because the Tameable objects are destroyed at the jump and
            // re-created at the target; the ZDO is what survives.
            ZDO[] zdos = boars.Select(b => b.m_nview.GetZDO()).ToArray();
            float radius = boars[0].m_character.GetRadius();
            // Messages already present are skipped at the end, so only this teleport's messages
            // are checked.
            int messages = MessageHud.instance.m_messages.Count;
            try
            {
                portal.Teleport(Player);
                Assert.True(Player.IsTeleporting());
                Vector3 target = Player.m_teleportTargetPos;
                Quaternion rotation = Player.m_teleportTargetRot;
                // About 1.9 s into the teleport, both boars must still exist at the source.
                Host.Run(1.9f);
                Assert.All(boars, b => Assert.True(b));
                // Frames are run until the first boar's object is gone. The asserts after it
                // require that this happens after the teleport timer passed 2 and that both boars
                // leave in the same frame.
                while (boars[0])
                    Host.Frame();
                Assert.True(Player.m_teleportTimer > 2f);
                Assert.All(boars, b => Assert.False(b));
                // At the jump each ZDO is moved straight to the landing spot in front of the
                // target, before the player gets there.
                Assert.All(zdos, z => Assert.Equal(InFront(target, rotation, radius), z.GetPosition()));

                // Half a second later the arrived boars have objects again. They are still over 18
                // m from the not yet landed player and are still held and linked by the player.
                Host.Run(0.5f);
                Tameable[] arrived = zdos.Select(z => InstanceOf(z).GetComponent<Tameable>()).ToArray();
                foreach (Tameable boar in arrived)
                {
                    Assert.True(Vector3.Distance(boar.transform.position, Player.transform.position) > 18f);
                    Assert.Equal(Player.GetZDOID(), LeashLink.GetHolder(boar));
                    Assert.Contains(boar.GetComponent<LeashLink>(), Links());
                }

                // Once the player lands exactly on the target, each boar stands at the InFront
                // spot, exactly two links remain and no "no longer leashed" message was shown.
                RunUntilLanded();
                Assert.Equal(target, Player.transform.position);
                foreach (Tameable boar in arrived)
                    Assert.Equal(InFront(target, rotation, radius), boar.transform.position);
                Assert.Equal(2, Links().Count);
                Assert.DoesNotContain(MessageHud.instance.m_messages.Skip(messages), m => m.Contains("no longer leashed"));
            }
            finally
            {
                CleanUp("Boar");
            }
        }

        /// <summary>
        /// Set by the Harmony postfix on Player.TeleportTo and reset to null before each teleport,
        /// so Assert.False also fails if TeleportTo was never reached.
        /// </summary>
        private static bool? s_teleportResult;

        /// <summary>
        /// Harmony passes the patched method's return value as __result; the postfix only records
        /// it.
        /// </summary>
        private static void TeleportResult(bool __result) => s_teleportResult = __result;

        /// <summary>The wood portal refuses a leashed lox, asksvin or moose, also while the lox's leash is pending; the stone portal takes a lox along.</summary>
        [Fact]
        public void OnlyTheWoodPortalRefusesLargeAnimals()
        {
            // Records what TeleportTo returns to the portal's Teleport.
            Harmony harmony = new Harmony(nameof(PortalTests));
            // Patched under this test's own Harmony id so the finally removes exactly this patch.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.TeleportTo)), postfix: new HarmonyMethod(typeof(PortalTests), nameof(TeleportResult)));
            try
            {
                // Each large animal gets its own wood portal and leash, and CleanUp removes them
                // before the next one.
                foreach (string large in new[] { "Lox", "Asksvin", "Moose" })
                {
                    TeleportWorld wood = Portal("portal_wood");
                    Lead(large);
                    Assert.Single(Links());
                    s_teleportResult = null;
                    wood.Teleport(Player);
                    // TeleportTo returned false, no teleport started and the too-small text was
                    // the last message.
                    Assert.False(s_teleportResult);
                    Assert.False(Player.IsTeleporting());
                    Assert.Equal(TooSmall, LastMessage);
                    CleanUp(large);
                }

                TeleportWorld portal = Portal("portal_wood");
                Player.EquipItem(Give(LeashItem.PrefabName, 3));
                // This lox's ZDO is given to another peer id (ours plus one) before it is leashed.
                Tameable pending = Spawn("Lox", new Vector3(0f, 0f, -4f), true).GetComponent<Tameable>();
                pending.m_nview.GetZDO().SetOwner(ZNet.GetUID() + 1);
                // Interact still succeeds, yet after a frame no link is listed, so the leash is
                // pending; the wood portal must refuse it all the same.
                Assert.True(pending.Interact(Player, false, false));
                Host.Frame();
                Assert.Empty(Links());
                // Earlier messages are cleared, so LastMessage can only come from this teleport.
                MessageHud.instance.m_messages.Clear();
                s_teleportResult = null;
                portal.Teleport(Player);
                Assert.False(s_teleportResult);
                Assert.False(Player.IsTeleporting());
                Assert.Equal(TooSmall, LastMessage);
            }
            finally
            {
                // The patch is removed and the large animals cleaned up before the stone-portal
                // part, which runs unpatched.
                harmony.UnpatchAll(harmony.Id);
                CleanUp("Lox", "Asksvin", "Moose");
            }

            // The stone portal takes a leashed lox along: after landing, the lox stands in front
            // of the player and is still held by the player.
            TeleportWorld stone = Portal("portal_stone");
            Tameable lox = Lead("Lox")[0];
            ZDO zdo = lox.m_nview.GetZDO();
            try
            {
                stone.Teleport(Player);
                Assert.True(Player.IsTeleporting());
                RunUntilLanded();
                Tameable arrived = InstanceOf(zdo).GetComponent<Tameable>();
                Assert.False(lox);
                // The landing spot is computed from where the player actually landed and is
                // facing.
                Assert.Equal(InFront(Player.transform.position, Player.transform.rotation, arrived.m_character.GetRadius()), arrived.transform.position);
                Assert.Equal(Player.GetZDOID(), LeashLink.GetHolder(arrived));
            }
            finally
            {
                CleanUp("Lox");
            }
        }

        /// <summary>At the jump an animal another peer owns is dropped and reported lost; the owned one travels.</summary>
        [Fact]
        public void AnimalsOwnedElsewhereAreLostAtTheJump()
        {
            TeleportWorld portal = Portal("portal_wood");
            // A loss of an earlier test more than 4 s ago is not merged into this one's message.
            Host.Run(4.1f);
            Tameable[] boars = Lead("Boar", "Boar");
            ZDO owned = boars[0].m_nview.GetZDO();
            // The second boar's ZDO is given to another peer id, so at the jump it stays where it
            // was and drops out of the links while the owned boar travels.
            boars[1].m_nview.GetZDO().SetOwner(ZNet.GetUID() + 1);
            int messages = MessageHud.instance.m_messages.Count;
            try
            {
                portal.Teleport(Player);
                RunUntilLanded();
                Assert.False(boars[0]);
                Assert.Equal(Player.GetZDOID(), LeashLink.GetHolder(InstanceOf(owned).GetComponent<Tameable>()));
                Assert.True(boars[1]);
                Assert.Single(Links());
                // Exactly one loss message is expected, naming the species.
                Assert.Equal(new[] { "Boar is no longer leashed." }, MessageHud.instance.m_messages.Skip(messages));
            }
            finally
            {
                CleanUp("Boar");
                // Lets the lost message count expire.
                Host.Run(4f);
            }
        }

        /// <summary>A teleport not through a portal leaves the leashed animals where they are.</summary>
        [Fact]
        public void TeleportWithoutPortalMovesNoAnimal()
        {
            Tameable boar = Lead("Boar")[0];
            try
            {
                // TeleportTo is called directly, not through a portal; the boar must stay more
                // than 400 m from Far, back where it was leashed.
                Assert.True(Player.TeleportTo(Far, Quaternion.identity, true));
                RunUntilLanded();
                Assert.Equal(Far, Player.transform.position);
                Assert.True(boar);
                Assert.True(Vector3.Distance(boar.transform.position, Far) > 400f);
            }
            finally
            {
                CleanUp("Boar");
            }
        }
    }
}
