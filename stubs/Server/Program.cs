// Stand-in for the game's dedicated server with the mod loader: it loads the mod's plugin, opens
// the world in a folder (or makes one from a seed), generates the zones around the player, runs
// frames and world time, and reads commands, one a line, from a script or standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// Runs one scripted session: Start loads the mod and opens the world, each input line goes through
/// Run until quit or the end of input, and Stop then saves, closes and unloads. World time moves
/// only in the one-second frames that the commands step, not with the clock as it does on a running
/// server.
/// </summary>
public static class Server
{
    private const float FrameSeconds = 1f;
    public static BaseUnityPlugin Plugin { get; private set; }
    private static readonly ZNetPeer player = new ZNetPeer { m_uid = 1 };

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Server WORLD_FOLDER [SCRIPT] [--seed N]");
            return 2;
        }
        int seedAt = Array.IndexOf(args, "--seed");
        string script = args.Where((_, i) => i > 0 && i != seedAt && i != seedAt + 1).FirstOrDefault();
        Start(Path.GetFullPath(args[0]), seedAt >= 0 ? int.Parse(args[seedAt + 1], CultureInfo.InvariantCulture) : 42);
        TextReader input = script != null ? new StreamReader(script) : Console.In;
        for (string line; (line = input.ReadLine()) != null && Run(line);) { }
        Stop();
        return 0;
    }

    /// <summary>The mod loaded, then the world in the folder opened, or made from the seed.</summary>
    public static void Start(string folder, int seed)
    {
        // The config folder is placed under the world folder here, whereas BepInEx sets
        // Paths.ConfigPath to the BepInEx/config folder of its own install.
        Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
        Plugin = LoadMod(Path.Combine(AppContext.BaseDirectory, "ResourceRegrowth.dll"));
        GameWorld.Open(folder, "world", seed);
        Console.WriteLine($"World {folder}, seed {WorldGenerator.instance.GetSeed()}, day {Day():0.00}.");
        Frames.Step(FrameSeconds);
    }

    /// <summary>The world saved and closed, and a frame for the mod to see it go; then the mod is unloaded.</summary>
    public static void Stop()
    {
        ZNet.instance.Save(true);
        GameWorld.Close();
        Frames.Step(FrameSeconds);
        UnityEngine.Object.Destroy(Plugin.gameObject);
    }

    /// <summary>One command; false for quit.</summary>
    public static bool Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return true;
        Console.WriteLine("> " + line);
        if (line == "quit") return false;
        try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
        {
            Console.WriteLine($"? {e.Message}");
        }
        return true;
    }

    /// <summary>As the mod loader does: the [BepInPlugin] class of the assembly, added to a GameObject.</summary>
    private static BaseUnityPlugin LoadMod(string path)
    {
        // Only this one named assembly is loaded, and it must hold exactly one [BepInPlugin]
        // class, since Single throws on none or several. The BepInEx chainloader instead loads
        // every plugin assembly in its plugins folder, and each of those may hold several plugins.
        Type type = Assembly.LoadFrom(path).GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
    }

    private static double Day() => ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec;
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Run(string[] c)
    {
        switch (c[0])
        {
            case "player":
                var at = new Vector3(Number(c[1]), 0f, Number(c[2]));
                at.y = ZoneSystem.instance.GetGroundHeight(at);
                player.m_refPos = at;
                if (!ZNet.instance.m_peers.Contains(player)) ZNet.instance.m_peers.Add(player);
                Frames.Step(FrameSeconds);
                break;
            case "leave":
                ZNet.instance.m_peers.Remove(player);
                break;
            case "take":
                Take(c[1], c.Length > 2 ? Number(c[2]) : 10f);
                break;
            case "build":
                ZDO piece = ZoneSystem.Create(ZNetScene.instance.GetPrefab(c[1]), Ahead(), Quaternion.identity);
                piece.Set(ZDOVars.s_creator, player.m_uid);
                Console.WriteLine($"{c[1]} built at {piece.GetPosition()}");
                break;
            case "store":
                Store(c[1]);
                break;
            case "drop":
                ZDO drop = ZoneSystem.Create(ZNetScene.instance.GetPrefab(c[1]), Ahead(), Quaternion.identity);
                drop.Set(ZDOVars.s_itemData, ItemDrop.Save(new ItemDrop.ItemData { m_name = c[1], m_pickedUp = true }));
                Console.WriteLine($"{c[1]} dropped at {drop.GetPosition()}");
                break;
            case "set" when c[1].Contains('.'):
                int dot = c[1].IndexOf('.');
                Plugin.Config[c[1].Substring(0, dot), c[1].Substring(dot + 1)].SetSerializedValue(string.Join(" ", c.Skip(2)));
                Frames.Step(FrameSeconds);
                break;
            case "wait":
                for (float left = Number(c[1]) * 60f; left > 0; left -= FrameSeconds) Frames.Step(FrameSeconds);
                break;
            case "days":
                ZNet.instance.m_netTime += Number(c[1]) * EnvMan.instance.m_dayLengthSec;
                Frames.Step(FrameSeconds);
                Console.WriteLine($"Day {Day():0.00}.");
                break;
            case "list":
                int prefab = c[1].GetStableHashCode();
                var found = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == prefab)
                    .OrderBy(z => z.GetPosition().x).ThenBy(z => z.GetPosition().z).ToList();
                foreach (ZDO zdo in found) Console.WriteLine($"{c[1]} at {zdo.GetPosition()} turned {zdo.m_rotation}");
                Console.WriteLine($"{found.Count} {c[1]}");
                break;
            case "save":
                ZNet.instance.Save(true);
                Console.WriteLine("World saved.");
                break;
            default:
                Console.WriteLine($"? {c[0]}: player X Z, leave, take PREFAB [RADIUS], build PREFAB, store ITEM, drop ITEM, set Section.Key VALUE, wait MINUTES, days N, list PREFAB, save, quit");
                break;
        }
    }

    /// <summary>Two metres north of the player, on the ground.</summary>
    private static Vector3 Ahead()
    {
        Vector3 at = player.m_refPos + new Vector3(0f, 0f, 2f);
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return at;
    }

    private static IEnumerable<ZDO> Near(int prefab, float radius) => ZDOMan.instance.m_objectsByID.Values
        .Where(z => z.GetPrefab() == prefab && new Vector2(z.GetPosition().x - player.m_refPos.x, z.GetPosition().z - player.m_refPos.z).magnitude <= radius)
        .ToList();

    /// <summary>Mined or picked: what leaves something when destroyed leaves it in its place.</summary>
    private static void Take(string name, float radius)
    {
        GameObject remains = ZNetScene.instance.GetPrefab(name)?.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
        int taken = 0;
        foreach (ZDO zdo in Near(name.GetStableHashCode(), radius))
        {
            if (remains) ZoneSystem.Create(remains, zdo.GetPosition(), zdo.GetRotation());
            ZDOMan.instance.DestroyZDO(zdo);
            taken++;
        }
        Console.WriteLine($"{taken} {name} taken" + (remains && taken > 0 ? $", {remains.name} left" : ""));
    }

    private static void Store(string item)
    {
        ZDO container = ZDOMan.instance.m_objectsByID.Values
            .Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Container>())
            .OrderBy(z => (z.GetPosition() - player.m_refPos).sqrMagnitude).FirstOrDefault();
        if (container == null) { Console.WriteLine("No container."); return; }
        var inventory = new Inventory("chest", null, 4, 2);
        byte[] bytes = container.GetByteArray(ZDOVars.s_items);
        if (bytes != null) inventory.Load(new ZPackage(bytes));
        inventory.AddItem(new ItemDrop.ItemData { m_name = item, m_pickedUp = true });
        var package = new ZPackage();
        inventory.Save(package);
        container.Set(ZDOVars.s_items, package.GetArray());
        Console.WriteLine($"{item} stored in the container at {container.GetPosition()}");
    }
}
