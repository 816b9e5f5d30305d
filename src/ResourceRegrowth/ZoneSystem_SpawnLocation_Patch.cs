/*
 * Before a location spawns outside client mode, looks up a rotation held by ZoneReset.Active for
 * the spawn's zone and prefab, and if one exists, places the location with that rotation instead
 * of the game's.
 */
using HarmonyLib;
using UnityEngine;

namespace ResourceRegrowth
{
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
    internal static class ZoneSystem_SpawnLocation_Patch
    {
        private static void Prefix(ZoneSystem.ZoneLocation location, Vector3 pos,
                                   ref Quaternion rot, ZoneSystem.SpawnMode mode)
        {
            if (mode == ZoneSystem.SpawnMode.Client || location == null || ZoneReset.Active == null)
                return;

            // The key pairs the zone containing the spawn position with the prefab name's hash.
            if (ZoneReset.Active.TakeRotation(
                    ZoneSystem.GetZone(pos),
                    location.m_prefabName.GetStableHashCode(),
                    out var saved))
            {
                // Assigning through the ref parameter changes the rotation the original method
                // uses.
                rot = saved;
            }
        }
    }
}
