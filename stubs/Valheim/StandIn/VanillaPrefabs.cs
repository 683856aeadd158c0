// Stand-in for the game (Valheim): the vanilla prefabs the plug-ins name, each with just the components
// and children the code reads. Items go to ObjectDB and ZNetScene, pieces and creatures to ZNetScene,
// the hammer's pieces to its piece table.
using UnityEngine;
using static ValheimStandIn.Kit;

namespace ValheimStandIn
{
    public static class VanillaPrefabs
    {
        private static readonly string[] ResourceItems = { "LeatherScraps", "WolfHairBundle", "LinenThread", "BlackMetal", "Wood", "RoundLog", "Iron", "Silver" };

        // Every food the nursery names.
        private static readonly string[] Foods =
        {
            "Blueberries", "Carrot", "Onion", "Raspberry", "Mushroom", "Turnip",
            "RawMeat", "DeerMeat", "LoxMeat", "NeckTail", "FishRaw", "ChickenMeat", "Sausages",
            "Barley", "Cloudberry", "Flax", "CarrotSeeds", "TurnipSeeds", "OnionSeeds", "BeechSeeds", "BirchSeeds", "Dandelion",
            "MushroomSmokePuff", "Vineberry", "Fiddleheadfern", "Lingonberry"
        };

        private static ZNetScene s_scene;
        private static ObjectDB s_db;
        private static PieceTable s_hammerTable;

        public static void Build(ZNetScene scene, ObjectDB db)
        {
            s_scene = scene;
            s_db = db;
            foreach (string name in ResourceItems)
            {
                Item(name, ItemDrop.ItemData.ItemType.Material, 50, 1f);
            }
            foreach (string name in Foods)
            {
                // Every name here becomes a Consumable with stack 50 and weight 0.5, although in
                // the game raw meats, seeds, barley and flax are materials that cannot be eaten,
                // and many items have other stack sizes and weights.
                Item(name, ItemDrop.ItemData.ItemType.Consumable, 50, 0.5f);
            }
            BuildEquipment();
            BuildStations();
            BuildPieces();
            BuildEffects();
            Creatures.Build();
            BuildPlayer();
        }

        public static void AddNetPrefab(GameObject prefab) => s_scene.m_prefabs.Add(prefab);

        public static ItemDrop GetItem(string name) => s_db.GetItemPrefab(name).GetComponent<ItemDrop>();

        // An item: ZNetView, Rigidbody, collider, ItemDrop and a "model" child.
        public static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type, int maxStack, float weight, string material = null)
        {
            GameObject prefab = Prefab(name, "item");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Rigidbody>();
            Box(prefab, new Vector3(0.4f, 0.2f, 0.4f), Vector3.zero);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            drop.m_itemData.m_dropPrefab = prefab;
            Model(prefab, "model", new Vector3(0.3f, 0.15f, 0.3f), material ?? name.ToLowerInvariant() + "_mat");
            s_db.m_items.Add(prefab);
            s_scene.m_prefabs.Add(prefab);
            return drop;
        }

        public static void AddRecipe(string name, ItemDrop item, string station, int level, params (string item, int amount, int perLevel)[] resources)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = item;
            recipe.m_craftingStation = s_scene.GetPrefab(station).GetComponent<CraftingStation>();
            recipe.m_minStationLevel = level;
            recipe.m_resources = Requirements(s_db, resources);
            s_db.m_recipes.Add(recipe);
        }

        private static void BuildEquipment()
        {
            ItemDrop shield = Item("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 1, 4f);
            ItemDrop.ItemData.SharedData shared = shield.m_itemData.m_shared;
            shared.m_maxQuality = 3;
            shared.m_variants = 2;
            shared.m_useDurability = true;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.Shield;
            shared.m_movementModifier = -0.05f;
            shared.m_blockStaminaModifier = 0.1f;
            shared.m_eitrRegenModifier = shared.m_homeItemsStaminaModifier = shared.m_heatResistanceModifier = 0.05f;
            shared.m_jumpStaminaModifier = shared.m_attackStaminaModifier = shared.m_dodgeStaminaModifier = 0.1f;
            shared.m_swimStaminaModifier = shared.m_sneakStaminaModifier = shared.m_runStaminaModifier = 0.1f;
            // The game's wood shield belongs to no set and has no equip status effect; here a set
            // name, a set size and one blank StatusEffect shared by both effect slots give every
            // such field a value.
            shared.m_setName = "woodshield";
            shared.m_setSize = 2;
            shared.m_equipStatusEffect = shared.m_setStatusEffect = ScriptableObject.CreateInstance<StatusEffect>();
            shared.m_blockPower = 10f;
            shared.m_blockPowerPerLevel = 5f;
            shared.m_deflectionForce = 20f;
            shared.m_deflectionForcePerLevel = 5f;
            shared.m_timedBlockBonus = 2f;
            shared.m_blockAdrenaline = 1f;
            shared.m_perfectBlockAdrenaline = 2f;
            shared.m_damageModifiers.Add(new HitData.DamageModPair());
            GameObject attach = Model(shield.gameObject, "attach", new Vector3(0.6f, 0.8f, 0.1f), "shield_wood_mat");
            attach.SetActive(false);
            GameObject back = Model(shield.gameObject, "attach_back", new Vector3(0.6f, 0.8f, 0.1f), "shield_wood_mat");
            back.SetActive(false);

            ItemDrop saddle = Item("SaddleLox", ItemDrop.ItemData.ItemType.Misc, 1, 10f);
            Model(saddle.gameObject, "attach", new Vector3(1.2f, 0.4f, 1f), "saddle_lox_mat").SetActive(false);
            Model(saddle.gameObject, "Cube", new Vector3(1.2f, 0.4f, 1f), "saddle_lox_mat");

            Item("CapeLinen", ItemDrop.ItemData.ItemType.Utility, 1, 1f, "CapeLinen");
            Mat("CapeLinen").SetFloat("_Style", 0f);

            ItemDrop unarmed = Item("PlayerUnarmed", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0f);
            unarmed.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.Unarmed;

            GameObject tableObject = Prefab("_HammerPieceTable", "Default");
            s_hammerTable = tableObject.AddComponent<PieceTable>();
            s_scene.m_nonNetViewPrefabs.Add(tableObject);
            ItemDrop hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 2f);
            hammer.m_itemData.m_shared.m_buildPieces = s_hammerTable;
            hammer.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
        }

        // A piece: ZNetView, Piece and WearNTear, built with the hammer at a station.
        public static Piece AddPiece(string name, string token, string station, float health, params (string item, int amount, int perLevel)[] resources)
        {
            GameObject prefab = Prefab(name, "piece");
            prefab.AddComponent<ZNetView>();
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_resources = Requirements(s_db, resources);
            GameObject stationPrefab = station != null ? s_scene.GetPrefab(station) : null;
            piece.m_craftingStation = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
            prefab.AddComponent<WearNTear>().m_health = health;
            s_scene.m_prefabs.Add(prefab);
            s_hammerTable.m_pieces.Add(prefab);
            return piece;
        }

        private static void BuildStations()
        {
            Station("piece_workbench", "$piece_workbench", 20f, ("Wood", 10, 1));
            Station("forge", "$piece_forge", 20f, ("Wood", 4, 1), ("Iron", 6, 1));
            Piece extension = AddPiece("forge_ext1", "$piece_forgecooler", "forge", 400f, ("Iron", 4, 1));
            StationExtension link = extension.gameObject.AddComponent<StationExtension>();
            GameObject beam = Prefab("vfx_ExtensionConnection", "Default");
            Model(beam, "beam", new Vector3(0.05f, 0.05f, 1f), "extension_beam_mat").transform.localPosition = new Vector3(0f, 0f, 0.5f);
            link.m_connectionPrefab = beam;
            s_scene.m_nonNetViewPrefabs.Add(beam);

            AddRecipe("Recipe_ShieldWood", GetItem("ShieldWood"), "piece_workbench", 1, ("Wood", 10, 5), ("LeatherScraps", 4, 2));
            AddRecipe("Recipe_SaddleLox", GetItem("SaddleLox"), "forge", 2, ("LeatherScraps", 10, 0), ("Iron", 4, 0));
        }

        // A crafting station with its area marker (a circle with particles below it).
        private static void Station(string name, string token, float radius, params (string item, int amount, int perLevel)[] resources)
        {
            Piece piece = AddPiece(name, token, null, 1000f, resources);
            CraftingStation station = piece.gameObject.AddComponent<CraftingStation>();
            GameObject marker = Child(piece.gameObject, "AreaMarker", Vector3.zero, false);
            CircleProjector circle = marker.AddComponent<CircleProjector>();
            circle.m_radius = radius;
            circle.m_nrOfSegments = 80;
            Child(marker, "particles", Vector3.zero).AddComponent<ParticleSystem>();
            station.m_areaMarker = marker;
        }

        private static void BuildPieces()
        {
            // The log pole: New and WornBroken models, a collider child, snow, a LOD group, two snap points.
            Piece pole = AddPiece("wood_pole_log", "$piece_woodpolelog", "piece_workbench", 200f, ("RoundLog", 1, 1));
            GameObject poleObject = pole.gameObject;
            GameObject poleNew = Child(poleObject, "New", Vector3.zero);
            Model(poleNew, "log", new Vector3(0.25f, 2f, 0.25f), "corewood_pole_mat");
            GameObject poleWorn = Child(poleObject, "WornBroken", Vector3.zero, false);
            Model(poleWorn, "log", new Vector3(0.25f, 2f, 0.25f), "corewood_pole_mat");
            Box(Child(poleObject, "collider", Vector3.zero), new Vector3(0.25f, 2f, 0.25f), Vector3.zero);
            GameObject snow = Model(poleObject, "snow", new Vector3(0.3f, 0.05f, 0.3f), "snow_mat");
            snow.transform.localPosition = new Vector3(0f, 1f, 0f);
            poleObject.AddComponent<LODGroup>();
            SnapPoint(poleObject, "$hud_snappoint_top", new Vector3(0f, 1f, 0f));
            SnapPoint(poleObject, "$hud_snappoint_bottom", new Vector3(0f, -1f, 0f));
            WearNTear poleWear = poleObject.GetComponent<WearNTear>();
            poleWear.m_new = poleNew;
            poleWear.m_worn = poleWorn;
            poleWear.m_broken = poleWorn;
            poleWear.m_snow = snow;

            StatePiece("iron_wall_1x1", "$piece_ironwall", 1500f, new Vector3(1f, 1f, 0.1f), "ironwall_mat", ("Iron", 2, 1));
            StatePiece("wood_floor_1x1", "$piece_woodfloor", 100f, new Vector3(1f, 0.1f, 1f), "woodfloor_mat", ("Wood", 1, 1));

            // The plug-ins copy the first two chests' container setup and take the metal materials of the others.
            Chest("piece_chest", "$piece_chestreinforced", 6, 4);
            Chest("piece_chest_wood", "$piece_chestwood", 5, 2);
            MetalChest("piece_chest_treasure", "$piece_chesttreasure", "BlackMetalChest_silver_mat");
            MetalChest("piece_chest_blackmetal", "$piece_chestblackmetal", "BlackMetalChest_mat");
            Mat("BlackMetalChest_mat").SetColor("_MetalColor", new Color(0.2f, 0.2f, 0.2f, 1f));
            Mat("BlackMetalChest_silver_mat").SetColor("_MetalColor", new Color(0.8f, 0.8f, 0.8f, 1f));

            // The game's cart carries a ZNetView, a Rigidbody and a Vagon; this one has only a
            // model, though it is still added to the networked prefabs.
            GameObject cart = Prefab("Cart", "vehicle");
            Model(cart, "Cart", new Vector3(1.5f, 1f, 2.5f), "Cart_mat");
            s_scene.m_prefabs.Add(cart);

            GameObject crate = Prefab("CargoCrate", "piece");
            crate.AddComponent<ZNetView>();
            Container crateContainer = crate.AddComponent<Container>();
            crateContainer.m_name = "$ship_cargo";
            crateContainer.m_width = 8;
            crateContainer.m_height = 4;
            crate.AddComponent<LODGroup>();
            Model(crate, "crate", new Vector3(1f, 1f, 1f), "cargocrate_mat");
            Model(crate, "lod", new Vector3(1f, 1f, 1f), "cargocrate_mat");
            s_scene.m_prefabs.Add(crate);

            Portal("portal_wood", "$piece_portal");
            Portal("portal_stone", "$piece_portal_stone");

            Stand("itemstand", "$piece_itemstand", new Vector3(0f, 0f, 0.1f));
            Stand("itemstandh", "$piece_itemstandh", new Vector3(0f, 0.1f, 0f));
            AddPiece("ArmorStand", "$piece_armorstand", "piece_workbench", 100f, ("Wood", 8, 1)).gameObject.AddComponent<ArmorStand>();
        }

        // A wall or floor with New, Worn (inactive) and Broken (inactive) models, each a mesh and its "lod"
        // under a LOD group, a root box collider, a Destruction object and corner snap points.
        private static void StatePiece(string name, string token, float health, Vector3 size, string material, params (string item, int amount, int perLevel)[] resources)
        {
            Piece piece = AddPiece(name, token, "piece_workbench", health, resources);
            GameObject prefab = piece.gameObject;
            Box(prefab, size, Vector3.zero);
            WearNTear wear = prefab.GetComponent<WearNTear>();
            GameObject[] states = new GameObject[3];
            string[] names = { "New", "Worn", "Broken" };
            for (int i = 0; i < 3; i++)
            {
                states[i] = Child(prefab, names[i], Vector3.zero, i == 0);
                Model(states[i], name, size, material);
                Model(states[i], "lod", size, material);
                states[i].AddComponent<LODGroup>();
            }
            wear.m_new = states[0];
            wear.m_worn = states[1];
            wear.m_broken = states[2];
            Model(Child(prefab, "Destruction", Vector3.zero, false), "fragment", size * 0.5f, material);
            Vector3 half = size / 2f;
            SnapPoint(prefab, "$hud_snappoint_corner 1", new Vector3(-half.x, -half.y, -half.z));
            SnapPoint(prefab, "$hud_snappoint_corner 2", new Vector3(half.x, -half.y, half.z));
            SnapPoint(prefab, "$hud_snappoint_corner 3", new Vector3(-half.x, half.y, half.z));
            SnapPoint(prefab, "$hud_snappoint_corner 4", new Vector3(half.x, half.y, -half.z));
        }

        private static void Chest(string name, string token, int width, int height)
        {
            Container container = AddPiece(name, token, "piece_workbench", 400f, ("Wood", 10, 1)).gameObject.AddComponent<Container>();
            container.m_name = token;
            container.m_bkg = Icon();
            container.m_width = width;
            container.m_height = height;
            container.m_checkGuardStone = true;
        }

        private static void MetalChest(string name, string token, string material)
        {
            // This gives only a model named New under the piece and no Container, although in the
            // game both the treasure chest and the black metal chest are containers.
            Model(AddPiece(name, token, "piece_workbench", 400f, ("Wood", 10, 1)).gameObject, "New", new Vector3(1.2f, 0.8f, 0.8f), material);
        }

        private static void Portal(string name, string token)
        {
            AddPiece(name, token, "piece_workbench", 400f, ("Wood", 20, 1)).gameObject.AddComponent<TeleportWorld>();
        }

        private static void Stand(string name, string token, Vector3 attach)
        {
            Piece piece = AddPiece(name, token, "piece_workbench", 100f, ("Wood", 1, 1));
            ItemStand stand = piece.gameObject.AddComponent<ItemStand>();
            stand.m_attachOther = Child(piece.gameObject, "attach", attach).transform;
        }

        // The harpoon's pull: its start effect holds the rope line that leash ropes copy.
        private static void BuildEffects()
        {
            GameObject vfx = Prefab("vfx_Harpooned", "Default");
            LineRenderer line = Child(vfx, "line", Vector3.zero).AddComponent<LineRenderer>();
            Material rope = Mat("harpoon_rope_mat");
            rope.mainTexture = new Texture2D(4, 4) { name = "rope_tex" };
            rope.SetTexture("_BumpMap", new Texture2D(4, 4) { name = "rope_normal" });
            line.sharedMaterial = rope;
            line.widthMultiplier = 0.1f;
            line.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.5f);
            line.textureMode = LineTextureMode.Tile;
            s_scene.m_nonNetViewPrefabs.Add(vfx);
            SE_Harpooned harpooned = ScriptableObject.CreateInstance<SE_Harpooned>();
            harpooned.name = "Harpooned";
            harpooned.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = vfx, m_attach = true } };
            s_db.m_StatusEffects.Add(harpooned);
        }

        // The player: hands (VisEquipment bones), a head, the unarmed weapon.
        private static void BuildPlayer()
        {
            GameObject prefab = Prefab("Player", "character");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Rigidbody>();
            Box(prefab, new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0f, 0.9f, 0f));
            Player player = prefab.AddComponent<Player>();
            player.m_name = "$player";
            player.m_health = 25f;
            player.m_unarmedWeapon = GetItem("PlayerUnarmed");
            GameObject visual = Child(prefab, "Visual", Vector3.zero);
            VisEquipment equipment = prefab.AddComponent<VisEquipment>();
            equipment.m_leftHand = Child(visual, "LeftHand", new Vector3(-0.35f, 1f, 0.2f)).transform;
            player.m_visEquipment = equipment;
            player.m_head = Child(visual, "Head", new Vector3(0f, 1.7f, 0f)).transform;
            s_scene.m_prefabs.Add(prefab);
        }
    }
}
