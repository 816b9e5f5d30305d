// Stand-in for the game's network and scene: ZNet (server, peers with a position, world time,
// world name, synced simulation distance, Save writing the world to its file), ZNetView and
// ZNetScene (prefabs, FindInstance), EnvMan's day length and Game.ScaleDrops. Only what the mod
// and the stand-in server call.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int TotalSimulationDistance;
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public const int WorldVersion = 1;
    public string m_worldName = "world";
    /// <summary>Where the world's file is kept.</summary>
    public string m_worldFolder = ".";
    public bool m_isServer = true;
    public double m_netTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public SimulationDistance m_simulationDistance = new SimulationDistance { NearSimulationDistance = 2, TotalSimulationDistance = 4 };
    public int m_saves;

    private void Awake() => instance = this;
    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => m_netTime;
    public string GetWorldName() => m_worldName;
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
    public string WorldFile => Path.Combine(m_worldFolder, m_worldName + ".db");

    /// <summary>Writes the world: its time and seed, the zones and locations, then every object.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        Directory.CreateDirectory(m_worldFolder);
        string temporary = WorldFile + ".new";
        using (var w = new BinaryWriter(File.Create(temporary)))
        {
            w.Write(WorldVersion);
            w.Write(m_netTime);
            w.Write(WorldGenerator.instance.GetSeed());
            ZoneSystem.instance.Write(w);
            ZDOMan.instance.Write(w);
        }
        File.Move(temporary, WorldFile, true);
        m_saves++;
    }

    /// <summary>Reads what Save wrote; false when there is no file yet.</summary>
    public bool Load()
    {
        if (!File.Exists(WorldFile)) return false;
        using var r = new BinaryReader(File.OpenRead(WorldFile));
        if (r.ReadInt32() != WorldVersion) throw new InvalidDataException($"{WorldFile}: not a world of this version");
        m_netTime = r.ReadDouble();
        WorldGenerator.instance = new WorldGenerator(r.ReadInt32());
        ZoneSystem.instance.Read(r);
        ZDOMan.instance.Read(r);
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> named = new Dictionary<int, GameObject>();
    private void Awake() => instance = this;

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        named[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => named.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    /// <summary>No object is shown in this world's scene: every ZDO is data alone.</summary>
    public ZNetView FindInstance(ZDO zdo) => null;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    private void Awake() => instance = this;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() => instance = this;

    /// <summary>A stack from min up to max (excluded); drops are not scaled in this world.</summary>
    public int ScaleDrops(ItemDrop.ItemData item, int min, int max) => Random.Range(min, max);
}
