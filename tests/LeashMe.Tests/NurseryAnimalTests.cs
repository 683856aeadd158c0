/*
 * Drives a simulated host frame by frame to check how tamed young animals use a nursery. Each test
 * builds a carrot-stocked nursery and spawns animals through helpers that record them in
 * m_spawned. It then advances time with Host.Frame, Host.Run or RunUntil. Finally it reads the
 * station's leases, occupancy and generation, and the nursery number and generation written on
 * each animal's ZDO. xUnit creates a fresh instance per test, so the constructor starts the host
 * before every test and Dispose removes everything that test recorded, keeping tests from sharing
 * animals or nurseries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LeashMe.Example;
using LeashMe.Nursery;
using UnityEngine;
using Xunit;
using static LeashMe.Tests.Support;

namespace LeashMe.Tests
{
    public class NurseryAnimalTests : IDisposable
    {
        /// <summary>
        /// Matches the x and z that Built passes to BuildNursery; only its horizontal position
        /// matters, because every distance here is measured with DistanceXZ.
        /// </summary>
        private static readonly Vector3 Center = new Vector3(0f, 0f, 20f);
        /// <summary>
        /// Every nursery and animal a test creates must be added here, or it survives into the next
        /// test's scene.
        /// </summary>
        private readonly List<GameObject> m_spawned = new List<GameObject>();

        public NurseryAnimalTests() => Host.Start();

        public void Dispose() => CloseAndRemove(m_spawned.ToArray());

        /// <summary>A nursery at (0, 0.5, 20) stocked with the carrots, and its station.</summary>
        private NurseryStation Built(int carrots, out Inventory inventory)
        {
            // The carrot count sets how many places the station offers, one per carrot, up to the
            // carrot limit the capacity test shows.
            Container nursery = BuildNursery(Center.x, Center.z, Stack("Carrot", carrots));
            m_spawned.Add(nursery.gameObject);
            inventory = nursery.GetInventory();
            return nursery.GetComponent<NurseryStation>();
        }

        private Character Young(string prefab, float x, float z, bool tamed = true)
        {
            GameObject go = Spawn(prefab, new Vector3(x, 0f, z), tamed);
            m_spawned.Add(go);
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// A lease value of 0 counts as holding no place; any other value, such as the 7 one test
        /// sends, counts as holding one.
        /// </summary>
        private static bool Holds(NurseryStation station, Character animal) => station.LeaseOf(animal.GetZDOID()) != 0;

        private static float FromCenter(Character animal) => Utils.DistanceXZ(animal.transform.position, Center);

        /// <summary>
        /// The nursery number the animal remembers; 0 means it remembers none, which is what every
        /// piglet shows once the food is gone.
        /// </summary>
        private static int Member(Character animal) => animal.m_nview.GetZDO().GetInt(NurseryStation.MemberKey);

        /// <summary>Within its idle roaming range around its spawn point.</summary>
        private static bool Idles(Character animal) =>
            Utils.DistanceXZ(animal.transform.position, animal.m_baseAI.m_spawnPoint) <= animal.m_baseAI.m_randomMoveRange + 0.6f;

        /// <summary>
        /// Advances frames until the condition holds or the time limit runs out, and reports
        /// whether it held.
        /// </summary>
        private static bool RunUntil(Func<bool> done, float seconds)
        {
            // The bound is in frames, seconds / FrameTime of them, and the condition is checked
            // before each frame, so a condition that is already true costs no frame.
            for (int i = 0; i < seconds / Host.FrameTime && !done(); i++)
                Host.Frame();
            // Checked once more after the loop, so the result reflects the last frame even when
            // the limit ran out.
            return done();
        }

        /// <summary>N5: three of four tamed piglets take the places, walk there, roam, renew; they leave as the food shrinks or empties.</summary>
        [Fact]
        public void YoungTamesTakePlacesRoamThereAndLeave()
        {
            // Three carrots give three places for four tamed piglets, so exactly one must be left
            // out.
            NurseryStation station = Built(3, out Inventory inventory);
            Character[] piglets = { Young("Boar_piggy", 5f, 20f), Young("Boar_piggy", 0f, 27f), Young("Boar_piggy", -8f, 20f), Young("Boar_piggy", 0f, 10f) };
            // None of these may ever hold a place: an untamed piglet, an adult boar, a wolf cub
            // (whose food is raw meat, as the station tests show) and a tamed piglet 40 m from the
            // center.
            Character[] strangers = { Young("Boar_piggy", 6f, 24f, false), Young("Boar", -6f, 24f), Young("Wolf_cub", 6f, 16f), Young("Boar_piggy", 40f, 20f) };
            // Tracks each piglet's nearest approach over the run, so a holder that reached the
            // center and then roamed away still passes the 2.5 m check.
            float[] closest = piglets.Select(_ => float.MaxValue).ToArray();
            for (int f = 0; f < 30f / Host.FrameTime; f++)
            {
                Host.Frame();
                for (int i = 0; i < piglets.Length; i++)
                    closest[i] = Mathf.Min(closest[i], FromCenter(piglets[i]));
                // Checked on every frame, so even a brief lease granted to a stranger fails the
                // test.
                Assert.DoesNotContain(strangers, s => Holds(station, s));
            }
            Character[] holders = piglets.Where(p => Holds(station, p)).ToArray();
            Assert.Equal(3, holders.Length);
            // The second hover line reads occupied over capacity.
            Assert.Equal("Piglets: 3/3", station.GetComponent<Container>().GetHoverText().Split('\n')[1]);
            Assert.All(holders, h => Assert.True(closest[Array.IndexOf(piglets, h)] <= 2.5f));
            // Single also asserts that exactly one piglet was left without a place.
            Character fourth = piglets.Except(holders).Single();

            // Starts at 0 for each holder and keeps the largest distance seen during 40 s of
            // roaming.
            float[] farthest = new float[holders.Length];
            for (int f = 0; f < 40f / Host.FrameTime; f++)
            {
                Host.Frame();
                for (int i = 0; i < holders.Length; i++)
                    farthest[i] = Mathf.Max(farthest[i], FromCenter(holders[i]));
                // The piglet without a place must stay within roaming range of its spawn point on
                // every frame, rather than walk to the nursery.
                Assert.True(Idles(fourth));
            }
            // They roam: each goes out beyond its arrival distance, but never farther than 5 m.
            Assert.All(farthest, d => Assert.InRange(d, 2.5f, 5.1f));
            // Their leases are still held after 40 s, so the holders keep renewing them.
            Assert.All(holders, h => Assert.True(Holds(station, h)));
            // Each holder carries the station's number and generation in its own ZDO, which is how
            // it remembers the nursery.
            Assert.All(holders, h => Assert.Equal(new[] { station.Number, station.Generation },
                new[] { Member(h), h.m_nview.GetZDO().GetInt(NurseryStation.MemberGenerationKey) }));
            Assert.DoesNotContain(strangers, s => Holds(station, s));

            // Two of the three carrots go, so capacity falls to 1 and two holders lose their
            // places at once, reported in a single message.
            inventory.RemoveItem(inventory.GetItemAt(0, 0), 2);
            Assert.Equal("2 piglets are no longer attracted to this nursery", LastMessage);
            Character[] lost = holders.Where(h => !Holds(station, h)).ToArray();
            Assert.Equal(2, lost.Length);
            // Ten seconds are enough for the dropped holders to return to idling near their spawn
            // points.
            Host.Run(10f);
            Assert.All(lost, l => Assert.True(Idles(l)));

            // Kept to show that emptying the slot starts a new food generation, rather than only
            // freeing places.
            int generation = station.Generation;
            // Removing the last carrot leaves no food, so capacity and occupancy both fall to 0.
            inventory.RemoveItem(inventory.GetItemAt(0, 0));
            Assert.Equal(0, station.Occupied);
            Assert.NotEqual(generation, station.Generation);
            // After 20 s every piglet, holder or not, has cleared its remembered nursery number to
            // 0.
            Host.Run(20f);
            Assert.All(piglets, p => Assert.Equal(0, Member(p)));
        }

        /// <summary>N5: an open nursery grants no place; a holder not yet there waits where it stands until it is closed.</summary>
        [Fact]
        public void OpenNurseryGrantsNoPlaceAndHoldersWait()
        {
            // Opened by the player through Interact, the nursery is in use, and while it is in use
            // no piglet may take a place.
            NurseryStation station = Built(3, out _);
            Container nursery = station.GetComponent<Container>();
            Assert.True(nursery.Interact(Support.Player, false, false));
            // Spawned 12 m from the center, so it has to walk to arrive.
            Character piglet = Young("Boar_piggy", 0f, 32f);
            Host.Run(5f);
            Assert.Equal(0, station.Occupied);

            // Closing the nursery lets the piglet's request succeed within 40 s.
            nursery.SetInUse(false);
            Assert.True(RunUntil(() => Holds(station, piglet), 40f));
            // Where the holder stood when the nursery was opened again; it must stay within
            // roaming range of this point.
            Vector3 waiting = piglet.transform.position;
            Assert.True(nursery.Interact(Support.Player, false, false));
            Host.Run(5f);
            Assert.True(Holds(station, piglet));
            Assert.True(Utils.DistanceXZ(piglet.transform.position, waiting) <= piglet.m_baseAI.m_randomMoveRange + 0.6f);
            // Still more than 2.5 m from the center, so it waited instead of arriving while the
            // nursery was open.
            Assert.True(FromCenter(piglet) > 2.5f);

            nursery.SetInUse(false);
            // Once the nursery is closed again, the holder resumes its walk and comes within 2.5
            // m.
            Assert.True(RunUntil(() => FromCenter(piglet) <= 2.5f, 40f));
        }

        /// <summary>N5: a holder that lost its place asks its remembered nursery again, not a free one nearby.</summary>
        [Fact]
        public void LostHolderAsksItsOwnNurseryFirst()
        {
            // Two carrots give two places; the older piglet is granted first, so the newer one is
            // the one dropped later.
            NurseryStation station = Built(2, out Inventory inventory);
            Character older = Young("Boar_piggy", 5f, 20f);
            Assert.True(RunUntil(() => Holds(station, older), 5f));
            Character newer = Young("Boar_piggy", -5f, 20f);
            Assert.True(RunUntil(() => Holds(station, newer), 5f));
            // A second nursery with five carrots stands about 7 m from the first, with free places
            // the dropped piglet could take.
            Container other = BuildNursery(-6f, 24f, Stack("Carrot", 5));
            m_spawned.Add(other.gameObject);
            NurseryStation free = other.GetComponent<NurseryStation>();

            // One carrot fewer leaves one place, so the newer holder loses its lease.
            inventory.RemoveOneItem(inventory.GetItemAt(0, 0));
            Host.Run(8f);
            Assert.False(Holds(station, newer));
            // The free nursery stays empty, and the piglet still remembers the first station's
            // number.
            Assert.Equal(0, free.Occupied);
            Assert.Equal(station.Number, Member(newer));

            // Restoring the carrot reopens the place, and the piglet takes it back at its own
            // nursery while the free one stays empty.
            inventory.AddItem(Stack("Carrot", 1));
            Assert.True(RunUntil(() => Holds(station, newer), 30f));
            Assert.Equal(0, free.Occupied);
        }

        /// <summary>N6: leashme_young spawns tamed young ahead of the player; wrong input prints the reason or the help.</summary>
        [Fact]
        public void YoungCommandSpawnsTamedYoung()
        {
            // A snapshot of the existing piglets, so that only the command's spawns are counted
            // and cleaned up.
            GameObject[] before = Instances("Boar_piggy");
            // The arguments are prefab, count and level.
            Console.instance.TryRunCommand("leashme_young Boar_piggy 3 2");
            Assert.Equal("Spawned 3 tamed Boar_piggy (level 2).", Console.instance.m_chatBuffer.Last());
            GameObject[] spawned = Instances("Boar_piggy").Except(before).ToArray();
            m_spawned.AddRange(spawned);
            Assert.Equal(3, spawned.Length);
            // All three must land within 0.5 m of the point 2 m ahead of the player.
            Vector3 ahead = Support.Player.transform.position + Support.Player.transform.forward * 2f;
            Assert.All(spawned.Select(go => go.GetComponent<Character>()), c =>
            {
                Assert.True(c.IsTamed());
                Assert.Equal(2, c.GetLevel());
                Assert.True(Utils.DistanceXZ(c.transform.position, ahead) <= 0.5f);
            });

            Terminal.ConsoleCommand command = Terminal.commands["leashme_young"];
            // Each faulty line prints either a reason or the command's description as help. A
            // prefab that is not a young animal gets the reason; a missing prefab, a count of 0 or
            // an extra argument gets the help.
            foreach ((string line, string printed) in new[]
                     {
                         ("leashme_young Boar", "No young animal prefab 'Boar' or no player."), ("leashme_young", command.Description),
                         ("leashme_young Boar_piggy 0", command.Description), ("leashme_young Boar_piggy 1 1 1", command.Description)
                     })
            {
                Console.instance.TryRunCommand(line);
                Assert.Equal(printed, Console.instance.m_chatBuffer.Last());
            }
            // Still three, so none of the faulty lines spawned anything.
            Assert.Equal(3, Instances("Boar_piggy").Except(before).Count());
            // Tab completion offers the six young prefabs in alphabetical order.
            Assert.Equal(new[] { "Asksvin_hatchling", "Boar_piggy", "Chicken", "Lox_Calf", "Moose_calf", "Wolf_cub" }, command.GetTabOptions());
        }

        /// <summary>The places are the first slot's stack, up to the species' limit; no food, no places.</summary>
        [Fact]
        public void CapacityComesFromTheStackUpToTheSpeciesLimit()
        {
            NurseryStation station = Built(7, out _);
            Container nursery = station.GetComponent<Container>();
            // Seven carrots give seven places.
            Assert.Equal(7, station.Capacity);
            // LoadSaved puts 25 carrots in without the add cap, yet capacity stops at the carrot
            // limit of 20.
            LoadSaved(nursery, Stack("Carrot", 25));
            Assert.Equal(20, station.Capacity);
            // Barley's limit is 10, so 14 barley give 10 places.
            LoadSaved(nursery, Stack("Barley", 14));
            Assert.Equal(10, station.Capacity);
            // Wood is no food, so it gives no places at all.
            LoadSaved(nursery, Stack("Wood", 5));
            Assert.Equal(0, station.Capacity);
        }

        /// <summary>When the food shrinks the newest holders go; a holder asking again keeps its place and its rank.</summary>
        [Fact]
        public void NewestHoldersGoFirstAndARepeatedRequestKeepsItsPlace()
        {
            NurseryStation station = Built(3, out Inventory inventory);
            Character[] holders = new Character[3];
            for (int i = 0; i < holders.Length; i++)
            {
                // Spawned at x = -5, 0 and 5 one after another, each waiting for its lease, so the
                // grant order is 0, 1, 2.
                holders[i] = Young("Boar_piggy", 5f * (i - 1), 25f);
                Assert.True(RunUntil(() => Holds(station, holders[i]), 5f));
            }

            ZDOID first = holders[0].GetZDOID();
            // A repeated request from the oldest holder, with lease value 7 and the current
            // generation, replaces its lease value without taking a second place.
            station.NetView.InvokeRPC(NurseryStation.RequestRpc, first, 7L, station.Generation);
            Assert.Equal(7L, station.LeaseOf(first));
            Assert.Equal(3, station.Occupied);

            // Capacity drops from 3 to 1: the two newest holders go, and the oldest keeps its
            // place despite its renewed lease.
            inventory.RemoveItem(inventory.GetItemAt(0, 0), 2);
            Assert.Equal(new[] { true, false, false }, holders.Select(h => Holds(station, h)));
        }

        /// <summary>A lease nobody renews expires; leases of another generation of the food count as none.</summary>
        [Fact]
        public void ExpiredOrOtherGenerationLeasesCountAsNone()
        {
            NurseryStation station = Built(3, out _);
            Character gone = Young("Boar_piggy", 5f, 20f);
            Young("Boar_piggy", -5f, 20f);
            // Both piglets must hold places before one is removed.
            Assert.True(RunUntil(() => station.Occupied == 2, 5f));
            Remove(gone.gameObject);
            // Removing the animal does not free its place at once; the lease stays until it
            // expires.
            Assert.Equal(2, station.Occupied);
            // After 36 s without renewal the removed piglet's lease has expired, while the other
            // piglet kept renewing its own.
            Host.Run(36f);
            Assert.Equal(1, station.Occupied);

            // Writing a different generation straight into the station's ZDO makes every current
            // lease belong to an old generation, so none of them count.
            station.NetView.GetZDO().Set("LeashMe_nurseryGen".GetStableHashCode(), station.Generation + 1);
            Assert.Equal(0, station.Occupied);
        }
    }
}
