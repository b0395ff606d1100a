using System;
using System.Threading.Tasks;
using CyreTra.Core.Common;
using CyreTra.Core.Config;

namespace CyreTra.Core.Connection
{
    /// <summary>
    /// Owns the plug-in's one active connection.
    /// </summary>
    public interface IConnectionManager
    {
        IMelratiaConnection ActiveConnection { get; }
        bool IsConnected { get; }

        /// <summary>Raised for every status change of the active connection.</summary>
        event EventHandler<ConnectionStatusChangedEventArgs> StatusChanged;

        bool IsSessionLive(string sessionId);
        Task<bool> StartConnectionAsync(ConnectionSettings settings, FileConnectionValidation fileValidation);
        Task StopConnectionAsync(bool cleanSessionInfo, bool terminateRemoteSession);
    }
}
