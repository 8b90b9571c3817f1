namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>
    /// Outcome of asking the shared runner for a report.
    /// </summary>
    public enum SharedRunOutcome
    {
        /// <summary>
        /// There are no explicit values, so Ran is 0 and is the default.
        /// </summary>
        Ran,
        Joined,
        Cached,
        StillRunning,
    }
}
