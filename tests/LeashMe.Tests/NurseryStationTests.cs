/*
 * Checks the nursery container itself: the number the server gives it, the single food it accepts
 * and that food's limit, its hover text, its area circles and its beams to animals. Built records
 * every nursery in m_spawned, Dispose removes them after each test, and the constructor starts the
 * host afresh. NewSession calls the numbering code's private start hook by reflection. That makes
 * the server drop the numbers it handed out and read the saved numbers of loaded nurseries again.
 * The numbering tests call it first, so nurseries from earlier tests do not shift the expected
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LeashMe.Example;
using LeashMe.Nursery;
using UnityEngine;
using Xunit;
using static LeashMe.Tests.Support;
using Object = UnityEngine.Object;

namespace LeashMe.Tests
{
    public class NurseryStationTests : IDisposable
    {
        /// <summary>
        /// The container's own open prompt, which follows the species lines on every nursery hover.
        /// </summary>
        private const string OpenPrompt = "[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover";
        private readonly List<GameObject> m_spawned = new List<GameObject>();

        public NurseryStationTests() => Host.Start();

        public void Dispose() => CloseAndRemove(m_spawned.ToArray());

        private Container Built(float x, float z, ItemDrop.ItemData food = null)
        {
            Container nursery = BuildNursery(x, z, food);
            m_spawned.Add(nursery.gameObject);
            return nursery;
        }

        /// <summary>
        /// The number the server stored on the nursery's ZDO; it reads 0 until one is assigned.
        /// </summary>
        private static int Number(Container nursery) => nursery.m_nview.GetZDO().GetInt(NurseryNumbers.NumberKey);

        /// <summary>The server forgets the numbers it handed out and reads the loaded nurseries again, as on a new ZNet start.</summary>
        private static void NewSession() =>
            typeof(NurseryNumbers).GetMethod("ZNetAwakePostfix", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        /// <summary>
        /// Includes inactive projectors and keeps their child order, which the tests expect to be
        /// the 30 m area, the breeding range and the 5 m area.
        /// </summary>
        private static bool[] Shown(Container nursery) =>
            nursery.GetComponentsInChildren<CircleProjector>(true).Select(c => c.gameObject.activeSelf).ToArray();

        /// <summary>
        /// Searches the whole scene by clone name, so beams from any nursery count; the beam test
        /// therefore also checks where each beam starts and ends.
        /// </summary>
        private static Transform[] Beams() =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "vfx_ExtensionConnection(Clone)").ToArray();

        /// <summary>N4: the server numbers the nurseries 1, 2, then 3 even after one of the first two is gone.</summary>
        [Fact]
        public void NurseriesGetNumbersFromTheServer()
        {
            // Reset first, so nurseries from earlier tests do not decide which numbers come next.
            NewSession();
            Container first = Built(0f, 20f), second = Built(0f, 40f);
            // Two seconds give the server time to assign both numbers.
            Host.Run(2f);
            Assert.Equal(new[] { 1, 2 }, new[] { Number(first), Number(second) });

            // Removing nursery 2 does not free its number within the session, so the next nursery
            // gets 3.
            Remove(second.gameObject);
            Container third = Built(10f, 20f);
            Host.Run(1f);
            Assert.Equal(3, Number(third));
        }

        /// <summary>N2: one kind of food up to its limit, messages, the grid's "n/limit", no swap, loading uncapped, the food visual.</summary>
        [Fact]
        public void NurseryTakesOneFoodUpToItsLimit()
        {
            Container nursery = Built(0f, 20f);
            Inventory inventory = nursery.GetInventory();
            // Wood is no food and is refused outright.
            Assert.False(inventory.AddItem(Stack("Wood", 1)));
            ItemDrop.ItemData carrots = Stack("Carrot", 30);
            // Thirty carrots are accepted only up to the limit of 20: AddItem reports false, and
            // the offered stack keeps the 10 left over.
            Assert.False(inventory.AddItem(carrots));
            Assert.Equal(20, inventory.CountItems("$item_carrot"));
            Assert.Equal(10, carrots.m_stack);
            Assert.Equal("Nursery now attracts piglets", LastMessage);
            // At the limit another carrot is refused. Any other food is refused too, even one for
            // another species, because the slot holds one kind.
            Assert.False(inventory.AddItem(Stack("Carrot", 1)));
            Assert.False(inventory.AddItem(Stack("RawMeat", 1)));
            Assert.False(inventory.AddItem(Stack("Blueberries", 1)));
            Assert.Equal(20, inventory.CountItems("$item_carrot"));

            // A throwaway grid built on the nursery inventory shows the amount as stored over
            // limit.
            InventoryGrid grid = new GameObject("grid").AddComponent<InventoryGrid>();
            grid.UpdateInventory(inventory, Support.Player, null);
            Assert.Equal("20/20", grid.GetElement(0, 0, 1).m_amount.text);
            Inventory bag = new Inventory("bag", null, 2, 1);
            ItemDrop.ItemData wood = Stack("Wood", 50);
            bag.AddItem(wood);
            // Dropping wood onto the occupied carrot slot would swap the stacks; the drop is
            // refused and the carrots stay.
            Assert.False(grid.DropItem(bag, wood, 50, new Vector2i(0, 0)));
            Assert.Equal(20, inventory.CountItems("$item_carrot"));
            Object.Destroy(grid.gameObject);

            // The food model under FoodAnchor follows the stored food one frame after each change.
            Transform anchor = nursery.transform.Find("FoodAnchor");
            Host.Frame();
            Assert.Equal("carrot_mat", anchor.GetComponentInChildren<MeshRenderer>().sharedMaterial.name);
            inventory.RemoveItem(inventory.GetItemAt(0, 0));
            // Emptying the slot reports that no animals are attracted, and the model is gone a
            // frame later.
            Assert.Equal("Nursery no longer attracts animals", LastMessage);
            Host.Frame();
            Assert.Equal(0, anchor.childCount);
            inventory.AddItem(Stack("RawMeat", 5));
            Host.Frame();
            Assert.Equal("rawmeat_mat", anchor.GetComponentInChildren<MeshRenderer>().sharedMaterial.name);

            inventory.RemoveItem(inventory.GetItemAt(0, 0));
            // Adding to an explicit slot is capped at 20 as well.
            inventory.AddItem(Stack("Carrot", 30), 30, 0, 0, false);
            Assert.Equal(20, inventory.CountItems("$item_carrot"));

            inventory.RemoveItem(inventory.GetItemAt(0, 0));
            // Counted so the load can be shown to post no message.
            int messages = MessageHud.instance.m_messages.Count;
            // Loading a save keeps all 25 carrots, above the limit, without any message.
            LoadSaved(nursery, Stack("Carrot", 25));
            Assert.Equal(25, inventory.CountItems("$item_carrot"));
            Assert.Equal(messages, MessageHud.instance.m_messages.Count);
        }

        /// <summary>N3: hover lines and areas, N keeps them 15 s, beams on alternate use and on an animal's hover, access.</summary>
        [Fact]
        public void NurseryHoverAreasAndBeams()
        {
            Container nursery = Built(0f, 20f, Stack("Carrot", 3)), empty = Built(0f, 40f);
            // A stocked nursery shows five lines: the species name, occupied over capacity, the
            // open prompt, the alternate-use line for animals and the N key line.
            Assert.Equal(new[] { "Boar Nursery", "Piglets: 0/3", OpenPrompt, "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Show animals",
                "[<color=yellow><b>N</b></color>] Show areas (15 s)" }, nursery.GetHoverText().Split('\n'));
            // The middle circle's radius is the boar's breeding check range plus 5 m.
            float breed = ZNetScene.instance.GetPrefab("Boar").GetComponent<Procreation>().m_totalCheckRange + 5f;
            Assert.Equal(new[] { 30f, breed, 5f }, nursery.GetComponentsInChildren<CircleProjector>(true).Select(c => c.m_radius));
            // The circles show right after building and are hidden between 0.4 s and 0.6 s.
            Host.Run(0.4f);
            Assert.Equal(new[] { true, true, true }, Shown(nursery));
            Host.Run(0.2f);
            Assert.Equal(new[] { false, false, false }, Shown(nursery));
            // Pressing N while the hover text is read keeps the circles for 15 s: they are still
            // shown after 14 s and gone after 15.2 s.
            ZInput.PressKey(KeyCode.N);
            nursery.GetHoverText();
            Host.Run(14f);
            Assert.Equal(new[] { true, true, true }, Shown(nursery));
            Host.Run(1.2f);
            Assert.Equal(new[] { false, false, false }, Shown(nursery));

            // An empty nursery shows only its plain name, marked empty, and the open prompt, with
            // no circles.
            Assert.Equal(new[] { "Nursery Beacon ( $piece_container_empty )", OpenPrompt }, empty.GetHoverText().Split('\n'));
            Assert.DoesNotContain(true, Shown(empty));

            GameObject[] piglets = { Spawn("Boar_piggy", new Vector3(5f, 0f, 20f), true), Spawn("Boar_piggy", new Vector3(-5f, 0f, 20f), true) };
            m_spawned.AddRange(piglets);
            // A beam reaches an animal when it starts at the nursery and its local forward unit
            // point lies on the animal's center point.
            bool Reaches(Transform beam, GameObject animal) => Vector3.Distance(beam.position, nursery.transform.position) < 0.01f &&
                Vector3.Distance(beam.TransformPoint(Vector3.forward), animal.GetComponent<Character>().GetCenterPoint()) < 0.01f;
            NurseryStation station = nursery.GetComponent<NurseryStation>();
            // Allows up to 500 frames for both piglets to take places.
            for (int i = 0; i < 500 && station.Occupied < 2; i++)
                Host.Frame();
            // The alternate use shows the beams and still returns false.
            Assert.False(nursery.Interact(Support.Player, false, true));
            // Beams last about 10 s: both are present at 9.8 s and none at 10.2 s.
            Host.Run(9.8f);
            Assert.Equal(2, Beams().Length);
            Assert.All(piglets, p => Assert.Contains(Beams(), b => Reaches(b, p)));
            Host.Run(0.4f);
            Assert.Empty(Beams());
            // Reading a held animal's hover shows only that animal's beam, and for less than 0.6
            // s.
            piglets[0].GetComponent<Tameable>().GetHoverText();
            Host.Run(0.4f);
            Assert.True(Reaches(Assert.Single(Beams()), piglets[0]));
            Host.Run(0.2f);
            Assert.Empty(Beams());

            // A private nursery built by someone else refuses the alternate use with the
            // cannot-open message and shows no beams.
            nursery.m_privacy = Container.PrivacySetting.Private;
            nursery.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID() + 1);
            Assert.False(nursery.Interact(Support.Player, false, true));
            Assert.Equal("$msg_cantopen", LastMessage);
            Host.Frame();
            Assert.Empty(Beams());
        }

        /// <summary>Each species' food up to that species' limit, only the stored item tops up, and only to the limit.</summary>
        [Fact]
        public void FoodIsAllowedPerSpeciesAndStack()
        {
            // Built with 15 barley, the nursery keeps only barley's limit of 10.
            Inventory inventory = Built(0f, 20f, Stack("Barley", 15)).GetInventory();
            Assert.Equal(10, inventory.CountItems("$item_barley"));
            inventory.RemoveItem(inventory.GetItemAt(0, 0));

            inventory.AddItem(Stack("Carrot", 12));
            // Onion is refused while carrots occupy the slot.
            Assert.False(inventory.AddItem(Stack("Onion", 1)));
            // Topping up slot (0, 0) stops at 20 carrots.
            Assert.False(inventory.AddItem(Stack("Carrot", 30), new Vector2i(0, 0)));
            Assert.Equal(20, inventory.CountItems("$item_carrot"));
            Assert.Equal(0, inventory.CountItems("$item_onion"));
        }

        /// <summary>A new session reads the saved numbers 1, 2 and 4: the next nurseries get 3, then 5.</summary>
        [Fact]
        public void TheLowestFreeNumberComesFirst()
        {
            int[] saved = { 1, 2, 4 };
            Container[] nurseries = saved.Select(n => Built(n * 5f, 20f)).ToArray();
            // One frame lets the server number the three nurseries before the test overwrites
            // their numbers with 1, 2 and 4.
            Host.Frame();
            for (int i = 0; i < saved.Length; i++)
                nurseries[i].m_nview.GetZDO().Set(NurseryNumbers.NumberKey, saved[i]);
            // The new session reads 1, 2 and 4 as taken.
            NewSession();

            // Each nursery gets a frame to be numbered before the next is built, so the order 3
            // then 5 is fixed.
            Container next = Built(0f, 30f);
            Host.Frame();
            Container after = Built(0f, 40f);
            Host.Frame();
            Assert.Equal(new[] { 3, 5 }, new[] { Number(next), Number(after) });
        }

        /// <summary>Non-food shows the plain name and the open prompt only; another species shows its name and young.</summary>
        [Fact]
        public void HoverShowsTheSpeciesLinesOnlyForFood()
        {
            Container nursery = Built(0f, 20f);
            // Wood in the slot counts as no food, so the hover has no species lines.
            LoadSaved(nursery, Stack("Wood", 5));
            Assert.Equal(new[] { "Nursery Beacon", OpenPrompt }, nursery.GetHoverText().Split('\n'));

            LoadSaved(nursery, Stack("RawMeat", 5));
            string[] lines = nursery.GetHoverText().Split('\n');
            Assert.Equal(new[] { "Wolf Nursery", "Wolf cubs: 0/5" }, lines.Take(2));
            // Raw meat makes it a wolf nursery with a limit of 5 and the full five-line hover.
            Assert.Equal(5, lines.Length);
        }
    }
}
