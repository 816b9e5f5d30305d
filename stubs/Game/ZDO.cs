// Stand-in for the game's networked object store: ZDO (typed values by hash, owner, position,
// rotation, prefab, sector, revision), ZDOID, ZDOMan (objects by id and by sector, create and
// destroy), ZDOVars, ZPackage and the stable string hash. Only what the mod and the stand-in
// world call, written from those callers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 units: the same in every session and on every machine.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // Values hashed here differ from those the game computes for the same strings, because
            // the game's stable hash is a different function.
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_itemPrefab = "itemPrefab".GetStableHashCode();
    public static readonly int s_itemStack = "itemStack".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_preSnow = "preSnow".GetStableHashCode();
    public static readonly int s_roomData = "roomData".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    /// <summary>The rotation as Euler angles, as it is stored.</summary>
    public Vector3 m_rotation;
    private Vector3 position;
    private int prefab;
    public bool Persistent, Distant;
    public ObjectType Type;
    public long Owner { get; private set; }
    public uint DataRevision { get; private set; }
    /// <summary>False once destroyed.</summary>
    public bool Valid { get; internal set; } = true;
    internal Vector2s sector;

    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    /// <summary>
    /// In this stub only Read fills this map, since no Set overload takes a string, while the
    /// game's ZDO can also set strings.
    /// </summary>
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, byte[]> arrays = new Dictionary<int, byte[]>();

    internal ZDO(ZDOID id, Vector3 at) { m_uid = id; position = at; sector = ZoneSystem.GetZone(at); }

    public Vector3 GetPosition() => position;

    public void SetPosition(Vector3 at)
    {
        if (at == position) return;
        position = at;
        ZDOMan.instance?.Moved(this);
        IncreaseDataRevision();
    }

    public Quaternion GetRotation() => Quaternion.Euler(m_rotation);
    public void SetRotation(Quaternion rotation) { m_rotation = rotation.eulerAngles; IncreaseDataRevision(); }
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector2s GetSector() => sector;
    public void SetOwner(long owner) => Owner = owner;
    public void IncreaseDataRevision() => DataRevision++;

    private void Put<T>(Dictionary<int, T> map, int hash, T value) { map[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, float value) => Put(floats, hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(ints, hash, value);
    public void Set(int hash, long value) => Put(longs, hash, value);
    public void Set(int hash, bool value) => Put(ints, hash, value ? 1 : 0);
    public void Set(int hash, Vector3 value) => Put(vectors, hash, value);
    public void Set(int hash, byte[] value) => Put(arrays, hash, value);

    public float GetFloat(int hash, float otherwise = 0f) => floats.TryGetValue(hash, out var v) ? v : otherwise;
    public int GetInt(int hash, int otherwise = 0) => ints.TryGetValue(hash, out var v) ? v : otherwise;
    public long GetLong(int hash, long otherwise = 0) => longs.TryGetValue(hash, out var v) ? v : otherwise;
    public bool GetBool(int hash, bool otherwise = false) => ints.TryGetValue(hash, out var v) ? v != 0 : otherwise;
    public string GetString(int hash, string otherwise = "") => strings.TryGetValue(hash, out var v) ? v : otherwise;
    public Vector3 GetVec3(int hash, Vector3 otherwise) => vectors.TryGetValue(hash, out var v) ? v : otherwise;
    public byte[] GetByteArray(int hash, byte[] otherwise = null) => arrays.TryGetValue(hash, out var v) ? v : otherwise;
    public bool GetByteArray(int hash, out byte[] value) => arrays.TryGetValue(hash, out value);

    internal void Write(BinaryWriter w)
    {
        w.Write(m_uid.UserID); w.Write(m_uid.ID); w.Write(prefab);
        WriteVector(w, position); WriteVector(w, m_rotation);
        w.Write(Persistent); w.Write(Distant); w.Write((byte)Type); w.Write(Owner);
        WriteMap(w, floats, w.Write);
        WriteMap(w, ints, w.Write);
        WriteMap(w, longs, w.Write);
        WriteMap(w, strings, w.Write);
        WriteMap(w, vectors, v => WriteVector(w, v));
        WriteMap(w, arrays, a => { w.Write(a.Length); w.Write(a); });
    }

    internal static ZDO Read(BinaryReader r)
    {
        var zdo = new ZDO(new ZDOID(r.ReadInt64(), r.ReadUInt32()), Vector3.zero) { prefab = r.ReadInt32() };
        zdo.position = ReadVector(r);
        zdo.sector = ZoneSystem.GetZone(zdo.position);
        zdo.m_rotation = ReadVector(r);
        zdo.Persistent = r.ReadBoolean(); zdo.Distant = r.ReadBoolean(); zdo.Type = (ObjectType)r.ReadByte(); zdo.Owner = r.ReadInt64();
        ReadMap(r, zdo.floats, r.ReadSingle);
        ReadMap(r, zdo.ints, r.ReadInt32);
        ReadMap(r, zdo.longs, r.ReadInt64);
        ReadMap(r, zdo.strings, r.ReadString);
        ReadMap(r, zdo.vectors, () => ReadVector(r));
        ReadMap(r, zdo.arrays, () => r.ReadBytes(r.ReadInt32()));
        return zdo;
    }

    internal static void WriteVector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    internal static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static void WriteMap<T>(BinaryWriter w, Dictionary<int, T> map, Action<T> write)
    {
        w.Write(map.Count);
        foreach (var pair in map) { w.Write(pair.Key); write(pair.Value); }
    }

    private static void ReadMap<T>(BinaryReader r, Dictionary<int, T> map, Func<T> read)
    {
        int count = r.ReadInt32();
        for (int i = 0; i < count; i++) { int key = r.ReadInt32(); map[key] = read(); }
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>Each world opened has a session of its own, as each start of the game has.</summary>
    private readonly long session = DateTime.UtcNow.Ticks & 0x7FFFFFFFFFFF;
    public static long GetSessionID() => instance.session;

    private const int SectorsAcross = 512;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    /// <summary>Zones from -256 to 255 on each axis; a list is made when a ZDO first stands there.</summary>
    public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorsAcross * SectorsAcross];
    public uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(session, m_nextUid++), position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(session);
        Add(zdo);
        return zdo;
    }

    internal void Add(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        SectorList(zdo.sector, true)?.Add(zdo);
    }

    public void DestroyZDO(ZDO zdo)
    {
        // This removes the object whoever owns it and tells no peer. The game's version also
        // queues the id so peers are told of the destruction, which this stub skips.
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        SectorList(zdo.sector, false)?.Remove(zdo);
        zdo.Valid = false;
    }

    /// <summary>No client is connected here to be sent the sector's changes.</summary>
    public void SetDirtySector(ZDO zdo) { }

    internal void Moved(ZDO zdo)
    {
        Vector2s now = ZoneSystem.GetZone(zdo.GetPosition());
        if (now == zdo.sector) return;
        if (m_objectsByID.ContainsKey(zdo.m_uid))
        {
            SectorList(zdo.sector, false)?.Remove(zdo);
            SectorList(now, true)?.Add(zdo);
        }
        zdo.sector = now;
    }

    private List<ZDO> SectorList(Vector2s zone, bool make)
    {
        long index = ZoneSystem.SectorToIndex(zone).Sector;
        if (index < 0 || index >= m_objectsBySector.Length) return null;
        if (m_objectsBySector[index] == null && make) m_objectsBySector[index] = new List<ZDO>();
        return m_objectsBySector[index];
    }

    internal void Write(BinaryWriter w)
    {
        w.Write(m_objectsByID.Count);
        foreach (ZDO zdo in m_objectsByID.Values) zdo.Write(w);
    }

    internal void Read(BinaryReader r)
    {
        int count = r.ReadInt32();
        for (int i = 0; i < count; i++) Add(ZDO.Read(r));
    }
}

/// <summary>A buffer of values written and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() => stream.ToArray();
}
