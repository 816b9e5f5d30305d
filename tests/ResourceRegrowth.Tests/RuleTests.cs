/*
 * Unit tests for the rule helpers, run on ZDOs made in memory: rotation snapping, rounding of keys
 * and saved angles, reading room records, support checks, and how unreadable item data is judged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ResourceRegrowth.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Reuses a ZDO manager left by a test world, or builds a bare one; each call gives a fresh
        /// ZDO at the origin.
        /// </summary>
        private static ZDO Zdo() => (ZDOMan.instance ?? new ZDOMan()).CreateNewZDO(Vector3.zero, 1);

        [Fact]
        public void PlacedRotationSnapsOnlyANearlyWholeLevelStep()
        {
            ZDO proxy = Zdo();
            // A yaw of 44.6 comes back as 45 while 40 is kept, and a 5 degree tilt about x
            // survives.
            proxy.SetRotation(Quaternion.Euler(0f, 44.6f, 0f));
            Assert.Equal(45f, LocationObjects.PlacedRotation(proxy).eulerAngles.y, 3);
            proxy.SetRotation(Quaternion.Euler(0f, 40f, 0f));
            Assert.Equal(40f, LocationObjects.PlacedRotation(proxy).eulerAngles.y, 3);
            proxy.SetRotation(Quaternion.Euler(5f, 45f, 0f));
            Assert.Equal(5f, LocationObjects.PlacedRotation(proxy).eulerAngles.x, 3);
        }

        [Fact]
        public void KeysAndSavedAnglesRoundAsTheGameDoes()
        {
            // The space becomes an underscore and each coordinate gets one decimal: 12.34 gives
            // 12.3, 5 gives 5.0, -7.06 gives -7.1.
            Assert.Equal("LocationObject:Rock_4:12.3:5.0:-7.1", LocationObjects.Key("Rock 4", new Vector3(12.34f, 5f, -7.06f)));
            // Yaw 45.7 drops to 45.5, and the small tilts 0.3 and 359.6 fall to 0, while a tilt of
            // 10 on the next line is kept.
            Assert.True(OreReach.Saved(new Vector3(0.3f, 45.7f, 359.6f)) == new Vector3(0f, 45.5f, 0f));
            Assert.True(OreReach.Saved(new Vector3(10f, 45.7f, 0f)) == new Vector3(10f, 45.5f, 0f));
            // Sorted, the lengths are 1, 2, 4, 7; the median printed is the element at index count
            // / 2, which is 4.
            Assert.Equal(" by 1.0–7.0 m, median 4.0", OreDeposits.Spread(new List<float> { 7, 1, 4, 2 }));
        }

        [Fact]
        public void RoomDataIsReadInOrderAndShortDataThrows()
        {
            var data = new MemoryStream();
            using (var w = new BinaryWriter(data))
            {
                // The reader expects a room count, then for each room a prefab int, three position
                // floats and three Euler angles in degrees.
                w.Write(1);
                w.Write(77);
                foreach (float f in new[] { 1f, 2f, 3f, 0f, 90f, 0f }) w.Write(f);
            }
            byte[] bytes = data.ToArray();
            var (prefab, position, rotation) = LocationObjects.ReadRooms(bytes).Single();
            Assert.Equal(77, prefab);
            Assert.True(position == new Vector3(1f, 2f, 3f));
            Assert.Equal(90f, rotation.eulerAngles.y, 3);
            // Dropping the last byte leaves the final angle incomplete, so reading throws.
            Assert.Throws<EndOfStreamException>(() => LocationObjects.ReadRooms(bytes.Take(bytes.Length - 1).ToArray()));
        }

        [Fact]
        public void ASlotStandsWhileOneOfItsSupportsIsWhereItWas()
        {
            ZDO floor = Zdo();
            floor.SetPrefab(5);
            floor.SetPosition(new Vector3(3f, 1f, 3f));
            var pieces = new Dictionary<Vector2s, List<ZDO>> { [floor.GetSector()] = new List<ZDO> { floor } };
            var slot = new LocationObjects.Slot { supports = new List<(int, Vector3)> { (5, new Vector3(3.2f, 1f, 3f)) } };
            Assert.True(LocationObjects.Supported(slot, pieces));
            // The support point was 0.2 m from the floor and is now 0.8 m away, while the floor
            // stays in the list under its old sector.
            floor.SetPosition(new Vector3(4f, 1f, 3f));
            Assert.False(LocationObjects.Supported(slot, pieces));
            Assert.True(LocationObjects.Supported(new LocationObjects.Slot(), pieces));
        }

        [Fact]
        public void PlayersItemsLeanToHeldWhenTheDataCannotBeRead()
        {
            ZDO chest = Zdo();
            Assert.False(PlayersItems.InContainer(chest));
            var inventory = new Inventory("chest", null, 4, 2);
            inventory.AddItem(new ItemDrop.ItemData { m_name = "coins" });
            var package = new ZPackage();
            inventory.Save(package);
            chest.Set(ZDOVars.s_items, package.GetArray());
            Assert.False(PlayersItems.InContainer(chest));
            // Bytes that do not parse as a saved inventory count as players' items; the drop below
            // does the same.
            chest.Set(ZDOVars.s_items, new byte[] { 9, 0, 0, 0, 1 });
            Assert.True(PlayersItems.InContainer(chest));

            ZDO drop = Zdo();
            Assert.False(PlayersItems.Carried(drop));
            drop.Set(ZDOVars.s_itemData, ItemDrop.Save(new ItemDrop.ItemData { m_name = "coins" }));
            Assert.False(PlayersItems.Carried(drop));
            drop.Set(ZDOVars.s_itemData, new byte[] { 109, 1, 0 });
            Assert.True(PlayersItems.Carried(drop));
            drop.Set(ZDOVars.s_itemData, new byte[] { 108, 0, 0, 0, 0, 0, 0, 0, 0 });
            Assert.True(PlayersItems.Carried(drop));
        }
    }
}
