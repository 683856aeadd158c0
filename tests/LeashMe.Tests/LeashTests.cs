/*
 * Tests leashing through the test host. Each test equips a leash of some quality, leads or tames
 * animals, then checks the holder ZDOID, the follow target, hover texts and HUD messages. Player
 * moves are checked through what SetControls leaves in m_moveDir and through dodges, which shows
 * the distance limits acting on the player. The constructor starts the host for each new test
 * instance, and Dispose removes animals and posts and resets the player. Time advances only
 * through Host.Run and Host.Frame, so release and message windows depend on the exact seconds run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LeashMe.Example;
using UnityEngine;
using Xunit;
using static LeashMe.Tests.Support;
using AnimationState = ItemDrop.ItemData.AnimationState;

namespace LeashMe.Tests
{
    public class LeashTests : IDisposable
    {
        /// <summary>
        /// West is -x and North is +z. NorthEast is normalized, so it compares to other unit
        /// directions.
        /// </summary>
        private static readonly Vector3 West = Vector3.left, North = Vector3.forward, NorthEast = new Vector3(1f, 0f, 1f).normalized;
        private static Player Player => Support.Player;

        public LeashTests() => Host.Start();

        public void Dispose()
        {
            RemoveAnimalsAndPosts();
            ResetPlayer();
        }

        /// <summary>
        /// With tamed false the animal is wild, which the wild boar and the wolf cases rely on.
        /// </summary>
        private static Tameable Tame(string prefab, Vector3 pos, bool tamed = true) => Spawn(prefab, pos, tamed).GetComponent<Tameable>();

        /// <summary>A second player (not the local one) with a leash in hand.</summary>
        private static Player Other()
        {
            Player other = Spawn("Player", new Vector3(5f, 0f, 0f)).GetComponent<Player>();
            other.SetPlayerID(2L, "Other");
            // Quality 3 lets this player hold every species in these tests.
            ItemDrop.ItemData leash = Item(LeashItem.PrefabName, 3);
            other.GetInventory().AddItem(leash);
            other.EquipItem(leash);
            return other;
        }

        /// <summary>
        /// The result is the direction left after the leash limits, not the input given.
        /// </summary>
        private static Vector3 Move(Vector3 dir)
        {
            Player.SetControls(dir);
            return Player.m_moveDir;
        }

        /// <summary>
        /// Limited moves can be shorter than one, so only the direction is compared. For example,
        /// NorthEast with its east part removed is (0, 0, 0.707), which normalizes to North.
        /// </summary>
        private static void AssertDirection(Vector3 expected, Vector3 actual) => AssertNear(expected, actual.normalized);

        /// <summary>Keeps the player this far east of the tame for up to the time, until the leash is dropped.</summary>
        private static void KeepAway(Tameable tame, float distance, float seconds)
        {
            for (float t = 0f; t < seconds && !Holder(tame).IsNone(); t += Host.FrameTime)
            {
                Player.transform.position = tame.transform.position + Vector3.right * distance;
                Host.Frame();
            }
            // One more frame runs after the loop, so the following asserts see a frame past the
            // release or past the time limit.
            Host.Frame();
        }

        /// <summary>J3: hover prompts, leash and unleash by use, the game's own use without a leash, the limit of five.</summary>
        [Fact]
        public void LeashAndUnleashByUse()
        {
            EquipLeash(1);
            Tameable boar = Tame("Boar", new Vector3(0f, 0f, 3f));
            string hover = boar.GetHoverText();
            Assert.StartsWith("Boar ( $hud_tame, $hud_tamehappy )\n", hover);
            Assert.EndsWith("] Leash", hover);

            // A use with the second flag set is refused and leashes nothing.
            Assert.False(boar.Interact(Player, true, false));
            Assert.True(boar.Interact(Player, false, false));
            // The holder is read one frame after the use.
            Host.Frame();
            Assert.Equal(Player.GetZDOID(), Holder(boar));
            Assert.Equal(Player.gameObject, boar.m_monsterAI.GetFollowTarget());
            // The follow key holds the holder's player name.
            Assert.Equal(Player.GetPlayerName(), boar.m_nview.GetZDO().GetString(ZDOVars.s_follow));
            Assert.EndsWith("] Unleash", boar.GetHoverText());
            // Prompts follow the language, so the German strings are checked here.
            Localization.instance.SetupLanguage("German");
            Assert.EndsWith("] Ableinen", boar.GetHoverText());
            Assert.False(boar.Interact(Player, true, false));
            Assert.Equal(Player.GetZDOID(), Holder(boar));

            Assert.True(boar.Interact(Player, false, false));
            Host.Frame();
            Assert.True(Holder(boar).IsNone());
            Assert.Null(boar.m_monsterAI.GetFollowTarget());
            Assert.Equal("", boar.m_nview.GetZDO().GetString(ZDOVars.s_follow));
            Assert.EndsWith("] Anleinen", boar.GetHoverText());

            Tameable wild = Tame("Boar", new Vector3(2f, 0f, 3f), false);
            // A wild boar shows only its localized name and takes no leash.
            Assert.Equal("Wildschwein", wild.GetHoverText());
            Assert.False(wild.Interact(Player, false, false));

            Tameable followsOther = Tame("Boar", new Vector3(-2f, 0f, 3f));
            // An animal that follows another player by name refuses the leash and gets no prompt.
            followsOther.m_nview.GetZDO().Set(ZDOVars.s_follow, "Other");
            Assert.False(followsOther.Interact(Player, false, false));
            Assert.EndsWith("$hud_tamehappy )", followsOther.GetHoverText());
            Assert.True(Holder(followsOther).IsNone());

            Tameable[] five = Enumerable.Range(0, 5).Select(i => Lead("Boar", new Vector3(i, 0f, -3f))).ToArray();
            Localization.instance.SetupLanguage("English");
            // Five led boars fill the limit, so this sixth is refused with a message and left
            // free.
            Assert.False(boar.Interact(Player, false, false));
            Assert.Equal("You can't lead more than 5 animals.", LastMessage);
            Host.Frame();
            Assert.True(Holder(boar).IsNone());
            Assert.All(five, b => Assert.Equal(Player.GetZDOID(), Holder(b)));

            Player.UnequipItem(Player.m_leftItem);
            Host.Frame();
            // Without a leash in hand, the game's pet and follow prompt shows. The use makes the
            // boar follow with no holder.
            Assert.EndsWith("$hud_pet / $hud_follow", boar.GetHoverText());
            Assert.True(boar.Interact(Player, false, false));
            Assert.True(Holder(boar).IsNone());
            Assert.Equal(Player.gameObject, boar.m_monsterAI.GetFollowTarget());
        }

        /// <summary>Boar and hen take a leash of level 1, the wolf 2, the lox and species not listed 3.</summary>
        [Fact]
        public void LeashStrengthPerSpeciesAndLevel()
        {
            var needs = new Dictionary<string, int> { ["Boar"] = 1, ["Hen"] = 1, ["Wolf"] = 2, ["Lox"] = 3, ["Asksvin"] = 3 };
            for (int quality = 1; quality <= 3; quality++)
            {
                EquipLeash(quality);
                foreach ((string prefab, int level) in needs)
                {
                    Tameable tame = Tame(prefab, new Vector3(0f, 0f, 4f));
                    // A leash works when its quality is at least the species' level. For example,
                    // quality 2 takes a wolf (2) but not a lox (3), so it shows the message and
                    // the use returns false.
                    bool strong = quality >= level;
                    Assert.EndsWith(strong ? "] Leash" : "\nThis animal needs a stronger leash", tame.GetHoverText());
                    Assert.Equal(strong, tame.Interact(Player, false, false));
                    Host.Frame();
                    Assert.Equal(strong, Holder(tame) == Player.GetZDOID());
                    // Each animal is removed after its check, and ResetPlayer clears the leash
                    // before the next quality.
                    Remove(tame.gameObject);
                }
                ResetPlayer();
            }
        }

        /// <summary>J4: the soft limit holds walking and dodging away; the hard limit, putting the leash away, death and hiding release.</summary>
        [Fact]
        public void LeashLimitsAndReleases()
        {
            // Running 4.1 s first puts the clock past the 4 s merge window, so the first loss here
            // is reported alone.
            Host.Run(4.1f);
            EquipLeash(3);
            Tameable boar = Lead("Boar", new Vector3(-13f, 0f, 0f));
            // With the boar 13 m west, moving east is cancelled and North is untouched. NorthEast
            // keeps only its north part, and moving West toward the boar stays free.
            Assert.Equal(Vector3.zero, Move(Vector3.right));
            Assert.Equal(North, Move(North));
            AssertDirection(North, Move(NorthEast));
            Assert.Equal(West, Move(West));
            Move(Vector3.zero);
            Player.Dodge(Vector3.right);
            // A dodge straight away from the boar never starts. One to the north-east is queued
            // with its east part removed.
            Assert.False(Player.InDodge());
            Player.Dodge(NorthEast);
            AssertDirection(North, Player.m_queuedDodgeDir);
            Host.Run(0.6f);

            KeepAway(boar, 19f, 1.1f);
            Assert.True(Holder(boar).IsNone());
            Assert.Equal("Boar is no longer leashed.", LastMessage);
            Tameable lox = Lead("Lox", new Vector3(0f, 0f, 4f));
            // The lox is kept at 29 m and released at 31 m. It is lost well within 4 s of the
            // boar, so the message counts 2 animals.
            KeepAway(lox, 29f, 1.1f);
            Assert.Equal(Player.GetZDOID(), Holder(lox));
            KeepAway(lox, 31f, 1.1f);
            Assert.True(Holder(lox).IsNone());
            Assert.Equal("2 animals are no longer leashed.", LastMessage);

            // Putting the leash away, taking 1000 damage and pressing Hide each free both led
            // animals, and each case starts from a reset player.
            foreach (Action release in new Action[] { () => Player.UnequipItem(Player.m_leftItem), () => Player.Damage(1000f), () => ZInput.PressButton("Hide") })
            {
                ResetPlayer();
                EquipLeash(1);
                Tameable[] tames = { Lead("Boar", new Vector3(0f, 0f, 3f)), Lead("Hen", new Vector3(1f, 0f, 3f)) };
                release();
                Host.Frame();
                Assert.All(tames, t => Assert.True(Holder(t).IsNone()));
            }
            // Hide leaves the leash as the hidden left item.
            Assert.NotNull(Player.m_hiddenLeftItem);

            ResetPlayer();
            ItemDrop.ItemData leash = EquipLeash(1);
            boar = Lead("Boar", new Vector3(0f, 0f, 3f));
            // Hiding hand items during a dodge hides the leash at once and sets it as the back
            // item, yet the boar stays held. By 0.6 s the leash is back in the left hand.
            Player.Dodge(West);
            Player.HideHandItems();
            Assert.Same(leash, Player.m_hiddenLeftItem);
            Assert.Equal(LeashItem.PrefabHash, Player.m_nview.GetZDO().GetInt(ZDOVars.s_leftBackItem));
            Host.Run(0.3f);
            Assert.Same(leash, Player.m_hiddenLeftItem);
            Assert.Equal(Player.GetZDOID(), Holder(boar));
            Host.Run(0.3f);
            Assert.Same(leash, Player.m_leftItem);
            Assert.Equal(Player.GetZDOID(), Holder(boar));
        }

        /// <summary>Only the part of a move away from an animal 12 m or more off is taken out, for every such animal.</summary>
        [Fact]
        public void MoveLimitDirections()
        {
            EquipLeash(1);
            Lead("Boar", new Vector3(-13f, 0f, 0f));
            Lead("Boar", new Vector3(0f, 0f, -13f));
            Lead("Boar", new Vector3(0f, 0f, 11f));
            // Boars 13 m west and 13 m south take out both parts of NorthEast, so nothing is left.
            // The boar 11 m north is under 12 m and limits nothing.
            Assert.Equal(Vector3.zero, Move(NorthEast));
            AssertDirection(West, Move(new Vector3(-1f, 0f, 1f)));
            // Only the east part is removed, because the move is away from the west boar.
            AssertDirection(Vector3.back, Move(new Vector3(1f, 0f, -1f)));
            // South-west moves away only from the near north boar, so it passes whole and is not
            // normalized.
            Assert.Equal(Vector3.back + West, Move(Vector3.back + West));
            Player.Dodge(NorthEast);
            Assert.False(Player.InDodge());
        }

        /// <summary>Each loss less than 4 s after the last one adds to the count; a later loss starts over.</summary>
        [Fact]
        public void LostMessagesMerge()
        {
            Host.Run(4.1f);
            EquipLeash(1);
            // Each round leads an animal, loses it within about 1.1 s and then runs 2 s. Every gap
            // stays under 4 s, so the counts go 1, 2, 3.
            foreach ((string prefab, string message) in new[] { ("Boar", "Boar is no longer leashed."), ("Boar", "2 animals are no longer leashed."), ("Hen", "3 animals are no longer leashed.") })
            {
                KeepAway(Lead(prefab, Player.transform.position + North * 3f), 19f, 1.1f);
                Assert.Equal(message, LastMessage);
                Host.Run(2f);
            }
            // The extra 2.1 s on top of the last 2 s makes the gap at least 4.1 s, so the count
            // starts over at the hen.
            Host.Run(2.1f);
            KeepAway(Lead("Hen", Player.transform.position + North * 3f), 19f, 1.1f);
            Assert.Equal("Hen is no longer leashed.", LastMessage);
        }

        /// <summary>A holder who no longer holds the leash keeps the animal for 3 s of checks, not at the first.</summary>
        [Fact]
        public void GraceTimeBeforeRelease()
        {
            Player other = Other();
            Tameable boar = Tame("Boar", new Vector3(5f, 0f, 3f));
            // RequestLeash sets the holder at once, with no frame run.
            boar.GetComponent<LeashLink>().RequestLeash(other);
            Assert.Equal(other.GetZDOID(), Holder(boar));
            Assert.Equal(other.gameObject, boar.m_monsterAI.GetFollowTarget());
            other.UnequipItem(other.m_leftItem);
            // The leash is gone, yet at 2.9 s the other player still holds the boar. After 1.2 s
            // more, 4.1 s in all, it is released.
            Host.Run(2.9f);
            Assert.Equal(other.GetZDOID(), Holder(boar));
            Host.Run(1.2f);
            Assert.True(Holder(boar).IsNone());
        }

        /// <summary>J5: a leashed boar keeps close, never fights, takes commands only from its holder; the rope; the stance.</summary>
        [Fact]
        public void LeashedAnimalsFollowCloselyAndPeacefully()
        {
            ItemDrop.ItemData hammer = Give("Hammer");
            EquipLeash(1);
            // With only the leash equipped, the current weapon and the blocker are the same object
            // and the stance stays Unarmed. The hammer then takes the blocker and a one-handed
            // stance.
            Assert.Same(Player.GetCurrentWeapon(), Player.GetCurrentBlocker());
            Assert.Equal(AnimationState.Unarmed, Player.m_animationState);
            Player.EquipItem(hammer);
            Assert.Same(hammer, Player.GetCurrentBlocker());
            Assert.Equal(AnimationState.OneHanded, Player.m_animationState);
            Player.UnequipItem(hammer);

            Character wolf = Tame("Wolf", new Vector3(8f, 0f, 8f), false).m_character;
            Tameable free = Tame("Boar", new Vector3(5f, 0f, 8f));
            Tameable boar = Lead("Boar", new Vector3(0f, 0f, 3f));
            Host.Frame();
            // The wild wolf is targeted by the free tamed boar but never by the leashed one.
            Assert.Same(wolf, free.m_monsterAI.m_targetCreature);
            Assert.Null(boar.m_monsterAI.m_targetCreature);

            // With the player at the origin, the boar stands still at 3.6 m, walks at 6.6 m and
            // runs at 6.8 m.
            foreach ((float distance, bool moves, bool runs) in new[] { (3.6f, false, false), (6.6f, true, false), (6.8f, true, true) })
            {
                boar.transform.position = Vector3.forward * distance;
                Host.Frame();
                Assert.Equal(moves, boar.m_character.m_moveDir != Vector3.zero);
                Assert.Equal(runs, boar.m_character.m_run);
            }
            // A 5 m radius stops at 8 m and would run only beyond 11 m: the run distance stays at 10 m.
            boar.GetComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
            boar.transform.position = Vector3.forward * 10.5f;
            Host.Frame();
            Assert.True(boar.m_character.m_moveDir != Vector3.zero && boar.m_character.m_run);

            // A command from another player leaves the boar following its holder. The holder's
            // command does not turn following off.
            boar.Command(Other());
            Assert.Equal(Player.gameObject, boar.m_monsterAI.GetFollowTarget());
            boar.Command(Player);
            Assert.Equal(Player.gameObject, boar.m_monsterAI.GetFollowTarget());
            boar.m_monsterAI.SetFollowTarget(null);
            // After the follow target is cleared, the holder's command sets the player as the
            // target again.
            boar.Command(Player);
            Assert.Equal(Player.gameObject, boar.m_monsterAI.GetFollowTarget());

            LineRenderer line = boar.transform.Find("LeashMe_Line").GetComponent<LineRenderer>();
            foreach ((float distance, float sag) in new[] { (6.6f, 0.5f), (13f, 0f) })
            {
                // The boar is turned 180 degrees to face the player's side.
                boar.transform.SetPositionAndRotation(new Vector3(-0.35f, 0f, distance), Quaternion.Euler(0f, 180f, 0f));
                Host.Frame();
                Vector3 start = line.GetPosition(0), end = line.GetPosition(11);
                Assert.Equal(12, line.positionCount);
                Assert.True(line.enabled);
                AssertNear(Player.m_visEquipment.m_leftHand.position, start);
                AssertNear(boar.m_character.m_head.position, end);
                // Lerp at 5/11 is where index 5 would lie on a straight rope of twelve points. The
                // rope hangs 0.5 m below that at 6.6 m and is straight at 13 m.
                Assert.Equal(sag, Vector3.Lerp(start, end, 5f / 11f).y - line.GetPosition(5).y, 0.05f);
            }

            Assert.True(boar.Interact(Player, false, false));
            Host.Frame();
            // Unleashing turns the rope's line off.
            Assert.False(line.enabled);
        }
    }
}
