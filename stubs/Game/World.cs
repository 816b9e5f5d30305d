// Stand-in for the game's content and for the part of its server that opens a world: a small set
// of prefabs (copper and silver deposits with readable fractured pieces, a location with its
// parts, a dungeon with rooms and doors, a building piece, a chest, an item), the managers that
// hold them, and a world loaded from its file or made from a seed. Shared by the stand-in server
// and the tests.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

public static class GameWorld
{
    public static GameObject Root;

    /// <summary>The world in the folder, or a new one from the seed where it has no file yet.</summary>
    public static void Open(string folder, string name, int seed)
    {
        Root = new GameObject("_GameMain");
        ZDOMan.instance = new ZDOMan();
        WorldGenerator.instance = new WorldGenerator(seed);
        Root.AddComponent<EnvMan>();
        Root.AddComponent<Game>();
        Root.AddComponent<ObjectDB>();
        ZNetScene scene = Root.AddComponent<ZNetScene>();
        DungeonDB rooms = Root.AddComponent<DungeonDB>();
        ZoneSystem zones = Root.AddComponent<ZoneSystem>();
        Fill(scene, zones, rooms);
        ZNet net = Root.AddComponent<ZNet>();
        net.m_worldName = name;
        net.m_worldFolder = folder;
        if (!net.Load()) zones.PlaceLocations();
    }

    /// <summary>The world goes: its managers are gone.</summary>
    public static void Close()
    {
        Object.Destroy(Root);
        ZNet.instance = null;
        ZNetScene.instance = null;
        ZoneSystem.instance = null;
        ZDOMan.instance = null;
        DungeonDB.instance = null;
        ObjectDB.instance = null;
        Game.instance = null;
        EnvMan.instance = null;
        WorldGenerator.instance = null;
    }

    private static GameObject Make(string name, Transform parent = null, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.localPosition = at;
        return go;
    }

    /// <summary>A networked object; a prefab when it has no parent.</summary>
    private static GameObject Net(string name, Transform parent = null, Vector3 at = default)
    {
        GameObject go = Make(name, parent, at);
        go.AddComponent<ZNetView>();
        return go;
    }

    /// <summary>Boxes given by centre and half size, each a readable mesh on a piece of its own.</summary>
    private static GameObject Fractured(string name, params (Vector3 centre, Vector3 half)[] pieces)
    {
        GameObject go = Net(name);
        go.AddComponent<MineRock5>();
        for (int p = 0; p < pieces.Length; p++)
        {
            var corners = new List<Vector3>();
            for (int c = 0; c < 8; c++)
                corners.Add(Vector3.Scale(pieces[p].half, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
            Make("piece" + p, go.transform, pieces[p].centre).AddComponent<MeshCollider>().sharedMesh = new Mesh { vertices = corners.ToArray() };
        }
        return go;
    }

    private static GameObject Destructible(string name, GameObject remains, Transform parent = null, Vector3 at = default)
    {
        GameObject go = Net(name, parent, at);
        go.AddComponent<Destructible>().m_spawnWhenDestroyed = remains;
        return go;
    }

    private static GameObject Piece(string name, Transform parent = null, Vector3 at = default)
    {
        GameObject go = Net(name, parent, at);
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>();
        return go;
    }

    private static GameObject Chest(Transform parent = null, Vector3 at = default)
    {
        GameObject go = Piece("chest", parent, at);
        go.AddComponent<Container>();
        return go;
    }

    private static GameObject Generator(Transform parent, GameObject door)
    {
        GameObject go = Net("DungeonGen_crypt", parent);
        DungeonGenerator generator = go.AddComponent<DungeonGenerator>();
        generator.m_doorTypes.Add(new DungeonGenerator.DoorDef { m_prefab = door });
        generator.m_rooms.AddRange(new[] { "crypt_room", "crypt_hall", "crypt_room" });
        return go;
    }

    private static void Fill(ZNetScene scene, ZoneSystem zones, DungeonDB rooms)
    {
        GameObject copperFrac = Fractured("rock4_copper_frac",
            (new Vector3(-1f, 0.75f, -1f), new Vector3(1f, 0.75f, 1f)), (new Vector3(1f, 0.75f, -1f), new Vector3(1f, 0.75f, 1f)),
            (new Vector3(-1f, 0.75f, 1f), new Vector3(1f, 0.75f, 1f)), (new Vector3(1f, 0.75f, 1f), new Vector3(1f, 0.75f, 1f)),
            (new Vector3(0f, 2f, 0f), new Vector3(0.8f, 0.5f, 0.8f)));
        GameObject silverFrac = Fractured("silvervein_frac",
            (new Vector3(-2f, 0.5f, 0f), new Vector3(1f, 1f, 0.6f)), (new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 0.6f)),
            (new Vector3(2f, 0.5f, 0f), new Vector3(1f, 1f, 0.6f)));
        GameObject copper = Destructible("rock4_copper", copperFrac);
        GameObject silver = Destructible("silvervein", silverFrac);
        GameObject proxy = Net("LocationProxy");
        GameObject floor = Piece("wood_floor");
        GameObject chest = Chest();
        GameObject coins = Net("coins");
        coins.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_name = "coins" };
        GameObject statueBroken = Net("statue_broken");
        GameObject statue = Destructible("statue", statueBroken);
        statue.AddComponent<SnapToGround>();
        GameObject vase = Destructible("vase", null);
        vase.AddComponent<Rigidbody>();
        GameObject lantern = Destructible("lantern", null);
        GameObject boulder = Net("boulder");
        boulder.AddComponent<MineRock>();
        GameObject urn = Destructible("urn", null);
        GameObject door = Piece("crypt_door");
        GameObject generator = Generator(null, door);
        foreach (GameObject prefab in new[] { copper, copperFrac, silver, silverFrac, proxy, floor, chest, coins, statue, statueBroken, vase, lantern, boulder, urn, door, generator })
            scene.AddPrefab(prefab);

        // The ruin: a statue that snaps from 3 m up to the ground, a vase that is there half the time, a lantern on a
        // floor, a chest and a boulder, on ground levelled around it.
        GameObject ruin = Make("Ruin");
        ruin.AddComponent<Location>().m_biome = Heightmap.Biome.Meadows;
        TerrainModifier level = Make("level", ruin.transform).AddComponent<TerrainModifier>();
        level.m_level = true;
        level.m_levelRadius = 9f;
        Destructible("statue", statueBroken, ruin.transform, new Vector3(0f, 3f, 6f)).AddComponent<SnapToGround>();
        GameObject randomVase = Destructible("vase", null, ruin.transform, new Vector3(-3f, 0f, -3f));
        randomVase.AddComponent<Rigidbody>();
        randomVase.AddComponent<RandomSpawn>();
        Piece("wood_floor", ruin.transform, new Vector3(5f, 0.5f, 0f));
        Destructible("lantern", null, ruin.transform, new Vector3(5f, 1f, 0f));
        Chest(ruin.transform, new Vector3(-5f, 0f, 3f));
        Net("boulder", ruin.transform, new Vector3(3f, 0f, -5f)).AddComponent<MineRock>();

        // The crypt: a generator whose rooms hold urns, some of them there by chance.
        GameObject crypt = Make("Crypt");
        crypt.AddComponent<Location>().m_biome = Heightmap.Biome.Meadows;
        Generator(crypt.transform, door);
        GameObject cryptRoom = Make("crypt_room");
        cryptRoom.AddComponent<Room>();
        Destructible("urn", null, cryptRoom.transform, new Vector3(2f, 0f, 3f));
        Destructible("urn", null, cryptRoom.transform, new Vector3(-2f, 0f, 3f)).AddComponent<RandomSpawn>().m_chanceToSpawn = 60f;
        GameObject cryptHall = Make("crypt_hall", null, new Vector3(10f, 0f, 0f));
        cryptHall.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        cryptHall.AddComponent<Room>();
        Destructible("urn", null, cryptHall.transform, new Vector3(-3f, 0f, 1f)).AddComponent<RandomSpawn>();
        foreach (GameObject room in new[] { cryptRoom, cryptHall })
            rooms.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(room) });

        zones.m_zonePrefab = Make("_ZoneCtrl");
        Make("Terrain", zones.m_zonePrefab.transform).AddComponent<Heightmap>();
        zones.m_locationProxyPrefab = proxy;
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = copper, m_min = 2, m_max = 3 });
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = silver, m_groundOffset = -3f });
        zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "Ruin", m_prefab = new SoftReference<GameObject>(ruin), m_quantity = 2 });
        zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "Crypt", m_prefab = new SoftReference<GameObject>(crypt), m_exteriorRadius = 32f });
    }
}
