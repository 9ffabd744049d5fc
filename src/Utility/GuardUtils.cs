/*
 * Two entity checks: whether an attacker carries the golem shapeshift buff, and whether an entity
 * is tied to a castle heart, which is then returned.
 */
using System;
using ProjectM.CastleBuilding;
using Unity.Entities;
using VAMP.Data;
using VAMP.Utilities;
using VAMP;
using CrimsonRaidGuard.Services;
using ProjectM;
using static CrimsonRaidGuard.Structs.Settings;
using ProjectM.Gameplay.Systems;

namespace CrimsonRaidGuard.Utility
{
    public static class GuardUtils
    {
        public static bool IsGolemAttacker(Entity attacker)
        {
            return attacker.HasBuff(Prefabs.AB_Shapeshift_Golem_T02_Buff);
        }
        /// <summary>
        /// Returns false with Entity.Null for an entity that no longer exists, one without a
        /// CastleHeartConnection, or one whose connection points at no heart. Only a true result
        /// gives a usable heart entity.
        /// </summary>
        public static bool IsHeartConnected(Entity attacked, out Entity castleHeartEntity)
        {
            castleHeartEntity = Entity.Null;
            if (!attacked.Exists())
            {
                return false;
            }
            if (attacked.TryGetComponent(out CastleHeartConnection castleHeartConnection))
            {
                if (castleHeartConnection.CastleHeartEntity._Entity.Equals(Entity.Null))
                {
                    return false;
                }
                castleHeartEntity = castleHeartConnection.CastleHeartEntity._Entity;
                return true;
            }
            return false;
        }
    }
}
