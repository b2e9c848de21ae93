// Stand-in for the game's own prefabs: the few that the plug-in looks up or builds from (the terrain
// compiler, the snow terrain ops, a workbench, a fire pit that melts snow, the ice cube, the snow lantern,
// a floor, the player (its skeleton and shovel strokes), a wolf, a tree, a stone, the shovel, trousers, wood, leather scraps, the water splash, the hammer and its piece table) and its weather, made as plain
// objects under an inactive holder, as the game's assets are. Their materials are blank, named as the plug-in
// looks them up.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Vanilla
{
    private static GameObject s_holder;

    /// <summary>Makes the game's prefabs into the scene's and the database's lists.</summary>
    public static void Make(ZNetScene scene, ObjectDB db)
    {
        s_holder = new GameObject("_VanillaPrefabs");
        s_holder.SetActive(false);

        scene.m_prefabs.Add(Networked(TerrainComp.PrefabName, ZDO.ObjectType.Terrain, typeof(TerrainComp)));

        foreach ((string name, float radius, float strength) in new[] { ("snow_walk", 0.6f, -1f), ("snow_walk_medium", 0.9f, -1f),
            ("snow_walk_big", 1.3f, -1f), ("snow_walk_huge", 2f, -1f), ("snow_land", 1f, -0.3f), ("snow_tree", 2.5f, -0.5f), ("snow_fire_melt", 3f, -0.05f), ("snow_shovel", 2f, -0.5f) })
        {
            // the walk ops clear the snow in their radius down to the ground; the others fade out to their edge
            GameObject go = Prefab(name);
            TerrainOp op = go.AddComponent<TerrainOp>();
            op.m_settings = new TerrainOp.Settings { m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Cultivate, m_paintRadius = radius, m_paintStrength = strength, m_paintExp = name.StartsWith("snow_walk") ? 0f : 1f };
            scene.m_prefabs.Add(go);
            db.m_terrainOps.Add(op);
        }

        GameObject workbench = Piece("piece_workbench", new Vector3(1.5f, 1f, 1f), WearNTear.MaterialType.Wood);
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        scene.m_prefabs.Add(workbench);

        GameObject fire = Piece("fire_pit", new Vector3(1.6f, 0.4f, 1.6f), WearNTear.MaterialType.Stone);
        Fireplace place = fire.AddComponent<Fireplace>();
        place.m_name = "$piece_firepit";
        place.m_snowMelter = scene.m_prefabs.Find(p => p.name == "snow_fire_melt");
        GameObject heat = new GameObject("FireWarmth");
        heat.transform.SetParent(fire.transform, false);
        EffectArea area = heat.AddComponent<EffectArea>();
        area.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        area.m_radius = 3f;
        scene.m_prefabs.Add(fire);

        GameObject ice = Piece("piece_icecube", Vector3.one, WearNTear.MaterialType.Ice);
        ice.GetComponent<Piece>().m_allowedInDeepSnow = true;
        Model(ice, "ice");
        scene.m_prefabs.Add(ice);
        GameObject lantern = Prefab("piece_snowlantern");
        Model(lantern, "snowlantern_mat");
        scene.m_prefabs.Add(lantern);
        scene.m_prefabs.Add(Prefab("fx_land_water"));
        scene.m_prefabs.Add(Piece("wood_floor", new Vector3(2f, 0.25f, 2f), WearNTear.MaterialType.Wood));

        GameObject player = Networked("Player", ZDO.ObjectType.Default, typeof(Player));
        player.layer = LayerMask.NameToLayer("character");
        player.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        Player p = player.GetComponent<Player>();
        p.m_name = "Human";
        p.m_deepSnowWalkObj = scene.m_prefabs.Find(o => o.name == "snow_walk");
        GameObject eye = new GameObject("EyePos");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        p.m_eye = eye.transform;
        p.m_snowShovelDefault = p.m_snowShovelStrong = scene.m_prefabs.Find(o => o.name == "snow_shovel");
        player.AddComponent<VisEquipment>().m_bodyModel = Body(player);
        scene.m_prefabs.Add(player);

        // a creature the game gives no trail of its own
        GameObject wolf = Networked("Wolf", ZDO.ObjectType.Default, typeof(Character));
        wolf.layer = LayerMask.NameToLayer("character");
        wolf.AddComponent<CapsuleCollider>().center = new Vector3(0f, 0.5f, 0f);
        wolf.GetComponent<Character>().m_name = "$enemy_wolf";
        wolf.GetComponent<Character>().m_deepSnowSlowMax = 0f;
        scene.m_prefabs.Add(wolf);

        GameObject tree = Networked("Pinetree_01", ZDO.ObjectType.Default, typeof(TreeBase));
        scene.m_prefabs.Add(tree);

        GameObject stone = Prefab("Stone");
        ItemDrop.ItemData.SharedData rock = stone.AddComponent<ItemDrop>().m_itemData.m_shared;
        rock.m_name = "$item_stone";
        rock.m_maxStackSize = 50;
        db.m_items.Add(stone);
        scene.m_prefabs.Add(stone);

        Item(scene, db, "Shovel", "$item_shovel", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1).m_attack = new Attack { m_snowShovel = true };
        // the shovel's model: a blank shape 1.4 m long, the blade end ahead
        Model(scene.m_prefabs.Find(o => o.name == "Shovel"), "shovel").GetComponent<MeshFilter>().sharedMesh.vertices = new[] { new Vector3(0f, 0f, -0.2f), new Vector3(0f, 0f, 1.2f) };
        ItemDrop.ItemData.SharedData legs = Item(scene, db, "ArmorLeatherLegs", "$item_legs_leather", ItemDrop.ItemData.ItemType.Legs, 1);
        legs.m_useDurability = true;
        legs.m_maxDurability = 1000f;
        legs.m_armor = 2f;
        Item(scene, db, "Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50);
        Item(scene, db, "LeatherScraps", "$item_leatherscraps", ItemDrop.ItemData.ItemType.Material, 50);

        GameObject hammer = Prefab("Hammer");
        ItemDrop drop = hammer.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_hammer";
        drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
        GameObject table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(hammer.transform, false);
        PieceTable pieces = table.AddComponent<PieceTable>();
        pieces.m_pieces.AddRange(new[] { workbench, fire, ice, scene.m_prefabs.Find(p => p.name == "wood_floor") });
        db.m_items.Add(hammer);
        scene.m_prefabs.Add(hammer);
    }

    /// <summary>The game's weather: the Deep North snows in two of its three environments.</summary>
    public static void Weather(EnvMan env)
    {
        EnvSetup clear = new EnvSetup { m_name = "Clear" };
        EnvSetup snow = new EnvSetup { m_name = "Snow", m_snowBuildup = 1f, m_isFreezing = true };
        EnvSetup storm = new EnvSetup { m_name = "SnowStorm", m_snowBuildup = 1f, m_isFreezing = true };
        env.m_environments.AddRange(new[] { clear, snow, storm });
        env.m_biomes[Heightmap.Biome.DeepNorth] = new List<EnvEntry>
        {
            new EnvEntry { m_environment = "Clear", m_env = clear }, new EnvEntry { m_environment = "Snow", m_env = snow },
            new EnvEntry { m_environment = "SnowStorm", m_env = storm },
        };
        env.m_biomes[Heightmap.Biome.Meadows] = new List<EnvEntry> { new EnvEntry { m_environment = "Clear", m_env = clear } };
    }

    private static ItemDrop.ItemData.SharedData Item(ZNetScene scene, ObjectDB db, string name, string token, ItemDrop.ItemData.ItemType type, int stack)
    {
        GameObject go = Prefab(name);
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        db.m_items.Add(go);
        scene.m_prefabs.Add(go);
        return shared;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        return go;
    }

    private static GameObject Model(GameObject go, string material)
    {
        GameObject model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
        return model;
    }

    /// <summary>The player's look: a humanoid skeleton (bones named as the animator finds them) and a blank body skinned to it.</summary>
    private static SkinnedMeshRenderer Body(GameObject player)
    {
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(player.transform, false);
        visual.AddComponent<Animator>();
        List<Transform> bones = new List<Transform>();
        Transform Bone(string name, Transform parent, float x, float y)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, 0f);
            bones.Add(t);
            return t;
        }
        Transform hips = Bone("Hips", visual.transform, 0f, 1f), spine = Bone("Spine", hips, 0f, 0.2f);
        foreach ((string side, float x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Bone(side + "Hand", Bone(side + "LowerArm", Bone(side + "UpperArm", spine, x * 0.2f, 0.3f), 0f, -0.3f), 0f, -0.25f);
            Bone(side + "Foot", Bone(side + "LowerLeg", Bone(side + "UpperLeg", hips, x * 0.1f, -0.05f), 0f, -0.45f), 0f, -0.4f);
        }
        SkinnedMeshRenderer body = visual.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { bindposes = bones.Select(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray() };
        body.bones = bones.ToArray();
        return body;
    }

    private static GameObject Networked(string name, ZDO.ObjectType type, params System.Type[] components)
    {
        GameObject go = Prefab(name);
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        view.m_type = type;
        foreach (System.Type t in components) go.AddComponent(t);
        return go;
    }

    private static GameObject Piece(string name, Vector3 size, WearNTear.MaterialType material)
    {
        GameObject go = Networked(name, ZDO.ObjectType.Solid, typeof(Piece));
        go.layer = LayerMask.NameToLayer("piece");
        go.GetComponent<Piece>().m_name = "$piece_" + name;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        go.AddComponent<WearNTear>().m_materialType = material;
        return go;
    }
}
