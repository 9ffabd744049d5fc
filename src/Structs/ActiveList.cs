/*
 * Holds the ordered list of user entities on one side of a raid, tied to the clan of the user it
 * was created from. Add returns 0 for a duplicate, 1 when the user is in the list afterwards, and
 * -1 when the user is rejected. With alliances on and LimitAssists set, the list is cut down to
 * AllianceAssists entries by removing from the end, so position decides who stays.
 */
using ProjectM;
using Unity.Entities;
using VAMP.Utilities;
using VAMP;
using ProjectM.CastleBuilding;
using VAMP.Data;
using System.Collections.Generic;
using System.Linq;
using ProjectM.Network;
using static CrimsonRaidGuard.Structs.Settings;

namespace CrimsonRaidGuard.Structs
{
    public class ActiveList
    {
        public Entity PrimaryClan { get; private set; }
        public List<Entity> Entities { get; private set; }

        public ActiveList(Entity entity, EntityManager manager)
        {
            Entities = new List<Entity>();
            InitializePrimaryClan(entity, manager);
        }

        /// <summary>
        /// PrimaryClan stays Entity.Null when the founding user's clan entity no longer exists, and
        /// later adds then skip the clan rules entirely.
        /// </summary>
        private void InitializePrimaryClan(Entity entity, EntityManager manager)
        {
            User userComponent = entity.Read<User>();
            Entity validClanEntity = GetValidClanEntity(userComponent.ClanEntity._Entity, manager);

            if (validClanEntity != Entity.Null)
            {
                PrimaryClan = validClanEntity;
            }
        }

        private Entity GetValidClanEntity(Entity clanEntity, EntityManager manager)
        {
            if (!manager.Exists(clanEntity))
            {
                return Entity.Null;
            }
            return clanEntity;
        }

        public bool Contains(Entity entity)
        {
            return Entities.Contains(entity);
        }

        public int Add(Entity entity, EntityManager manager)
        {
            if (Entities.Contains(entity))
            {
                return 0;
            }

            // The first user is always taken, whatever its clan, and is not checked against the
            // limit.
            if (Entities.Count == 0)
            {
                Entities.Add(entity);
                return 1;
            }

            if (PrimaryClan != Entity.Null)
            {
                if (!AddToClanBasedList(entity, manager))
                {
                    return -1;
                }
                return 1;
            }

            Entities.Add(entity);
            EnforceLimitIfNeeded();

            return !Contains(entity) ? -1 : 1;
        }

        private bool AddToClanBasedList(Entity entity, EntityManager manager)
        {
            User userComponent = entity.Read<User>();
            Entity validClanEntity = GetValidClanEntity(userComponent.ClanEntity._Entity, manager);

            if (validClanEntity == Entity.Null)
            {
                return false;
            }

            // Settings.Alliances is tested first, so LockClanPriority, which is unbound without
            // the alliance plugin, is read only when it exists. Only with that option do members
            // of the primary clan go to the front instead of the end.
            if (Settings.Alliances && validClanEntity == PrimaryClan && LockClanPriority.Value)
            {
                AddToPrimaryClan(entity);
            }
            else
            {
                Entities.Add(entity);
            }

            EnforceLimitIfNeeded();

            return Contains(entity);
        }

        /// <summary>
        /// A clan leader takes index 0. Other members go to index 1 when a leader is already at the
        /// front, and to index 0 otherwise. Either way they push allies towards the end, where
        /// trimming removes them.
        /// </summary>
        private void AddToPrimaryClan(Entity entity)
        {
            if (entity.TryGetComponent(out ClanRole clanRole) && clanRole.Value == ClanRoleEnum.Leader)
            {
                Entities.Insert(0, entity);
            }
            else if (Entities.Count > 0 && IsFirstEntityClanLeader())
            {
                Entities.Insert(1, entity);
            }
            else
            {
                Entities.Insert(0, entity);
            }
        }

        private bool IsFirstEntityClanLeader()
        {
            return Entities.First().TryGetComponent(out ClanRole clanRole) && clanRole.Value == ClanRoleEnum.Leader;
        }

        /// <summary>
        /// Example: AllianceAssists is 4 and four users are listed. An ally appended at index 4 is
        /// removed at once and Add returns -1, while a primary clan member inserted at the front
        /// drops the last ally instead.
        /// </summary>
        private void EnforceLimitIfNeeded()
        {
            if (!Settings.Alliances)
            {
                return;
            }

            if (LimitAssists.Value && Entities.Count > AllianceAssists.Value)
            {
                int limit = AllianceAssists.Value;
                Entities.RemoveRange(limit, Entities.Count - limit);
            }
        }

        public void Remove(Entity entity)
        {
            Entities.Remove(entity);
        }

        public override string ToString()
        {
            return string.Join(", ", Entities.Select(entity =>
            {
                User user = entity.Read<User>();
                return user.CharacterName.Value;
            }));
        }
    }
}
