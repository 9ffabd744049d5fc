// Stand-in for VAMP, the helper library that wraps the game for plugins: Core, events, file paths,
// the [FileReload] watcher, entity extensions, and the player, castle and clan look-ups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using VAMP.Attributes;
using VAMP.Models;
using VAMP.Utilities;

namespace VAMP
{
    public static class Core
    {
        public static bool hasInitialized;
        public static World Server { get; private set; }
        public static EntityManager EntityManager => Server.EntityManager;
        public static ServerGameManager ServerGameManager => new() { EntityManager = EntityManager };

        private static readonly List<Coroutine> coroutines = new();
        private static readonly List<(string File, MethodInfo Reload, DateTime Stamp)> watched = new();

        public static void Initialize(World world) => Server = world;

        /// <summary>
        /// Raises OnCoreLoaded, then watches the file of every [FileReload] field of the loaded plugins.
        /// </summary>
        public static void RaiseCoreLoaded()
        {
            hasInitialized = true;
            Events.RaiseCoreLoaded();
            var fields = IL2CPPChainloader.Instance.Plugins.Values.Select(p => p.Instance.GetType().Assembly).Distinct()
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<FileReloadAttribute>();
                if (attribute == null) continue;
                var file = (string)field.GetValue(null);
                var reload = field.DeclaringType.GetMethod(attribute.MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                watched.Add((file, reload, File.GetLastWriteTimeUtc(file)));
            }
        }

        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        public static void StopCoroutine(Coroutine coroutine) => coroutines.Remove(coroutine);

        /// <summary>One server tick: resumes the coroutines whose wait is over and reloads changed files.</summary>
        public static void Update()
        {
            foreach (var coroutine in coroutines.ToList())
                if (coroutines.Contains(coroutine) && DateTime.Now >= coroutine.WakeAt) Advance(coroutine);
            for (int i = 0; i < watched.Count; i++)
            {
                var stamp = File.GetLastWriteTimeUtc(watched[i].File);
                if (stamp == watched[i].Stamp) continue;
                watched[i] = (watched[i].File, watched[i].Reload, stamp);
                watched[i].Reload.Invoke(null, null);
            }
        }

        private static void Advance(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext())
            {
                coroutines.Remove(coroutine);
                return;
            }
            // WaitForSeconds is timed by the wall clock here, and any other yielded value, a
            // nested IEnumerator or Coroutine included, waits only until the next tick; Unity
            // counts scaled game time and waits for a nested routine to finish.
            coroutine.WakeAt = DateTime.Now.AddSeconds((coroutine.Routine.Current as WaitForSeconds)?.Seconds ?? 0);
        }
    }

    public static class Events
    {
        public static event Action OnCoreLoaded;
        internal static void RaiseCoreLoaded() => OnCoreLoaded?.Invoke();
    }

    public static class FilePaths
    {
        public static string WipeData { get; set; }
    }
}

namespace VAMP.Attributes
{
    /// <summary>Names the static method that reloads the file held by the marked static field.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class FileReloadAttribute : Attribute
    {
        public string MethodName { get; }
        public FileReloadAttribute(string methodName) => MethodName = methodName;
    }
}

namespace VAMP.Models
{
    public class Player
    {
        public Entity User;
        public bool IsOnline => User.Read<ProjectM.Network.User>().IsConnected;
    }
}

namespace VAMP.Utilities
{
    public static class ECSExtensions
    {
        public static T Read<T>(this Entity entity) => Core.EntityManager.GetComponentData<T>(entity);
        public static void Write<T>(this Entity entity, T value) => Core.EntityManager.SetComponentData(entity, value);
        public static bool Has<T>(this Entity entity) => Core.EntityManager.HasComponent<T>(entity);
        public static bool Exists(this Entity entity) => entity != Entity.Null && Core.EntityManager.Exists(entity);
        public static DynamicBuffer<T> ReadBuffer<T>(this Entity entity) => Core.EntityManager.GetBuffer<T>(entity);
        public static bool HasBuff(this Entity entity, PrefabGUID buff) => Core.ServerGameManager.TryGetBuff(entity, buff.ToIdentifier(), out _);

        public static bool TryGetComponent<T>(this Entity entity, out T value)
        {
            value = entity.Has<T>() ? entity.Read<T>() : default;
            return entity.Has<T>();
        }
    }

    public static class EntityUtil
    {
        /// <summary>
        /// True when the character stands on a castle territory, whose entity is given. With
        /// connectedOnly, a territory whose heart is not connected counts as none. The alignment is
        /// Friendly when the castle belongs to the character's user or to a user of its clan.
        /// </summary>
        public static bool IsInBase(Entity character, out Entity territory, out TerritoryAlignment alignment, bool connectedOnly)
        {
            territory = Entity.Null;
            alignment = TerritoryAlignment.None;
            if (!character.TryGetComponent(out Location location)) return false;
            foreach (var candidate in Core.EntityManager.CreateEntityQuery(typeof(CastleTerritory)).ToEntityArray(Allocator.Temp))
            {
                var heart = candidate.Read<CastleTerritory>().CastleHeart;
                if (candidate.Read<CastleTerritory>().Place != location.Place) continue;
                if (connectedOnly && !heart.Read<CastleHeart>().State.HasFlag(CastleHeartState.Connected)) continue;
                territory = candidate;
                var ownerEntity = heart.Read<UserOwner>().Owner._Entity;
                var owner = ownerEntity.Read<User>();
                var userEntity = character.Read<PlayerCharacter>().UserEntity;
                var clan = userEntity.Read<User>().ClanEntity._Entity;
                alignment = ownerEntity == userEntity || (clan != Entity.Null && owner.ClanEntity._Entity == clan)
                    ? TerritoryAlignment.Friendly : TerritoryAlignment.Enemy;
                return true;
            }
            return false;
        }
    }

    public static class ChatUtil
    {
        /// <summary>
        /// This stub prints the message to the console instead of sending it to the player in game
        /// chat.
        /// </summary>
        public static void SystemSendUser(User user, string message) => StandIn.Game.Print($"to {user.CharacterName}: {message}");
    }

    public static class JsonUtil
    {
        /// <summary>Indented; reads past the // comment header that SerializeWithComments writes.</summary>
        public static readonly JsonSerializerOptions PrettyJsonOptions = new()
        {
            WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
        };

        public static string SerializeWithComments<T>(T value, string comment, JsonSerializerOptions options) =>
            string.Concat(comment.Split('\n').Select(line => "// " + line.TrimEnd('\r') + Environment.NewLine))
            + JsonSerializer.Serialize(value, options);
    }
}

namespace VAMP.Services
{
    public static class PlayerService
    {
        private static IEnumerable<Player> All() =>
            Core.EntityManager.CreateEntityQuery(typeof(User)).ToEntityArray(Allocator.Temp).Select(u => new Player { User = u });

        public static List<Player> GetOnlinePlayers() => All().Where(p => p.IsOnline).ToList();

        public static bool TryFindBySteam(ulong platformId, out Player player)
        {
            player = All().FirstOrDefault(p => p.User.Read<User>().PlatformId == platformId);
            return player != null;
        }

        public static bool TryFindByName(string name, out Player player)
        {
            player = All().FirstOrDefault(p => p.User.Read<User>().CharacterName.Value.Equals(name, StringComparison.OrdinalIgnoreCase));
            return player != null;
        }
    }

    public static class CastleHeartService
    {
        public static bool TryGetByOwnerUser(User user, out Entity castleHeart)
        {
            castleHeart = Core.EntityManager.CreateEntityQuery(typeof(CastleHeart), typeof(UserOwner)).ToEntityArray(Allocator.Temp)
                .FirstOrDefault(h => h.Read<UserOwner>().Owner._Entity.Read<User>().PlatformId == user.PlatformId);
            return castleHeart != Entity.Null;
        }
    }

    public static class ClanService
    {
        public static bool IsClanLeader(User user) =>
            PlayerService.TryFindBySteam(user.PlatformId, out var player)
            && player.User.TryGetComponent(out ClanRole role) && role.Value == ClanRoleEnum.Leader;
    }
}

namespace VAMP.Data
{
    /// <summary>The prefab ids that the plugin and the stand-in world use; only the golem's is the game's own.</summary>
    public static class Prefabs
    {
        public static readonly PrefabGUID AB_Shapeshift_Golem_T02_Buff = new(914043867);
        public static readonly PrefabGUID TM_EH_Mines_ExplosiveBarrel_Placeable_T01 = new(1001);
        public static readonly PrefabGUID TM_EH_Mines_ExplosiveBarrel_Placeable_T02 = new(1002);
        public static readonly PrefabGUID EH_Mines_ExplosiveBarrel_ActivatedBuff_Standard_T01 = new(1011);
        public static readonly PrefabGUID EH_Mines_ExplosiveBarrel_ActivatedBuff_Standard_T02 = new(1012);
        public static readonly PrefabGUID AB_Interact_GetInside_Travel_Base = new(1021);
        public static readonly PrefabGUID AB_ExitCoffin_Travel_Phase_Base = new(1022);
        public static readonly PrefabGUID Debuff_Burn = new(1031);
        public static readonly PrefabGUID Debuff_AntiHeal = new(1032);
        public static readonly PrefabGUID Item_SoulShard = new(1041);
        public static readonly PrefabGUID Castle_Wall = new(1051);
        public static readonly PrefabGUID Castle_Heart = new(1052);
    }
}
