using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ResourceRegrowth.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginBindsSettingsPatchesTheGameAndAppliesAtWorldStart()
        {
            string folder;
            using (var first = new World())
            {
                folder = first.Folder;
                string config = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", RegrowthPlugin.Guid + ".cfg"));
                Assert.Contains("[CopperDeposits]", config);
                Assert.Contains("RegrowDays = -1", config);
                Assert.Contains(first.Log, line => line.Contains("loaded"));
                first.Run("set CopperDeposits.RaiseMeters 3");
            }

            // At the next world start, OreDeposits.Apply lifts copper's vegetation by RaiseMeters.
            using var world = new World(folder: folder);
            Assert.Equal(3f, ZoneSystem.instance.m_vegetation.First(v => v.m_prefab.name == "rock4_copper").m_groundOffset);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone))).Postfixes,
                patch => patch.owner == RegrowthPlugin.Guid);

            // A location spawned after a reset takes the rotation the reset kept.
            world.Run("player 0 0");
            var (zone, ruin) = ZoneSystem.instance.m_locationInstances.First(pair => pair.Value.m_location.m_prefabName == "Ruin");
            Quaternion before = Proxy(zone).GetRotation();
            ZoneReset.Active.Reset(zone);
            Assert.Null(Proxy(zone));
            ZoneSystem.instance.SpawnLocation(ruin.m_location, 7, ruin.m_position, before * Quaternion.Euler(0f, 90f, 0f), ZoneSystem.SpawnMode.Full);
            Assert.True(Quaternion.Angle(before, Proxy(zone).GetRotation()) < 0.1f);
        }

        private static ZDO Proxy(Vector2s zone) =>
            World.All("LocationProxy").SingleOrDefault(proxy => proxy.GetSector() == zone);
    }
}
