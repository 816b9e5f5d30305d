using System.Linq;
using UnityEngine;

namespace ResourceRegrowth
{
    /// <summary>
    /// Checks whether items have been handled by a player.
    /// </summary>
    internal static class PlayersItems
    {
        /// <summary>
        /// Missing inventory data counts as untouched, while data that fails to load counts as
        /// handled.
        /// </summary>
        public static bool InContainer(ZDO zdo)
        {
            byte[] data = zdo.GetByteArray(ZDOVars.s_items);
            if (data == null)
                return false;

            try
            {
                // A 16 by 16 scratch inventory is used only to parse the stored items.
                Inventory inventory = new Inventory("regrowth", null, 16, 16);
                inventory.Load(new ZPackage(data));
                return inventory.GetAllItems().Any(item => item.m_pickedUp);
            }
            catch (System.Exception) { return true; }
        }

        /// <summary>
        /// Reads the picked-up flag from the item data; data that cannot be
        /// read counts as carried.
        /// </summary>
        public static bool Carried(ZDO zdo)
        {
            byte[] data = zdo.GetByteArray(ZDOVars.s_itemData);
            if (data == null)
                return false;
            // Data shorter than nine bytes, or with any other first byte, counts as carried;
            // otherwise bit 0 of the ninth byte is the flag.
            if (data.Length < 9 || data[0] != 109)
                return true;
            return (data[8] & 1) != 0;
        }
    }
}
