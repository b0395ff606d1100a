namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// What was done with a backend-ready notice.
    /// </summary>
    public enum BackendReadyOutcome
    {
        /// <summary>Stale connection or duplicate ready — nothing sent.</summary>
        Ignored,
        /// <summary>
        /// Ignored is the zero value, so a default outcome means nothing was sent.
        /// </summary>
        Committed,
        Replayed,
    }
}
