using System.Collections;
using CrimsonRaidGuard.Structs;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Unity.Entities;
using UnityEngine;
using VAMP;
using VAMP.Data;
using VAMP.Models;
using VAMP.Services;
using VAMP.Utilities;
using static CrimsonRaidGuard.Structs.Settings;

namespace CrimsonRaidGuard.Services;

/// <summary>
/// The running raids, keyed by castle heart. Every team is a list of user entities.
/// </summary>
public static class RaidService
{
    public class Raid
    {
        public ActiveList Defenders;
        public List<ActiveList> Raiders = new List<ActiveList>();
        public int AllowedRaidParties;
        public Coroutine Timer;
        public IEnumerable<ActiveList> Teams => Raiders.Prepend(Defenders);
    }

    public static Dictionary<Entity, Raid> Participants = new Dictionary<Entity, Raid>();

    /// <summary>
    /// Holds one deadline per golem buff entity.
    /// </summary>
    private static Dictionary<Entity, DateTime> ProtectedRaidGolems = new Dictionary<Entity, DateTime>();

    public static bool IsRaidActive(Entity castleHeart) => Participants.ContainsKey(castleHeart);

    public static bool IsInRaidCheck(Entity user) => RaidOf(user) != Entity.Null;

    public static bool IsInRaidCheck(Entity user, Entity castleHeart) =>
        Participants.TryGetValue(castleHeart, out var raid) && raid.Teams.Any(team => team.Contains(user));

    /// <summary>
    /// The heart of the raid the user is in, or Entity.Null.
    /// </summary>
    private static Entity RaidOf(Entity user) => Participants.Keys.FirstOrDefault(heart => IsInRaidCheck(user, heart));

    public static bool GetActiveTeam(Entity user, out List<Entity> team)
    {
        team = Participants.Values.SelectMany(raid => raid.Teams).FirstOrDefault(t => t.Contains(user))?.Entities;
        return team != null;
    }

    /// <summary>
    /// Either side of the raid may be named. The attackers are all raider parties together.
    /// </summary>
    public static bool GetBothTeams(Entity user, out List<Entity> defenders, out List<Entity> attackers)
    {
        defenders = null;
        attackers = null;
        if (!Participants.TryGetValue(RaidOf(user), out var raid)) return false;
        defenders = raid.Defenders.Entities;
        attackers = raid.Raiders.SelectMany(party => party.Entities).ToList();
        return true;
    }

    /// <summary>
    /// The user entities of the user's clan, or the user alone without one.
    /// </summary>
    public static List<Entity> GetEntities(Entity user)
    {
        var clan = user.Read<User>().ClanEntity._Entity;
        if (!clan.Exists()) return new List<Entity> { user };
        var members = new List<Entity>();
        foreach (var member in clan.ReadBuffer<SyncToUserBuffer>())
        {
            members.Add(member.UserEntity);
        }
        return members;
    }

    /// <summary>
    /// The owner's clan defends and the attacker's clan raids, each list founded by that user.
    /// The shard handicap is fixed for the raid here. The raid's timer then runs once a second
    /// until the raid ends.
    /// </summary>
    public static void StartRaid(Entity castleHeart, Entity owner, Entity attacker)
    {
        var raid = new Raid { Defenders = NewTeam(owner), AllowedRaidParties = AllowedRaidParties(castleHeart) };
        raid.Raiders.Add(NewTeam(attacker));
        Participants[castleHeart] = raid;
        raid.Timer = Core.StartCoroutine(RaidTimer(castleHeart));
        Logger.Log($"Raid started on {Name(owner)}'s castle by {Name(attacker)}. Defenders: {raid.Defenders}. Raiders: {raid.Raiders[0]}.");
    }

    private static ActiveList NewTeam(Entity founder)
    {
        var team = new ActiveList(founder, Core.EntityManager);
        team.Add(founder, Core.EntityManager);
        foreach (var member in GetEntities(founder))
        {
            team.Add(member, Core.EntityManager);
        }
        return team;
    }

    public static void CancelRaid(Entity castleHeart)
    {
        if (!Participants.Remove(castleHeart, out var raid)) return;
        Core.StopCoroutine(raid.Timer);
        Logger.Log($"Raid on {Name(Owner(castleHeart))}'s castle ended.");
    }

    public static void RemoveUserFromActiveRaids(Entity user)
    {
        foreach (var team in Participants.Values.SelectMany(raid => raid.Teams))
        {
            team.Remove(user);
        }
    }

    /// <summary>
    /// A user already in the raid stays. One whose clan or ally has a raider party joins it. Else a
    /// new party is founded only while shard handicaps allow more parties against the defenders'
    /// shards at the raid's start. Returns whether the user is in the raid afterwards.
    /// </summary>
    public static bool TryAddNewRaiderParty(Entity castleHeart, Entity user)
    {
        if (!Participants.TryGetValue(castleHeart, out var raid)) return false;
        if (IsInRaidCheck(user, castleHeart)) return true;

        var party = raid.Raiders.FirstOrDefault(p => IsClanOrAlly(p.PrimaryClan, user));
        if (party != null)
        {
            party.Add(user, Core.EntityManager);
        }
        else if (ShardHandicaps.Value && raid.Raiders.Count < raid.AllowedRaidParties)
        {
            raid.Raiders.Add(NewTeam(user));
        }

        if (!IsInRaidCheck(user, castleHeart)) return false;
        Logger.Log($"{Name(user)} joined the raid on {Name(Owner(castleHeart))}'s castle as a raider.");
        return true;
    }

    /// <summary>
    /// The entry with the highest ShardsOwned not above the soul shards that the defending clan holds.
    /// </summary>
    private static int AllowedRaidParties(Entity castleHeart)
    {
        int shards = 0;
        foreach (var member in GetEntities(Owner(castleHeart)))
        {
            foreach (var item in member.Read<User>().LocalCharacter._Entity.ReadBuffer<InventoryBuffer>())
            {
                if (item.ItemType == Prefabs.Item_SoulShard) shards += item.Amount;
            }
        }
        return Database.ShardHandicaps.Where(h => h.ShardsOwned <= shards).OrderByDescending(h => h.ShardsOwned)
            .Select(h => h.AllowedRaidParties).FirstOrDefault();
    }

    /// <summary>
    /// False when both are in the same raid or neither is in one. An outsider hitting a participant is
    /// a third party, unless the hit joins them to the raid or the participant is off a plot that
    /// gives no protection. A participant cannot hurt an outsider, unless the outsider burns and
    /// KillBurned is on.
    /// </summary>
    public static bool ThirdPartyCheck(Entity target, Entity source, out bool isThirdParty)
    {
        isThirdParty = false;
        var targetRaid = RaidOf(target);
        if (targetRaid == RaidOf(source)) return false;

        if (targetRaid != Entity.Null)
        {
            bool onPlot = IsOnPlot(target, targetRaid);
            if (OnDamageJoining.Value && Participants[targetRaid].Defenders.Contains(target)
                && (!DefenderPlotRequired.Value || onPlot) && TryAddNewRaiderParty(targetRaid, source))
            {
                return false;
            }
            if (!onPlot && !ProtectionOffPlot.Value) return false;
            isThirdParty = true;
            return true;
        }

        var targetCharacter = target.Read<User>().LocalCharacter._Entity;
        return !(targetCharacter.HasBuff(Prefabs.Debuff_Burn) && KillBurned.Value);
    }

    /// <summary>
    /// With BurnThirdParties on, the character burns and cannot heal. Kill takes its health to 0.
    /// </summary>
    public static void ApplyDebuff(Entity character, Entity user, bool sendMessage, string message, bool kill = false)
    {
        if (sendMessage)
        {
            ChatUtil.SystemSendUser(user.Read<User>(), message);
        }
        if (BurnThirdParties.Value)
        {
            foreach (var debuff in new[] { Prefabs.Debuff_Burn, Prefabs.Debuff_AntiHeal })
            {
                if (!character.HasBuff(debuff)) Core.ServerGameManager.AddBuff(character, debuff);
            }
        }
        if (kill)
        {
            Core.EntityManager.CreateEntity().Write(new StatChangeEvent
            {
                StatType = StatType.Health,
                Change = -character.Read<Health>().Value,
                Entity = character,
            });
        }
    }

    /// <summary>
    /// Sets the golem's deadline to now plus seconds on every call.
    /// </summary>
    public static void ProtectRaidGolem(Entity user, Entity golemBuff, int seconds)
    {
        ProtectedRaidGolems[golemBuff] = DateTime.Now.AddSeconds(seconds);
    }

    public static bool IsRaidGolemProtected(Entity golemBuff) =>
        ProtectedRaidGolems.TryGetValue(golemBuff, out var until) && until.CompareTo(DateTime.Now) > 0;

    /// <summary>
    /// Once a second while RaidGuard is on: players on the plot join or are treated as intruders,
    /// participants off the plot leave unless LockParticipants is on, and the raid ends once no
    /// raider is on the plot.
    /// </summary>
    private static IEnumerator RaidTimer(Entity castleHeart)
    {
        while (true)
        {
            yield return new WaitForSeconds(1);
            if (!Participants.TryGetValue(castleHeart, out var raid)) yield break;
            if (!RaidGuard.Value) continue;

            foreach (var player in PlayerService.GetOnlinePlayers())
            {
                bool onPlot = IsOnPlot(player.User, castleHeart);
                bool inRaid = IsInRaidCheck(player.User, castleHeart);
                if (onPlot && !inRaid)
                {
                    JoinOrIntrude(castleHeart, raid, player);
                }
                else if (!onPlot && inRaid && !LockParticipants.Value)
                {
                    foreach (var team in raid.Teams) team.Remove(player.User);
                }
            }

            if (!raid.Raiders.Any(party => party.Entities.Any(user => user.Read<User>().IsConnected && IsOnPlot(user, castleHeart))))
            {
                CancelRaid(castleHeart);
            }
        }
    }

    private static void JoinOrIntrude(Entity castleHeart, Raid raid, Player player)
    {
        if (OnPlotJoining.Value)
        {
            var team = raid.Teams.FirstOrDefault(t => IsClanOrAlly(t.PrimaryClan, player.User));
            if (team == null)
            {
                TryAddNewRaiderParty(castleHeart, player.User);
            }
            else if (team.Add(player.User, Core.EntityManager) == 1)
            {
                Logger.Log($"{Name(player.User)} joined the raid on {Name(Owner(castleHeart))}'s castle with {Name(team.Entities[0])}.");
            }
        }
        if (IsInRaidCheck(player.User, castleHeart)) return;

        var character = player.User.Read<User>().LocalCharacter._Entity;
        bool kill = AutoKillIntruders.Value && character.HasBuff(Prefabs.Debuff_Burn) && character.Read<Health>().Value <= 10;
        ApplyDebuff(character, player.User, true, "<color=#def>[RaidGuard]</color> You are intruding on an active raid!", kill);
    }

    private static bool IsOnPlot(Entity user, Entity castleHeart) =>
        EntityUtil.IsInBase(user.Read<User>().LocalCharacter._Entity, out var territory, out _, false)
        && territory.Read<CastleTerritory>().CastleHeart == castleHeart;

    /// <summary>
    /// "Allied" is the alliance plugin's answer, asked as AllianceGuard asks it.
    /// </summary>
    private static bool IsClanOrAlly(Entity clan, Entity user)
    {
        var userClan = user.Read<User>().ClanEntity._Entity;
        if (!clan.Exists() || !userClan.Exists()) return false;
        if (clan == userClan) return true;
        return (Plugin.AllianceAPI?.GetMethod("AreAllied")?.Invoke(null, new object[] { clan.Read<ClanTeam>().ClanGuid, userClan.Read<ClanTeam>().ClanGuid }) as bool?)
            .GetValueOrDefault();
    }

    private static Entity Owner(Entity castleHeart) => castleHeart.Read<UserOwner>().Owner._Entity;

    private static string Name(Entity user) => user.Read<User>().CharacterName.Value;
}
