/*
 * Checks how the mod moves copper deposits and silver veins. It covers a fixed raise through
 * CopperDeposits.RaiseMeters, raising over the deepest hole with optional tilting to the slope,
 * the cap set by SilverVeins UnderGround, deposits in a newly generated zone, and dry run. Each
 * test records the positions or rotations of a prefab's ZDOs and changes settings with "set"
 * commands. It then compares the new values and the log lines the mod writes. Sectors within two
 * of zero on both axes select the deposits near the first player position.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ResourceRegrowth.Tests
{
    public class OreTests
    {
        [Fact]
        public void CopperRaiseMovesDepositsByTheChangeExceptNearABuildingAndIsSaved()
        {
            using var world = new World();
            world.Run("player 0 0");
            ZDO kept = World.All("rock4_copper").First();
            world.Player(kept.GetPosition()).Run("build wood_floor");
            // The player's floor is told apart from floors belonging to locations by its nonzero
            // creator.
            Vector3 piece = World.All("wood_floor").Single(z => z.GetLong(ZDOVars.s_creator) != 0).GetPosition();
            // Only deposits more than 20 (by World.Flat) from that floor are expected to move,
            // while kept, beside it, must stay.
            var moving = World.All("rock4_copper").Where(z => World.Flat(z.GetPosition() - piece) > 20f).ToList();
            var before = moving.ToDictionary(z => z, z => z.GetPosition().y);
            float keptAt = kept.GetPosition().y;
            // The save counter is read first to show that changing the setting triggers a save.
            int saves = ZNet.instance.m_saves;

            world.Run("set CopperDeposits.RaiseMeters 2");
            // Compared to three decimals: with RaiseMeters 2, a deposit at y 30 must end at 32.
            Assert.All(moving, z => Assert.Equal(before[z] + 2f, z.GetPosition().y, 3));
            Assert.Equal(keptAt, kept.GetPosition().y);
            Assert.True(ZNet.instance.m_saves > saves);
            // The applied raise is written to a per-world text file in the BepInEx config folder,
            // named from the plugin Guid.
            Assert.Contains("CopperRaised 2", File.ReadAllText(Path.Combine(world.Folder, "BepInEx", "config", RegrowthPlugin.Guid + ".world.txt")));

            // Going back to 0 lowers them by the full 2 m to their first heights, and kept still
            // does not move.
            world.Run("set CopperDeposits.RaiseMeters 0");
            Assert.All(moving, z => Assert.Equal(before[z], z.GetPosition().y, 3));
            Assert.Equal(keptAt, kept.GetPosition().y);
        }

        [Fact]
        public void CopperOverTheDeepestHoleIsRaisedAndTiltedThroughThePassAndSetBackWhenOff()
        {
            using var world = new World();
            world.Run("player 0 0", "player 1000 0");
            var origin = World.All("rock4_copper").Where(z => Mathf.Abs(z.GetSector().x) <= 2 && Mathf.Abs(z.GetSector().y) <= 2).ToList();
            var before = origin.ToDictionary(z => z, z => (z.GetPosition(), z.m_rotation));

            world.Run("set CopperDeposits.OverDeepestHole 12", "wait 1");
            // Every deposit must rise between 2 and 3 m, and the log must count them all as
            // measured and raised. With 7 deposits, for example, it reads "7 measured, 7 raised".
            Assert.All(origin, z => Assert.InRange(z.GetPosition().y - before[z].Item1.y, 2f, 3f));
            Assert.Contains($"{origin.Count} measured, {origin.Count} raised", world.Logged("Copper deposits over the deepest hole (12 m"));

            world.Run("set CopperDeposits.FollowSlope 30", "wait 1");
            // At least one deposit must gain an x or z rotation component once tilting is allowed.
            Assert.Contains(origin, z => z.m_rotation.x != 0f || z.m_rotation.z != 0f);
            Assert.Contains("tilted to the slope (at most 30 degrees", world.Logged("Copper deposits over the deepest hole"));

            // -1 turns the feature off: heights must return to within two decimals and rotations
            // exactly.
            world.Run("set CopperDeposits.OverDeepestHole -1", "wait 1");
            Assert.All(origin, z => Assert.Equal(before[z].Item1.y, z.GetPosition().y, 2));
            Assert.All(origin, z => Assert.True(z.m_rotation == before[z].m_rotation));
            Assert.Contains("lowered back", world.Logged("Copper deposits over the deepest hole (off"));
        }

        [Fact]
        public void DepositsAreMeasuredWhenTheFirstLocationReadHasNoPrefab()
        {
            using var world = new World();
            world.Run("player 0 0", "player 1000 0");
            // The Ruin location loses its prefab, and the test only asks that the measuring line
            // is still logged.
            ZoneSystem.instance.m_locations.First(l => l.m_prefabName == "Ruin").m_prefab = default;

            world.Run("set CopperDeposits.OverDeepestHole 12", "wait 1");
            Assert.NotNull(world.Logged("Copper deposits over the deepest hole (12 m"));
        }

        [Fact]
        public void SilverIsRaisedNoHigherThanUnderGroundAllows()
        {
            using var world = new World();
            world.Run("player 0 0", "player 1000 0");
            var origin = World.All("silvervein").Where(z => Mathf.Abs(z.GetSector().x) <= 2 && Mathf.Abs(z.GetSector().y) <= 2).ToList();
            var before = origin.ToDictionary(z => z, z => z.GetPosition().y);

            world.Run("set SilverVeins.OverDeepestHole 7", "set SilverVeins.FollowSlope 20", "wait 1");
            // The pieces' tops stand 1.5 m under the ground: 1 m under it leaves half a metre.
            Assert.Contains(origin, z => z.GetPosition().y - before[z] > 0.1f);
            // The range 0 to 0.6 m holds the half metre from the comment above plus a small
            // margin.
            Assert.All(origin, z => Assert.InRange(z.GetPosition().y - before[z], 0f, 0.6f));
            Assert.Contains("to stay 1 m under the ground (SilverVeins UnderGround)", world.Logged("Silver veins over the deepest hole (7 m"));
        }

        [Fact]
        public void DepositsInANewZoneAreMeasuredAsItIsGenerated()
        {
            using var world = new World();
            world.Run("player 0 0", "set CopperDeposits.OverDeepestHole 12", "player 1000 0");
            var fresh = World.All("rock4_copper").Where(z => World.Flat(z.GetPosition()) > 800f).ToList();
            Assert.NotEmpty(fresh);
            // Each new deposit must sit 1.5 to 3.5 m above the ground height at its own spot.
            Assert.All(fresh, z => Assert.InRange(z.GetPosition().y - ZoneSystem.instance.GetGroundHeight(z.GetPosition()), 1.5f, 3.5f));
            Assert.NotNull(world.Logged("Copper deposits in the new zone 15,0"));
        }

        [Fact]
        public void DryRunSaysWhatItWouldDoAndChangesNothing()
        {
            using var world = new World();
            world.Run("set General.DryRun true", "player 0 0", "wait 6", "player 1000 0");
            // Snapshot of every ZDO after the world has settled; neither count, position nor
            // rotation may change afterwards.
            var before = ZDOMan.instance.m_objectsByID.Values.ToDictionary(z => z, z => (z.GetPosition(), z.m_rotation));

            world.Run("set CopperDeposits.RaiseMeters 2", "set CopperDeposits.OverDeepestHole 12",
                "set General.RegrowDays 1", "days 2", "wait 6");
            Assert.Equal(before.Count, ZDOMan.instance.m_objectsByID.Count);
            Assert.All(before, pair => Assert.True(pair.Key.Valid && pair.Key.GetPosition() == pair.Value.Item1 && pair.Key.m_rotation == pair.Value.m_rotation));
            // The vegetation entry's ground offset must also stay 0, so generation is left
            // unaltered as well.
            Assert.Equal(0f, ZoneSystem.instance.m_vegetation.First(v => v.m_prefab.name == "rock4_copper").m_groundOffset);
            Assert.Contains("would be raised", world.Logged("Dry run: Copper deposits over the deepest hole"));
            // The pattern asks for a count of at least one, written without a leading zero.
            Assert.Matches("[1-9][0-9]* zone\\(s\\) would be reset", world.Logged("Dry run: Regrowth pass"));
        }
    }
}
