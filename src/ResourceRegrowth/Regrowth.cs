/*
 * One regrowth pass, spread over frames: it notes the zones the players have loaded, reads every
 * object once, hands the deposits and the players' buildings to OreDeposits and the places to
 * LocationObjects, then, in each zone left alone for RegrowDays, resets the zone when none of the
 * players' things lie there, or else puts back what its locations placed and is missing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ResourceRegrowth
{
    internal static class Regrowth
    {
        // Of reading objects before the frame ends.
        private const double SliceMilliseconds = 4;
        /// <summary>How near an object of the slot's prefab, or remains, keep a slot from being put back.</summary>
        private const float Near = 2f;
        private const float NearMoving = 8f;

        public static IEnumerator Pass(Settings settings, RegrowthState state, LocationObjects objects,
            HashSet<int> piecePrefabs, HashSet<int> holders)
        {
            double now = ZNet.instance.GetTimeSeconds();
            bool dry = settings.DryRun.Value;
            var loaded = Loaded();
            foreach (Vector2s zone in loaded.Where(ZoneSystem.instance.m_generatedZones.Contains)) state.ZoneTimes[zone] = now;

            var sources = new List<ZDO>();
            var deposits = new List<ZDOID>();
            var builds = new Dictionary<Vector2s, List<Vector3>>();
            var pieces = new Dictionary<Vector2s, List<ZDO>>();
            var doors = new List<ZDO>();
            var present = new Dictionary<Vector2s, List<ZDO>>();
            var players = new HashSet<Vector2s>();
            int read = 0;
            Stopwatch slice = Stopwatch.StartNew();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
            {
                if (slice.Elapsed.TotalMilliseconds >= SliceMilliseconds)
                {
                    yield return null;
                    slice.Restart();
                }
                if (!zdo.Valid) continue;
                read++;
                int prefab = zdo.GetPrefab();
                Vector2s zone = zdo.GetSector();
                if (objects.IsSource(prefab)) sources.Add(zdo);
                if (OreDeposits.IsDeposit(prefab)) deposits.Add(zdo.m_uid);
                bool built = zdo.GetLong(ZDOVars.s_creator) != 0;
                if (built && piecePrefabs.Contains(prefab)) OreDeposits.NoteBuild(builds, zdo.GetPosition());
                if (holders.Contains(prefab)) Note(pieces, zone, zdo);
                if (objects.IsGeneratorDoor(prefab)) doors.Add(zdo);
                if (objects.NearSlots(zone) && (objects.IsWanted(prefab) || objects.IsRemains(prefab))) Note(present, zone, zdo);
                if (built || PlayersItems.InContainer(zdo) || PlayersItems.Carried(zdo)) players.Add(zone);
            }

            OreDeposits.Collected(deposits, builds);
            int layouts = 0;
            IEnumerator refresh = objects.Refresh(sources, count => layouts += count);
            while (refresh.MoveNext()) yield return null;
            foreach (ZDO door in doors)
                if (door.Valid) objects.AddDoor(door.GetPrefab(), door.GetPosition(), door.GetRotation());

            // What is present was looked for where slots were known as the walk began: a zone that
            // holds slots of places learnt since waits, still due, for the next pass.
            int reset = 0, putBack = 0, keptZones = 0;
            double regrow = settings.RegrowDays.Value * (double)EnvMan.instance.m_dayLengthSec;
            var due = settings.RegrowDays.Value < 0 ? new List<Vector2s>()
                : state.ZoneTimes.Where(pair => !loaded.Contains(pair.Key) && now - pair.Value >= regrow).Select(pair => pair.Key).ToList();
            var slots = due.Count == 0 ? null : objects.Sources().SelectMany(source => source.slots, (source, slot) => (source.fresh, slot))
                .ToLookup(pair => ZoneSystem.GetZone(pair.slot.position));
            foreach (Vector2s zone in due)
            {
                if (!players.Contains(zone))
                {
                    reset++;
                    if (!dry) ZoneReset.Active.Reset(zone);
                }
                else if (slots[zone].Any(pair => pair.fresh)) continue;
                else
                {
                    keptZones++;
                    foreach (var (_, slot) in slots[zone])
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(slot.prefab);
                        Vector3 at = slot.position;
                        if (slot.snaps) at.y = ZoneSystem.instance.GetGroundHeight(at) + slot.snapOffset;
                        if (!prefab || Lies(present, slot, at, LocationObjects.MovesByItself(prefab) ? NearMoving : Near, objects)
                            || !LocationObjects.Supported(slot, pieces)) continue;
                        putBack++;
                        if (dry) continue;
                        Note(present, zone, LocationObjects.Create(slot.prefab, at, slot.rotation, slot.scale));
                    }
                }
                if (!dry) state.ZoneTimes.Remove(zone);
            }

            string would = dry ? " would be" : "";
            RegrowthPlugin.Log.LogInfo((dry ? "Dry run: " : "") + $"Regrowth pass: {read} objects read, {sources.Count} places ({layouts} layout(s) read now,"
                + $" {objects.SlotCount} objects known in {objects.SourceCount}); {reset} zone(s){would} reset, {putBack} object(s){would} put back"
                + $" in {keptZones} zone(s) left alone for {settings.RegrowDays.Value:0.##} day(s).");
            state.Save();
        }

        /// <summary>The zones within the near simulation distance, and one more, of each peer.</summary>
        private static HashSet<Vector2s> Loaded()
        {
            int margin = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance + 1;
            var zones = new HashSet<Vector2s>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                Vector2s centre = ZoneSystem.GetZone(peer.GetRefPos());
                for (int y = centre.y - margin; y <= centre.y + margin; y++)
                    for (int x = centre.x - margin; x <= centre.x + margin; x++)
                        zones.Add(new Vector2s(x, y));
            }
            return zones;
        }

        private static void Note(Dictionary<Vector2s, List<ZDO>> byZone, Vector2s zone, ZDO zdo)
        {
            if (!byZone.TryGetValue(zone, out List<ZDO> list)) byZone[zone] = list = new List<ZDO>();
            list.Add(zdo);
        }

        /// <summary>Whether an object of the slot's prefab, or remains, lie within the distance of where it is put back.</summary>
        private static bool Lies(Dictionary<Vector2s, List<ZDO>> present, LocationObjects.Slot slot, Vector3 at, float distance, LocationObjects objects)
        {
            Vector2s zone = ZoneSystem.GetZone(slot.position);
            for (int y = zone.y - 1; y <= zone.y + 1; y++)
                for (int x = zone.x - 1; x <= zone.x + 1; x++)
                {
                    if (!present.TryGetValue(new Vector2s(x, y), out List<ZDO> list)) continue;
                    foreach (ZDO zdo in list)
                        if (zdo.Valid && (zdo.GetPrefab() == slot.prefab || objects.IsRemains(zdo.GetPrefab()))
                            && (zdo.GetPosition() - at).sqrMagnitude <= distance * distance)
                            return true;
                }
            return false;
        }
    }
}
