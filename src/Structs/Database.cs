/*
 * Loads the JSON data that the raid rules read: the shard handicap table from the plugin's config
 * folder, and the opted-out players from VAMP's wipe data folder. Both are static lists filled by
 * the constructor, which the plugin runs once the core is loaded. SaveOptedOut writes the opt-out
 * list back only when persistence is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using VAMP.Attributes;
using VAMP.Utilities;
using static CrimsonRaidGuard.Structs.Settings;

namespace CrimsonRaidGuard.Structs
{
    public class Database
    {
        /// <summary>
        /// The attribute refers to the LoadHandicaps method by its name, as a string.
        /// </summary>
        [FileReload("LoadHandicaps")]
        public static String ShardHandicapFile = Path.Combine(Plugin.ConfigFiles, "shard_handicaps.json");
        public static String OptOutFile = Path.Combine(VAMP.FilePaths.WipeData, "craidguard_optedout.json");

        public static List<ShardHandicap> ShardHandicaps;
        public static List<OptedOut> OptedOut;
        public Database()
        {
            LoadHandicaps();
            LoadOptedOut();
        }

        /// <summary>
        /// An unreadable file is logged and replaced in memory by an empty list, but it stays on
        /// disk until the next save. A missing file starts empty and is written only if persistence
        /// is on.
        /// </summary>
        private static void LoadOptedOut()
        {
            if (File.Exists(OptOutFile))
            {
                try { OptedOut = JsonSerializer.Deserialize<List<OptedOut>>(File.ReadAllText(OptOutFile)); }
                catch
                {
                    Plugin.LogInstance.LogError($"Error loading {OptOutFile}, please verify your json file.");
                    OptedOut = new List<OptedOut>();
                }
            }
            else
            {
                OptedOut = new List<OptedOut>();
                SaveOptedOut();
            }
        }

        public static void SaveOptedOut()
        {
            if (!OptOutPersistance.Value)
            {
                return;
            }
            File.WriteAllText(OptOutFile, JsonSerializer.Serialize(OptedOut));
        }

        private static void LoadHandicaps()
        {
            // A file that fails to parse gives one raid party for every shard count from 0 to 5
            // and is left as it is. A missing file gets the default table, where 0 to 5 shards
            // allow 1, 2, 3, 4, 5 and 128 parties, and that table is written out with an
            // explanatory note.
            if (File.Exists(ShardHandicapFile))
            {
                try
                {
                    ShardHandicaps = JsonSerializer.Deserialize<List<ShardHandicap>>(File.ReadAllText(ShardHandicapFile), VAMP.Utilities.JsonUtil.PrettyJsonOptions);
                }
                catch
                {
                    ShardHandicaps = new List<ShardHandicap>{
                        new ShardHandicap(0, 1),
                        new ShardHandicap(1, 1),
                        new ShardHandicap(2, 1),
                        new ShardHandicap(3, 1),
                        new ShardHandicap(4, 1),
                        new ShardHandicap(5, 1)
                    };
                    Plugin.LogInstance.LogError($"Error loading shard_handicaps.json, please verify your json file. Setting all Shard Handicaps to 1.");
                }
            }

            else
            {
                ShardHandicaps = new List<ShardHandicap>{
                    new ShardHandicap(0, 1),
                    new ShardHandicap(1, 2),
                    new ShardHandicap(2, 3),
                    new ShardHandicap(3, 4),
                    new ShardHandicap(4, 5),
                    new ShardHandicap(5, 128),
                };

                string readMe = "Shard Handicap allows multiple attacking raid parties to siege a castle based on " + Environment.NewLine +
                    "the number of shards owned by the attacker." + Environment.NewLine +
                    "For example with default settings if you own 2 shards than up to 3 raid parties can attack the castle." + Environment.NewLine +
                    "Note: Saved changes will immediately take effect for new raids, but will not affect existing raids. No server restart is required.";
                File.WriteAllText(ShardHandicapFile, VAMP.Utilities.JsonUtil.SerializeWithComments(ShardHandicaps, readMe, VAMP.Utilities.JsonUtil.PrettyJsonOptions));
            }
        }
    }
}
