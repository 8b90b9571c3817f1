using System;
using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.State
{
    /// <summary>
    /// One watched property of an entity: its name, and how to read it off the POCO.
    /// Only declared properties are ever compared — see <see cref="EntityDescriptor{T}"/>.
    /// </summary>
    public sealed class EntityProperty<T>
    {
        public EntityProperty(string name, Func<T, object> read)
        {
            Name = name;
            // Read is stored as given; a null delegate fails only when Diff reads it.
            Read = read;
        }

        /// <summary>The property name reported with a change.</summary>
        public string Name { get; private set; }
        /// <summary>Reads the current value off the typed POCO, boxed.</summary>
        public Func<T, object> Read { get; private set; }
    }

    /// <summary>
    /// The whole property map for one entity kind.
    /// <see cref="ChangeDetector.Diff{T}"/> walks ONLY these declared properties and ignores
    /// everything else, so undeclared fields produce no change at all, and a new property becomes
    /// reportable by being added here and nowhere else.
    /// </summary>
    public sealed class EntityDescriptor<T>
    {
        public EntityDescriptor(string kind, Func<T, int> id, Func<T, string> name, params EntityProperty<T>[] properties)
        {
            Kind = kind;
            Id = id;
            Name = name;
            // The params array is kept as is, so its order is the order Diff reports changes in.
            Properties = properties;
        }

        /// <summary>
        /// The name for the kind, e.g. "Light".
        /// </summary>
        public string Kind { get; private set; }
        /// <summary>Stable id — the join key between snapshots.</summary>
        public Func<T, int> Id { get; private set; }
        /// <summary>Display name — names are what an operator recognises, ids are not.</summary>
        public Func<T, string> Name { get; private set; }
        /// <summary>The watched properties, in the order they are read — which is the order changes are reported in.</summary>
        public IReadOnlyList<EntityProperty<T>> Properties { get; private set; }
    }
}
