namespace CyreTra.Core.Client
{
    /// <summary>
    /// Which credential cohort a document authenticates into.
    /// </summary>
    public enum AuthCohort
    {
        /// <summary>
        /// Token is the zero value, so a default AuthCohort means Token, not None.
        /// </summary>
        Token,
        License,
        None,
    }
}
