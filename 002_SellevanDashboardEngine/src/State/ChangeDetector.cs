using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.State
{
    /// <summary>
    /// One property of one entity changed between two snapshots, reported as raw values.
    /// The engine reports what the API said and when it saw it; it never decides what a change means.
    /// </summary>
    public sealed class EntityChange
    {
        public EntityChange(string entityKind, int entityId, string entityName, ChangeType type,
                            string property, object oldValue, object newValue, DateTime utc)
        {
            EntityKind = entityKind;
            EntityId = entityId;
            EntityName = entityName;
            Type = type;
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
            Utc = utc;
        }

        /// <summary>The descriptor's kind name, e.g. "Light".</summary>
        public string EntityKind { get; private set; }
        /// <summary>The entity's Id.</summary>
        public int EntityId { get; private set; }
        /// <summary>The entity's name at the time of the change — names are what an operator recognises, ids are not.</summary>
        public string EntityName { get; private set; }
        public ChangeType Type { get; private set; }
        /// <summary>The name of the property that changed; null for Added and Removed.</summary>
        public string Property { get; private set; }
        /// <summary>Raw previous value; null when it was not reported or the entity was added.</summary>
        public object OldValue { get; private set; }
        /// <summary>Raw new value; null when the entity was removed.</summary>
        public object NewValue { get; private set; }
        /// <summary>When the engine observed this state — not when the change happened on the wire.</summary>
        public DateTime Utc { get; private set; }

        public override string ToString()
        {
            return EntityKind + " " + EntityId + " " + Type
                + (Property == null ? "" : " " + Property + ": " + OldValue + " -> " + NewValue);
        }
    }

    /// <summary>
    /// A light level change between two snapshots.
    /// </summary>
    public sealed class LightLevelChange
    {
        public LightLevelChange(int lightId, int? oldLevel, int? newLevel, DateTime utc)
        {
            LightId = lightId;
            OldLevel = oldLevel;
            NewLevel = newLevel;
            Utc = utc;
        }

        public int LightId { get; private set; }
        /// <summary>Raw level; null for an appearance.</summary>
        public int? OldLevel { get; private set; }
        /// <summary>Raw level; null for a disappearance.</summary>
        public int? NewLevel { get; private set; }
        public DateTime Utc { get; private set; }
    }

    /// <summary>
    /// Compares two snapshots by stable Id and reports what changed between them.
    /// Only the descriptor's declared properties are compared: a property outside the map cannot
    /// produce a change. <see cref="EntityDescriptor{T}"/> explains why the map is the whole design.
    /// </summary>
    public static class ChangeDetector
    {
        /// <summary>
        /// The ordered report for one entity kind. Entities are matched by Id and walked in
        /// SOURCE ORDER (the new snapshot's order) first, then removals — so a poll that only re-orders
        /// produces no changes at all.
        /// </summary>
        public static List<EntityChange> Diff<T>(
            EntityDescriptor<T> descriptor,
            IEnumerable<T> previous,
            IEnumerable<T> next,
            DateTime utc) where T : class
        {
            if (descriptor == null) throw new ArgumentNullException("descriptor");

            var changes = new List<EntityChange>();
            var before = Index(descriptor, previous);
            var after = Index(descriptor, next);

            // Walking the new snapshot first reports additions and modifications in source order.
            foreach (var pair in after)
            {
                T old;
                if (!before.TryGetValue(pair.Key, out old))
                {
                    // An added entity carries no property or values; its current state is not
                    // listed.
                    changes.Add(new EntityChange(descriptor.Kind, pair.Key, descriptor.Name(pair.Value),
                        ChangeType.Added, null, null, null, utc));
                    continue;
                }

                foreach (var property in descriptor.Properties)
                {
                    // Values are compared boxed through object.Equals, so an int 5 and a long 5
                    // count as different.
                    object oldValue = property.Read(old);
                    object newValue = property.Read(pair.Value);
                    // Equals handles null on both sides, so null to null is no change and null to
                    // a value is one.
                    if (!object.Equals(oldValue, newValue))
                    {
                        // The name is taken from the new snapshot, so a rename shows the new name
                        // on its own change.
                        changes.Add(new EntityChange(descriptor.Kind, pair.Key, descriptor.Name(pair.Value),
                            ChangeType.Modified, property.Name, oldValue, newValue, utc));
                    }
                }
            }

            // Removals are reported after all additions and modifications, in the previous
            // snapshot's order.
            foreach (var pair in before)
            {
                if (!after.ContainsKey(pair.Key))
                {
                    // A removed entity is named from the previous snapshot, the last name it had.
                    changes.Add(new EntityChange(descriptor.Kind, pair.Key, descriptor.Name(pair.Value),
                        ChangeType.Removed, null, null, null, utc));
                }
            }
            return changes;
        }

        /// <summary>
        /// The lights that changed level between two snapshots, including lights that appeared or
        /// disappeared.
        /// </summary>
        public static List<LightLevelChange> LightLevels(
            IEnumerable<Light> previous,
            IEnumerable<Light> next,
            DateTime utc)
        {
            // The Light descriptor supplies the Id, so duplicates and nulls are handled as in
            // Diff.
            var before = Index(EntityDescriptors.Light, previous);
            var after = Index(EntityDescriptors.Light, next);
            var changes = new List<LightLevelChange>();

            foreach (var pair in after)
            {
                Light old;
                if (!before.TryGetValue(pair.Key, out old))
                {
                    // An appearance always reports, even with a null level, because it has no old
                    // level to compare.
                    changes.Add(new LightLevelChange(pair.Key, null, pair.Value.Level, utc));
                }
                else if (old.Level != pair.Value.Level)
                {
                    changes.Add(new LightLevelChange(pair.Key, old.Level, pair.Value.Level, utc));
                }
            }

            foreach (var pair in before)
            {
                if (!after.ContainsKey(pair.Key))
                {
                    changes.Add(new LightLevelChange(pair.Key, pair.Value.Level, null, utc));
                }
            }
            return changes;
        }

        /// <summary>Filters a general diff down to the light-level modifications.</summary>
        public static IEnumerable<EntityChange> OnlyLightLevels(IEnumerable<EntityChange> changes)
        {
            // Matches on the literal kind "Light" and on LevelProperty, so renaming either in the
            // descriptor silently empties this filter.
            return (changes ?? Enumerable.Empty<EntityChange>()).Where(c =>
                c.EntityKind == "Light" && c.Type == ChangeType.Modified && c.Property == EntityDescriptors.LevelProperty);
        }

        /// <summary>
        /// Entities keyed by Id. A duplicate Id keeps its first copy; null entries are skipped.
        /// </summary>
        internal static Dictionary<int, T> Index<T>(EntityDescriptor<T> descriptor, IEnumerable<T> items)
            where T : class
        {
            var index = new Dictionary<int, T>();
            if (items == null) return index;
            foreach (var item in items)
            {
                if (item == null) continue;
                int id = descriptor.Id(item);
                // The first copy of a repeated Id wins; later copies are ignored, not merged.
                if (!index.ContainsKey(id)) index.Add(id, item);
            }
            return index;
        }
    }
}
