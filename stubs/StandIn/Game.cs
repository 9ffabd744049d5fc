// Stand-in for the game server's own types (namespaces ProjectM* and Stunlock.*): the components
// that the plugin reads and the systems that it patches. Each system does its plain work in
// OnUpdate, after the plugin's Harmony prefix has run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Systems;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using VAMP.Utilities;

namespace Stunlock.Core
{
    public struct PrefabGUID : IEquatable<PrefabGUID>
    {
        public int GuidHash;
        public PrefabGUID(int guidHash) => GuidHash = guidHash;
        public PrefabIdentifier ToIdentifier() => new PrefabIdentifier { PrefabGuid = this };
        public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
        public override bool Equals(object obj) => obj is PrefabGUID p && Equals(p);
        public override int GetHashCode() => GuidHash;
        public static bool operator ==(PrefabGUID a, PrefabGUID b) => a.Equals(b);
        public static bool operator !=(PrefabGUID a, PrefabGUID b) => !a.Equals(b);
        public override string ToString() => GuidHash.ToString();
    }

    public struct PrefabIdentifier
    {
        public PrefabGUID PrefabGuid;
    }
}

namespace Stunlock.Network
{
    public struct NetConnectionId
    {
        public int Value;
    }

    public enum ConnectionStatusChangeReason { UserDisconnected }
}

namespace ProjectM.Network
{
    public struct NetworkedEntity
    {
        public Entity _Entity;
    }

    public struct User
    {
        public FixedString64Bytes CharacterName;
        public ulong PlatformId;
        public bool IsConnected;
        public bool IsAdmin;
        /// <summary>A DateTime.ToBinary value, stamped at every connect and disconnect.</summary>
        public long TimeLastConnected;
        public NetworkedEntity LocalCharacter;
        public NetworkedEntity ClanEntity;
    }

    /// <summary>One element a member in a clan entity's buffer.</summary>
    public struct SyncToUserBuffer
    {
        public Entity UserEntity;
    }
}

namespace ProjectM.CastleBuilding
{
    [Flags]
    public enum CastleHeartState { None = 0, Connected = 1 }

    public enum TerritoryAlignment { None, Friendly, Enemy }

    public struct CastleHeart
    {
        public CastleHeartState State;
    }

    public struct CastleHeartConnection
    {
        public NetworkedEntity CastleHeartEntity;
    }

    public struct CastleTerritory
    {
        public Entity CastleHeart;
        /// <summary>The named place that the territory covers.</summary>
        public string Place;
    }
}

namespace ProjectM
{
    public struct PlayerCharacter
    {
        public Entity UserEntity;
    }

    public struct UserOwner
    {
        public NetworkedEntity Owner;
    }

    public struct EntityOwner
    {
        public Entity Owner;
    }

    public struct Health
    {
        public float Value;
    }

    /// <summary>Carried by non-player units; players have none.</summary>
    public struct UnitLevel { }

    /// <summary>Where an entity stands: a named place of the stand-in world.</summary>
    public struct Location
    {
        public string Place;
    }

    public struct ClanTeam
    {
        public Guid ClanGuid;
    }

    public enum ClanRoleEnum { Member, Leader }

    public struct ClanRole
    {
        public ClanRoleEnum Value;
    }

    public struct Buff
    {
        public Entity Target;
    }

    /// <summary>Marks a buff entity that the buff-spawn system has not attached yet.</summary>
    public struct SpawnTag { }

    public struct SpellTarget
    {
        public Entity Target;
    }

    /// <summary>One element an item stack in a character's inventory.</summary>
    public struct InventoryBuffer
    {
        public PrefabGUID ItemType;
        public int Amount;
    }

    public struct DeathEvent
    {
        public Entity Died;
        public Entity Killer;
    }

    /// <summary>A downed vampire: the event entity is owned by the downed character.</summary>
    public struct VampireDownedEvent { }

    public class BuffSystem_Spawn_Server : SystemBase
    {
        public EntityQuery[] EntityQueries;

        public BuffSystem_Spawn_Server(World world) : base(world) =>
            EntityQueries = new[] { EntityManager.CreateEntityQuery(typeof(Buff), typeof(SpawnTag)) };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (var buff in EntityQueries[0].ToEntityArray(Allocator.Temp))
                if (EntityManager.Exists(buff)) EntityManager.RemoveComponent<SpawnTag>(buff);
        }
    }

    public class DeathEventSystem : SystemBase
    {
        public EntityQuery _Query;

        public DeathEventSystem(World world) : base(world) => _Query = EntityManager.CreateEntityQuery(typeof(DeathEvent));

        /// <summary>Destroys every dead entity but player characters, which stay at 0 health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (var evt in _Query.ToEntityArray(Allocator.Temp))
            {
                var died = EntityManager.GetComponentData<DeathEvent>(evt).Died;
                if (EntityManager.Exists(died) && !EntityManager.HasComponent<PlayerCharacter>(died))
                    EntityManager.DestroyEntity(died);
                EntityManager.DestroyEntity(evt);
            }
        }
    }

    public class VampireDownedServerEventSystem : SystemBase
    {
        public EntityQuery __query_1174204813_0;

        public VampireDownedServerEventSystem(World world) : base(world) =>
            __query_1174204813_0 = EntityManager.CreateEntityQuery(typeof(VampireDownedEvent));

        /// <summary>Follows EntityOwner up to maxSteps times; the root is the last entity reached.</summary>
        public static bool TryFindRootOwner(Entity entity, int maxSteps, EntityManager manager, out Entity owner)
        {
            owner = entity;
            for (int i = 0; i < maxSteps && manager.HasComponent<EntityOwner>(owner); i++)
                owner = manager.GetComponentData<EntityOwner>(owner).Owner;
            return owner != entity && manager.Exists(owner);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (var evt in __query_1174204813_0.ToEntityArray(Allocator.Temp))
                EntityManager.DestroyEntity(evt);
        }
    }

    public class ServerBootstrapSystem : SystemBase
    {
        public struct ServerClient
        {
            public Entity UserEntity;
        }

        public Dictionary<NetConnectionId, int> _NetEndPointToApprovedUserIndex = new();
        public List<ServerClient> _ApprovedUsersLookup = new();

        public ServerBootstrapSystem(World world) : base(world) { }

        /// <summary>
        /// The update does nothing in this stub, unlike the game's own bootstrap system, which
        /// handles client connections as it updates; in this class only OnUserDisconnected changes
        /// a user's state.
        /// </summary>
        public override void OnUpdate() { }

        /// <summary>Marks the user offline and stamps TimeLastConnected.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUserDisconnected(NetConnectionId netConnectionId, ConnectionStatusChangeReason connectionStatusReason, string extraData)
        {
            if (!_NetEndPointToApprovedUserIndex.Remove(netConnectionId, out int index)) return;
            var userEntity = _ApprovedUsersLookup[index].UserEntity;
            var user = userEntity.Read<User>();
            user.IsConnected = false;
            user.TimeLastConnected = DateTime.UtcNow.ToBinary();
            userEntity.Write(user);
        }
    }

}

namespace ProjectM.Gameplay.Systems
{
    public enum StatType { Health }

    public struct StatChangeEvent
    {
        public StatType StatType;
        public float Change;
        public Entity Entity;
        public Entity Source;
    }

    public class StatChangeSystem : SystemBase
    {
        public EntityQuery _Query;

        public StatChangeSystem(World world) : base(world) => _Query = EntityManager.CreateEntityQuery(typeof(StatChangeEvent));

        /// <summary>
        /// Applies every queued event's Change to its target's Health and removes the events. A
        /// target that reaches 0 raises a death event whose killer is the direct owner of the source.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            foreach (var evt in _Query.ToEntityArray(Allocator.Temp))
            {
                var change = EntityManager.GetComponentData<StatChangeEvent>(evt);
                EntityManager.DestroyEntity(evt);
                if (change.StatType != StatType.Health || !change.Entity.Has<ProjectM.Health>()) continue;
                var health = change.Entity.Read<ProjectM.Health>();
                if (health.Value <= 0) continue;
                health.Value = Math.Max(0, health.Value + change.Change);
                change.Entity.Write(health);
                if (health.Value > 0) continue;
                var death = EntityManager.CreateEntity();
                death.Write(new ProjectM.DeathEvent
                {
                    Died = change.Entity,
                    Killer = change.Source.Has<ProjectM.EntityOwner>() ? change.Source.Read<ProjectM.EntityOwner>().Owner : Entity.Null
                });
            }
        }
    }
}

namespace ProjectM.Shared
{
    public static class DestroyUtility
    {
        public static void Destroy(EntityManager manager, Entity entity) => manager.DestroyEntity(entity);
    }
}

namespace ProjectM.Scripting
{
    public struct ServerGameManager
    {
        internal EntityManager EntityManager;

        public bool TryGetBuff(Entity target, PrefabIdentifier identifier, out Entity buff)
        {
            var manager = EntityManager;
            buff = manager.CreateEntityQuery(typeof(Buff), typeof(PrefabGUID)).ToEntityArray(Allocator.Temp)
                .FirstOrDefault(b => manager.GetComponentData<Buff>(b).Target == target
                    && manager.GetComponentData<PrefabGUID>(b) == identifier.PrefabGuid);
            return buff != Entity.Null;
        }

        /// <summary>Spawns a buff on the target; the buff-spawn system attaches it on its next update.</summary>
        public Entity AddBuff(Entity target, PrefabGUID prefab)
        {
            var buff = EntityManager.CreateEntity();
            buff.Write(prefab);
            buff.Write(new Buff { Target = target });
            buff.Write(new EntityOwner { Owner = target });
            buff.Write(new SpawnTag());
            return buff;
        }
    }
}
