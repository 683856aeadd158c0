using System.Linq;
using LeashMe.Example;
using UnityEngine;

namespace LeashMe.Tests
{
    /// <summary>Shared steps of the tests: spawn as the game does, give items, read messages, clean up.</summary>
    internal static class Support
    {
        public static Player Player => global::Player.m_localPlayer;

        public static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();

        public static GameObject Spawn(string prefab, Vector3 pos, bool tamed = false)
        {
            Host.Start();
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
            if (tamed)
                go.GetComponent<Character>().SetTamed(true);
            return go;
        }

        /// <summary>One item of the prefab at the quality, as the game makes it.</summary>
        public static ItemDrop.ItemData Item(string prefab, int quality = 1)
        {
            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData item = itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = itemPrefab;
            item.m_quality = quality;
            return item;
        }

        /// <summary>Puts one item of the prefab in a free slot of the player's inventory.</summary>
        public static ItemDrop.ItemData Give(string prefab, int quality = 1)
        {
            ItemDrop.ItemData item = Item(prefab, quality);
            Player.GetInventory().AddItem(item);
            return item;
        }

        /// <summary>Live networked instances of the prefab.</summary>
        public static GameObject[] Instances(string prefab) =>
            ZNetScene.instance.m_instances.Values.Where(v => v && Utils.GetPrefabName(v.gameObject) == prefab)
                .Select(v => v.gameObject).ToArray();

        public static void Remove(params GameObject[] objects)
        {
            foreach (GameObject go in objects)
                if (go)
                    ZNetScene.instance.Destroy(go);
            Host.Frame();
        }

        /// <summary>Closes the containers among the objects, then removes them.</summary>
        public static void CloseAndRemove(params GameObject[] objects)
        {
            foreach (GameObject go in objects)
                if (go && go.TryGetComponent(out Container container))
                    container.SetInUse(false);
            Remove(objects);
        }

        /// <summary>Removes every creature but the local player, and every hitching post.</summary>
        public static void RemoveAnimalsAndPosts() =>
            Remove(Character.GetAllCharacters().Where(c => c != Player).Select(c => c.gameObject)
                .Concat(new[] { "", "Silver", "BlackMetal" }.SelectMany(s => Instances("LeashMe_HitchingPost" + s))).ToArray());

        public static void AssertNear(Vector3 expected, Vector3 actual) =>
            Xunit.Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"{expected} != {actual}");

        public static ZDOID Holder(Tameable tame) => LeashLink.GetHolder(tame);

        /// <summary>A tame of the prefab at the spot, leashed by use with the leash in hand, one frame later.</summary>
        public static Tameable Lead(string prefab, Vector3 pos)
        {
            Tameable tame = Spawn(prefab, pos, true).GetComponent<Tameable>();
            Xunit.Assert.True(tame.Interact(Player, false, false));
            Host.Frame();
            return tame;
        }

        public static ItemDrop.ItemData Stack(string prefab, int stack)
        {
            ItemDrop.ItemData item = Item(prefab);
            item.m_stack = stack;
            return item;
        }

        /// <summary>A nursery built on the ground at x/z (one frame later), then stocked with the food if given.</summary>
        public static Container BuildNursery(float x, float z, ItemDrop.ItemData food = null)
        {
            Container nursery = Spawn("LeashMe_Nursery", new Vector3(x, 0.5f, z)).GetComponent<Container>();
            Host.Frame();
            if (food != null)
                nursery.GetInventory().AddItem(food);
            return nursery;
        }

        /// <summary>The items become the container's saved data, loaded back as on a world load.</summary>
        public static void LoadSaved(Container container, ItemDrop.ItemData item)
        {
            Inventory saved = new Inventory("saved", null, 1, 1);
            saved.AddItem(item);
            ZPackage package = new ZPackage();
            saved.Save(package);
            container.m_nview.GetZDO().Set(ZDOVars.s_items, package.GetArray());
            container.Load();
        }

        public static ItemDrop.ItemData EquipLeash(int quality)
        {
            ItemDrop.ItemData leash = Give(LeashItem.PrefabName, quality);
            Player.EquipItem(leash);
            return leash;
        }

        /// <summary>Leashes released, hands and inventory empty, alive, standing still at the origin, English.</summary>
        public static void ResetPlayer()
        {
            LocalLeash.ReleaseAll();
            Player.UnequipAllItems();
            Player.GetInventory().RemoveAll();
            Player.m_dead = false;
            Player.SetHealth(Player.m_health);
            Player.SetControls(Vector3.zero);
            Player.m_dodgeTimer = 0f;
            Player.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            Localization.instance.SetupLanguage("English");
            Host.Frame();
        }
    }
}
