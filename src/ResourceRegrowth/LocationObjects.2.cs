using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ResourceRegrowth
{
    /// <summary>
    /// Keeps a database of locations and dungeon rooms: where each of them
    /// places the wanted objects, and which pieces those objects stand on.
    /// </summary>
    internal class LocationObjects
    {
        /// <summary>
        /// Objects count as standing on a piece within this many units horizontally, provided that
        /// piece is at most half a unit above the object; see Templates.
        /// </summary>
        private const float SupportRadius = 3f;

        /// <summary>One restockable object where the source puts it.</summary>
        public struct Slot
        {
            public int prefab;
            public Vector3 position; // absolute, not relative to the proxy
            public Quaternion rotation;
            public string source; // prefab name of the source
            public string key;
            public bool snaps;
            public List<(int prefab, Vector3 position)> supports;
        }

        private struct Template
        {
            public ZNetView view;
            public Vector3 local;
            public Quaternion rotation;
            public bool random;
            public bool snaps;
            public List<ZNetView> supports;
        }

        private readonly HashSet<int> wanted;
        private readonly HashSet<int> remains;
        private readonly int proxyPrefab;
        private readonly Dictionary<int, DungeonGenerator> generatorPrefabs = new Dictionary<int, DungeonGenerator>();
        private readonly Dictionary<int, ZoneSystem.ZoneLocation> locations = new Dictionary<int, ZoneSystem.ZoneLocation>();
        // Remembers instances that cannot hold the objects, so that they are
        // not loaded again on every pass of the timer.
        private readonly Dictionary<int, bool> locationHasSlots = new Dictionary<int, bool>();
        private readonly Dictionary<int, bool> roomHasSlots = new Dictionary<int, bool>();
        private readonly Dictionary<string, List<Slot>> slots = new Dictionary<string, List<Slot>>();

        public LocationObjects(IEnumerable<string> prefabNames)
        {
            var names = prefabNames.ToList();
            wanted = new HashSet<int>(names.Select(n => n.GetStableHashCode()));
            // Remains are the prefab names with "_frac" appended, hashed the same way as the
            // wanted names.
            remains = new HashSet<int>(names.Select(n => (n + "_frac").GetStableHashCode()));
            proxyPrefab = ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                DungeonGenerator generator = prefab ? prefab.GetComponent<DungeonGenerator>() : null;
                if (generator)
                    generatorPrefabs[prefab.name.GetStableHashCode()] = generator;
            }

            foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
                if (location != null && location.m_enable && location.m_prefab.IsValid)
                    locations[location.m_prefab.Name.GetStableHashCode()] = location;
        }

        /// <summary>
        /// Sources are location proxies and prefabs that carry a DungeonGenerator; Refresh treats
        /// any non-proxy source as possibly holding room data.
        /// </summary>
        public bool IsSource(int prefab) => prefab == proxyPrefab || generatorPrefabs.ContainsKey(prefab);
        public bool IsWanted(int prefab) => wanted.Contains(prefab);
        public bool IsRemains(int prefab) => remains.Contains(prefab);
        public int SourceCount => slots.Count;

        public static bool Holds(GameObject gameObject) => gameObject.GetComponent<WearNTear>();

        /// <summary>
        /// True if the slot needs no support, or if one of its supporting
        /// pieces is still standing at its place in its zone.
        /// </summary>
        public static bool Supported(Slot slot, Dictionary<Vector2s, List<ZDO>> pieces)
        {
            if (slot.supports == null || slot.supports.Count == 0)
                return true;

            foreach ((int prefab, Vector3 position) in slot.supports)
            {
                if (!pieces.TryGetValue(ZoneSystem.GetZone(position), out List<ZDO> list))
                    continue;

                foreach (ZDO piece in list)
                    if (piece.GetPrefab() == prefab && (piece.GetPosition() - position).sqrMagnitude < 0.25f)
                        return true;
            }

            return false;
        }

        // ----- refresh ------------------------------------------------------

        public IEnumerator Refresh(List<ZDO> sources, System.Action<int> onLoaded)
        {
            var proxies = new Dictionary<int, List<ZDO>>();
            // The position and rotation of the rooms not yet indexed.
            var newRooms = new Dictionary<int, List<(ZDO zdo, Vector3 position, Quaternion rotation)>>();

            foreach (ZDO zdo in sources)
            {
                if (zdo.GetPrefab() == proxyPrefab)
                {
                    int location = zdo.GetInt(ZDOVars.s_location);
                    // A stored false means an earlier pass found no wanted objects in this
                    // location, so it is never loaded again.
                    if (locationHasSlots.TryGetValue(location, out bool known) && !known)
                        continue;
                    // Proxies already indexed under their key are skipped; only new instances are
                    // grouped by location and replayed.
                    if (slots.ContainsKey(ProxyKey(zdo, location)))
                        continue;
                    if (!proxies.TryGetValue(location, out List<ZDO> list))
                        proxies[location] = list = new List<ZDO>();
                    list.Add(zdo);
                    continue;
                }

                if (!zdo.GetByteArray(ZDOVars.s_roomData, out byte[] data))
                    continue;

                foreach ((int hash, Vector3 position, Quaternion rotation) in ReadRooms(data))
                {
                    if (roomHasSlots.TryGetValue(hash, out bool known) && !known)
                        continue;
                    if (slots.ContainsKey(RoomKey(hash, position)))
                        continue;
                    if (!newRooms.TryGetValue(hash, out List<(ZDO, Vector3, Quaternion)> list))
                        newRooms[hash] = list = new List<(ZDO, Vector3, Quaternion)>();
                    list.Add((zdo, position, rotation));
                }
            }

            foreach (KeyValuePair<int, List<ZDO>> entry in proxies)
            {
                if (!locations.TryGetValue(entry.Key, out ZoneSystem.ZoneLocation location))
                {
                    // A location hash that is not in the enabled location list is marked empty so
                    // later passes skip it.
                    locationHasSlots[entry.Key] = false;
                    continue;
                }

                bool loaded = false;
                // Release runs only after the load has been attempted. It also runs when the load
                // failed or timed out.
                IEnumerator load = LoadAsync(location.m_prefab, ok => loaded = ok);
                while (load.MoveNext())
                    yield return null;
                try
                {
                    if (loaded)
                    {
                        ReplayLocation(location, entry.Value);
                        onLoaded(1);
                    }
                }
                finally { location.m_prefab.Release(); }

                yield return null;
            }

            foreach (KeyValuePair<int, List<(ZDO zdo, Vector3 position, Quaternion rotation)>> entry in newRooms)
            {
                DungeonDB.RoomData room = DungeonDB.instance.GetRoom(entry.Key);
                if (room == null || !room.m_prefab.IsValid)
                {
                    roomHasSlots[entry.Key] = false;
                    continue;
                }

                bool loaded = false;
                IEnumerator load = LoadAsync(room.m_prefab, ok => loaded = ok);
                while (load.MoveNext())
                    yield return null;
                try
                {
                    if (loaded)
                    {
                        ReplayRooms(entry.Key, room, entry.Value);
                        onLoaded(1);
                    }
                }
                finally { room.m_prefab.Release(); }

                yield return null;
            }
        }

        private const float LoadTimeoutSeconds = 30f;

        // The timeout keeps a load that never arrives from holding up the
        // whole queue.
        private static IEnumerator LoadAsync(SoftReferenceableAssets.SoftReference<GameObject> prefab, System.Action<bool> done)
        {
            bool finished = false;
            SoftReferenceableAssets.LoadResult result = SoftReferenceableAssets.LoadResult.Error;
            prefab.LoadAsync((id, r) => { finished = true; result = r; });

            float until = Time.realtimeSinceStartup + LoadTimeoutSeconds;
            while (!finished && Time.realtimeSinceStartup < until)
                yield return null;

            done(finished && result == SoftReferenceableAssets.LoadResult.Success && prefab.Asset != null);
        }

        public IEnumerable<Slot> AllSlots() => slots.Values.SelectMany(list => list);

        // ----- per-object index --------------------------------------------

        public static string Key(string prefabName, Vector3 position)
            => string.Format(CultureInfo.InvariantCulture, "LocationObject:{0}:{1:0.0}:{2:0.0}:{3:0.0}",
                prefabName.Replace(' ', '_'), position.x, position.y, position.z);

        /// <summary>
        /// The index is kept per proxy.
        /// </summary>
        private static string ProxyKey(ZDO proxy, int location)
        {
            Vector3 pos = proxy.GetPosition();
            return "L" + location + ":" + pos.x.ToString("0.0") + ":" + pos.y.ToString("0.0") + ":" + pos.z.ToString("0.0");
        }

        private static string RoomKey(int hash, Vector3 p)
            => "R" + hash + ":" + p.x.ToString("0.0") + ":" + p.y.ToString("0.0") + ":" + p.z.ToString("0.0");

        /// <summary>
        /// The layout is a count, then for each room an int hash, three floats of position and
        /// three floats of Euler angles in degrees.
        /// </summary>
        private static List<(int hash, Vector3 position, Quaternion rotation)> ReadRooms(byte[] data)
        {
            var rooms = new List<(int, Vector3, Quaternion)>();
            var reader = new BinaryReader(new MemoryStream(data));
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int hash = reader.ReadInt32();
                Vector3 position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Quaternion rotation = Quaternion.Euler(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                rooms.Add((hash, position, rotation));
            }
            return rooms;
        }

        // ----- replays ------------------------------------------------------

        private List<Template> Templates(GameObject asset, ZNetView[] views)
        {
            var list = new List<Template>();
            foreach (ZNetView view in views)
            {
                if (!wanted.Contains(Utils.GetPrefabName(view.gameObject).GetStableHashCode()))
                    continue;

                Vector3 at = view.gameObject.transform.position;
                list.Add(new Template
                {
                    view = view,
                    local = at,
                    rotation = view.gameObject.transform.rotation,
                    random = view.GetComponentInParent<RandomSpawn>(true) || view.GetComponentInParent<RandomObject>(true),
                    snaps = view.GetComponent<SnapToGround>() != null,
                    supports = views.Where(other => other != view
                        && Holds(other.gameObject)
                        && !wanted.Contains(Utils.GetPrefabName(other.gameObject).GetStableHashCode())
                        && new Vector2(other.transform.position.x - at.x, other.transform.position.z - at.z).magnitude <= SupportRadius
                        && other.transform.position.y <= at.y + 0.5f).ToList()
                });
            }
            return list;
        }

        private void ReplayLocation(ZoneSystem.ZoneLocation location, List<ZDO> proxies)
        {
            int hash = location.m_prefab.Name.GetStableHashCode();
            GameObject asset = location.m_prefab.Asset;
            Vector3 position0 = asset.transform.position;
            Quaternion rotation0 = asset.transform.rotation;
            Location loc = asset.GetComponent<Location>();
            Heightmap.Biome biome0 = loc ? loc.m_biome : Heightmap.Biome.None;
            // The global Random state is saved and put back in the outer finally, so reseeding for
            // each proxy leaves the game's own random sequence unchanged.
            Random.State state = Random.state;

            try
            {
                // The asset is moved to the origin with no rotation so that child transforms read
                // as offsets from the location root. The original placement is restored in
                // finally.
                asset.transform.position = Vector3.zero;
                asset.transform.rotation = Quaternion.identity;

                ZNetView[] views = Utils.GetEnabledComponentsInChildren<ZNetView>(asset);
                List<Template> templates = Templates(asset, views);
                // The result is cached per location, so locations without wanted objects are not
                // loaded again.
                locationHasSlots[hash] = templates.Count > 0;
                if (templates.Count == 0)
                    return;

                RandomSpawn[] randomSpawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(asset);
                RandomObject[] randomObjects = Utils.GetEnabledComponentsInChildren<RandomObject>(asset);
                string prefabName = location.m_prefab.Name;

                foreach (ZDO proxy in proxies)
                {
                    Vector3 position = proxy.GetPosition();
                    Quaternion rotation = PlacedRotation(proxy);
                    var active = new bool[templates.Count];
                    var joints = new List<ZNetView>[templates.Count];
                    List<Slot> list;

                    try
                    {
                        // Prepare runs before seeding, so the seeded sequence starts with the
                        // first Randomize call, in the order the components were listed.
                        foreach (RandomSpawn randomSpawn in randomSpawns)
                            randomSpawn.Prepare();

                        // Each proxy is replayed with its own stored seed; the same seed gives the
                        // same choice of active objects.
                        Random.InitState(proxy.GetInt(ZDOVars.s_seed));
                        foreach (RandomSpawn randomSpawn in randomSpawns)
                            randomSpawn.Randomize(position + rotation * randomSpawn.gameObject.transform.position, loc, null);
                        foreach (RandomObject randomObject in randomObjects)
                            randomObject.Randomize(position + rotation * randomObject.gameObject.transform.position, loc, null);

                        for (int i = 0; i < templates.Count; i++)
                        {
                            // Activity must be read here, because Restore reactivates every view.
                            active[i] = templates[i].view.gameObject.activeSelf;
                            // Which supporting pieces are active after the replay.
                            joints[i] = templates[i].supports.Where(v => v.gameObject.activeSelf).ToList();
                        }
                    }
                    finally
                    {
                        // Restore runs after every proxy so the next one starts from the
                        // all-active prefab. The biome read before the replay is written back as
                        // well.
                        Restore(randomSpawns, randomObjects, views);
                        if (loc)
                            loc.m_biome = biome0;
                    }

                    list = new List<Slot>();
                    for (int i = 0; i < templates.Count; i++)
                    {
                        if (!active[i])
                            continue;

                        string prefab = Utils.GetPrefabName(templates[i].view.gameObject);
                        // The template offset is rotated by the proxy's rotation and added to the
                        // proxy's position to give a world position.
                        Vector3 at = position + rotation * templates[i].local;
                        list.Add(new Slot
                        {
                            prefab = prefab.GetStableHashCode(),
                            position = at,
                            rotation = rotation * templates[i].rotation,
                            source = prefabName,
                            key = Key(prefab, at),
                            snaps = templates[i].snaps,
                            supports = joints[i].Select(v => (Utils.GetPrefabName(v.gameObject).GetStableHashCode(), (Vector3)(position + rotation * (Vector3)v.transform.position))).ToList()
                        });
                    }

                    // The list is stored even when it is empty, so a proxy whose replay kept no
                    // objects is still counted as indexed.
                    slots[ProxyKey(proxy, hash)] = list;
                }
            }
            finally
            {
                asset.transform.position = position0;
                asset.transform.rotation = rotation0;
                Random.state = state;
            }
        }

        /// <summary>
        /// Replays the random spawns of a room prefab for each placed instance
        /// and records the wanted objects that stay active, relative to the
        /// room's root.
        /// </summary>
        private void ReplayRooms(int hash, DungeonDB.RoomData room, List<(ZDO zdo, Vector3 position, Quaternion rotation)> placed)
        {
            GameObject asset = room.m_prefab.Asset;
            Random.State state = Random.state;

            try
            {
                ZNetView[] views = Utils.GetEnabledComponentsInChildren<ZNetView>(asset);
                List<Template> templates = Templates(asset, views);
                roomHasSlots[hash] = templates.Count > 0;
                if (templates.Count == 0)
                    return;

                RandomSpawn[] randomSpawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(asset);
                RandomObject[] randomObjects = Utils.GetEnabledComponentsInChildren<RandomObject>(asset);
                Room r = asset.GetComponent<Room>();
                // The room asset is not moved. Positions are instead taken relative to the Room
                // root and rotated back by its inverse rotation before the placed room's rotation
                // is applied.
                Vector3 origin = r.transform.position;
                Quaternion inverse = Quaternion.Inverse(r.transform.rotation);
                string prefabName = room.m_prefab.Name;

                foreach ((ZDO zdo, Vector3 position, Quaternion rotation) in placed)
                {
                    // Room data is only replayed for ZDOs whose prefab is a known generator.
                    if (!generatorPrefabs.TryGetValue(zdo.GetPrefab(), out DungeonGenerator generator))
                        continue;

                    // With a custom interior transform the seed uses the room
                    // position relative to the generator.
                    Vector3 seedPlace = generator.m_useCustomInteriorTransform ? position - zdo.GetPosition() : position;
                    // Casting to int truncates toward zero. For example, seedPlace (10.7, 0, -3.2)
                    // gives 10*4271 + 0*9187 + (-3)*2134 = 36308.
                    int seed = (int)seedPlace.x * 4271 + (int)seedPlace.y * 9187 + (int)seedPlace.z * 2134;
                    if (generator.m_addBaseSeedToRandomSpawn)
                        seed += GeneratorSeed(zdo.GetPosition());

                    var active = new bool[templates.Count];
                    var joints = new List<ZNetView>[templates.Count];
                    List<Slot> list;

                    try
                    {
                        foreach (RandomSpawn randomSpawn in randomSpawns)
                            randomSpawn.Prepare();

                        Random.InitState(seed);
                        foreach (RandomSpawn randomSpawn in randomSpawns)
                            randomSpawn.Randomize(position + rotation * (inverse * (randomSpawn.gameObject.transform.position - origin)), null, generator);
                        foreach (RandomObject randomObject in randomObjects)
                            randomObject.Randomize(position + rotation * (inverse * (randomObject.gameObject.transform.position - origin)), null, generator);

                        for (int i = 0; i < templates.Count; i++)
                        {
                            active[i] = templates[i].view.gameObject.activeSelf;
                            joints[i] = templates[i].supports.Where(v => v.gameObject.activeSelf).ToList();
                        }
                    }
                    finally
                    {
                        Restore(randomSpawns, randomObjects, views);
                    }

                    list = new List<Slot>();
                    for (int i = 0; i < templates.Count; i++)
                    {
                        if (!active[i])
                            continue;

                        string prefab = Utils.GetPrefabName(templates[i].view.gameObject);
                        Vector3 at = position + rotation * (inverse * (templates[i].local - origin));
                        list.Add(new Slot
                        {
                            prefab = prefab.GetStableHashCode(),
                            position = at,
                            rotation = rotation * (inverse * templates[i].rotation),
                            source = prefabName,
                            key = Key(prefab, at),
                            snaps = templates[i].snaps,
                            supports = joints[i].Select(v => (Utils.GetPrefabName(v.gameObject).GetStableHashCode(), (Vector3)(position + rotation * (inverse * (v.transform.position - origin))))).ToList()
                        });
                    }

                    // Rooms are keyed by room hash and placed position, so two rooms of the same
                    // kind in one dungeon get separate entries.
                    slots[RoomKey(hash, position)] = list;
                }
            }
            finally
            {
                Random.state = state;
            }
        }

        private static int GeneratorSeed(Vector3 position)
        {
            // The seed combines the world seed, the generator's zone, and the truncated generator
            // position, each scaled by its own factor.
            Vector2s zone = ZoneSystem.GetZone(position);
            return WorldGenerator.instance.GetSeed()
                + zone.x * 4271 + zone.y * -7187
                + (int)position.x * -4271 + (int)position.y * 9187 + (int)position.z * -2134;
        }

        private static void Restore(RandomSpawn[] randomSpawns, RandomObject[] randomObjects, ZNetView[] views)
        {
            foreach (RandomSpawn randomSpawn in randomSpawns)
                randomSpawn.Reset();
            foreach (RandomObject randomObject in randomObjects)
                randomObject.Reset();
            // Every view is set active again, including those that started inactive, so views must
            // be read before this runs.
            foreach (ZNetView view in views)
                view.gameObject.SetActive(true);
        }

        /// <summary>
        /// The rotation of a proxy, snapped to a whole multiple of 22.5
        /// degrees of yaw if it is within a degree of one and level; otherwise
        /// the stored rotation as it is.
        /// </summary>
        public static Quaternion PlacedRotation(ZDO proxy)
        {
            Quaternion rotation = proxy.GetRotation();
            Vector3 euler = rotation.eulerAngles;
            // Step is 22.5 degrees. For example, yaw 44.6 rounds to 2 steps, which is 45; it is
            // 0.4 degrees off, so with level pitch and roll the result is exactly (0, 45, 0).
            const float step = 45f / 2f;
            float yaw = Mathf.Round(euler.y / step) * step;
            bool aligned = Mathf.Abs(Mathf.DeltaAngle(euler.y, yaw)) <= 1f
                && Mathf.Abs(Mathf.DeltaAngle(euler.x, 0f)) <= 1f
                && Mathf.Abs(Mathf.DeltaAngle(euler.z, 0f)) <= 1f;

            return aligned ? Quaternion.Euler(0f, yaw, 0f) : rotation;
        }

        // ----- output -------------------------------------------------------

        /// <summary>
        /// Creates a ZDO for the prefab with the persistence, type and
        /// distance of its ZNetView and the given rotation.
        /// </summary>
        public static ZDO Create(int prefabHash, Vector3 position, Quaternion rotation)
        {
            // The prefab must be registered in ZNetScene and carry a ZNetView.
            ZNetView view = ZNetScene.instance.GetPrefab(prefabHash).GetComponent<ZNetView>();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(prefabHash);
            zdo.SetRotation(rotation);
            // Marking the sector dirty queues the new ZDO to be sent like any other changed
            // object.
            ZDOMan.instance.SetDirtySector(zdo);
            return zdo;
        }
    }
}
