// Stand-in for the Unity engine's entity store (Unity.Entities), native collections (Unity.Collections)
// and coroutine types (UnityEngine) that the game server runs on. Components are plain structs kept
// per entity in memory; systems run their OnUpdate when the stand-in server ticks them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        /// <summary>
        /// This stub has only an index, with no Version as the engine's Entity has; indices are
        /// never reused here, so a destroyed entity just stops existing.
        /// </summary>
        public int Index;
        public static readonly Entity Null = default;

        public bool Equals(Entity other) => Index == other.Index;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => Index;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index})";
    }

    public class EntityManager
    {
        private readonly SortedDictionary<int, Dictionary<Type, object>> entities = new();
        private int next = 1;

        public Entity CreateEntity()
        {
            var entity = new Entity { Index = next++ };
            entities[entity.Index] = new Dictionary<Type, object>();
            return entity;
        }

        public bool Exists(Entity entity) => entities.ContainsKey(entity.Index);
        public void DestroyEntity(Entity entity) => entities.Remove(entity.Index);
        public bool HasComponent<T>(Entity entity) => entities.TryGetValue(entity.Index, out var c) && c.ContainsKey(typeof(T));

        public T GetComponentData<T>(Entity entity)
        {
            if (!entities.TryGetValue(entity.Index, out var c) || !c.TryGetValue(typeof(T), out var value))
                throw new ArgumentException($"{entity} has no {typeof(T).Name}");
            return (T)value;
        }

        public void SetComponentData<T>(Entity entity, T value)
        {
            if (!entities.TryGetValue(entity.Index, out var c)) throw new ArgumentException($"{entity} does not exist");
            c[typeof(T)] = value;
        }

        public void RemoveComponent<T>(Entity entity)
        {
            if (entities.TryGetValue(entity.Index, out var c)) c.Remove(typeof(T));
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity)
        {
            // A missing buffer is created empty here, where the engine's GetBuffer throws for an
            // entity without that buffer.
            if (!HasComponent<List<T>>(entity)) SetComponentData(entity, new List<T>());
            return new DynamicBuffer<T>(GetComponentData<List<T>>(entity));
        }

        public EntityQuery CreateEntityQuery(params Type[] all) => new EntityQuery(this, all);

        internal IEnumerable<Entity> With(Type[] all) =>
            entities.Where(kv => all.All(kv.Value.ContainsKey)).Select(kv => new Entity { Index = kv.Key }).ToList();
    }

    public class EntityQuery
    {
        private readonly EntityManager manager;
        private readonly Type[] all;

        internal EntityQuery(EntityManager manager, Type[] all)
        {
            this.manager = manager;
            this.all = all;
        }

        /// <summary>
        /// The allocator is ignored; the array is held in managed memory.
        /// </summary>
        public Collections.NativeArray<Entity> ToEntityArray(Collections.Allocator allocator) =>
            new(manager.With(all).ToArray());

        public Collections.NativeArray<T> ToComponentDataArray<T>(Collections.Allocator allocator) =>
            new(manager.With(all).Select(manager.GetComponentData<T>).ToArray());
    }

    public struct DynamicBuffer<T> : IEnumerable<T>
    {
        private readonly List<T> items;
        public DynamicBuffer(List<T> items) => this.items = items;
        public int Length => items.Count;
        public void Add(T item) => items.Add(item);
        public List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class World
    {
        public EntityManager EntityManager { get; } = new EntityManager();
    }

    /// <summary>
    /// A game system: Update runs the virtual OnUpdate, which the plugin's Harmony prefixes patch.
    /// </summary>
    public abstract class SystemBase
    {
        public EntityManager EntityManager { get; }
        protected SystemBase(World world) => EntityManager = world.EntityManager;

        /// <summary>
        /// Update always runs OnUpdate here; the engine's SystemBase skips it for a disabled system
        /// or one whose queries match nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => OnUpdate();

        public abstract void OnUpdate();
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    public struct NativeArray<T> : IEnumerable<T>
    {
        private T[] items;
        public NativeArray(T[] items) => this.items = items;
        public bool IsCreated => items != null;
        public int Length => items.Length;
        public T this[int index] => items[index];
        /// <summary>As in the engine, disposing an array that is already disposed throws.</summary>
        public void Dispose()
        {
            if (items == null) throw new ObjectDisposedException(nameof(NativeArray<T>));
            items = null;
        }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public struct FixedString64Bytes
    {
        public string Value;
        /// <summary>
        /// Holds a string of any length, while the engine's type holds at most 61 UTF-8 bytes.
        /// </summary>
        public FixedString64Bytes(string value) => Value = value;
        public override string ToString() => Value;
    }
}

namespace UnityEngine
{
    public class WaitForSeconds
    {
        public float Seconds { get; }
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    /// <summary>
    /// A running IEnumerator, advanced on the server's ticks by VAMP.Core.
    /// </summary>
    public class Coroutine
    {
        internal IEnumerator Routine;
        internal DateTime WakeAt;
        internal Coroutine(IEnumerator routine) => Routine = routine;
    }
}
