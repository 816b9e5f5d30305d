/*
 * What the mod remembers of one world between sessions, kept as a small text file named after the
 * world in BepInEx's config folder: how high copper was raised, when a player last had each zone
 * loaded, and the rotations ZoneReset keeps for locations generated again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using static System.FormattableString;

namespace ResourceRegrowth
{
    internal sealed class RegrowthState
    {
        public float CopperRaised;
        /// <summary>The world time, in seconds, a player last had each zone loaded.</summary>
        public readonly Dictionary<Vector2s, double> ZoneTimes = new Dictionary<Vector2s, double>();
        /// <summary>A reset zone's location orientation, by zone and location hash, until it is generated again.</summary>
        public readonly Dictionary<(Vector2s zone, int location), Quaternion> Rotations = new Dictionary<(Vector2s, int), Quaternion>();

        private string path;

        public static RegrowthState Load(string world)
        {
            var state = new RegrowthState { path = Path.Combine(Paths.ConfigPath, $"{RegrowthPlugin.Guid}.{world}.txt") };
            if (!File.Exists(state.path)) return state;
            foreach (string line in File.ReadAllLines(state.path))
            {
                string[] v = line.Split(' ');
                switch (v[0])
                {
                    case "CopperRaised": state.CopperRaised = Number(v[1]); break;
                    case "zone": state.ZoneTimes[Zone(v)] = double.Parse(v[3], CultureInfo.InvariantCulture); break;
                    case "rotation":
                        state.Rotations[(Zone(v), int.Parse(v[3], CultureInfo.InvariantCulture))] = new Quaternion(
                            Number(v[4]), Number(v[5]), Number(v[6]), Number(v[7]));
                        break;
                }
            }
            return state;
        }

        private static Vector2s Zone(string[] v) => new Vector2s(int.Parse(v[1], CultureInfo.InvariantCulture), int.Parse(v[2], CultureInfo.InvariantCulture));
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        public void Save()
        {
            var lines = new List<string> { Invariant($"CopperRaised {CopperRaised:R}") };
            foreach (var pair in ZoneTimes)
                lines.Add(Invariant($"zone {pair.Key.x} {pair.Key.y} {pair.Value:R}"));
            foreach (var pair in Rotations)
                lines.Add(Invariant($"rotation {pair.Key.zone.x} {pair.Key.zone.y} {pair.Key.location} {pair.Value.x:R} {pair.Value.y:R} {pair.Value.z:R} {pair.Value.w:R}"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
