/*
 * Empties a zone so the game generates it again when a player comes near, keeping the orientation
 * of its location for ZoneSystem_SpawnLocation_Patch to hand back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ResourceRegrowth
{
    internal sealed class ZoneReset
    {
        /// <summary>The loaded world's; null while no world runs here.</summary>
        public static ZoneReset Active;

        private readonly RegrowthState state;

        public ZoneReset(RegrowthState state) { this.state = state; }

        /// <summary>
        /// Remembers each location's rotation in the zone, destroys every object there and marks the
        /// zone and its location as not generated.
        /// </summary>
        public void Reset(Vector2s zone)
        {
            List<ZDO> inZone = ZDOMan.instance.m_objectsBySector[(int)ZoneSystem.SectorToIndex(zone).Sector];
            foreach (ZDO zdo in inZone == null ? new List<ZDO>() : new List<ZDO>(inZone))
            {
                if (zdo.GetSector() != zone) continue;
                if (zdo.GetPrefab() == OreReach.ProxyHash)
                    state.Rotations[(zone, zdo.GetInt(ZDOVars.s_location))] = LocationObjects.PlacedRotation(zdo);
                ZDOMan.instance.DestroyZDO(zdo);
            }
            ZoneSystem.instance.m_generatedZones.Remove(zone);
            if (ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance instance))
            {
                instance.m_placed = false;
                ZoneSystem.instance.m_locationInstances[zone] = instance;
            }
        }

        /// <summary>Hands back the rotation kept for the zone's location, and forgets it.</summary>
        public bool TakeRotation(Vector2s zone, int locationHash, out Quaternion rotation) =>
            state.Rotations.Remove((zone, locationHash), out rotation);
    }
}
