/*
 * Plain data types stored in the JSON files. One maps a shard count to a number of allowed raid
 * parties; the other holds an opted-out player's Steam id and the time the opt-out lasts until.
 */
using System;
using Unity.Entities;

namespace CrimsonRaidGuard.Structs
{
    public struct ShardHandicap
    {
        public int ShardsOwned { get; set; }
        public int AllowedRaidParties { get; set; }
        public ShardHandicap(int shardsOwned, int allowedRaidParties)
        {
            ShardsOwned = shardsOwned;
            AllowedRaidParties = allowedRaidParties;
        }
    }
    public class OptedOut
    {
        public ulong Steamid { get; set; }
        public DateTime Until { get; set; }
        public OptedOut(ulong steamid, DateTime until)
        {
            Steamid = steamid;
            Until = until;
        }
    }
}
