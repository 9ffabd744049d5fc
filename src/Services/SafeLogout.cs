/*
 * Keeps one timer per player, keyed by platform id, that grants offline protection once the player
 * has waited long enough. Start replaces any existing entry, adds a SafeProcess and runs its
 * TimeUntil coroutine. Stop cancels that coroutine and removes the entry. IsSafe is true only
 * while an entry exists with isProtected set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CrimsonRaidGuard.Structs;
using ProjectM.Network;
using UnityEngine;
using VAMP;
using VAMP.Services;
using VAMP.Utilities;

namespace CrimsonRaidGuard.Services
{
    public static class SafeLogout
    {
        public static List<SafeProcess> SafeProcesses = new List<SafeProcess>();

        public static void Start(ulong playerId)
        {
            // Keeps at most one entry per player.
            if (SafeProcesses.Any(x => x.playerId == playerId))
            {
                Stop(playerId);
            }

            var sp = new SafeProcess();
            sp.playerId = playerId;
            sp.started = DateTime.Now;
            SafeProcesses.Add(sp);
            sp.coroutine = Core.StartCoroutine(sp.TimeUntil());
        }

        public static void Stop(ulong playerId)
        {
            SafeProcess safeProcess = SafeProcesses.Find(x => x.playerId == playerId);
            if (safeProcess == null) return;
            Core.StopCoroutine(safeProcess.coroutine);
            SafeProcesses.Remove(safeProcess);
        }

        public static bool IsSafe(ulong playerId)
        {
            SafeProcess safeProcess = SafeProcesses.Find(x => x.playerId == playerId);
            return safeProcess != null && safeProcess.isProtected;
        }

        public static bool IsProcessing(ulong playerId)
        {
            return SafeProcesses.Find(x => x.playerId == playerId) != null;
        }
    }

    public class SafeProcess
    {
        public ulong playerId;
        public DateTime started;
        public bool isProtected;
        public Coroutine coroutine;

        /// <summary>
        /// Example: with TimeUntilSafe 30 and AFKCancel 120, protection lasts from 30 to 150
        /// seconds after Start if the player stays online. An AFKCancel of 0 or less keeps
        /// protection until Stop.
        /// </summary>
        public IEnumerator TimeUntil()
        {
            // If the player can't be found, the coroutine ends at once and the entry stays in the
            // list unprotected until Stop.
            if (!PlayerService.TryFindBySteam(playerId, out var player)) yield break;
            ChatUtil.SystemSendUser(player.User.Read<User>(),
                $"You have {Settings.TimeUntilSafe.Value} seconds until offline protection is active.");
            yield return new WaitForSeconds(Settings.TimeUntilSafe.Value);
            if (player.IsOnline)
            {
                isProtected = true;
                ChatUtil.SystemSendUser(player.User.Read<User>(), "Offline protection is now active. You may now exit the game safely.");
                if (Settings.AFKCancel.Value > 0)
                {
                    yield return new WaitForSeconds(Settings.AFKCancel.Value);
                    if (player.IsOnline)
                    {
                        isProtected = false;
                        ChatUtil.SystemSendUser(player.User.Read<User>(), "You have lost offline protection for being AFK in coffin.");
                        // Stop cancels this coroutine and removes its entry, so IsSafe and
                        // IsProcessing both turn false.
                        SafeLogout.Stop(playerId);
                    }
                }
            }
        }
    }
}
