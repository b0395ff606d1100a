namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// Where this plugin's CAD registration stands against the backend.
    /// </summary>
    public enum CadRegistrationState
    {
        /// <summary>Nothing to register under.</summary>
        NotRequested,

        /// <summary>Registration is in progress.</summary>
        Pending,

        /// <summary>The registration went out and has not yet been confirmed.</summary>
        Sent,

        /// <summary>The backend confirmed the registration.</summary>
        Committed,

        /// <summary>The backend had already registered this instance.</summary>
        Duplicate,

        /// <summary>The registration failed for good.</summary>
        TerminalFailed,
    }
}
