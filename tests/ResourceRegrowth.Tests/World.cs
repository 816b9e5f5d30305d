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

        public string Said => console.ToString();
        public string Logged(string part) => Log.LastOrDefault(line => line.Contains(part));

        public static List<ZDO> All(string prefab) =>
            ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == prefab.GetStableHashCode()).ToList();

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
