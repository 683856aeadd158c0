/*
 * Checks the minimap paw pins for tamed animals. This covers the filter button and sprite added to
 * the map, and the grouping that merges nearby animals of a species into one pin with a counted,
 * localized title. The integration test spawns animals around a spot away from the origin and
 * waits 1.02 s between pin checks. The other tests call TamePinGrouping.Build and
 * TamePinNames.GroupLabel directly with hand-made animals and previous groups.
 */
using System.Collections.Generic;
using System.Linq;
using LeashMe.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Animal = LeashMe.TamePinGrouping.Animal;

namespace LeashMe.Tests
{
    public class TamePinTests
    {
        /// <summary>J9: the paw filter button and marker canvases after the map's Start; pins per group,
        /// titled in English and German, following their group, gone with dead or untamed animals.</summary>
        [Fact]
        public void TamedAnimalsGetGroupedPawPins()
        {
            Host.Start();
            Minimap map = Minimap.instance;
            Minimap.PinType paw = PawMarker.PawType;
            Assert.True(map.m_visibleIconTypes[(int)paw]);
            Assert.Same(PawMarker.GetIcon(), map.GetSprite(paw));
            RectTransform filter = (RectTransform)map.m_selectedIcon4.transform.parent;
            RectTransform panel = (RectTransform)filter.parent;
            // step is the vertical spacing of filter rows 3 and 4; the paw button must sit one
            // step below row 4, and the panel must grow to hold every row.
            float step = ((RectTransform)map.m_selectedIcon3.transform.parent).anchoredPosition.y - filter.anchoredPosition.y;
            RectTransform button = (RectTransform)panel.Find("IconPaw");
            Assert.Equal(filter.anchoredPosition.y - step, button.anchoredPosition.y);
            Assert.Same(PawMarker.GetIcon(), button.GetComponent<Image>().sprite);
            Assert.Equal(panel.childCount * step, panel.sizeDelta.y);
            Minimap.PinType selectedBefore = map.m_selectedType;
            // A left click selects paw as the pin type; the two right clicks hide paw pins and
            // show them again, and the earlier selection is then restored.
            button.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(paw, map.m_selectedType);
            Assert.True(button.Find("Selected").GetComponent<Image>().enabled);
            button.GetComponent<MouseClick>().m_rightClick.Invoke();
            Assert.False(map.m_visibleIconTypes[(int)paw]);
            button.GetComponent<MouseClick>().m_rightClick.Invoke();
            map.IconPressed(selectedBefore);
            Assert.All(new[] { map.m_smallMarker, map.m_smallShipMarker, map.m_largeMarker, map.m_largeShipMarker },
                marker => Assert.NotNull(marker.GetComponent<Canvas>()));

            // Only paw pins within 50 m of this spot count, so other pins on the map do not
            // interfere.
            Vector3 at = new Vector3(300f, 0f, 300f);
            var spawned = new List<Character>();
            Character Spawn(string prefab, Vector3 offset, bool tamed = true)
            {
                Character c = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at + offset, Quaternion.identity).GetComponent<Character>();
                c.SetTamed(tamed);
                spawned.Add(c);
                return c;
            }
            List<Minimap.PinData> Pins() => map.m_pins.Where(p => p.m_type == paw && Vector3.Distance(p.m_pos, at) < 50f).ToList();
            try
            {
                Character boar = Spawn("Boar", Vector3.zero);
                Host.Run(1.02f);
                Minimap.PinData pin = Assert.Single(Pins());
                Assert.Equal("Boar", pin.m_name);
                Assert.Same(PawMarker.GetIcon(), pin.m_icon);
                Assert.True(Vector3.Distance(boar.transform.position, pin.m_pos) < 0.1f);

                // Two more boars 6 m away join the first, so the single pin is titled with the
                // count and plural.
                Spawn("Boar", new Vector3(6f, 0f, 0f));
                Spawn("Boar", new Vector3(0f, 0f, 6f));
                Host.Run(1.02f);
                pin = Assert.Single(Pins());
                Assert.Equal("3 Boars", pin.m_name);
                // After all three move 4 m and one frame passes, the pin sits at the group's mean
                // position.
                foreach (Character c in spawned)
                    c.transform.position += new Vector3(4f, 0f, 0f);
                Host.Frame();
                Vector3 mean = spawned.Aggregate(Vector3.zero, (s, c) => s + c.transform.position) / 3f;
                Assert.True(Vector3.Distance(mean, pin.m_pos) < 0.1f);

                Localization.instance.SetupLanguage("German");
                Host.Run(1.02f);
                Assert.Equal("3 Wildschweine", Assert.Single(Pins()).m_name);
                Localization.instance.SetupLanguage("English");

                // Three piggies beside three boars mean both ages reach three, so they split into
                // two pins.
                Character[] piggies = { Spawn("Boar_piggy", Vector3.right), Spawn("Boar_piggy", Vector3.forward), Spawn("Boar_piggy", Vector3.back) };
                Host.Run(1.02f);
                Assert.Equal(new[] { "3 Boars", "3 Piggies" }, Pins().Select(p => p.m_name).OrderBy(n => n));

                // One boar is killed, one piggy untamed and two wolves are added, one of them
                // untamed; the one remaining pin shows that neither wolf is counted.
                boar.Damage(1000f);
                piggies[0].SetTamed(false);
                Spawn("Wolf_spiritcaller", Vector3.left);
                Spawn("Wolf", Vector3.left, false);
                Host.Run(1.02f);
                // Two boars and two piggies left: too few for an age split, so one group titled by its adults.
                Assert.Equal("4 Boars", Assert.Single(Pins()).m_name);
            }
            finally
            {
                Localization.instance.SetupLanguage("English");
                // Destroyed objects compare as false, so only live ones are destroyed here.
                foreach (Character c in spawned.Where(c => c))
                    ZNetScene.instance.Destroy(c.gameObject);
                Host.Run(1.02f);
            }
            // After a refresh with every animal gone, no paw pin is left near the spot.
            Assert.Empty(Pins());
        }

        private static Animal A(string id, float x, float z = 0f, bool young = false) =>
            new Animal { Id = id, Species = "Boar", Young = young, X = x, Z = z };

        /// <summary>
        /// Each group is written as its ids joined by commas, in the order Build returns them.
        /// </summary>
        private static string[] Groups(IEnumerable<Animal> animals, params string[][] previous) =>
            TamePinGrouping.Build(animals, previous).Select(g => string.Join(",", g.Select(a => a.Id))).ToArray();

        [Fact]
        public void AnimalsJoinWithinFifteenMetresBoundaryIncluded()
        {
            // With c 15 m from a, all three form one group; at 15.1 m all three stay apart, even a
            // and b only 7 m apart.
            Assert.Equal(new[] { "a,b,c" }, Groups(new[] { A("a", 0f), A("b", 7f), A("c", 15f) }));
            Assert.Equal(new[] { "a", "b", "c" }, Groups(new[] { A("a", 0f), A("b", 7f), A("c", 15.1f) }));
        }

        [Fact]
        public void PreviousGroupIsKeptWithinTwentyMetres()
        {
            // Without previous groups, animals 10 m apart stay single. Given as one previous
            // group, they stay together 20 m across, but not at 20.5.
            Animal[] herd = { A("a", 0f), A("b", 10f), A("c", 20f) };
            Assert.Equal(new[] { "a", "b", "c" }, Groups(herd));
            Assert.Equal(new[] { "a,b,c" }, Groups(herd, new[] { "a", "b", "c" }));
            herd[2].X = 20.5f;
            Assert.Equal(new[] { "a", "b", "c" }, Groups(herd, new[] { "a", "b", "c" }));
        }

        [Fact]
        public void AgesSplitOnlyWhenBothReachThree()
        {
            // Two adults with three young stay one group; a third adult gives each age three
            // members, and they split.
            Animal[] five = { A("a", 0f), A("b", 1f), A("y1", 2f, 0f, true), A("y2", 3f, 0f, true), A("y3", 4f, 0f, true) };
            Assert.Equal(new[] { "a,b,y1,y2,y3" }, Groups(five));
            Animal[] six = five.Append(A("c", 5f)).ToArray();
            Assert.Equal(new[] { "a,b,c", "y1,y2,y3" }, Groups(six));
        }

        [Fact]
        public void SameInputInAnyOrderGivesSamePins()
        {
            // Nine animals at scattered positions from the modulo formulas, with alternating ages.
            // The output must not change when the animals are reversed or sorted, or when the
            // previous groups are reversed inside and out.
            Animal[] animals = Enumerable.Range(0, 9).Select(i => A("n" + i, i * 6f % 31f, i * 11f % 17f, i % 2 == 0)).ToArray();
            string[][] previous = { new[] { "n0", "n1", "n2" }, new[] { "n5", "n4", "n3" } };
            string[] expected = Groups(animals, previous);
            Assert.Equal(expected, Groups(animals.Reverse(), previous.Reverse().Select(g => g.Reverse().ToArray()).ToArray()));
            Assert.Equal(expected, Groups(animals.OrderBy(a => a.X), previous));
        }

        [Fact]
        public void GroupLabelCountsThePluralOfTheLanguage()
        {
            // The count and plural come from the language passed in: German Troll keeps its form,
            // and the French request gives the English plural here.
            Assert.Equal("3 Boars", TamePinNames.GroupLabel(3, "$enemy_boar", "English", "Boar"));
            Assert.Equal("3 Wildschweine", TamePinNames.GroupLabel(3, "$enemy_boar", "German", "Wildschwein"));
            Assert.Equal("4 Piggies", TamePinNames.GroupLabel(4, "$enemy_boarpiggy", "French", "Porcelet"));
            Assert.Equal("3 Troll", TamePinNames.GroupLabel(3, "$enemy_troll", "German", "Troll"));
        }
    }
}
