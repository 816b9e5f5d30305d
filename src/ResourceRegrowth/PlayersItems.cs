/*
 * Decides from a ZDO's stored byte arrays whether items should be treated as player-held:
 * InContainer parses the container bytes through TryRead and checks each item's m_pickedUp flag,
 * while Carried inspects the dropped-item bytes directly. Both lean toward the player-held answer
 * when the data can't be parsed.
 */
using System.Collections.Generic;
using System.Linq;

namespace ResourceRegrowth
{
    internal static class PlayersItems
    {
        /// Does the ZDO's item container have any items *not* in the ground?
        ///
        /// That can mean the items were placed in the container or maybe given to it through
        /// a command (e.g. /additem). Or it might mean the container was destroyed without
        /// being looted, which generates a drop, but the drop ends up retaining the contents.
        ///
        /// :return: False if all the items were lost.
        /// Also returns true in case all items are within the container but we couldn't tell.
        public static bool InContainer(ZDO zdo)
        {
            List<ItemDrop.ItemData> items;
            if (TryRead(zdo, out items))
            {
                // An empty list, including when the ZDO has no item bytes at all, gives false, so
                // the container counts as holding nothing of the players'.
                return items.Any(item => item.m_pickedUp);
            }
            else
            {
                // If we can't read the container data. err on the side the items being in
                // the container so it doesn't messie up player placements.
                return true;
            }
        }

        /// Read the ZDO container data.
        ///
        /// :return: True if the read succeeded.
        public static bool TryRead(ZDO zdo, out List<ItemDrop.ItemData> items)
        {
            items = new List<ItemDrop.ItemData>();

            // A missing array counts as a successful read with an empty list, not as a failure.
            var bytes = zdo.GetByteArray(ZDOVars.s_items);
            if (bytes == null)
            {
                // No items in ZDO, not in container.
                return true;
            }

            try
            {
                // A throwaway 16 by 16 inventory only serves to parse the bytes and is never kept.
                var inventory = new Inventory("regrowth", null, 16, 16);
                inventory.Load(new ZPackage(bytes));
                items = inventory.GetAllItems();
                return true;
            }
            catch (System.Exception)
            {
                // Any parse error leaves items as the empty list and makes InContainer return
                // true.
                return false;
            }
        }

        /// Is the drop item being carried on someone's back?
        ///
        /// Item might also be dropped elsewhere, or in someone's inventory.
        public static bool Carried(ZDO zdo)
        {
            var bytes = zdo.GetByteArray(ZDOVars.s_itemData);
            if (bytes == null)
            {
                return false;
            }

            const byte magicNumber = 109;
            // Data that is too short or has an unexpected first byte counts as carried, so the
            // item is left alone; the length check also keeps bytes[8] in range.
            if (bytes.Length < 9 || bytes[0] != magicNumber)
            {
                return true;
            }

            // Parse the item data of the dropped item to see whether or not it has been marked
            //  as "instantiated" as this method is only relevant to instantiated items.
            return (bytes[8] & 1) != 0;
        }
    }
}
