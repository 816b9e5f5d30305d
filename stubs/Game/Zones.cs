// Stand-in for the game's world generation: ZoneSystem (zones of 64 m, zone and sector maths,
// generated zones, location instances, vegetation with a ground offset, SpawnZone, SpawnLocation,
// GetGroundHeight), WorldGenerator (seed, biome, heights from a plain function), Heightmap,
// locations, terrain terms, random parts, dungeon generators and their rooms. Only what the mod
// and the stand-in server call; the world is generated the way the mod's replays read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;
using Random = UnityEngine.Random;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    private const int SectorsAcross = 512;

    public enum SpawnMode { Full, Client, Ghost }

    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public int m_min = 1, m_max = 1;
        public float m_groundOffset;
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
        public int m_quantity = 1;
        public bool m_randomRotation = true, m_slopeRotation, m_snapToWater;
        /// <summary>No vegetation grows within it.</summary>
        public float m_exteriorRadius = 12f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public struct SectorIndex { public long Sector; }

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public GameObject m_zonePrefab;
    public GameObject m_locationProxyPrefab;
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    /// <summary>Zones within this many of a player's are generated.</summary>
    public int m_activeArea = 2;
    /// <summary>Locations are placed in the zones within this many of the world's centre.</summary>
    public int m_locationArea = 2;

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    /// <summary>Zones from -256 to 255 on each axis have their own index; others wrap onto them.</summary>
    public static SectorIndex SectorToIndex(Vector2s zone) =>
        new SectorIndex { Sector = ((zone.y + SectorsAcross / 2) & (SectorsAcross - 1)) * SectorsAcross + ((zone.x + SectorsAcross / 2) & (SectorsAcross - 1)) };

    /// <summary>The zones around each player that are not generated yet are generated.</summary>
    private void Update()
    {
        if (ZNet.instance == null) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            Vector2s centre = GetZone(peer.GetRefPos());
            for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
                for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                {
                    var zone = new Vector2s(centre.x + dx, centre.y + dy);
                    if (!m_generatedZones.Contains(zone)) SpawnZone(zone, SpawnMode.Full);
                }
        }
    }

    /// <summary>Where each location stands: drawn once, from the world seed, when a world is made.</summary>
    public void PlaceLocations()
    {
        Random.State outer = Random.state;
        Random.InitState(WorldGenerator.instance.GetSeed());
        foreach (ZoneLocation location in m_locations.Where(l => l.m_enable))
            for (int placed = 0, tries = 0; placed < location.m_quantity && tries < 100; tries++)
            {
                // This stub draws only zones within m_locationArea of the centre and ignores biome
                // and altitude. The game searches the whole world and checks each spot against the
                // location's placement rules.
                var zone = new Vector2s(Random.Range(-m_locationArea, m_locationArea + 1), Random.Range(-m_locationArea, m_locationArea + 1));
                Vector3 at = GetZonePos(zone) + new Vector3(Random.Range(-8f, 8f), 0f, Random.Range(-8f, 8f));
                if (m_locationInstances.ContainsKey(zone)) continue;
                at.y = RawHeight(at.x, at.z);
                m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = at };
                placed++;
            }
        Random.state = outer;
    }

    /// <summary>
    /// Vegetation from the zone's own seed, then the zone's location, turned by a draw from the
    /// random state as it stands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode)
    {
        if (mode != SpawnMode.Client)
        {
            m_locationInstances.TryGetValue(zoneID, out LocationInstance location);
            Random.State outer = Random.state;
            Random.InitState(ZoneSeed(zoneID));
            foreach (ZoneVegetation vegetation in m_vegetation.Where(v => v.m_enable && v.m_prefab))
            {
                int count = Random.Range(vegetation.m_min, vegetation.m_max + 1);
                for (int i = 0; i < count; i++)
                {
                    Vector3 at = GetZonePos(zoneID) + new Vector3(Random.Range(-28f, 28f), 0f, Random.Range(-28f, 28f));
                    float turn = Random.Range(0f, 360f);
                    // Here only a placed location's exterior radius keeps a spot clear. The game's
                    // vegetation also filters each spot by biome, altitude, tilt and other rules.
                    if (location.m_location != null && Horizontal(at - location.m_position) < location.m_location.m_exteriorRadius) continue;
                    at.y = GetGroundHeight(at) + vegetation.m_groundOffset;
                    Create(vegetation.m_prefab, at, Quaternion.Euler(0f, turn, 0f));
                }
            }
            Random.state = outer;
            if (location.m_location != null && !location.m_placed)
            {
                // This stub turns every location this way whatever m_randomRotation and
                // m_slopeRotation say. In the game, this 22.5-degree step applies only to
                // locations with m_randomRotation set, and slope rotation follows the ground.
                var rotation = Quaternion.Euler(0f, Random.Range(0, 16) * 22.5f, 0f);
                location.m_placed = true;
                m_locationInstances[zoneID] = location;
                SpawnLocation(location.m_location, ZoneSeed(zoneID), location.m_position, rotation, mode);
            }
        }
        m_generatedZones.Add(zoneID);
        return true;
    }

    private static int ZoneSeed(Vector2s zone) => WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * 9187;

    private static float Horizontal(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    /// <summary>
    /// The location's proxy, then its parts as its random parts leave them, rolled from the seed
    /// with the root at the origin.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode)
    {
        ZDO proxy = Create(m_locationProxyPrefab, pos, rot);
        proxy.Set(ZDOVars.s_location, location.m_prefabName.GetStableHashCode());
        proxy.Set(ZDOVars.s_seed, seed);
        if (mode == SpawnMode.Client) return;
        SoftReference<GameObject> prefab = location.m_prefab;
        prefab.LoadAsync((_, _) => { });
        GameObject asset = prefab.Asset;
        Vector3 rootAt = asset.transform.position;
        Quaternion rootTurn = asset.transform.rotation;
        asset.transform.position = Vector3.zero;
        asset.transform.rotation = Quaternion.identity;
        try
        {
            foreach (var (view, zdo) in Roll(asset, seed, local => pos + rot * local, turn => rot * turn, asset.GetComponent<Location>(), null))
                view.GetComponent<DungeonGenerator>()?.Generate(zdo);
        }
        finally
        {
            asset.transform.position = rootAt;
            asset.transform.rotation = rootTurn;
            prefab.Release();
        }
    }

    /// <summary>
    /// Makes a ZDO for each network view of the asset that its random parts, rolled from the
    /// seed, leave active, one that snaps to the ground standing on it; then turns them back as they were.
    /// </summary>
    internal static List<(ZNetView, ZDO)> Roll(GameObject asset, int seed, Func<Vector3, Vector3> place,
        Func<Quaternion, Quaternion> turn, Location location, DungeonGenerator generator)
    {
        RandomSpawn[] spawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(asset);
        RandomObject[] objects = Utils.GetEnabledComponentsInChildren<RandomObject>(asset);
        Random.State outer = Random.state;
        var made = new List<(ZNetView, ZDO)>();
        try
        {
            Random.InitState(seed);
            foreach (RandomSpawn spawn in spawns)
            {
                spawn.Prepare();
                spawn.Randomize(place(spawn.transform.position), location, generator);
            }
            foreach (RandomObject random in objects) random.Randomize(place(random.transform.position), location, generator);
            foreach (ZNetView view in Utils.GetEnabledComponentsInChildren<ZNetView>(asset))
            {
                Vector3 at = place(view.transform.position);
                if (view.GetComponent<SnapToGround>() is SnapToGround snap) at.y = ZoneSystem.instance.GetGroundHeight(at) + snap.m_offset;
                ZDO zdo = Create(view, at, turn(view.transform.rotation));
                if (view.m_syncInitialScale && view.transform.localScale != Vector3.one) zdo.Set(ZDOVars.s_scaleHash, view.transform.localScale);
                made.Add((view, zdo));
            }
        }
        finally
        {
            foreach (RandomSpawn spawn in spawns) spawn.Reset();
            foreach (RandomObject random in objects) random.Reset();
            Random.state = outer;
        }
        return made;
    }

    /// <summary>A ZDO of the prefab, kept as its network view says.</summary>
    public static ZDO Create(GameObject prefab, Vector3 at, Quaternion rotation) => Create(prefab.GetComponent<ZNetView>(), at, rotation);

    private static ZDO Create(ZNetView view, Vector3 at, Quaternion rotation)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(at, Utils.GetPrefabName(view.gameObject).GetStableHashCode());
        zdo.Persistent = view.m_persistent;
        zdo.Distant = view.m_distant;
        zdo.Type = view.m_type;
        zdo.SetRotation(rotation);
        return zdo;
    }

    /// <summary>The generator's ground, levelled where a placed location's terms level it.</summary>
    public float GetGroundHeight(Vector3 point)
    {
        // The game casts a ray down onto the terrain that is loaded. This stub instead computes
        // the height from the generator and the levelling terms, so it works for zones with no
        // terrain.
        float height = RawHeight(point.x, point.z);
        Vector2s centre = GetZone(point);
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                var zone = new Vector2s(centre.x + dx, centre.y + dy);
                if (!m_locationInstances.TryGetValue(zone, out LocationInstance instance) || !instance.m_placed) continue;
                ZDO proxy = ZDOMan.instance.m_objectsBySector[SectorToIndex(zone).Sector]?
                    .FirstOrDefault(z => z.GetPrefab() == m_locationProxyPrefab.name.GetStableHashCode());
                if (proxy == null) continue;
                SoftReference<GameObject> prefab = instance.m_location.m_prefab;
                prefab.LoadAsync((_, _) => { });
                try
                {
                    GameObject asset = prefab.Asset;
                    foreach (TerrainModifier term in asset.GetComponentsInChildren<TerrainModifier>())
                    {
                        if (!term.m_level) continue;
                        Vector3 at = proxy.GetPosition() + proxy.GetRotation() * (Quaternion.Inverse(asset.transform.rotation) * (term.transform.position - asset.transform.position));
                        if (Horizontal(at - point) <= term.m_levelRadius) height = at.y + term.m_levelOffset;
                    }
                }
                finally { prefab.Release(); }
            }
        return height;
    }

    /// <summary>The heightmap's ground: its vertices 1 m apart, each cell split into two triangles.</summary>
    private static float RawHeight(float x, float z)
    {
        int i = Mathf.FloorToInt(x), j = Mathf.FloorToInt(z);
        float tx = x - i, tz = z - j;
        float h00 = Vertex(i, j), h10 = Vertex(i + 1, j), h01 = Vertex(i, j + 1), h11 = Vertex(i + 1, j + 1);
        return tx + tz > 1f
            ? h11 + (h01 - h11) * (1f - tx) + (h10 - h11) * (1f - tz)
            : h00 + (h10 - h00) * tx + (h01 - h00) * tz;
    }

    /// <summary>One vertex of its zone's heightmap: the corners' biome heights, blended across the zone.</summary>
    private static float Vertex(int x, int z)
    {
        WorldGenerator world = WorldGenerator.instance;
        Vector3 corner = GetZonePos(GetZone(new Vector3(x, 0f, z))) - new Vector3(c_ZoneSize / 2, 0f, c_ZoneSize / 2);
        Heightmap.Biome b00 = world.GetBiome(corner.x, corner.z), b10 = world.GetBiome(corner.x + c_ZoneSize, corner.z);
        Heightmap.Biome b01 = world.GetBiome(corner.x, corner.z + c_ZoneSize), b11 = world.GetBiome(corner.x + c_ZoneSize, corner.z + c_ZoneSize);
        float h00 = world.GetBiomeHeight(b00, x, z, out _);
        if (b10 == b00 && b01 == b00 && b11 == b00) return h00;
        float tx = DUtils.SmoothStep(0f, 1f, (x - corner.x) / c_ZoneSize), tz = DUtils.SmoothStep(0f, 1f, (z - corner.z) / c_ZoneSize);
        return DUtils.Lerp(DUtils.Lerp(h00, world.GetBiomeHeight(b10, x, z, out _), tx),
            DUtils.Lerp(world.GetBiomeHeight(b01, x, z, out _), world.GetBiomeHeight(b11, x, z, out _), tx), tz);
    }

    internal void Write(BinaryWriter w)
    {
        w.Write(m_generatedZones.Count);
        foreach (Vector2s zone in m_generatedZones) { w.Write(zone.x); w.Write(zone.y); }
        w.Write(m_locationInstances.Count);
        foreach (var pair in m_locationInstances)
        {
            w.Write(pair.Key.x); w.Write(pair.Key.y);
            w.Write(pair.Value.m_location.m_prefabName);
            ZDO.WriteVector(w, pair.Value.m_position);
            w.Write(pair.Value.m_placed);
        }
    }

    internal void Read(BinaryReader r)
    {
        m_generatedZones.Clear();
        m_locationInstances.Clear();
        for (int i = r.ReadInt32(); i > 0; i--) m_generatedZones.Add(new Vector2s(r.ReadInt16(), r.ReadInt16()));
        for (int i = r.ReadInt32(); i > 0; i--)
        {
            var zone = new Vector2s(r.ReadInt16(), r.ReadInt16());
            string name = r.ReadString();
            var instance = new LocationInstance { m_location = m_locations.FirstOrDefault(l => l.m_prefabName == name), m_position = ZDO.ReadVector(r), m_placed = r.ReadBoolean() };
            if (instance.m_location != null) m_locationInstances[zone] = instance;
        }
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly int seed;
    private readonly float phase;

    public WorldGenerator(int seed) { this.seed = seed; phase = seed % 1000 * 0.37f; }

    public int GetSeed() => seed;

    /// <summary>Meadows within 2 km of the centre, mountains beyond.</summary>
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        x * x + z * z < 2000f * 2000f ? Heightmap.Biome.Meadows : Heightmap.Biome.Mountain;

    /// <summary>Rolling hills, twice as high and 50 m higher in the mountains.</summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float x, float z, out Color mask, bool preGeneration = false, bool shapes = true)
    {
        mask = default;
        float hills = 6f * Mathf.Sin(x * 0.021f + phase) * Mathf.Cos(z * 0.017f - phase) + 2.5f * Mathf.Sin((x + z) * 0.061f + 2f * phase);
        return biome == Heightmap.Biome.Mountain ? 90f + 2f * hills : 40f + hills;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Mountain = 4 }

    public int m_width = 64;
    public float m_scale = 1f;
    /// <summary>
    /// This is always false in this stub, while the game's heightmaps can be distant LODs.
    /// </summary>
    public bool IsDistantLod => false;
}

public class Location : MonoBehaviour
{
    public Heightmap.Biome m_biome;
}

public class TerrainModifier : MonoBehaviour
{
    public bool m_playerModifiction, m_level, m_smooth, m_square;
    public float m_levelRadius, m_smoothRadius, m_smoothPower = 3f, m_levelOffset;
    public int m_sortOrder;
}

/// <summary>Turns its object on with a chance, and its off object on where it is not.</summary>
public class RandomSpawn : MonoBehaviour
{
    public GameObject m_OffObject;
    public float m_chanceToSpawn = 50f;
    private bool offWasActive;

    public void Prepare() => offWasActive = m_OffObject && m_OffObject.activeSelf;

    public void Randomize(Vector3 pos, Location location, DungeonGenerator generator)
    {
        // This stub ignores pos, location and generator and rolls the chance alone. The game's
        // RandomSpawn can first refuse by conditions such as elevation, biome or dungeon theme.
        bool spawn = Random.Range(0f, 100f) <= m_chanceToSpawn;
        gameObject.SetActive(spawn);
        if (m_OffObject) m_OffObject.SetActive(!spawn);
    }

    public void Reset()
    {
        gameObject.SetActive(true);
        if (m_OffObject) m_OffObject.SetActive(offWasActive);
    }
}

/// <summary>Keeps one of its objects, drawn at random, and turns the others off.</summary>
public class RandomObject : MonoBehaviour
{
    public class ObjectEntry { public GameObject m_object; }

    public List<ObjectEntry> m_objects = new List<ObjectEntry>();

    public void Randomize(Vector3 pos, Location location, DungeonGenerator generator)
    {
        int kept = Random.Range(0, m_objects.Count);
        for (int i = 0; i < m_objects.Count; i++) m_objects[i].m_object.SetActive(i == kept);
    }

    public void Reset()
    {
        foreach (ObjectEntry entry in m_objects) entry.m_object.SetActive(true);
    }
}

public class Room : MonoBehaviour { }

public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
    }

    public static DungeonDB instance;
    public readonly List<RoomData> m_rooms = new List<RoomData>();
    private void Awake() => instance = this;
    public RoomData GetRoom(int hash) => m_rooms.FirstOrDefault(r => r.m_prefab.Name.GetStableHashCode() == hash);
}

/// <summary>Lays its rooms in a row ahead of it, a door between each two.</summary>
public class DungeonGenerator : MonoBehaviour
{
    public class DoorDef { public GameObject m_prefab; }

    public List<DoorDef> m_doorTypes = new List<DoorDef>();
    public List<string> m_rooms = new List<string>();
    public float m_roomLength = 12f;
    public bool m_useCustomInteriorTransform;
    public bool m_addBaseSeedToRandomSpawn = true;

    /// <summary>The rooms' parts from each room's seed; the rooms are kept in the generator's s_roomData.</summary>
    public void Generate(ZDO generator)
    {
        Vector3 at = generator.GetPosition();
        Quaternion turn = generator.GetRotation();
        var data = new MemoryStream();
        using var w = new BinaryWriter(data);
        w.Write(m_rooms.Count);
        for (int i = 0; i < m_rooms.Count; i++)
        {
            DungeonDB.RoomData room = DungeonDB.instance.GetRoom(m_rooms[i].GetStableHashCode());
            Vector3 position = at + turn * new Vector3(0f, 0f, i * m_roomLength);
            w.Write(m_rooms[i].GetStableHashCode());
            ZDO.WriteVector(w, position);
            ZDO.WriteVector(w, turn.eulerAngles);
            if (i > 0 && m_doorTypes.Count > 0)
                ZoneSystem.Create(m_doorTypes[0].m_prefab, at + turn * new Vector3(0f, 0f, (i - 0.5f) * m_roomLength), turn);
            Vector3 corner = m_useCustomInteriorTransform ? position - at : position;
            int seed = (int)corner.x * 4271 + (int)corner.y * 9187 + (int)corner.z * 2134;
            if (m_addBaseSeedToRandomSpawn)
            {
                Vector2s zone = ZoneSystem.GetZone(at);
                seed += WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * -7187 + (int)at.x * -4271 + (int)at.y * 9187 + (int)at.z * -2134;
            }
            SoftReference<GameObject> prefab = room.m_prefab;
            prefab.LoadAsync((_, _) => { });
            try
            {
                Transform root = prefab.Asset.GetComponent<Room>().transform;
                Vector3 origin = root.position;
                Quaternion inverse = Quaternion.Inverse(root.rotation);
                ZoneSystem.Roll(prefab.Asset, seed, local => position + turn * (inverse * (local - origin)), r => turn * (inverse * r), null, this);
            }
            finally { prefab.Release(); }
        }
        w.Flush();
        generator.Set(ZDOVars.s_roomData, data.ToArray());
    }
}
