/*
 * Checks which objects inside generated locations the mod puts back once the regrow time has
 * passed. Each test builds a World, runs scripted commands in order, and acts near a location
 * through world.Player(position). It then leaves with LeaveForDays and asserts prefab counts near
 * the location and text in the "Regrowth pass" log line. Settings are changed with "set" commands
 * naming a section and key, such as LocationObjects.Prefabs and General.RegrowDays. The last test
 * disposes one World and opens another on the same folder.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ResourceRegrowth.Tests
{
    public class LocationTests
    {
        /// <summary>The player leaves for long enough; each zone near the start keeps its time from a pass.</summary>
        private static void LeaveForDays(World world) =>
            world.Run("player 0 0", "wait 6", "player 1000 1000", "days 2", "wait 6");

        [Fact]
        public void MissingWantedObjectsArePutBackUnlessTheirSupportIsGoneOrRemainsLie()
        {
            using var world = new World();
            // RegrowDays 1 sets a one-day period, which the "days 2" inside LeaveForDays goes
            // past.
            world.Run("player 0 0", "set LocationObjects.Prefabs statue,lantern,urn", "set General.RegrowDays 1");
            var ruins = World.Locations("Ruin");
            Vector3 first = ruins[0].m_position, second = ruins[1].m_position, crypt = World.Locations("Crypt")[0].m_position;
            // Counted before anything is taken, so the later assert can expect the same number
            // back.
            int urns = World.Near("urn", crypt, 40f).Count;
            // At the first ruin the statue and statue_broken are both taken, as well as a lantern.
            // The asserts expect only the statue back there, and nothing at the second ruin, where
            // statue_broken is left.
            world.Player(first).Run("take statue", "take statue_broken", "take wood_floor", "take lantern", "build wood_floor");
            world.Player(second).Run("take statue", "build wood_floor");
            world.Player(crypt).Run("take urn 40", "build wood_floor");

            LeaveForDays(world);
            Assert.Single(World.Near("statue", first));
            Assert.Empty(World.Near("lantern", first));
            Assert.Empty(World.Near("statue", second));
            Assert.Equal(urns, World.Near("urn", crypt, 40f).Count);
            // The expected count is one statue plus every urn, over the three places where things
            // were taken. For example, with 5 urns the line must read "6 object(s) put back in 3
            // zone(s)".
            Assert.Contains($"{1 + urns} object(s) put back in 3 zone(s)", world.Logged("Regrowth pass"));
        }

        [Fact]
        public void AnObjectThatSnapsToTheGroundIsPutBackOnce()
        {
            using var world = new World();
            world.Run("player 0 0", "set LocationObjects.Prefabs statue", "set General.RegrowDays 1");
            Vector3 ruin = World.Locations("Ruin")[0].m_position;
            world.Player(ruin).Run("take statue", "take statue_broken", "build wood_floor");

            LeaveForDays(world);
            // A second leave-and-return must not add another statue, which Assert.Single checks.
            LeaveForDays(world);
            Assert.Single(World.Near("statue", ruin));
        }

        [Fact]
        public void ADueZoneIsPutBackInThePassThatLearnsAPlaceElsewhere()
        {
            // With seed 42 the southmost location, a ruin, lies four zones from the northmost.
            using var world = new World();
            world.Run("set LocationObjects.Prefabs statue", "set General.RegrowDays 1");
            // Ascending z puts the southmost location first and the northmost last.
            var all = ZoneSystem.instance.m_locationInstances.Values.OrderBy(l => l.m_position.z).ToList();
            // beyond lies 64 m past the location with the largest z.
            Vector3 ruin = all[0].m_position, beyond = all[^1].m_position + new Vector3(0f, 0f, 64f);
            world.Player(ruin).Run("take statue", "take statue_broken", "build wood_floor", "wait 6");

            // The player only stands at beyond, so the statue must come back in the pass run from
            // there. That pass must also report one layout read.
            world.Player(beyond).Run("days 2", "wait 6");
            Assert.Single(World.Near("statue", ruin));
            Assert.Contains("1 layout(s) read now", world.Logged("Regrowth pass"));
        }

        [Fact]
        public void ListedLocationsPutBackTheirBreakablesButNotExcludedOnes()
        {
            using var world = new World();
            // Ru* selects locations by name pattern, and boulder is excluded, so only the chest
            // should return.
            world.Run("player 0 0", "set LocationObjects.Locations Ru*", "set LocationObjects.Exclude boulder", "set General.RegrowDays 1");
            Vector3 ruin = World.Locations("Ruin")[0].m_position;
            world.Player(ruin).Run("take chest", "take boulder", "build wood_floor");

            LeaveForDays(world);
            Assert.Single(World.Near("chest", ruin));
            Assert.Empty(World.Near("boulder", ruin));
        }

        [Fact]
        public void DoorsGeneratorsPlacedArePutBack()
        {
            using var world = new World();
            world.Run("player 0 0", "set LocationObjects.Prefabs crypt_door", "set General.RegrowDays 1", "wait 6");
            Vector3 crypt = World.Locations("Crypt")[0].m_position;
            // Positions are taken after "wait 6", so each restored door can be matched to an old
            // spot within 0.01 m below.
            var doors = World.Near("crypt_door", crypt, 40f).Select(d => d.GetPosition()).ToList();
            world.Player(crypt).Run("take crypt_door 40", "build wood_floor");

            LeaveForDays(world);
            Assert.Equal(doors.Count, World.Near("crypt_door", crypt, 40f).Count);
            Assert.All(doors, at => Assert.Contains(World.All("crypt_door"), d => (d.GetPosition() - at).magnitude < 0.01f));
        }

        [Fact]
        public void NothingIsPutBackTwiceByAPassThatReadsLayoutsFirst()
        {
            string folder;
            Vector3 ruin;
            using (var first = new World())
            {
                folder = first.Folder;
                first.Run("player 0 0", "set LocationObjects.Prefabs statue", "set General.RegrowDays 1");
                ruin = World.Locations("Ruin")[0].m_position;
                // Nothing is taken here, so the statue still stands and the reopened world must
                // not add a copy.
                first.Player(ruin).Run("build wood_floor", "player 0 0", "wait 6", "player 1000 1000");
            }
            // The first pass after a restart reads the layouts while the zone is already due.
            using var world = new World(folder: folder);
            world.Run("days 2", "wait 6");
            Assert.Single(World.Near("statue", ruin));
        }
    }
}
