namespace CyreTra.Core.Connection
{
    /// <summary>
    /// Connection status enumeration
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// Disconnected is the zero value, so a fresh status reads as Disconnected.
        /// </summary>
        Disconnected,
        Connecting,
        Connected,
        Reconnecting,
        Failed,
        Error
    }
}
