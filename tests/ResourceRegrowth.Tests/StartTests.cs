/*
 * Starts a world twice over one folder to check that the plugin writes its config with defaults
 * and logs its load, then on the next start keeps a setting changed by command and has its Harmony
 * patch on SpawnZone in place.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ResourceRegrowth.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginBindsSettingsPatchesTheGameAndAppliesAtWorldStart()
        {
            // Declared outside the first using so the second world reopens the same folder and
            // config after the first is closed.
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
        }
    }
}
