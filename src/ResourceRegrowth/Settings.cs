/*
 * The mod's settings, bound into its config file under the sections its log lines name. The
 * defaults change nothing in a world until the user sets them.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ResourceRegrowth
{
    /// <summary>
    /// RegrowthPlugin compares the entry named in SettingChanged with these fields by reference to
    /// decide what to rebuild, so each field must keep the entry Bind returned.
    /// </summary>
    internal sealed class Settings
    {
        public readonly ConfigEntry<bool> DryRun;
        public readonly ConfigEntry<float> RegrowDays;
        public readonly ConfigEntry<float> CopperRaiseMeters;
        public readonly ConfigEntry<float> CopperOverDeepestHole;
        public readonly ConfigEntry<float> CopperFollowSlope;
        public readonly ConfigEntry<float> SilverOverDeepestHole;
        public readonly ConfigEntry<float> SilverFollowSlope;
        public readonly ConfigEntry<float> SilverUnderGround;
        public readonly ConfigEntry<string> Prefabs;
        public readonly ConfigEntry<string> Locations;
        public readonly ConfigEntry<string> Exclude;

        public Settings(ConfigFile config)
        {
            // Each Bind reads the value saved under its section and key when the config file has
            // one, and otherwise keeps the default given here.
            DryRun = config.Bind("General", "DryRun", false,
                "true: everything only says in the log what it would do, and nothing in the world is changed.");
            // The default of -1 turns regrowth off, because Regrowth.Pass then treats no zone as
            // due. Example: 2 days with a day length of 1800 seconds needs 3600 seconds of world
            // time without the zone loaded.
            RegrowDays = config.Bind("General", "RegrowDays", -1f,
                "Game days a zone must go without a player before what its locations placed is put back, or before it is reset when it holds none of the players' things. Negative: never.");
            // No acceptable-value range is passed to Bind, so the file can hold values outside the
            // ranges these texts name.
            CopperRaiseMeters = config.Bind("CopperDeposits", "RaiseMeters", 0f,
                "Metres copper deposits stand higher than the game puts them, 0 to 8: new ones through their ground offset, those already in the world by the change since last time (except near a player's building).");
            CopperOverDeepestHole = config.Bind("CopperDeposits", "OverDeepestHole", -1f,
                "Metres every piece of a copper deposit must reach over the deepest hole that can be dug under it, 0 or more; deposits are raised as much as that needs. Negative: off, and deposits moved before are set back.");
            CopperFollowSlope = config.Bind("CopperDeposits", "FollowSlope", 0f,
                "Most degrees a copper deposit is tilted to the ground's slope where that puts more of it in reach, 0 to 45. 0: never tilted.");
            SilverOverDeepestHole = config.Bind("SilverVeins", "OverDeepestHole", -1f,
                "Metres every piece of a silver vein must reach over the deepest hole that can be dug under it, 0 or more. Negative: off, and veins moved before are set back.");
            SilverFollowSlope = config.Bind("SilverVeins", "FollowSlope", 0f,
                "Most degrees a silver vein is tilted to the ground's slope where that leaves fewer pieces out of reach, 0 to 45. 0: never tilted.");
            // Unlike the other numeric settings, whose defaults are 0 or a negative value meaning
            // off, this one defaults to 1 metre.
            SilverUnderGround = config.Bind("SilverVeins", "UnderGround", 1f,
                "Metres a silver vein stays under the ground however much it would need to be raised, 0 to 4.");
            // The empty default makes Names split it into one empty string and drop it, so nothing
            // is listed. " a, ,b" gives a and b.
            Prefabs = config.Bind("LocationObjects", "Prefabs", "",
                "Comma-separated prefab names: where locations and dungeon rooms placed one, it is put back once its zone has been left alone for RegrowDays.");
            // The names reach LocationObjects just as Names trims them; the * is matched there,
            // not here.
            Locations = config.Bind("LocationObjects", "Locations", "",
                "Comma-separated location names, * for any text: in these, every breakable object the location placed is put back too.");
            // Changing Prefabs, Locations or Exclude makes RegrowthPlugin build a new
            // LocationObjects from all three lists.
            Exclude = config.Bind("LocationObjects", "Exclude", "",
                "Comma-separated prefab names never put back in the listed locations.");
        }

        /// <summary>The names in a comma-separated list, trimmed, empty ones left out.</summary>
        public static IEnumerable<string> Names(ConfigEntry<string> list) =>
            list.Value.Split(',').Select(name => name.Trim()).Where(name => name.Length > 0);
    }
}
