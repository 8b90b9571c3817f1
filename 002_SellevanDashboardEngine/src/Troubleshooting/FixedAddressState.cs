namespace Sellevan.Dashboard.Engine.Troubleshooting
{
    public enum FixedAddressState
    {
        /// <summary>
        /// The numbers are explicit. NotBound is 0, the value of an unset field.
        /// </summary>
        NotBound = 0,
        Checking = 1,
        Bound = 2,
        Unverified = 3,
        Failed = 4,
        /// <summary>The check answered with this instance's own token.</summary>
        Self = 5,
    }
}
