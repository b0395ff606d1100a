namespace CyreTra.Core.Client
{
    /// <summary>
    /// Outcome of switching the account context. Carried as a value rather than thrown so
    /// the caller can tell a missing membership apart from a genuine failure.
    /// </summary>
    public enum SwitchContextStatus
    {
        /// <summary>
        /// Success is the zero value, so an unset status reads as Success.
        /// </summary>
        Success,
        NotMember,
        Failed,
    }
}
