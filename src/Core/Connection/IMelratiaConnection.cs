/*
 * The contract RhinoConnectionManager drives for each connection. It subscribes to StatusChanged,
 * calls StartAsync, and later calls StopAsync before Dispose. A connection whose start fails is
 * disposed without StopAsync.
 */
using System;
using System.Threading.Tasks;
using CyreTra.Core.Client;
using CyreTra.Core.Common;
using CyreTra.Core.Config;

namespace CyreTra.Core.Connection
{
    /// <summary>
    /// One connection of the plug-in: to Melratia Desktop (<c>DesktopConnection</c>,
    /// <c>CadAdapterConnection</c>) or to the backend server (<c>MelratiaClient</c>).
    /// </summary>
    public interface IMelratiaConnection : IDisposable
    {
        bool IsConnected { get; }
        ConnectionStatus Status { get; }
        ConnectionSettings Settings { get; }
        string CurrentSessionId { get; }
        string CurrentFilePath { get; }

        event EventHandler<CommandReceivedEventArgs> CommandReceived;
        event EventHandler<ConnectionStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// RhinoConnectionManager never passes licenseValidation, so it stays null there. A false
        /// result makes the manager discard the connection.
        /// </summary>
        Task<bool> StartAsync(ConnectionSettings settings, FileConnectionValidation fileValidation, LicenseValidationResult licenseValidation = null);
        Task StopAsync(bool cleanSessionInfo = false, bool terminateRemoteSession = false);
        Task<bool> SendResponseAsync(string responseJson, string clientId = null);
    }
}
