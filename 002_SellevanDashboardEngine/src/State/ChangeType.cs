namespace Sellevan.Dashboard.Engine.State
{
    /// <summary>What an entity-state row did.</summary>
    public enum ChangeType
    {
        /// <summary>
        /// The values are explicit. Added is 0, so an unset ChangeType reads Added.
        /// </summary>
        Added = 0,
        Removed = 1,
        Modified = 2,
    }
}
