// Stand-in for the game (Valheim): boots the world once the plug-ins are loaded: the network session,
// the scene with the vanilla prefabs, the databases, the HUD and console, flat terrain, the map and the
// local player at the origin.
using UnityEngine;
using UnityEngine.UI;
using static ValheimStandIn.Kit;

namespace ValheimStandIn
{
    public static class World
    {
        public static GameObject Main { get; private set; }
        public static GameObject Terrain { get; private set; }

        // Boots the game once; later calls do nothing.
        public static void Boot()
        {
            if (Main)
            {
                return;
            }
            // Filled while inactive, so every Awake (ZNet's first, which a plug-in patches) sees the
            // finished prefab lists.
            GameObject main = new GameObject("_GameMain");
            main.SetActive(false);
            main.AddComponent<ZNet>();
            ZNetScene scene = main.AddComponent<ZNetScene>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            main.AddComponent<Game>();
            main.AddComponent<Console>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Hud>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Pathfinding>();
            main.AddComponent<FrameEnd>();
            VanillaPrefabs.Build(scene, db);
            Main = main;
            main.SetActive(true);

            BuildTerrain();
            BuildMinimap();
            Player player = Object.Instantiate(scene.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            player.SetLocalPlayer();
        }

        // Flat ground with its top at y = 0, on the terrain layer.
        private static void BuildTerrain()
        {
            Terrain = new GameObject("Terrain") { layer = Layer("terrain") };
            Box(Terrain, new Vector3(10000f, 10f, 10000f), new Vector3(0f, -5f, 0f));
        }

        // The map with the UI it reads: a panel with the Icon3 and Icon4 buttons (each with a "Selected"
        // highlight), the boss button in its own panel, and the four player markers.
        private static void BuildMinimap()
        {
            GameObject root = new GameObject("_Minimap", typeof(RectTransform));
            root.SetActive(false);
            Minimap map = root.AddComponent<Minimap>();
            const float step = 30f;
            RectTransform panel = UI(root.transform, "IconPanel", new Vector2(300f, 0f), new Vector2(40f, 2f * step));
            map.m_selectedIcon3 = IconButton(map, Minimap.PinType.Icon3, panel, new Vector2(0f, step / 2f));
            map.m_selectedIcon4 = IconButton(map, Minimap.PinType.Icon4, panel, new Vector2(0f, -step / 2f));
            RectTransform bossPanel = UI(root.transform, "BossPanel", new Vector2(300f, -2f * step), new Vector2(40f, step));
            map.m_selectedIconBoss = IconButton(map, Minimap.PinType.Boss, bossPanel, Vector2.zero);
            map.m_smallMarker = Marker(root.transform, "small_player_marker");
            map.m_smallShipMarker = Marker(root.transform, "small_ship_marker");
            map.m_largeMarker = Marker(root.transform, "large_player_marker");
            map.m_largeShipMarker = Marker(root.transform, "large_ship_marker");
            root.SetActive(true);
        }

        private static Image IconButton(Minimap map, Minimap.PinType type, RectTransform panel, Vector2 position)
        {
            RectTransform button = UI(panel, type.ToString(), position, new Vector2(28f, 28f));
            Sprite icon = Icon();
            button.gameObject.AddComponent<Image>().sprite = icon;
            map.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = icon });
            button.gameObject.AddComponent<Button>();
            button.gameObject.AddComponent<MouseClick>();
            Image highlight = UI(button, "Selected", Vector2.zero, new Vector2(30f, 30f)).gameObject.AddComponent<Image>();
            highlight.enabled = false;
            return highlight;
        }

        private static RectTransform Marker(Transform parent, string name)
        {
            RectTransform marker = UI(parent, name, Vector2.zero, new Vector2(32f, 32f));
            marker.gameObject.AddComponent<Image>().sprite = Icon();
            return marker;
        }
    }

    // Ends the frame for the game: presses of buttons and keys are released.
    public class FrameEnd : MonoBehaviour
    {
        private void LateUpdate()
        {
            ZInput.EndFrame();
        }
    }
}
