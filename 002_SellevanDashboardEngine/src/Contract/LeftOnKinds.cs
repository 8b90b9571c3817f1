namespace Sellevan.Dashboard.Engine.Contract
{
    /// <summary>
    /// Why something was flagged.
    /// </summary>
    public static class LeftOnKinds
    {
        /// Lit while nothing in the room is being used.
        public const string VacantRoom = "vacant-room";

        /// Lit across the night with nobody using the room.
        public const string Overnight = "overnight";
    }
}
