/*
 * Checks that zones left alone are reset and generated again, that some player actions keep a zone
 * from being reset, and that what the mod stores for a world survives reopening the same folder.
 * Proxies keys the LocationProxy ZDOs by sector. A proxy's uid shows whether its zone was
 * generated again, and its rotation shows whether the location was turned as before.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ResourceRegrowth.Tests
{
    public class ResetTests
    {
        /// <summary>
        /// ToDictionary throws on a repeated key, so two proxies in one sector would fail the
        /// calling test.
        /// </summary>
        private static Dictionary<Vector2s, ZDO> Proxies() => World.All("LocationProxy").ToDictionary(p => p.GetSector());

        [Fact]
        public void AZoneLeftAloneIsGeneratedAgainWithItsLocationTurnedAsBefore()
        {
            using var world = new World();
            world.Run("player 0 0", "set General.RegrowDays 1", "wait 6");
            var before = Proxies();
            // Every generated zone is expected to be reset. With 20 generated, the log must
            // contain " 20 zone(s) reset", and the leading space keeps "120" from matching.
            int generated = ZoneSystem.instance.m_generatedZones.Count;
            world.Run("player 1000 1000", "days 2", "wait 6");
            Assert.Empty(Proxies());
            Assert.Contains($" {generated} zone(s) reset", world.Logged("Regrowth pass"));
            // While the player is away, no copper may remain within 150 m of the origin.
            Assert.DoesNotContain(World.All("rock4_copper"), z => World.Flat(z.GetPosition()) < 150f);

            world.Run("player 0 0");
            var after = Proxies();
            Assert.Equal(before.Count, after.Count);
            // Each proxy must come back with a new uid but the same rotation.
            Assert.All(before, pair => Assert.True(pair.Value.m_uid != after[pair.Key].m_uid && pair.Value.m_rotation == after[pair.Key].m_rotation));
        }

        [Fact]
        public void PlayersThingsKeepAZoneFromBeingReset()
        {
            using var world = new World();
            world.Run("player 0 0", "set General.RegrowDays 1");
            var ruins = World.Locations("Ruin");
            world.Player(ruins[0].m_position).Run("build wood_floor");
            world.Player(ruins[1].m_position).Run("store coins");
            world.Player(World.Locations("Crypt")[0].m_position).Run("drop coins");
            var kept = Proxies();

            world.Run("player 0 0", "wait 6", "player 1000 1000", "days 2", "wait 6");
            // The sorted uid lists must match, so every proxy survived, even though the log still
            // reports other zones reset.
            Assert.Equal(kept.Values.Select(p => p.m_uid).OrderBy(id => id.ID), Proxies().Values.Select(p => p.m_uid).OrderBy(id => id.ID));
            Assert.Matches("[1-9][0-9]* zone\\(s\\) reset", world.Logged("Regrowth pass"));
        }

        [Fact]
        public void WhatTheModRemembersOfAWorldSurvivesARestart()
        {
            string folder;
            Dictionary<Vector2s, Vector3> turns;
            using (var first = new World())
            {
                folder = first.Folder;
                first.Run("player 0 0", "set CopperDeposits.RaiseMeters 2", "set General.RegrowDays 1", "wait 6");
                turns = Proxies().ToDictionary(p => p.Key, p => p.Value.m_rotation);
            }
            using (var second = new World(folder: folder))
            {
                second.Run("set CopperDeposits.RaiseMeters 3");
                // The first run stored a 2 m raise, so asking for 3 m moves deposits only by the 1
                // m difference.
                Assert.Contains("moved by 1 m", second.Logged("Copper deposits: 3 m higher"));
                // Zone times from the first run make the zones due; the kept rotations wait for the next run.
                second.Run("player 1000 1000", "days 2", "wait 6");
                Assert.Empty(Proxies());
            }
            using var third = new World(folder: folder);
            third.Run("player 0 0");
            // The third run must place each location with the rotation recorded in the first run.
            Assert.All(turns, pair => Assert.True(pair.Value == Proxies()[pair.Key].m_rotation));
        }
    }
}
