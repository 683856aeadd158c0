// Stand-in for the game (Valheim): the creatures the plug-ins name: tameable adults that breed, their
// young that grow up into them, the lox with its saddle on a "Mount" bone, and a spirit caller wolf.
using UnityEngine;
using static ValheimStandIn.Kit;

namespace ValheimStandIn
{
    public static class Creatures
    {
        public static void Build()
        {
            GameObject boar = Creature("Boar", "$enemy_boar", Character.Faction.AnimalsVeg, new Vector3(0.8f, 0.9f, 1.4f));
            GameObject wolf = Creature("Wolf", "$enemy_wolf", Character.Faction.ForestMonsters, new Vector3(0.8f, 1.1f, 1.6f));
            GameObject lox = Creature("Lox", "$enemy_lox", Character.Faction.AnimalsVeg, new Vector3(2.4f, 2.6f, 3.6f));
            GameObject hen = Creature("Hen", "$enemy_hen", Character.Faction.AnimalsVeg, new Vector3(0.4f, 0.5f, 0.5f));
            GameObject asksvin = Creature("Asksvin", "$enemy_asksvin", Character.Faction.ForestMonsters, new Vector3(1.2f, 1.6f, 2.4f));
            GameObject moose = Creature("Moose", "$enemy_moose", Character.Faction.AnimalsVeg, new Vector3(1.2f, 2.2f, 2.4f));
            Young(boar, "Boar_piggy", "$enemy_boarpiggy", 10f);
            Young(wolf, "Wolf_cub", "$enemy_wolfcub", 10f);
            Young(lox, "Lox_Calf", "$enemy_loxcalf", 20f);
            Young(hen, "Chicken", "$enemy_chicken", 10f);
            Young(asksvin, "Asksvin_hatchling", "$enemy_asksvin_hatchling", 15f);
            Young(moose, "Moose_calf", "$enemy_moosecalf", 15f);
            Creature("Wolf_spiritcaller", "$enemy_wolf", Character.Faction.ForestMonsters, new Vector3(0.8f, 1.1f, 1.6f));
            AddSaddle(lox);
        }

        // A creature: ZNetView, Rigidbody, collider, Humanoid, MonsterAI and Tameable, with a
        // body model and a head under "Visual/Armature".
        public static GameObject Creature(string name, string token, Character.Faction faction, Vector3 size)
        {
            GameObject prefab = Prefab(name, "character");
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Rigidbody>();
            Box(prefab, size, new Vector3(0f, size.y / 2f, 0f));
            Humanoid character = prefab.AddComponent<Humanoid>();
            character.m_name = token;
            character.m_faction = faction;
            character.m_health = 20f * size.y;
            prefab.AddComponent<MonsterAI>();
            prefab.AddComponent<Tameable>();
            GameObject visual = Child(prefab, "Visual", Vector3.zero);
            Model(visual, "body", size, name.ToLowerInvariant() + "_mat").transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
            GameObject armature = Child(visual, "Armature", Vector3.zero);
            character.m_head = Child(armature, "Head", new Vector3(0f, size.y * 0.9f, size.z / 2f)).transform;
            VanillaPrefabs.AddNetPrefab(prefab);
            return prefab;
        }

        // A young of the adult (growing up into it); the adult breeds it within the check range.
        private static void Young(GameObject adult, string name, string token, float checkRange)
        {
            BoxCollider box = adult.GetComponent<BoxCollider>();
            Humanoid adultCharacter = adult.GetComponent<Humanoid>();
            GameObject young = Creature(name, token, adultCharacter.m_faction, box.size * 0.5f);
            young.AddComponent<Growup>().m_grownPrefab = adult;
            adult.AddComponent<Procreation>().m_totalCheckRange = checkRange;
        }

        // The lox's saddle: an inactive Sadle child with a collider and a skinned renderer whose bones
        // include "Mount"; the Tameable takes the saddle item.
        private static void AddSaddle(GameObject lox)
        {
            GameObject armature = lox.transform.Find("Visual/Armature").gameObject;
            GameObject spine = Child(armature, "Spine", new Vector3(0f, 2.2f, 0f));
            GameObject mount = Child(spine, "Mount", new Vector3(0f, 0.4f, 0f));
            GameObject saddle = Child(lox, "saddle", Vector3.zero, false);
            Sadle sadle = saddle.AddComponent<Sadle>();
            sadle.m_hoverText = "$hud_saddle";
            sadle.m_maxUseRange = 6f;
            sadle.m_attachPoint = mount.transform;
            GameObject model = Child(saddle, "SaddleModel", Vector3.zero);
            SkinnedMeshRenderer renderer = model.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = new Mesh { name = "saddle", bounds = new Bounds(new Vector3(0f, 2.6f, 0f), new Vector3(1.2f, 0.4f, 1f)) };
            renderer.sharedMaterial = Mat("saddle_lox_mat");
            renderer.bones = new[] { spine.transform, mount.transform };
            renderer.rootBone = spine.transform;
            Box(Child(saddle, "collider", Vector3.zero), new Vector3(1.2f, 0.5f, 1f), new Vector3(0f, 2.6f, 0f));
            Tameable tameable = lox.GetComponent<Tameable>();
            tameable.m_saddleItem = VanillaPrefabs.GetItem("SaddleLox");
            tameable.m_saddle = sadle;
            tameable.m_dropSaddleOffset = new Vector3(0f, 1.5f, 0f);
            tameable.m_dropItemVel = 5f;
            sadle.m_tambable = tameable;
        }
    }
}
