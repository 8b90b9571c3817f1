using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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

    /// <summary>
    /// The named-property tables for each entity type.
    /// </summary>
    public static class EntityDescriptors
    {
        /// <summary>
        /// Matches the "Level" entries of Light and PhotoSensor below; rename them together.
        /// </summary>
        public const string LevelProperty = "Level";

        private static EntityProperty<T> P<T>(string name, Func<T, object> read)
        {
            return new EntityProperty<T>(name, read);
        }

        /// <summary>
        /// A null sequence gives an empty string, so null and an empty list read the same. Order is
        /// kept, and a state that itself contains "|" cannot be told apart from two states.
        /// </summary>
        private static string JoinStates(IEnumerable<string> states)
        {
            return states == null ? "" : string.Join("|", states);
        }

        /// <summary>
        /// A null list gives an empty string, and a null element becomes the text "null". Each
        /// setpoint is written as Type=Temperature[Min,Max]. For example, a type Heat at 21.5 with
        /// limits 10 and 30 gives "Heat=21.5[10,30]", and several setpoints are joined with "|".
        /// </summary>
        private static string JoinSetpoints(IEnumerable<Setpoint> setpoints)
        {
            if (setpoints == null) return "";
            // The invariant culture keeps "21.5" from turning into "21,5" under locales that use a
            // decimal comma.
            return string.Join("|", setpoints.Select(s => s == null ? "null"
                : string.Format(CultureInfo.InvariantCulture, "{0}={1}[{2},{3}]", s.Type, s.Temperature, s.Min, s.Max)));
        }

        /// <summary>
        /// Each descriptor takes the type name, an id reader, a name reader, and then its readable
        /// properties in order.
        /// </summary>
        public static readonly EntityDescriptor<Room> Room =
            new EntityDescriptor<Room>("Room", x => x.Id, x => x.Name,
                P<Room>("Name", x => x.Name));

        public static readonly EntityDescriptor<Light> Light =
            new EntityDescriptor<Light>("Light", x => x.Id, x => x.Name,
                P<Light>("Name", x => x.Name),
                P<Light>("RoomId", x => x.RoomId),
                P<Light>("SubType", x => x.SubType),
                P<Light>("Level", x => x.Level),
                P<Light>("Online", x => x.Online));

        public static readonly EntityDescriptor<Shade> Shade =
            new EntityDescriptor<Shade>("Shade", x => x.Id, x => x.Name,
                P<Shade>("Name", x => x.Name),
                P<Shade>("RoomId", x => x.RoomId),
                P<Shade>("SubType", x => x.SubType),
                P<Shade>("Position", x => x.Position),
                P<Shade>("Online", x => x.Online));

        public static readonly EntityDescriptor<Scene> Scene =
            new EntityDescriptor<Scene>("Scene", x => x.Id, x => x.Name,
                P<Scene>("Name", x => x.Name),
                P<Scene>("RoomId", x => x.RoomId),
                P<Scene>("Type", x => x.Type),
                P<Scene>("Active", x => x.Active));

        public static readonly EntityDescriptor<DoorSensor> DoorSensor =
            new EntityDescriptor<DoorSensor>("DoorSensor", x => x.Id, x => x.Name,
                P<DoorSensor>("Name", x => x.Name),
                P<DoorSensor>("RoomId", x => x.RoomId),
                P<DoorSensor>("Open", x => x.Open),
                P<DoorSensor>("BatteryLow", x => x.BatteryLow),
                P<DoorSensor>("Online", x => x.Online));

        public static readonly EntityDescriptor<OccupancySensor> OccupancySensor =
            new EntityDescriptor<OccupancySensor>("OccupancySensor", x => x.Id, x => x.Name,
                P<OccupancySensor>("Name", x => x.Name),
                P<OccupancySensor>("RoomId", x => x.RoomId),
                P<OccupancySensor>("Presence", x => x.Presence));

        public static readonly EntityDescriptor<PhotoSensor> PhotoSensor =
            new EntityDescriptor<PhotoSensor>("PhotoSensor", x => x.Id, x => x.Name,
                P<PhotoSensor>("Name", x => x.Name),
                P<PhotoSensor>("RoomId", x => x.RoomId),
                P<PhotoSensor>("Level", x => x.Level),
                P<PhotoSensor>("Online", x => x.Online));

        public static readonly EntityDescriptor<DoorLock> DoorLock =
            new EntityDescriptor<DoorLock>("DoorLock", x => x.Id, x => x.Name,
                P<DoorLock>("Name", x => x.Name),
                P<DoorLock>("RoomId", x => x.RoomId),
                P<DoorLock>("Locked", x => x.Locked),
                P<DoorLock>("Online", x => x.Online));

        public static readonly EntityDescriptor<SecurityDevice> SecurityDevice =
            new EntityDescriptor<SecurityDevice>("SecurityDevice", x => x.Id, x => x.Name,
                P<SecurityDevice>("Name", x => x.Name),
                P<SecurityDevice>("RoomId", x => x.RoomId),
                P<SecurityDevice>("State", x => x.State),
                P<SecurityDevice>("AvailableStates", x => JoinStates(x.AvailableStates)),
                P<SecurityDevice>("Online", x => x.Online));

        public static readonly EntityDescriptor<Thermostat> Thermostat =
            new EntityDescriptor<Thermostat>("Thermostat", x => x.Id, x => x.Name,
                P<Thermostat>("Name", x => x.Name),
                P<Thermostat>("RoomId", x => x.RoomId),
                P<Thermostat>("CurrentTemperature", x => x.CurrentTemperature),
                P<Thermostat>("Units", x => x.Units),
                P<Thermostat>("Mode", x => x.Mode),
                P<Thermostat>("FanMode", x => x.FanMode),
                P<Thermostat>("SchedulerState", x => x.SchedulerState),
                P<Thermostat>("Setpoints", x => JoinSetpoints(x.Setpoints)),
                P<Thermostat>("Online", x => x.Online));

        public static readonly EntityDescriptor<MediaRoom> MediaRoom =
            new EntityDescriptor<MediaRoom>("MediaRoom", x => x.Id, x => x.Name,
                P<MediaRoom>("Name", x => x.Name),
                P<MediaRoom>("RoomId", x => x.RoomId),
                P<MediaRoom>("PowerOn", x => x.PowerOn),
                P<MediaRoom>("Volume", x => x.Volume),
                P<MediaRoom>("Muted", x => x.Muted),
                P<MediaRoom>("CurrentSourceId", x => x.CurrentSourceId),
                P<MediaRoom>("CurrentSourceName", x => x.CurrentSourceName));
    }
}
