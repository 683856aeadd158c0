/*
 * Tests hitching posts through the shared test host. Each test builds posts, equips a leash and
 * leads tamed animals with the Support helpers, then uses the post and checks each animal's
 * holder, its post id and its follow target. xUnit makes a new instance for every Fact, so the
 * constructor starts the host before each test and Dispose clears animals, posts and the player
 * after it. Time passes only through Host.Run and Host.Frame, so every delay the asserts check
 * depends on how much is run between them.
 */
using System;
using System.Linq;
using LeashMe.Example;
using UnityEngine;
using Xunit;
using static LeashMe.Tests.Support;

namespace LeashMe.Tests
{
    public class HitchingPostTests : IDisposable
    {
        /// <summary>
        /// Hover suffix the tests expect once at least one animal is tied to the post: the
        /// alternate-place and use keys that untie.
        /// </summary>
        private const string Untie = "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Untie all";
        private static Player Player => Support.Player;

        public HitchingPostTests() => Host.Start();

        public void Dispose()
        {
            RemoveAnimalsAndPosts();
            ResetPlayer();
        }

        /// <summary>A post built as the game builds a piece, one second later.</summary>
        private static HitchingPost Build(string prefab, Vector3 pos)
        {
            HitchingPost post = Spawn(prefab, pos).GetComponent<HitchingPost>();
            Host.Run(1f);
            return post;
        }

        /// <summary>
        /// A post id of 0 means the animal is tied to no post, as the release asserts compare it
        /// with 0L.
        /// </summary>
        private static long PostOf(Tameable tame) => LeashLink.GetPost(tame.m_nview);

        /// <summary>
        /// A tied animal must have no holder, carry the post's Id and follow the post's own object.
        /// All three are checked for every animal given, and an empty list passes.
        /// </summary>
        private static void AssertTied(HitchingPost post, params Tameable[] tames) => Assert.All(tames, t =>
        {
            Assert.True(Holder(t).IsNone());
            Assert.Equal(post.Id, PostOf(t));
            Assert.Equal(post.gameObject, t.m_monsterAI.GetFollowTarget());
        });

        /// <summary>J6: a weak post ties both led boars by use, shows its wrap and ropes, and hands them back on alternate use.</summary>
        [Fact]
        public void TieAndUntieAtAPost()
        {
            HitchingPost post = Build("LeashMe_HitchingPost", new Vector3(5f, 0f, 0f));
            // The id must be set within the build second, since 0 is kept for "no post".
            Assert.NotEqual(0L, post.Id);
            Assert.Equal("Weak Hitching Post", post.GetHoverText());
            // With no leash and nothing led, the post does nothing and the use reports false.
            Assert.False(post.Interact(Player, false, false));

            EquipLeash(1);
            Tameable[] boars = { Lead("Boar", new Vector3(-1f, 0f, 3f)), Lead("Boar", new Vector3(1f, 0f, 3f)) };
            Assert.Equal("Weak Hitching Post\n[<color=yellow><b>$KEY_Use</b></color>] Tie up", post.GetHoverText());
            // The count is taken here so that the later check proves a full tie of both boars
            // posts no HUD message, even a second later.
            int messages = MessageHud.instance.m_messages.Count;
            Assert.True(post.Interact(Player, false, false));
            AssertTied(post, boars);
            Host.Run(1f);
            Assert.Equal(messages, MessageHud.instance.m_messages.Count);
            Assert.True(post.transform.Find("leatherwrap").gameObject.activeSelf);
            // The rope point sits 0.674 above the post's own position.
            Assert.Equal(post.transform.position + Vector3.up * 0.674f, post.RopePoint);
            foreach (Tameable boar in boars)
            {
                // Each rope runs from the post's rope point at index 0 to the boar's head at index
                // 11, the last of its twelve points.
                LineRenderer line = boar.GetComponentInChildren<LineRenderer>();
                AssertNear(post.RopePoint, line.GetPosition(0));
                AssertNear(boar.m_character.m_head.position, line.GetPosition(11));
            }
            Assert.Equal("Weak Hitching Post" + Untie, post.GetHoverText());

            // Setting the third flag unties all, and every animal tied here goes back to the
            // player as holder.
            Assert.True(post.Interact(Player, false, true));
            Host.Run(1f);
            Assert.All(boars, b => Assert.Equal(Player.GetZDOID(), Holder(b)));
            Assert.All(boars, b => Assert.Equal(Player.gameObject, b.m_monsterAI.GetFollowTarget()));
            Assert.False(post.transform.Find("leatherwrap").gameObject.activeSelf);
        }

        /// <summary>Misfits are told ahead of the lack of room, too weak ahead of too far; on untying, the limit ahead of a weak leash.</summary>
        [Fact]
        public void ReasonsWhenAnimalsAreNotTied()
        {
            HitchingPost weak = Build("LeashMe_HitchingPost", new Vector3(5f, 0f, 0f));
            HitchingPost strong = Build("LeashMe_HitchingPostBlackMetal", new Vector3(-5f, 0f, 0f));
            EquipLeash(3);
            // A level 3 leash lets the lox be led, but the weak post refuses it. The boar is still
            // tied, and the lox stays with the player.
            Tameable lox = Lead("Lox", new Vector3(0f, 0f, 4f)), boar = Lead("Boar", new Vector3(0f, 0f, 2f));
            Assert.True(weak.Interact(Player, false, false));
            Assert.Equal("Lox needs a stronger hitching post", LastMessage);
            Assert.Equal(Player.GetZDOID(), Holder(lox));
            AssertTied(weak, boar);

            Tameable lox2 = Lead("Lox", new Vector3(0f, 0f, -4f)), far = Lead("Boar", new Vector3(0f, 0f, 2f));
            // The boar is moved to x = 24, which is 24 - 5 = 19 m from the weak post. The hover
            // and the message still name only the two loxes, because misfits are reported first.
            far.transform.position = new Vector3(24f, 0f, 0f);
            Assert.EndsWith("\n2 animals need a stronger hitching post" + Untie, weak.GetHoverText());
            weak.Interact(Player, false, false);
            Assert.Equal("2 animals need a stronger hitching post", LastMessage);
            // At x = -24 it is -5 - (-24) = 19 m from the strong post, which fits it. So the
            // too-far message appears, while both loxes are tied.
            far.transform.position = new Vector3(-24f, 0f, 0f);
            strong.Interact(Player, false, false);
            Assert.Equal("Boar is too far away to be hitched to the post", LastMessage);
            AssertTied(strong, lox, lox2);

            HitchingPost silver = Build("LeashMe_HitchingPostSilver", new Vector3(0f, 0f, 5f));
            ResetPlayer();
            EquipLeash(2);
            // A level 2 leash covers the wolf, so the silver post takes both animals.
            Tameable wolf = Lead("Wolf", new Vector3(0f, 0f, 3f)), boar2 = Lead("Boar", new Vector3(1f, 0f, 3f));
            silver.Interact(Player, false, false);
            AssertTied(silver, wolf, boar2);
            ResetPlayer();
            EquipLeash(1);
            for (int i = 0; i < 5; i++)
                Lead("Hen", new Vector3(i, 0f, -3f));
            // With five hens led, the limit message wins over the wolf's need for a stronger
            // leash. Nothing is untied, yet the use still reports true.
            Assert.True(silver.Interact(Player, false, true));
            Assert.Equal("You can't lead more than 5 animals.", LastMessage);
            AssertTied(silver, wolf, boar2);
            ResetPlayer();
            EquipLeash(1);
            // With a level 1 leash and nothing led, only the boar comes back, and the wolf stays
            // tied with the weak-leash message.
            silver.Interact(Player, false, true);
            Assert.Equal("This animal needs a stronger leash", LastMessage);
            AssertTied(silver, wolf);
            Assert.Equal(Player.GetZDOID(), Holder(boar2));
        }

        /// <summary>A post takes five: with four tied and three fitting, one is tied and two have no room.</summary>
        [Fact]
        public void RoomForFiveAnimals()
        {
            HitchingPost post = Build("LeashMe_HitchingPost", new Vector3(5f, 0f, 0f));
            EquipLeash(1);
            Tameable[] four = Enumerable.Range(0, 4).Select(i => Lead("Boar", new Vector3(i - 2f, 0f, 3f))).ToArray();
            // Four of the post's five places are taken here.
            post.Interact(Player, false, false);
            AssertTied(post, four);
            Tameable[] three = Enumerable.Range(0, 3).Select(i => Lead("Boar", new Vector3(i - 1f, 0f, -3f))).ToArray();
            post.Interact(Player, false, false);
            Assert.Equal("There was no room for 2 animals", LastMessage);
            // Exactly one of the three gets the last place, and the other two stay led.
            Assert.Single(three, t => PostOf(t) == post.Id);
            Host.Frame();
            // Using one of the still-led boars unleashes it, so only one led animal is left to
            // report.
            three.First(t => PostOf(t) == 0).Interact(Player, false, false);
            post.Interact(Player, false, false);
            // The message is singular for one animal.
            Assert.Equal("There was no room for 1 animal", LastMessage);
        }

        /// <summary>A tied animal ignores commands; it is freed 19 m from its post, and 3 s after the post is gone.</summary>
        [Fact]
        public void TiedAnimalsAreReleased()
        {
            HitchingPost post = Build("LeashMe_HitchingPost", new Vector3(5f, 0f, 0f));
            EquipLeash(1);
            Tameable boar = Lead("Boar", new Vector3(3f, 0f, 3f)), other = Lead("Boar", new Vector3(3f, 0f, -3f));
            post.Interact(Player, false, false);
            // A command from the player does not take the tied boar off its post.
            boar.Command(Player);
            AssertTied(post, boar, other);
            ResetPlayer();
            // After ResetPlayer the boar's own use still reports true, but it stays tied.
            Assert.True(boar.Interact(Player, false, false));
            AssertTied(post, boar, other);

            // The boar is set back to 19 m every frame. The loop ends as soon as it is freed, or
            // after about 1.1 s.
            for (float t = 0f; t < 1.1f && PostOf(boar) != 0; t += Host.FrameTime)
            {
                boar.transform.position = post.transform.position + Vector3.forward * 19f;
                Host.Frame();
            }
            Assert.Equal(0L, PostOf(boar));
            Assert.Null(boar.m_monsterAI.GetFollowTarget());

            ZNetScene.instance.Destroy(post.gameObject);
            // At 2.9 s the other boar is still tied. After 1.2 s more, 4.1 s in all, it is freed,
            // so the release falls between the two.
            Host.Run(2.9f);
            Assert.NotEqual(0L, PostOf(other));
            Host.Run(1.2f);
            Assert.Equal(0L, PostOf(other));
        }
    }
}
