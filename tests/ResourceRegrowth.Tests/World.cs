// The stand-in server run in-process over a fresh folder: the mod loaded as the loader does, the
// world opened, commands run as in a script, and the log kept for the test to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using ResourceRegrowth;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResourceRegrowth.Tests
{
    internal sealed class World : IDisposable
    {
        public readonly string Folder;
        public readonly List<string> Log = new List<string>();
        private readonly StringWriter console = new StringWriter();
        private readonly TextWriter before = Console.Out;

        public World(int seed = 42, string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "regrowth-" + Guid.NewGuid().ToString("N"));
            ManualLogSource.Write = Log.Add;
            Console.SetOut(console);
            Server.Start(Folder, seed);
        }

        /// <summary>Server commands, one a line.</summary>
        public World Run(params string[] lines)
        {
            foreach (string line in lines) Server.Run(line);
            return this;
        }

        /// <summary>The player goes there.</summary>
        public World Player(Vector3 at) => Run(FormattableString.Invariant($"player {at.x} {at.z}"));

        /// <summary>Where each location of the name stands, in the order of their zones.</summary>
        public static List<ZoneSystem.LocationInstance> Locations(string name) => ZoneSystem.instance.m_locationInstances.Values
            .Where(l => l.m_location.m_prefabName == name).OrderBy(l => l.m_position.x).ThenBy(l => l.m_position.z).ToList();

        public string Logged(string part) => Log.LastOrDefault(line => line.Contains(part));

        public static List<ZDO> All(string prefab) =>
            ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == prefab.GetStableHashCode()).ToList();

        /// <summary>Those within the radius of the point on the ground plane.</summary>
        public static List<ZDO> Near(string prefab, Vector3 at, float radius = 10f) =>
            All(prefab).Where(z => Flat(z.GetPosition() - at) <= radius).ToList();

        public static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>The world closed and the mod unloaded; the folder stays for a restart.</summary>
        public void Close()
        {
            Server.Stop();
            new Harmony(RegrowthPlugin.Guid).UnpatchAll(RegrowthPlugin.Guid);
            Console.SetOut(before);
        }

        public void Dispose()
        {
            if (ZNet.instance) Close();
        }
    }
}
