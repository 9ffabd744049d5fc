/*
 * Pairs an entity with the time a message was last sent to it, set to now on creation.
 */
using System;
using CrimsonRaidGuard.Commands;
using ProjectM;
using Unity.Entities;

namespace CrimsonRaidGuard.Structs
{
    public class Warning
    {
        public Entity entity;

        public DateTime lastMessage;

        public Warning(Entity e)
        {
            entity = e;
            lastMessage = DateTime.Now;
        }
    }
}
