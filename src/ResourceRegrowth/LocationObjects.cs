/*
 * Rebuilds where networked objects stood in placed locations and dungeon rooms. For each location
 * or room asset it loads the asset, replays the asset's random spawns from the recorded seed and
 * reads which parts end up active. Refresh is the entry point: it sorts the given proxy and
 * generator ZDOs into ones already read and groups of unread ones per location or room. It then
 * runs ReplayLocation or ReplayRooms for each group in time-sliced steps, and these add a Source
 * with its Slots through Add. Add files every source by zone so that SlotsAt, NearestRoom and
 * NearSlots can search nearby; AddDoor adds single door slots outside the replays. Caches of
 * slotless locations and rooms, plus a set of settled ZDOs, keep later Refresh calls from
 * replaying the same layouts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using SoftReferenceableAssets;
using UnityEngine;

namespace ResourceRegrowth;

internal class LocationObjects
{
	/// <summary>
	/// One placed location, dungeon room or door, together with the slots read from it; Add files
	/// it under the zones its slots fall in.
	/// </summary>
	public class Source
	{
		public string name;

		public Vector3 position;

		/// <summary>
		/// The location's position, or the generator ZDO's position for rooms; a door outside any
		/// room or location uses its own position.
		/// </summary>
		public Vector3 anchor;

		/// <summary>
		/// Prefab hash of the dungeon generator that placed a room; 0 for locations and lone doors,
		/// and NearestRoom only matches nonzero values.
		/// </summary>
		public int generator;

		/// <summary>
		/// Set by Add and cleared at the start of the next Refresh, so it marks what the latest
		/// pass added.
		/// </summary>
		public bool fresh;

		public readonly List<Slot> slots = new List<Slot>();
	}

	/// <summary>
	/// A watched part of a location or room asset, read once from the asset and reused for every
	/// placement of that asset.
	/// </summary>
	private struct Template
	{
		public ZNetView view;

		public string prefabName;

		public int prefab;

		/// <summary>
		/// Position read from the asset; for locations the root is first moved to the origin, while
		/// for rooms ReplayRooms subtracts the room root's position later.
		/// </summary>
		public Vector3 local;

		public Quaternion rotation;

		public bool snaps;

		public float snapOffset;

		/// <summary>
		/// The part's scale when it syncs its initial scale and differs from one, else zero, which
		/// Create treats as nothing to store.
		/// </summary>
		public Vector3 scale;

		/// <summary>
		/// Parallel arrays: the unwatched WearNTear pieces that may carry this part, their prefab
		/// hashes and their positions.
		/// </summary>
		public ZNetView[] supports;

		public int[] supportPrefabs;

		public Vector3[] supportAt;
	}

	/// <summary>
	/// Where one object should stand in the world, with what Create needs to rebuild it.
	/// </summary>
	public struct Slot
	{
		public int prefab;

		public Vector3 position;

		public Quaternion rotation;

		public string source;

		/// <summary>
		/// The Key string built from the prefab name and the world position.
		/// </summary>
		public string key;

		public bool snaps;

		public float snapOffset;

		public Vector3 scale;

		/// <summary>
		/// Support pieces that were active in the replay; null or empty means Supported always
		/// passes.
		/// </summary>
		public List<(int prefab, Vector3 position)> supports;
	}

	/// <summary>
	/// Drives one replay coroutine a step per frame. It times each step, keeps a thrown exception
	/// instead of letting it escape, and logs when the work ran long.
	/// </summary>
	private class Reading
	{
		public Exception? failed;

		/// <summary>
		/// Label the replay coroutines set as they go, used to say where the worst step ran.
		/// </summary>
		public string at = "starting";

		private readonly Stopwatch slice = new Stopwatch();

		private long ticks;

		private long worst;

		private string worstAt = "";

		private int frames;

		/// <summary>
		/// True once the running step has used SliceMilliseconds; the coroutines check it inside
		/// Step to yield and end the frame's work.
		/// </summary>
		public bool Slow => slice.ElapsedMilliseconds >= SliceMilliseconds;

		/// <summary>
		/// Runs one MoveNext of the replay. An exception is stored in failed and ends the replay as
		/// if it had finished, so the caller must check failed afterwards.
		/// </summary>
		public bool Step(IEnumerator replay)
		{
			var before = at;
			var collections = GC.CollectionCount(0);
			slice.Restart();
			bool more;
			try
			{
				more = replay.MoveNext();
			}
			catch (Exception e)
			{
				failed = e;
				more = false;
			}
			slice.Stop();
			ticks += slice.ElapsedTicks;
			if (slice.ElapsedTicks > worst)
			{
				worst = slice.ElapsedTicks;
				// Names the labels seen at the step's start and end, and notes when a generation-0
				// collection ran during it.
				worstAt = (before == at ? at : before + " to " + at) + (GC.CollectionCount(0) != collections ? ", with a garbage collection" : "");
			}
			frames++;
			return more;
		}

		public void Report(string what)
		{
			var total = ticks * 1000.0 / Stopwatch.Frequency;
			var longest = worst * 1000.0 / Stopwatch.Frequency;
			// Logs only when the whole read took at least 30 ms or one step took 10 ms; for
			// example, 12 steps adding up to 25 ms with a worst of 4 ms log nothing.
			if (total >= 30.0 || longest >= 10.0)
			{
				RegrowthPlugin.Log.LogInfo(FormattableString.Invariant($"LocationObjects: reading {what} took {total:0} ms of work over {frames} frame(s), the worst {longest:0.0} ms ({worstAt})"));
			}
		}
	}

	private const float SupportRadius = 3f;

	/// <summary>
	/// Getter of the SoftReference name property, found by reflection under either "name" or
	/// "Name"; PrefabName calls it.
	/// </summary>
	private static readonly MethodInfo s_prefabName = (typeof(SoftReferenceableAssets.SoftReference<GameObject>).GetProperty("name") ?? typeof(SoftReferenceableAssets.SoftReference<GameObject>).GetProperty("Name")).GetGetMethod();

	/// <summary>
	/// Hashes of prefabs that always count, wherever they stand.
	/// </summary>
	private readonly HashSet<int> wanted;

	/// <summary>
	/// Prefabs that appear in at least one slot; IsWanted accepts these too.
	/// </summary>
	private readonly HashSet<int> slotPrefabs = new HashSet<int>();

	/// <summary>
	/// Hashes of what is left after a wanted or slot prefab breaks: its "_frac" name, its destroyed
	/// spawn and its stump.
	/// </summary>
	private readonly HashSet<int> remains = new HashSet<int>();

	/// <summary>
	/// Location name patterns inside which breakable objects count as well as the wanted ones.
	/// </summary>
	private readonly List<Regex> listedPatterns;

	private readonly HashSet<int> excluded;

	/// <summary>
	/// Hash of the prefab used for placed location proxies.
	/// </summary>
	private readonly int proxyPrefab;

	private readonly Dictionary<int, DungeonGenerator> generatorPrefabs = new Dictionary<int, DungeonGenerator>();

	/// <summary>
	/// Door prefabs of every dungeon generator, used by IsGeneratorDoor.
	/// </summary>
	private readonly HashSet<int> generatorDoors = new HashSet<int>();

	/// <summary>
	/// Enabled locations with a valid prefab, keyed by the hash of their prefab name.
	/// </summary>
	private readonly Dictionary<int, ZoneSystem.ZoneLocation> locations = new Dictionary<int, ZoneSystem.ZoneLocation>();

	/// <summary>
	/// Cached answer per location. It is false when the location has no watched parts, is unknown,
	/// or its layout failed to read, and then its proxies settle at once.
	/// </summary>
	private readonly Dictionary<int, bool> locationHasSlots = new Dictionary<int, bool>();

	/// <summary>
	/// The same cache for rooms; whether the place is listed is part of the key because that
	/// changes which parts are watched.
	/// </summary>
	private readonly Dictionary<(int room, bool listed), bool> roomHasSlots = new Dictionary<(int, bool), bool>();

	private readonly Dictionary<int, bool> listedLocations = new Dictionary<int, bool>();

	private readonly Dictionary<int, bool> breakable = new Dictionary<int, bool>();

	/// <summary>
	/// Sources by key: "door:" plus Key for doors, ProxyKey for locations and RoomKey for rooms; a
	/// key present here means that place has been read.
	/// </summary>
	private readonly Dictionary<string, Source> slots = new Dictionary<string, Source>();

	private readonly List<Source> freshSources = new List<Source>();

	/// <summary>
	/// Proxy and generator ZDOs that need nothing more; Refresh skips them.
	/// </summary>
	private readonly HashSet<ZDOID> settled = new HashSet<ZDOID>();

	/// <summary>
	/// Zones within 2 units of any slot, used by NearSlots.
	/// </summary>
	private readonly HashSet<Vector2s> slotZones = new HashSet<Vector2s>();

	/// <summary>
	/// Sources listed under each zone that holds at least one of their slots, once per zone.
	/// </summary>
	private readonly Dictionary<Vector2s, List<Source>> sourcesByZone = new Dictionary<Vector2s, List<Source>>();

	private const float Near = 2f;

	/// <summary>
	/// Time budget for one replay step before the coroutines yield.
	/// </summary>
	private const long SliceMilliseconds = 4L;

	/// <summary>
	/// Real-time limit for loading one asset.
	/// </summary>
	private const float LoadTimeoutSeconds = 30f;

	public int SourceCount => slots.Count;

	public int SlotCount { get; private set; }

	public bool AnyListed => listedPatterns.Count > 0;

	/// <summary>
	/// Reads the prefab and location lists of ZoneSystem.instance and ZNetScene.instance, so both
	/// must exist. A pattern such as "Crypt*" becomes "^Crypt.*$": names must match as a whole, and
	/// "*" is the only wildcard.
	/// </summary>
	public LocationObjects(IEnumerable<string> prefabNames, IEnumerable<string> locationPatterns, IEnumerable<string> excludeNames)
	{
		var names = prefabNames.ToList();
		wanted = new HashSet<int>(names.Select((string n) => n.GetStableHashCode()));
		foreach (var name in names)
		{
			// Remains of wanted prefabs count from the start; remains of slot prefabs are added
			// later in Add.
			AddRemains(name);
		}
		listedPatterns = locationPatterns.Select((string p) => new Regex("^" + Regex.Escape(p).Replace("\\*", ".*") + "$", RegexOptions.CultureInvariant)).ToList();
		excluded = new HashSet<int>(excludeNames.Select((string n) => n.GetStableHashCode()));
		proxyPrefab = ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();
		foreach (var prefab in ZNetScene.instance.m_prefabs)
		{
			DungeonGenerator? generator = prefab ? prefab.GetComponent<DungeonGenerator>() : null;
			if (generator)
			{
				generatorPrefabs[prefab.name.GetStableHashCode()] = generator;
				foreach (var door in generator.m_doorTypes)
				{
					if (door.m_prefab)
					{
						generatorDoors.Add(door.m_prefab.name.GetStableHashCode());
					}
				}
			}
		}
		foreach (var zoneLocation in ZoneSystem.instance.m_locations)
		{
			if (zoneLocation != null && zoneLocation.m_enable && zoneLocation.m_prefab.IsValid)
			{
				locations[PrefabName(zoneLocation.m_prefab).GetStableHashCode()] = zoneLocation;
			}
		}
	}

	/// <summary>
	/// Calls the reflected name getter; the result is hashed into the keys of locations and
	/// listedLocations.
	/// </summary>
	internal static string PrefabName(SoftReference<GameObject> prefab) => (string)s_prefabName.Invoke(prefab, null);

	public bool IsGeneratorDoor(int prefab) => generatorDoors.Contains(prefab);

	/// <summary>
	/// Adds a door seen in the world as its own one-slot source. The door is tied to the nearest
	/// room whose generator uses that door type, or else to the location instance around it.
	/// Nothing is added when the prefab is unknown, when the door is already present by key or as a
	/// same-prefab slot within 0.05 units, or when it isn't watched.
	/// </summary>
	public void AddDoor(int prefab, Vector3 position, Quaternion rotation)
	{
		var prefabObject = ZNetScene.instance.GetPrefab(prefab);
		if (!prefabObject)
		{
			return;
		}
		var slotKey = Key(prefabObject.name, position);
		var key = "door:" + slotKey;
		if (slots.ContainsKey(key) || SlotsAt(prefab, position, 0.05f) > 0)
		{
			return;
		}
		var room = NearestRoom(prefab, position);
		var instance = default(ZoneSystem.LocationInstance);
		// With a room, the location is looked up from the generator's position; without one,
		// InstanceAt fills instance, and its position becomes the anchor below.
		ZoneSystem.ZoneLocation? location = room != null ? LocationAt(room.anchor) : (InstanceAt(position, ref instance) ? instance.m_location : null);
		if (!Watched(prefabObject, location != null && Listed(location)))
		{
			return;
		}
		var name = location != null ? location.m_prefabName : prefabObject.name;
		var source = room == null
			? new Source
			{
				name = name,
				position = position,
				anchor = location != null ? instance.m_position : position
			}
			: new Source
			{
				name = name,
				position = position,
				anchor = room.anchor,
				generator = room.generator
			};
		source.slots.Add(new Slot
		{
			prefab = prefab,
			position = position,
			rotation = rotation,
			source = name,
			key = slotKey,
			scale = Vector3.zero,
			supports = new List<(int, Vector3)>()
		});
		Add(key, source);
	}

	/// <summary>
	/// Finds the closest room source within 48 units (2304 is 48 squared) whose generator has this
	/// door among its door types, searching the zones in a 48-unit square around the door.
	/// </summary>
	private Source? NearestRoom(int door, Vector3 position)
	{
		Source? nearest = null;
		var nearestDistance = 2304f;
		foreach (var zone in ZonesAround(position, 48f))
		{
			if (!sourcesByZone.TryGetValue(zone, out var bucket))
			{
				continue;
			}
			foreach (var source in bucket)
			{
				var distance = (source.position - position).sqrMagnitude;
				if (source.generator != 0 && distance < nearestDistance && generatorPrefabs.TryGetValue(source.generator, out var generator) && generator.m_doorTypes.Any((DungeonGenerator.DoorDef type) => type.m_prefab && type.m_prefab.name.GetStableHashCode() == door))
				{
					nearestDistance = distance;
					nearest = source;
				}
			}
		}
		return nearest;
	}

	/// <summary>
	/// True for location proxies and dungeon generator prefabs, the two kinds of ZDO that Refresh
	/// sorts.
	/// </summary>
	public bool IsSource(int prefab)
	{
		if (prefab != proxyPrefab)
		{
			return generatorPrefabs.ContainsKey(prefab);
		}
		return true;
	}

	public bool IsWanted(int prefab)
	{
		if (!wanted.Contains(prefab))
		{
			return slotPrefabs.Contains(prefab);
		}
		return true;
	}

	public bool NearSlots(Vector2s zone) => slotZones.Contains(zone);

	/// <summary>
	/// Counts slots of the prefab within radius of position. A source can sit in several zone
	/// buckets, so a slot only counts while its own zone is being visited, which keeps it from
	/// being counted twice.
	/// </summary>
	public int SlotsAt(int prefab, Vector3 position, float radius)
	{
		var count = 0;
		foreach (var center in ZonesAround(position, radius))
		{
			if (!sourcesByZone.TryGetValue(center, out var bucket))
			{
				continue;
			}
			foreach (var s in bucket)
			{
				foreach (var slot in s.slots)
				{
					if (slot.prefab == prefab && (slot.position - position).sqrMagnitude <= radius * radius && ZoneSystem.GetZone(slot.position) == center)
					{
						count++;
					}
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Yields every zone that overlaps the square of half-width half around position on the ground
	/// plane, row by row; a point well inside one zone with a small half yields only that zone.
	/// </summary>
	private static IEnumerable<Vector2s> ZonesAround(Vector3 position, float half)
	{
		var min = ZoneSystem.GetZone(position + new Vector3(-half, 0f, -half));
		var max = ZoneSystem.GetZone(position + new Vector3(half, 0f, half));
		for (int y = min.y; y <= max.y; y++)
		{
			for (int x = min.x; x <= max.x; x++)
			{
				yield return new Vector2s(x, y);
			}
		}
	}

	public IEnumerable<Source> Sources() => slots.Values;

	/// <summary>
	/// Registers a source: it marks the source fresh, counts its slots, records remains for slot
	/// prefabs seen for the first time and files the source under each zone that holds a slot.
	/// </summary>
	private void Add(string key, Source source)
	{
		source.fresh = true;
		freshSources.Add(source);
		slots[key] = source;
		SlotCount += source.slots.Count;
		foreach (var slot in source.slots)
		{
			// GetPrefab runs only the first time a slot prefab is seen, since HashSet.Add returns
			// false for repeats.
			GameObject? prefab = (slotPrefabs.Add(slot.prefab) ? ZNetScene.instance.GetPrefab(slot.prefab) : null);
			if (prefab)
			{
				AddRemains(prefab.name);
			}
			foreach (var zone in ZonesAround(slot.position, Near))
			{
				slotZones.Add(zone);
			}
			var slotZone = ZoneSystem.GetZone(slot.position);
			if (!sourcesByZone.TryGetValue(slotZone, out var bucket))
			{
				sourcesByZone[slotZone] = bucket = new List<Source>();
			}
			// Only this source is appended to any bucket during this loop, so checking the last
			// entry files it once per zone even when its slots go back and forth between zones.
			if (bucket.Count == 0 || bucket[bucket.Count - 1] != source)
			{
				bucket.Add(source);
			}
		}
	}

	/// <summary>
	/// Adds the "_frac" variant by name even when no such prefab exists. It then adds the prefab's
	/// destroyed spawn and tree stump when these are networked and are neither items nor
	/// characters.
	/// </summary>
	private void AddRemains(string name)
	{
		remains.Add((name + "_frac").GetStableHashCode());
		var prefab = ZNetScene.instance.GetPrefab(name);
		if (!prefab)
		{
			return;
		}
		var destructible = prefab.GetComponent<Destructible>();
		var treeBase = prefab.GetComponent<TreeBase>();
		foreach (var leftover in new GameObject?[]
		{
			destructible ? destructible.m_spawnWhenDestroyed : null,
			treeBase ? treeBase.m_stubPrefab : null
		})
		{
			if (leftover && leftover.GetComponent<ZNetView>() && !leftover.GetComponent<ItemDrop>() && !leftover.GetComponent<Character>())
			{
				remains.Add(leftover.name.GetStableHashCode());
			}
		}
	}

	/// <summary>
	/// Decides whether a part in a listed location counts. Items, pickables, spawners, birds and
	/// destructibles with a time to live are left out; building pieces, destructibles, rocks, trees
	/// and logs count.
	/// </summary>
	private static bool Breakable(GameObject gameObject)
	{
		var destructible = gameObject.GetComponent<Destructible>();
		if (gameObject.GetComponent<ItemDrop>() || gameObject.GetComponent<Pickable>() || gameObject.GetComponent<PickableItem>() || gameObject.GetComponent<CreatureSpawner>() || gameObject.GetComponent<RandomFlyingBird>() || (destructible && destructible.m_ttl > 0f))
		{
			return false;
		}
		return gameObject.GetComponent<WearNTear>() || destructible || gameObject.GetComponent<MineRock>() || gameObject.GetComponent<MineRock5>() || gameObject.GetComponent<TreeBase>() || gameObject.GetComponent<TreeLog>();
	}

	/// <summary>
	/// True for objects with StaticPhysics, Floating or FloatingTerrain, or with a Rigidbody that
	/// isn't kinematic.
	/// </summary>
	public static bool MovesByItself(GameObject gameObject)
	{
		var rigidbody = gameObject.GetComponent<Rigidbody>();
		return gameObject.GetComponent<StaticPhysics>() || gameObject.GetComponent<Floating>() || gameObject.GetComponent<FloatingTerrain>() || (rigidbody && !rigidbody.isKinematic);
	}

	/// <summary>
	/// Matches the location's prefab name against the patterns once and caches the answer by its
	/// hash.
	/// </summary>
	private bool Listed(ZoneSystem.ZoneLocation location)
	{
		var prefab = PrefabName(location.m_prefab).GetStableHashCode();
		if (!listedLocations.TryGetValue(prefab, out var listed))
		{
			listedLocations[prefab] = listed = listedPatterns.Any((Regex p) => p.IsMatch(PrefabName(location.m_prefab)));
		}
		return listed;
	}

	/// <summary>
	/// Looks for a placed location instance in the zone of position or of points 0.5 units to each
	/// side, so a point on a zone border also finds the instance in the next zone.
	/// </summary>
	private static bool InstanceAt(Vector3 position, ref ZoneSystem.LocationInstance instance)
	{
		foreach (var probe in new Vector3[]
		{
			position,
			position + new Vector3(0.5f, 0f, 0f),
			position - new Vector3(0.5f, 0f, 0f),
			position + new Vector3(0f, 0f, 0.5f),
			position - new Vector3(0f, 0f, 0.5f)
		})
		{
			if (ZoneSystem.instance.m_locationInstances.TryGetValue(ZoneSystem.GetZone(probe), out instance) && instance.m_placed && instance.m_location != null)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns the placed location in position's own zone if there is one. Otherwise it returns the
	/// nearest placed instance within 64 units on the ground plane (4096 is 64 squared) among the 5
	/// by 5 zones around it; on a tie, the zone scanned later wins.
	/// </summary>
	private ZoneSystem.ZoneLocation? LocationAt(Vector3 position)
	{
		ZoneSystem.ZoneLocation? nearest = null;
		var nearestDistance = 4096f;
		var center = ZoneSystem.GetZone(position);
		if (ZoneSystem.instance.m_locationInstances.TryGetValue(center, out var direct) && direct.m_placed && direct.m_location != null)
		{
			return direct.m_location;
		}
		for (int dy = -2; dy <= 2; dy++)
		{
			for (int dx = -2; dx <= 2; dx++)
			{
				if (ZoneSystem.instance.m_locationInstances.TryGetValue(new Vector2s(center.x + dx, center.y + dy), out var one) && one.m_placed && one.m_location != null)
				{
					var x = one.m_position.x - position.x;
					var z = one.m_position.z - position.z;
					if (x * x + z * z <= nearestDistance)
					{
						nearestDistance = x * x + z * z;
						nearest = one.m_location;
					}
				}
			}
		}
		return nearest;
	}

	public bool IsRemains(int prefab) => remains.Contains(prefab);

	/// <summary>
	/// Pieces with WearNTear are the ones ReadTemplates treats as possible supports.
	/// </summary>
	public static bool Holds(GameObject gameObject) => gameObject.GetComponent<WearNTear>();

	/// <summary>
	/// A slot with recorded supports stands only if at least one of them still exists: a ZDO of the
	/// same prefab within 0.5 units (0.25 squared) in the pieces bucket for its zone.
	/// </summary>
	public static bool Supported(Slot slot, Dictionary<Vector2s, List<ZDO>> pieces)
	{
		if (slot.supports == null || slot.supports.Count == 0)
		{
			return true;
		}
		foreach (var (prefab, position) in slot.supports)
		{
			if (pieces.TryGetValue(ZoneSystem.GetZone(position), out var bucket))
			{
				foreach (var zdo in bucket)
				{
					if (zdo.GetPrefab() == prefab && (zdo.GetPosition() - position).sqrMagnitude < 0.25f)
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Coroutine run across frames. It first sorts the ZDOs so that each location or room asset is
	/// loaded once for all its unread places. It then loads and replays each group in turn, calling
	/// onLoaded(1) for each layout read without error.
	/// </summary>
	public IEnumerator Refresh(List<ZDO> sources, Action<int> onLoaded)
	{
		// Sources from the previous pass stop being fresh here, so fresh marks only what this pass
		// adds.
		foreach (var source in freshSources)
		{
			source.fresh = false;
		}
		freshSources.Clear();
		var pending = new Dictionary<int, List<ZDO>>();
		var newRooms = new Dictionary<(int room, bool listed), List<(ZDO generator, Vector3 position, Quaternion rotation)>>();
		foreach (var zdo in sources)
		{
			if (settled.Contains(zdo.m_uid))
			{
				continue;
			}
			if (zdo.GetPrefab() == proxyPrefab)
			{
				var location = zdo.GetInt(ZDOVars.s_location, 0);
				// A proxy settles at once when its location is known to have no slots or was
				// already read under its ProxyKey; the rest wait in pending, grouped by location.
				if (locationHasSlots.TryGetValue(location, out var hasSlots) && !hasSlots)
				{
					settled.Add(zdo.m_uid);
				}
				else if (slots.ContainsKey(ProxyKey(zdo, location)))
				{
					settled.Add(zdo.m_uid);
				}
				else
				{
					if (!pending.TryGetValue(location, out var group))
					{
						pending[location] = group = new List<ZDO>();
					}
					group.Add(zdo);
				}
				continue;
			}
			if (!zdo.GetByteArray(ZDOVars.s_roomData, out var data))
			{
				continue;
			}
			// The containing location is searched only when patterns exist, because without
			// patterns listed is false anyway.
			ZoneSystem.ZoneLocation? containing = (AnyListed ? LocationAt(zdo.GetPosition()) : null);
			var listed = containing != null && Listed(containing);
			var unknown = false;
			foreach (var (hash, position, rotation) in ReadRooms(data))
			{
				var key = (hash, listed);
				// A room is unknown unless it is cached as slotless or its RoomKey was already
				// read. The ZDO settles only when none of its rooms is unknown, so a partly read
				// generator is visited again next time.
				if ((!roomHasSlots.TryGetValue(key, out var known) || known) && !slots.ContainsKey(RoomKey(hash, position)))
				{
					unknown = true;
					if (!newRooms.TryGetValue(key, out var group))
					{
						newRooms[key] = group = new List<(ZDO, Vector3, Quaternion)>();
					}
					group.Add((zdo, position, rotation));
				}
			}
			if (!unknown)
			{
				settled.Add(zdo.m_uid);
			}
		}
		foreach (var pair in pending)
		{
			// A location hash missing from the enabled list is cached as slotless, so its proxies
			// settle on the next pass.
			if (!locations.TryGetValue(pair.Key, out var location))
			{
				locationHasSlots[pair.Key] = false;
				continue;
			}
			var loaded = false;
			var load = LoadAsync(location.m_prefab, delegate(bool ok)
			{
				loaded = ok;
			});
			while (load.MoveNext())
			{
				yield return null;
			}
			try
			{
				// When the load fails or times out nothing is cached, so these proxies are tried
				// again on the next Refresh.
				if (loaded)
				{
					var reading = new Reading();
					var replay = ReplayLocation(location, pair.Key, pair.Value, reading);
					while (reading.Step(replay))
					{
						yield return null;
					}
					if (reading.failed != null)
					{
						// A failed read is cached as slotless and isn't retried; sources added
						// before the failure stay.
						locationHasSlots[pair.Key] = false;
						RegrowthPlugin.Log.LogWarning($"LocationObjects: the layout of {location.m_prefabName} could not be read; its objects are not put back: {reading.failed}");
					}
					else
					{
						onLoaded(1);
						reading.Report($"the layout of {location.m_prefabName} for {pair.Value.Count} place(s)");
					}
				}
			}
			finally
			{
				// The asset is released whether the replay finished, failed or the coroutine was
				// disposed.
				location.m_prefab.Release();
			}
			yield return null;
		}
		foreach (var pair in newRooms)
		{
			// Rooms are looked up in DungeonDB by hash; one that is missing or has no valid prefab
			// is cached as slotless.
			var room = DungeonDB.instance.GetRoom(pair.Key.room);
			if (room == null || !room.m_prefab.IsValid)
			{
				roomHasSlots[pair.Key] = false;
				continue;
			}
			var loaded = false;
			var load = LoadAsync(room.m_prefab, delegate(bool ok)
			{
				loaded = ok;
			});
			while (load.MoveNext())
			{
				yield return null;
			}
			try
			{
				if (loaded)
				{
					var reading = new Reading();
					var replay = ReplayRooms(pair.Key.room, pair.Key.listed, room, pair.Value, reading);
					while (reading.Step(replay))
					{
						yield return null;
					}
					if (reading.failed != null)
					{
						roomHasSlots[pair.Key] = false;
						RegrowthPlugin.Log.LogWarning($"LocationObjects: the layout of the room {PrefabName(room.m_prefab)} could not be read; its objects are not put back: {reading.failed}");
					}
					else
					{
						onLoaded(1);
						reading.Report($"the layout of the room {PrefabName(room.m_prefab)} for {pair.Value.Count} place(s)");
					}
				}
			}
			finally
			{
				room.m_prefab.Release();
			}
			yield return null;
		}
	}

	/// <summary>
	/// Starts the load and waits a frame at a time until the callback reports or LoadTimeoutSeconds
	/// of real time pass; done gets true only for a finished, successful load with an asset.
	/// </summary>
	internal static IEnumerator LoadAsync(SoftReference<GameObject> prefab, Action<bool> done)
	{
		var finished = false;
		var result = LoadResult.Fail;
		prefab.LoadAsync(delegate(AssetID _, LoadResult loadResult)
		{
			finished = true;
			result = loadResult;
		});
		var until = Time.realtimeSinceStartup + LoadTimeoutSeconds;
		while (!finished && Time.realtimeSinceStartup < until)
		{
			yield return null;
		}
		done(finished && result == LoadResult.Success && prefab.Asset != null);
	}

	/// <summary>
	/// For example, "Rock 4" at (12.34, 5, -7.06) gives "LocationObject:Rock_4:12.3:5.0:-7.1";
	/// positions that round to the same tenths give the same key.
	/// </summary>
	public static string Key(string prefabName, Vector3 position) => string.Format(CultureInfo.InvariantCulture, "LocationObject:{0}:{1:0.0}:{2:0.0}:{3:0.0}", prefabName.Replace(' ', '_'), position.x, position.y, position.z);

	/// <summary>
	/// Snaps a proxy rotation to the nearest 22.5-degree yaw when the yaw is within 1 degree of it
	/// and the rotation is level within 1 degree. For example, yaw 44.6 becomes 45, while yaw 40 or
	/// any tilt keeps the stored rotation.
	/// </summary>
	public static Quaternion PlacedRotation(ZDO proxy)
	{
		var original = proxy.GetRotation();
		var euler = original.eulerAngles;
		var step = Mathf.Round(euler.y / 22.5f) * 22.5f;
		if (!(Mathf.Abs(Mathf.DeltaAngle(euler.y, step)) > 1f) && !(Mathf.Abs(Mathf.DeltaAngle(euler.x, 0f)) > 1f) && !(Mathf.Abs(Mathf.DeltaAngle(euler.z, 0f)) > 1f))
		{
			return Quaternion.Euler(0f, step, 0f);
		}
		return original;
	}

	/// <summary>
	/// Key for a location place: "L", the location hash and the proxy position to one decimal.
	/// </summary>
	private static string ProxyKey(ZDO proxy, int location)
	{
		var position = proxy.GetPosition();
		return $"L{location}:{position.x:0.0}:{position.y:0.0}:{position.z:0.0}";
	}

	/// <summary>
	/// Key for a room place: "R", the room hash and its position to one decimal.
	/// </summary>
	private static string RoomKey(int hash, Vector3 p) => $"R{hash}:{p.x:0.0}:{p.y:0.0}:{p.z:0.0}";

	/// <summary>
	/// Parses room data as a 32-bit count, then for each room a prefab hash, three floats of
	/// position and three floats of Euler angles in degrees; data that ends early throws from the
	/// reader.
	/// </summary>
	public static List<(int prefab, Vector3 position, Quaternion rotation)> ReadRooms(byte[] data)
	{
		var rooms = new List<(int, Vector3, Quaternion)>();
		using var reader = new BinaryReader(new MemoryStream(data));
		var count = reader.ReadInt32();
		for (int i = 0; i < count; i++)
		{
			var prefab = reader.ReadInt32();
			var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
			var rotation = Quaternion.Euler(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
			rooms.Add((prefab, position, rotation));
		}
		return rooms;
	}

	/// <summary>
	/// Wanted prefabs always count. Other parts count only inside listed places, and there only
	/// when the prefab exists, isn't excluded and is Breakable, with the answer cached per prefab.
	/// </summary>
	private bool Watched(GameObject gameObject, bool listed)
	{
		var prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
		if (wanted.Contains(prefab))
		{
			return true;
		}
		if (!listed)
		{
			return false;
		}
		if (!this.breakable.TryGetValue(prefab, out var breakable))
		{
			var prefabObject = ZNetScene.instance.GetPrefab(prefab);
			breakable = this.breakable[prefab] = prefabObject && !excluded.Contains(prefab) && Breakable(prefabObject);
		}
		return breakable;
	}

	/// <summary>
	/// Calls Prepare on every RandomSpawn once before the replays, yielding between spawns when the
	/// step runs long but never after the last one.
	/// </summary>
	private static IEnumerator Prepare(RandomSpawn[] randomSpawns, Reading reading)
	{
		reading.at = "preparing its random parts";
		for (int j = 0; j < randomSpawns.Length; j++)
		{
			randomSpawns[j].Prepare();
			if (reading.Slow && j + 1 < randomSpawns.Length)
			{
				yield return null;
			}
		}
	}

	/// <summary>
	/// After randomizing, records which parts and which of their supports are active; held stays
	/// null for a part without supports.
	/// </summary>
	private static void Read(List<Template> templates, bool[] spawned, bool[][] held)
	{
		for (int j = 0; j < templates.Count; j++)
		{
			var template = templates[j];
			spawned[j] = template.view.gameObject.activeSelf;
			if (template.supports.Length != 0)
			{
				var active = held[j] = new bool[template.supports.Length];
				for (int k = 0; k < active.Length; k++)
				{
					active[k] = template.supports[k].gameObject.activeSelf;
				}
			}
		}
	}

	/// <summary>
	/// Turns the active supports into pairs of prefab and world position through place, and returns
	/// null when none stood.
	/// </summary>
	private static List<(int, Vector3)> Supports(Template template, bool[] standing, Func<Vector3, Vector3> place)
	{
		List<(int, Vector3)> supports = null;
		for (int j = 0; standing != null && j < standing.Length; j++)
		{
			if (standing[j])
			{
				(supports ?? (supports = new List<(int, Vector3)>())).Add((template.supportPrefabs[j], place(template.supportAt[j])));
			}
		}
		return supports;
	}

	/// <summary>
	/// Splits the asset's network views into watched parts and holders (other WearNTear pieces),
	/// then builds a template for each watched part with the holders that may carry it. The before
	/// and after callbacks bracket every span that reads transforms, so a caller can move the asset
	/// root to the origin and back, and the root is back in place whenever the coroutine yields.
	/// </summary>
	private IEnumerator ReadTemplates(ZNetView[] views, bool listed, List<Template> templates, Reading reading, Action before, Action after)
	{
		reading.at = "its parts";
		var watched = views.Where((ZNetView view) => Watched(view.gameObject, listed)).ToList();
		var isWatched = new HashSet<ZNetView>(watched);
		var holders = views.Where((ZNetView view) => !isWatched.Contains(view) && Holds(view.gameObject)).ToArray();
		var holderPrefabs = holders.Select((ZNetView view) => Utils.GetPrefabName(view.gameObject).GetStableHashCode()).ToArray();
		var holderAt = new Vector3[holders.Length];
		before?.Invoke();
		try
		{
			for (int j = 0; j < holders.Length; j++)
			{
				holderAt[j] = holders[j].transform.position;
			}
		}
		finally
		{
			after?.Invoke();
		}
		var supportIndexes = new List<int>();
		var i = 0;
		while (i < watched.Count)
		{
			if (reading.Slow)
			{
				yield return null;
			}
			reading.at = "its parts' places";
			before?.Invoke();
			try
			{
				do
				{
					var view = watched[i++];
					var local = view.gameObject.transform.position;
					var snapTo = view.GetComponent<SnapToGround>();
					supportIndexes.Clear();
					for (int j = 0; j < holders.Length; j++)
					{
						var difference = new Vector2(holderAt[j].x - local.x, holderAt[j].z - local.z);
						// A holder supports the part when it lies within 3 units on the ground
						// plane and at most 0.5 units above it; a floor at y 10.4 under a part at
						// y 10 counts, one at y 10.6 doesn't.
						if (difference.magnitude <= SupportRadius && holderAt[j].y <= local.y + 0.5f)
						{
							supportIndexes.Add(j);
						}
					}
					var prefabName = Utils.GetPrefabName(view.gameObject);
					templates.Add(new Template
					{
						view = view,
						prefabName = prefabName,
						prefab = prefabName.GetStableHashCode(),
						local = local,
						rotation = view.gameObject.transform.rotation,
						snaps = snapTo,
						snapOffset = (snapTo ? snapTo.m_offset : 0f),
						scale = ((view.m_syncInitialScale && view.transform.localScale != Vector3.one) ? view.transform.localScale : Vector3.zero),
						supports = supportIndexes.Select((int j) => holders[j]).ToArray(),
						supportPrefabs = supportIndexes.Select((int j) => holderPrefabs[j]).ToArray(),
						supportAt = supportIndexes.Select((int j) => holderAt[j]).ToArray()
					});
				}
				while (i < watched.Count && !reading.Slow);
			}
			finally
			{
				after?.Invoke();
			}
		}
	}

	/// <summary>
	/// Reads a room asset's parts, then for each placement rolls the room's random spawns with a
	/// seed built from the placement and turns the active parts into one Source filed under
	/// RoomKey. Positions go from asset space to the world by subtracting the Room root's position,
	/// undoing its rotation, then applying the placement's rotation and position.
	/// </summary>
	private IEnumerator ReplayRooms(int hash, bool listed, DungeonDB.RoomData room, List<(ZDO generator, Vector3 position, Quaternion rotation)> placed, Reading reading)
	{
		var asset = room.m_prefab.Asset;
		var views = Utils.GetEnabledComponentsInChildren<ZNetView>(asset);
		var templates = new List<Template>();
		var parts = ReadTemplates(views, listed, templates, reading, null, null);
		while (parts.MoveNext())
		{
			yield return null;
		}
		// Caches whether the room has watched parts at all, under the room and listed pair; when
		// it has none, no placement is rolled.
		roomHasSlots[(hash, listed)] = templates.Count > 0;
		if (templates.Count == 0)
		{
			yield break;
		}
		var randomSpawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(asset);
		var randomObjects = Utils.GetEnabledComponentsInChildren<RandomObject>(asset);
		var roomRoot = asset.GetComponent<Room>();
		var origin = roomRoot.transform.position;
		var inverse = Quaternion.Inverse(roomRoot.transform.rotation);
		var roomName = PrefabName(room.m_prefab);
		var prepare = Prepare(randomSpawns, reading);
		while (prepare.MoveNext())
		{
			yield return null;
		}
		foreach (var (zdo, position, rotation) in placed)
		{
			if (reading.Slow)
			{
				yield return null;
			}
			reading.at = "rolling a place";
			// Generator ZDOs destroyed or changed since sorting are skipped.
			if (!zdo.Valid)
			{
				continue;
			}
			if (!generatorPrefabs.TryGetValue(zdo.GetPrefab(), out var generator))
			{
				continue;
			}
			// The seed comes from the corner with each coordinate truncated to an int: corner
			// (10.7, 2.3, -5.9) gives 10*4271 + 2*9187 - 5*2134 = 50414, plus GeneratorSeed when
			// the generator adds its base seed.
			var corner = (generator.m_useCustomInteriorTransform ? (position - zdo.GetPosition()) : position);
			var seed = (int)corner.x * 4271 + (int)corner.y * 9187 + (int)corner.z * 2134;
			if (generator.m_addBaseSeedToRandomSpawn)
			{
				seed += GeneratorSeed(zdo.GetPosition());
			}
			var source = new Source
			{
				name = roomName,
				position = position,
				anchor = zdo.GetPosition(),
				generator = zdo.GetPrefab()
			};
			var spawned = new bool[templates.Count];
			var held = new bool[templates.Count][];
			// The global random state is saved here and put back in finally, so the replay doesn't
			// shift the sequence other code draws from UnityEngine.Random.
			var restore = UnityEngine.Random.state;
			try
			{
				UnityEngine.Random.InitState(seed);
				foreach (var spawn in randomSpawns)
				{
					spawn.Randomize(position + rotation * (inverse * (spawn.gameObject.transform.position - origin)), null, generator);
				}
				foreach (var random in randomObjects)
				{
					random.Randomize(position + rotation * (inverse * (random.gameObject.transform.position - origin)), null, generator);
				}
				Read(templates, spawned, held);
			}
			finally
			{
				// Restore resets the random parts and reactivates every view, so the next
				// placement starts from the unrolled asset.
				Restore(randomSpawns, randomObjects, views);
				UnityEngine.Random.state = restore;
			}
			reading.at = "a place's slots";
			for (int i = 0; i < templates.Count; i++)
			{
				if (spawned[i])
				{
					var template = templates[i];
					var slotPosition = position + rotation * (inverse * (template.local - origin));
					source.slots.Add(new Slot
					{
						prefab = template.prefab,
						position = slotPosition,
						rotation = rotation * (inverse * template.rotation),
						source = roomName,
						key = Key(template.prefabName, slotPosition),
						snaps = template.snaps,
						snapOffset = template.snapOffset,
						scale = template.scale,
						supports = Supports(template, held[i], (Vector3 local) => position + rotation * (inverse * (local - origin)))
					});
				}
				if (reading.Slow && i + 1 < templates.Count)
				{
					yield return null;
				}
			}
			Add(RoomKey(hash, position), source);
		}
	}

	/// <summary>
	/// Mixes the world seed, the generator's zone and its position truncated to ints.
	/// </summary>
	private static int GeneratorSeed(Vector3 position)
	{
		var zone = ZoneSystem.GetZone(position);
		return WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * -7187 + (int)position.x * -4271 + (int)position.y * 9187 + (int)position.z * -2134;
	}

	/// <summary>
	/// Undoes a roll: resets every RandomSpawn and RandomObject and reactivates any network view
	/// left inactive.
	/// </summary>
	private static void Restore(RandomSpawn[] randomSpawns, RandomObject[] randomObjects, ZNetView[] views)
	{
		foreach (var spawn in randomSpawns)
		{
			spawn.Reset();
		}
		foreach (var random in randomObjects)
		{
			random.Reset();
		}
		foreach (var view in views)
		{
			if (!view.gameObject.activeSelf)
			{
				view.gameObject.SetActive(true);
			}
		}
	}

	/// <summary>
	/// Creates a new ZDO for the prefab hash with the persistence, type and distance of its
	/// ZNetView, so the prefab must be registered and carry a ZNetView. Scale is stored only when
	/// nonzero, pickable items roll their item, building pieces get the pre-snow flag, and the
	/// sector is marked dirty.
	/// </summary>
	public static ZDO Create(int prefabHash, Vector3 position, Quaternion rotation, Vector3 scale)
	{
		var prefab = ZNetScene.instance.GetPrefab(prefabHash);
		var view = prefab.GetComponent<ZNetView>();
		var zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
		zdo.Persistent = view.m_persistent;
		zdo.Type = view.m_type;
		zdo.Distant = view.m_distant;
		zdo.SetPrefab(prefabHash);
		zdo.SetRotation(rotation);
		if (scale != Vector3.zero)
		{
			zdo.Set(ZDOVars.s_scaleHash, scale);
		}
		RollItem(prefab, zdo);
		if (prefab.GetComponent<WearNTear>())
		{
			zdo.Set(ZDOVars.s_preSnow, true);
		}
		ZDOMan.instance.SetDirtySector(zdo);
		return zdo;
	}

	/// <summary>
	/// Applies only to a PickableItem with no fixed item and a non-empty random list. It picks one
	/// entry with UnityEngine.Random and stores the item's hash and a stack scaled from the entry's
	/// minimum to its maximum plus one.
	/// </summary>
	private static void RollItem(GameObject prefab, ZDO zdo)
	{
		var pickable = prefab.GetComponent<PickableItem>();
		if (!pickable || pickable.m_itemPrefab || pickable.m_randomItemPrefabs.Length == 0)
		{
			return;
		}
		var item = pickable.m_randomItemPrefabs[UnityEngine.Random.Range(0, pickable.m_randomItemPrefabs.Length)];
		zdo.Set(ZDOVars.s_itemPrefab, ObjectDB.instance.GetPrefabHash(item.m_itemPrefab.gameObject), false);
		zdo.Set(ZDOVars.s_itemStack, Game.instance.ScaleDrops(item.m_itemPrefab.m_itemData, item.m_stackMin, item.m_stackMax + 1), false);
	}

	/// <summary>
	/// Reads a location asset's parts with its root moved to the origin. Then, for each proxy still
	/// valid and still of this location, it rolls the random parts from the proxy's seed, again
	/// with the root at the origin, and files the active parts as a Source under ProxyKey. Slots
	/// sit at the proxy position plus PlacedRotation applied to each local position.
	/// </summary>
	private IEnumerator ReplayLocation(ZoneSystem.ZoneLocation location, int key, List<ZDO> proxies, Reading reading)
	{
		var listed = Listed(location);
		var locationHash = PrefabName(location.m_prefab).GetStableHashCode();
		var asset = location.m_prefab.Asset;
		var root = asset.GetComponent<Location>();
		var biome = (root ? root.m_biome : Heightmap.Biome.None);
		var name = PrefabName(location.m_prefab);
		var rootPosition = Vector3.zero;
		var rootRotation = Quaternion.identity;
		var views = Utils.GetEnabledComponentsInChildren<ZNetView>(asset);
		var templates = new List<Template>();
		var parts = ReadTemplates(views, listed, templates, reading, delegate
		{
			rootPosition = asset.transform.position;
			rootRotation = asset.transform.rotation;
			asset.transform.position = Vector3.zero;
			asset.transform.rotation = Quaternion.identity;
		}, delegate
		{
			asset.transform.position = rootPosition;
			asset.transform.rotation = rootRotation;
		});
		while (parts.MoveNext())
		{
			yield return null;
		}
		locationHasSlots[locationHash] = templates.Count > 0;
		if (templates.Count == 0)
		{
			yield break;
		}
		var randomSpawns = Utils.GetEnabledComponentsInChildren<RandomSpawn>(asset);
		var randomObjects = Utils.GetEnabledComponentsInChildren<RandomObject>(asset);
		var prepare = Prepare(randomSpawns, reading);
		while (prepare.MoveNext())
		{
			yield return null;
		}
		foreach (var proxy in proxies)
		{
			if (!proxy.Valid || proxy.GetPrefab() != proxyPrefab || proxy.GetInt(ZDOVars.s_location, 0) != key)
			{
				continue;
			}
			if (reading.Slow)
			{
				yield return null;
				// The proxy is checked again after yielding, since it may have been removed or
				// changed during the frame.
				if (!proxy.Valid || proxy.GetPrefab() != proxyPrefab || proxy.GetInt(ZDOVars.s_location, 0) != key)
				{
					continue;
				}
			}
			reading.at = "rolling a place";
			var placed = proxy.GetPosition();
			var rotation = PlacedRotation(proxy);
			var proxyKey = ProxyKey(proxy, locationHash);
			var spawned = new bool[templates.Count];
			var held = new bool[templates.Count][];
			var restore = UnityEngine.Random.state;
			rootPosition = asset.transform.position;
			rootRotation = asset.transform.rotation;
			asset.transform.position = Vector3.zero;
			asset.transform.rotation = Quaternion.identity;
			try
			{
				// Each proxy's stored seed starts its roll, so every place of the same location
				// gets its own layout.
				UnityEngine.Random.InitState(proxy.GetInt(ZDOVars.s_seed, 0));
				foreach (var spawn in randomSpawns)
				{
					spawn.Randomize(placed + rotation * spawn.gameObject.transform.position, root, null);
				}
				foreach (var random in randomObjects)
				{
					random.Randomize(placed + rotation * random.gameObject.transform.position, root, null);
				}
				Read(templates, spawned, held);
			}
			finally
			{
				Restore(randomSpawns, randomObjects, views);
				if (root)
				{
					// The root's biome is put back to the value it had before any roll.
					root.m_biome = biome;
				}
				asset.transform.position = rootPosition;
				asset.transform.rotation = rootRotation;
				UnityEngine.Random.state = restore;
			}
			reading.at = "a place's slots";
			var source = new Source
			{
				name = name,
				position = placed,
				anchor = placed
			};
			for (int i = 0; i < templates.Count; i++)
			{
				if (spawned[i])
				{
					var template = templates[i];
					var position = placed + rotation * template.local;
					source.slots.Add(new Slot
					{
						prefab = template.prefab,
						position = position,
						rotation = rotation * template.rotation,
						source = name,
						key = Key(template.prefabName, position),
						snaps = template.snaps,
						snapOffset = template.snapOffset,
						scale = template.scale,
						supports = Supports(template, held[i], (Vector3 local) => placed + rotation * local)
					});
				}
				if (reading.Slow && i + 1 < templates.Count)
				{
					yield return null;
				}
			}
			Add(proxyKey, source);
		}
	}
}
