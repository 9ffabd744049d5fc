// Stand-in for the game server itself: it makes the server folder, loads the plugins through the
// loader, ticks the game's systems, and carries out the actions of players and admins that the
// stand-in server program reads from its input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using VAMP;
using VAMP.Data;
using VAMP.Services;
using VAMP.Utilities;
using VampireCommandFramework;

namespace StandIn
{
    public static class Game
    {
        /// <summary>Pairs of clans allied by the "ally" action; the alliance stand-in answers from it.</summary>
        public static readonly HashSet<(Guid, Guid)> Alliances = new();
        public static string Folder { get; private set; }

        private static SystemBase[] systems;
        private static ServerBootstrapSystem bootstrap;
        private static readonly Dictionary<string, Entity> clans = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Entity, NetConnectionId> connections = new();

        public static void Print(string line) => Console.WriteLine(line);

        /// <summary>Makes the server folder, loads the plugins and raises the core-loaded event.</summary>
        public static void Start(string folder, IEnumerable<string> pluginPaths)
        {
            Folder = Path.GetFullPath(folder);
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config")).FullName;
            FilePaths.WipeData = Directory.CreateDirectory(Path.Combine(Folder, "save-data")).FullName;
            var world = new World();
            Core.Initialize(world);
            bootstrap = new ServerBootstrapSystem(world);
            systems = new SystemBase[]
            {
                new BuffSystem_Spawn_Server(world), new StatChangeSystem(world), new DeathEventSystem(world),
                new VampireDownedServerEventSystem(world), bootstrap,
            };
            IL2CPPChainloader.Instance.LoadPlugins(pluginPaths);
            Core.RaiseCoreLoaded();
            Tick();
        }

        public static void Tick()
        {
            foreach (var system in systems) system.Update();
            Core.Update();
        }

        public static void Wait(double seconds)
        {
            // Here time follows the wall clock, with a tick every 50 ms until the span is over and
            // at least one tick even for zero seconds; the real server ticks at its own frame
            // rate.
            var until = DateTime.Now.AddSeconds(seconds);
            do
            {
                Thread.Sleep(50);
                Tick();
            } while (DateTime.Now < until);
        }

        public static void Unload()
        {
            foreach (var plugin in IL2CPPChainloader.Instance.Plugins.Values)
                Print($"unloaded {plugin.Metadata.GUID}: {((BasePlugin)plugin.Instance).Unload()}");
        }

        private static EntityManager Manager => Core.EntityManager;

        private static Entity UserOf(string name) =>
            PlayerService.TryFindByName(name, out var player) ? player.User : throw new ArgumentException($"no player {name}");

        private static Entity CharacterOf(string name) => UserOf(name).Read<User>().LocalCharacter._Entity;

        /// <summary>A player connects; a new one is made with its clan (whose first member leads it).</summary>
        public static void Join(string name, string clan = null, bool admin = false)
        {
            Entity user;
            if (PlayerService.TryFindByName(name, out var known))
                user = known.User;
            else
            {
                user = Manager.CreateEntity();
                var character = Manager.CreateEntity();
                character.Write(new PlayerCharacter { UserEntity = user });
                character.Write(new Health { Value = 100 });
                // A position here is a place name in the Location component, and a castle
                // territory is matched by that name; the real game keeps coordinates, and its
                // territories cover areas of the map.
                character.Write(new Location { Place = "field" });
                var clanEntity = Entity.Null;
                if (!string.IsNullOrEmpty(clan) && clan != "-")
                {
                    if (!clans.TryGetValue(clan, out clanEntity))
                    {
                        clans[clan] = clanEntity = Manager.CreateEntity();
                        clanEntity.Write(new ClanTeam { ClanGuid = Guid.NewGuid() });
                    }
                    var members = clanEntity.ReadBuffer<SyncToUserBuffer>();
                    user.Write(new ClanRole { Value = members.Length == 0 ? ClanRoleEnum.Leader : ClanRoleEnum.Member });
                    members.Add(new SyncToUserBuffer { UserEntity = user });
                }
                // The platform id is a fixed base plus the user's entity index, so it differs for
                // each player made here; on the real server it is the player's platform account
                // id.
                user.Write(new User
                {
                    CharacterName = new FixedString64Bytes(name),
                    PlatformId = 76561190000000000UL + (ulong)user.Index,
                    IsAdmin = admin,
                    LocalCharacter = new NetworkedEntity { _Entity = character },
                    ClanEntity = new NetworkedEntity { _Entity = clanEntity },
                });
            }
            var data = user.Read<User>();
            data.IsConnected = true;
            data.TimeLastConnected = DateTime.UtcNow.ToBinary();
            user.Write(data);
            connections[user] = new NetConnectionId { Value = bootstrap._ApprovedUsersLookup.Count };
            bootstrap._NetEndPointToApprovedUserIndex[connections[user]] = bootstrap._ApprovedUsersLookup.Count;
            bootstrap._ApprovedUsersLookup.Add(new ServerBootstrapSystem.ServerClient { UserEntity = user });
            Print($"{name} joined");
            Tick();
        }

        public static void Leave(string name)
        {
            bootstrap.OnUserDisconnected(connections[UserOf(name)], ConnectionStatusChangeReason.UserDisconnected, "");
            Print($"{name} left");
            Tick();
        }

        /// <summary>Builds a connected castle heart with its territory at the place, and one wall; a
        /// player who has a castle gets another wall.</summary>
        public static void Castle(string owner, string place)
        {
            var user = UserOf(owner);
            if (!CastleHeartService.TryGetByOwnerUser(user.Read<User>(), out var heart))
            {
                heart = Manager.CreateEntity();
                heart.Write(new CastleHeart { State = CastleHeartState.Connected });
                heart.Write(new CastleHeartConnection { CastleHeartEntity = new NetworkedEntity { _Entity = heart } });
                heart.Write(new UserOwner { Owner = new NetworkedEntity { _Entity = user } });
                heart.Write(Prefabs.Castle_Heart);
                Manager.CreateEntity().Write(new CastleTerritory { CastleHeart = heart, Place = place });
            }
            var wall = Manager.CreateEntity();
            wall.Write(new CastleHeartConnection { CastleHeartEntity = new NetworkedEntity { _Entity = heart } });
            wall.Write(new Health { Value = 100 });
            wall.Write(Prefabs.Castle_Wall);
            Print($"castle of {owner} at {place}");
            Tick();
        }

        public static void Move(string name, string place)
        {
            CharacterOf(name).Write(new Location { Place = place });
            Print($"{name} is at {place}");
            Tick();
        }

        public static void Say(string name, string line)
        {
            if (!CommandRegistry.Handle(new ChatCommandContext(UserOf(name)), line)) Print($"{name} says: {line}");
            Tick();
        }

        public static void Hit(string name, string target, float amount) => Damage(name, CharacterOf(target), CharacterOf(name), amount);

        public static void HitWall(string name, string owner, float amount) => Damage(name, WallOf(owner), CharacterOf(name), amount);

        public static void Golem(string name) => GiveBuff(name, Prefabs.AB_Shapeshift_Golem_T02_Buff);

        /// <summary>Places an explosive barrel at the owner's castle and sets it off against a wall.</summary>
        public static void Barrel(string name, string owner)
        {
            var barrel = Manager.CreateEntity();
            barrel.Write(Prefabs.TM_EH_Mines_ExplosiveBarrel_Placeable_T01);
            barrel.Write(new UserOwner { Owner = new NetworkedEntity { _Entity = UserOf(name) } });
            barrel.Write(new EntityOwner { Owner = CharacterOf(name) });
            var blast = Manager.CreateEntity();
            blast.Write(Prefabs.EH_Mines_ExplosiveBarrel_ActivatedBuff_Standard_T01);
            blast.Write(new EntityOwner { Owner = barrel });
            Damage($"{name}'s barrel", WallOf(owner), blast, 100);
            Manager.DestroyEntity(barrel);
        }

        public static void Coffin(string name, bool enter)
        {
            var character = CharacterOf(name);
            if (enter)
            {
                Core.ServerGameManager.AddBuff(character, Prefabs.AB_Interact_GetInside_Travel_Base);
                Print($"{name} enters a coffin");
                Tick();
                return;
            }
            if (Core.ServerGameManager.TryGetBuff(character, Prefabs.AB_Interact_GetInside_Travel_Base.ToIdentifier(), out var inside))
                Manager.DestroyEntity(inside);
            var exit = Core.ServerGameManager.AddBuff(character, Prefabs.AB_ExitCoffin_Travel_Phase_Base);
            exit.Write(new SpellTarget { Target = character });
            Print($"{name} leaves the coffin");
            Tick();
            Manager.DestroyEntity(exit);
        }

        public static void Down(string name)
        {
            var evt = Manager.CreateEntity();
            evt.Write(new VampireDownedEvent());
            evt.Write(new EntityOwner { Owner = CharacterOf(name) });
            Print($"{name} is downed");
            Tick();
        }

        public static void GiveBuff(string name, PrefabGUID buff)
        {
            Core.ServerGameManager.AddBuff(CharacterOf(name), buff);
            Print($"{name} gets buff {BuffName(buff)}");
            Tick();
        }

        public static void GiveShard(string name)
        {
            CharacterOf(name).ReadBuffer<InventoryBuffer>().Add(new InventoryBuffer { ItemType = Prefabs.Item_SoulShard, Amount = 1 });
            Print($"{name} gets a soul shard");
        }

        public static void Ally(string clanA, string clanB)
        {
            Alliances.Add((clans[clanA].Read<ClanTeam>().ClanGuid, clans[clanB].Read<ClanTeam>().ClanGuid));
            Print($"{clanA} and {clanB} are allied");
        }

        public static string Status(string name)
        {
            var user = UserOf(name).Read<User>();
            var character = user.LocalCharacter._Entity;
            var buffs = Manager.CreateEntityQuery(typeof(Buff), typeof(PrefabGUID)).ToEntityArray(Allocator.Temp)
                .Where(b => b.Read<Buff>().Target == character).Select(b => BuffName(b.Read<PrefabGUID>()));
            return $"{name}: health {character.Read<Health>().Value}, {(user.IsConnected ? "online" : "offline")}, " +
                $"at {character.Read<Location>().Place}, buffs: {string.Join(" ", buffs.DefaultIfEmpty("none"))}";
        }

        public static string WallStatus(string owner)
        {
            var wall = WallOf(owner);
            return $"wall of {owner}: {(wall == Entity.Null ? "destroyed" : $"health {wall.Read<Health>().Value}")}";
        }

        private static Entity WallOf(string owner)
        {
            CastleHeartService.TryGetByOwnerUser(UserOf(owner).Read<User>(), out var heart);
            return Manager.CreateEntityQuery(typeof(CastleHeartConnection), typeof(Health)).ToEntityArray(Allocator.Temp)
                .FirstOrDefault(w => w.Read<CastleHeartConnection>().CastleHeartEntity._Entity == heart && heart != Entity.Null);
        }

        private static string BuffName(PrefabGUID buff) =>
            typeof(Prefabs).GetFields().FirstOrDefault(f => f.GetValue(null).Equals(buff))?.Name ?? buff.ToString();

        /// <summary>Queues a health loss on the target from an entity owned by the attacker and ticks once.</summary>
        private static void Damage(string attacker, Entity target, Entity owner, float amount)
        {
            if (target == Entity.Null) throw new ArgumentException("nothing to hit");
            var source = owner;
            if (owner.Has<PlayerCharacter>())
            {
                source = Manager.CreateEntity();
                source.Write(new EntityOwner { Owner = owner });
            }
            var before = target.Read<Health>().Value;
            Manager.CreateEntity().Write(new StatChangeEvent { StatType = StatType.Health, Change = -amount, Entity = target, Source = source });
            Tick();
            var after = target.Exists() ? target.Read<Health>().Value : 0;
            Print($"{attacker} hits for {amount}: health {before} -> {after}{(target.Exists() ? "" : ", destroyed")}");
            Manager.DestroyEntity(source);
        }
    }
}
