namespace Sellevan.Dashboard.Engine.Contract
{
    /// <summary>Outcomes as the wire names them - strings, not an enum.</summary>
    public static class TroubleshootOutcome
    {
        /// <summary>
        /// These are wire values, so renaming one changes what receivers must match.
        /// </summary>
        public const string Pass = "Pass";
        public const string Warn = "Warn";
        public const string Fail = "Fail";
        public const string Skipped = "Skipped";
    }
}
