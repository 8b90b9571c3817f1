/*
 * Entity kind names as they appear on the wire. They are compared as exact, case-sensitive
 * strings, and each one can fill the kind part of an alert id, as in
 * "security-alarm:SecurityDevice:12".
 */
namespace Sellevan.Dashboard.Engine.Contract
{
    /// <summary>
    /// Entity kinds as the wire names them. Strings, not an enum.
    /// </summary>
    public static class EntityKinds
    {
        public const string Room = "Room";
        public const string Light = "Light";
        public const string Shade = "Shade";
        public const string Scene = "Scene";
        public const string DoorSensor = "DoorSensor";
        public const string OccupancySensor = "OccupancySensor";
        public const string PhotoSensor = "PhotoSensor";
        public const string DoorLock = "DoorLock";
        public const string SecurityDevice = "SecurityDevice";
        public const string Thermostat = "Thermostat";
        public const string MediaRoom = "MediaRoom";
    }
}
