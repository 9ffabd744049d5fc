/*
 * Keeps a short-lived list of golems that third parties may not damage. ProtectGolem records a
 * golem with an expiry time and the defenders of the castle that was hit. IsProtected is the check
 * made for an incoming attack, and EndEntryProtection, run as a coroutine, drops the record
 * afterwards.
 */
using Unity.Entities;
using VAMP.Utilities;
using ProjectM;
using System;
using System.Collections;
using System.Collections.Generic;
using VAMP;
using System.Linq;
using UnityEngine;
using ProjectM.Network;
using static CrimsonRaidGuard.Services.RaidService;

namespace CrimsonRaidGuard.Services
{
    internal class GolemService
    {
        public static List<GolemTrack> TempProtectedGolems = [];
        /// <summary>
        /// A new record captures the defenders once. A later call for the same golem only resets
        /// the expiry to now plus length seconds and keeps the first defender list. Example:
        /// protection set at T for 15 s runs to T+15; a call at T+10 with 15 moves it to T+25.
        /// </summary>
        public static void ProtectGolem(Entity entity, Entity heartOwner, int length)
        {
            GolemTrack golemTrack = TempProtectedGolems.FirstOrDefault(x => x.entity == entity);
            if (golemTrack == null)
            {
                golemTrack = new();
                golemTrack.entity = entity;
                golemTrack.protectionUntil = DateTime.Now.AddSeconds(length);
                golemTrack.defenders = GetEntities(heartOwner);
                TempProtectedGolems.Add(golemTrack);
            }
            else
            {
                golemTrack.protectionUntil = DateTime.Now.AddSeconds(length);
            }
        }

        /// <summary>
        /// After the entry protection's seconds, forgets the golem, so that its next castle hit
        /// captures that castle's defenders.
        /// </summary>
        public static IEnumerator EndEntryProtection(Entity entity, int length)
        {
            yield return new WaitForSeconds(length);
            TempProtectedGolems.RemoveAll(x => x.entity == entity);
        }

        /// <summary>
        /// Returns true only while a record exists, its expiry is still ahead of now, and the
        /// attacker is not among its defenders. Expired records stay in the list but no longer
        /// protect.
        /// </summary>
        public static bool IsProtected(Entity entity, Entity attacker)
        {
            GolemTrack golemTrack = TempProtectedGolems.FirstOrDefault(x => x.entity == entity);
            if (golemTrack != null)
            {
                if (golemTrack.protectionUntil.CompareTo(DateTime.Now) > 0)
                {
                    if (golemTrack.defenders.Contains(attacker))
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }
    }

    public class GolemTrack
    {
        public Entity entity;
        public DateTime protectionUntil;
        public List<Entity> defenders;
    }
}
