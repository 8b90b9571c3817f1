namespace Sellevan.Selvilin.Dashboard.Licensing
{
    /// <summary>What the licence check came to.</summary>
    public enum LicenceState
    {
        /// <summary>Not judged: never checked, or the server could not be reached and nothing is cached.</summary>
        Unverified,
        Licensed,
        /// <summary>The server, or the missing key, said no.</summary>
        Rejected,
    }
}
