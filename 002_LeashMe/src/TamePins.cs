using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace LeashMe
{
    // Tamed animals shown on the minimap, one pin for each group that
    // TamePinGrouping puts together.
    internal static class TamePins
    {
        private const float ScanInterval = 1f;
        private static Minimap s_minimap;
        private static Player s_player;
        private static float s_nextScan;
        // The pins we own. A pin whose group is found again keeps its pin; any
        // pin left without a group is taken down after the scan.
        private static readonly List<Display> s_displays = new List<Display>();

        private sealed class Animal
        {
            public Character Character;
            public TamePinGrouping.Animal Snapshot;
            public string NameToken;
            public string AdultNameToken;
        }

        private sealed class Display
        {
            public List<Animal> Members;
            public Minimap.PinData Pin;
        }

        public static void Update()
        {
            Minimap minimap = Minimap.instance;
            Player player = Player.m_localPlayer;
            // A load tears the minimap and its pins down, so re-read both rather
            // than clinging to references that no longer mean anything.
            if (minimap != s_minimap || player != s_player)
            {
                // A destroyed minimap compares false, so its pins are not touched after a load.
                if (s_minimap)
                {
                    foreach (Display display in s_displays)
                    {
                        s_minimap.RemovePin(display.Pin);
                    }
                }
                s_displays.Clear();
                s_minimap = minimap;
                s_player = player;
                // Zero forces a scan on the first frame after the switch.
                s_nextScan = 0f;
            }
            // Without the paw icon no pin is made or moved.
            if (!minimap || !player || !PawMarker.GetIcon())
            {
                return;
            }
            if (Time.time >= s_nextScan)
            {
                // Scanning once a second keeps the per-frame cost to moving existing pins.
                s_nextScan = Time.time + ScanInterval;
                Scan(minimap);
            }
            // A herd walks away, so keep every pin above its own group. Nothing is
            // dirtied while they stand still, which is most of the time.
            foreach (Display display in s_displays)
            {
                Vector3? center = Center(display.Members);
                // A pin whose members are all gone keeps its last position until the next scan.
                if (center.HasValue && center.Value != display.Pin.m_pos)
                {
                    display.Pin.m_pos = center.Value;
                    minimap.m_pinUpdateRequired = true;
                }
            }
        }

        private static void Scan(Minimap minimap)
        {
            Dictionary<string, Animal> animals = new Dictionary<string, Animal>();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!character || character.IsDead() || !character.IsTamed() || LeashLink.IsSpiritCaller(character.gameObject))
                {
                    continue;
                }
                Animal animal = Describe(character);
                // Ids are a ZDO id or a "local:" instance id, so each character is added once; a
                // repeated id would make Add throw.
                animals.Add(animal.Snapshot.Id, animal);
            }
            // The current groups of three or more are passed along with the animals.
            List<List<TamePinGrouping.Animal>> clusters = TamePinGrouping.Build(
                animals.Values.Select(animal => animal.Snapshot),
                s_displays.Where(d => d.Members.Count >= 3).Select(d => d.Members.Select(a => a.Snapshot.Id)));
            // Keyed by each display's first member, the same key a cluster is matched on below, so
            // a pin carries over only when the group still leads with the same animal.
            Dictionary<string, Display> pinning = s_displays.ToDictionary(d => d.Members[0].Snapshot.Id);
            List<Display> planted = new List<Display>();
            foreach (List<TamePinGrouping.Animal> cluster in clusters)
            {
                // Every clustered animal came from this scan's dictionary, so the lookup cannot
                // miss.
                List<Animal> members = cluster.Select(a => animals[a.Id]).ToList();
                Animal first = members[0];
                string title;
                if (members.Count == 1)
                {
                    // A lone animal shows its own hover name rather than a species count.
                    title = first.Character.GetHoverName();
                }
                else
                {
                    // A group is titled in the player's own language. Adults outrank
                    // young unless the whole group is young.
                    string token = members.All(a => a.Snapshot.Young) ? first.NameToken : first.AdultNameToken;
                    title = TamePinNames.GroupLabel(
                        members.Count, token,
                        Localization.instance.GetSelectedLanguage(),
                        Localization.instance.Localize(token));
                }
                Display display;
                pinning.TryGetValue(first.Snapshot.Id, out display);
                if (display != null)
                {
                    // Its pin survives a scan that finds the same group.
                    pinning.Remove(first.Snapshot.Id);
                }
                Minimap.PinData pin = display?.Pin;
                // The pin is rebuilt when it is new, when the minimap no longer holds it, or when
                // the title changed. Otherwise it is reused untouched.
                if (pin == null || !minimap.m_pins.Contains(pin) || pin.m_name != title)
                {
                    if (pin != null)
                    {
                        minimap.RemovePin(pin);
                    }
                    // Center cannot be null here, because every member was alive when described.
                    // The zero fallback only satisfies the nullable.
                    pin = minimap.AddPin(Center(members) ?? Vector3.zero, Minimap.PinType.None, title, false, false);
                    pin.m_icon = PawMarker.GetIcon();
                    // Where the paw type is registered, the pin takes it.
                    if (PawMarker.IsRegistered(minimap))
                    {
                        pin.m_type = PawMarker.PawType;
                    }
                }
                // Members are refreshed on every scan even when the pin is kept, so later moves
                // follow the current group.
                planted.Add(new Display { Members = members, Pin = pin });
            }
            // Only now are the planted groups known. A pin left without a group is
            // taken down.
            foreach (Display display in pinning.Values)
            {
                minimap.RemovePin(display.Pin);
            }
            // The list is replaced only after all removals, so the per-frame loop never sees a
            // half-built set.
            s_displays.Clear();
            s_displays.AddRange(planted);
        }

        private static Animal Describe(Character character)
        {
            string prefab = Utils.GetPrefabName(character.gameObject);
            string species = prefab;
            // What the animal is called grown-up.
            string adultName = character.m_name;
            // Having a Growup component is what counts as young here; size or age plays no part.
            bool young = character.TryGetComponent(out Growup growup);
            if (young)
            {
                GameObject grown = growup.m_grownPrefab;
                if (growup.m_altGrownPrefabs != null && growup.m_altGrownPrefabs.Count > 0)
                {
                    grown = growup.m_altGrownPrefabs[0].m_prefab;
                    // With several different alternates it is not known which one it
                    // grows into, so it is not grouped by a grown species.
                    if (growup.m_altGrownPrefabs.Any(entry => entry.m_prefab != grown))
                    {
                        grown = null;
                    }
                }
                // The grown form counts only if it is a Character that does not itself grow
                // further, so a two-stage chain stays grouped as young.
                if (grown && grown.TryGetComponent(out Character grownCharacter) && !grown.GetComponent<Growup>())
                {
                    species = Utils.GetPrefabName(grown);
                    adultName = grownCharacter.m_name;
                }
                else
                {
                    // The prefix keeps young of an unknown adult form apart from adults whose
                    // prefab has the same name.
                    species = "young:" + prefab;
                }
            }
            Vector3 position = character.transform.position;
            return new Animal
            {
                Character = character,
                NameToken = character.m_name,
                AdultNameToken = adultName,
                Snapshot = new TamePinGrouping.Animal
                {
                    Id = character.m_nview && character.m_nview.IsValid()
                        ? character.GetZDOID().ToString()
                        : "local:" + character.GetInstanceID(),
                    Species = species,
                    Young = young,
                    X = position.x,
                    Z = position.z
                }
            };
        }

        // The average position of the members still present; null when none are.
        private static Vector3? Center(List<Animal> members)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Animal member in members)
            {
                if (member.Character)
                {
                    sum += member.Character.transform.position;
                    count++;
                }
            }
            // For example, members at x 0 and x 4 with one destroyed member give x 2, since only
            // the present members are counted.
            return count > 0 ? sum / count : null;
        }
    }
}
