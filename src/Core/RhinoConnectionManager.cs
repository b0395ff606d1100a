/*
 * Keeps at most one connection and relays its status events. Starting and stopping both run under
 * a one-slot semaphore. A start first stops and disposes the current connection. It then builds
 * either the Desktop channel (also when settings are null) or the backend client filled with the
 * signed-in account's ids, subscribes to it and starts it. A connection that fails to start is
 * unhooked and disposed at once. The first Connected event for each new session id launches a
 * background capability sync before the event reaches subscribers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTra.Core.Adapter;
using CyreTra.Core.Client;
using CyreTra.Core.Common;
using CyreTra.Core.Config;
using CyreTra.Core.Connection;
using CyreTra.Core.GrasshopperCapabilities;
using CyreTra.Core.Logging;

namespace CyreTra.Core
{
    /// <summary>
    /// Builds and owns the active connection: a <see cref="DesktopConnection"/> while
    /// <see cref="MelratiaSettings.UseDesktopChannel"/> is on, a <see cref="MelratiaClient"/>
    /// otherwise. Starting a connection stops the previous one first. Each session that connects
    /// gets one Grasshopper capability sync.
    /// </summary>
    public class RhinoConnectionManager : IConnectionManager, IDisposable
    {
        private readonly MelratiaSettings _settings;
        private readonly AccountManager _accountManager;
        private readonly GrasshopperCapabilityOnConnectSyncer _capabilitySyncer = new GrasshopperCapabilityOnConnectSyncer();
        /// <summary>
        /// Serialises StartConnectionAsync and StopConnectionAsync. StopActiveAsync runs only
        /// inside it, so two overlapping starts cannot both end up holding a connection.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private IMelratiaConnection _active;
        /// <summary>
        /// Stops repeated Connected events for one session from syncing again. It is cleared on
        /// stop, so reconnecting to the same session syncs once more.
        /// </summary>
        private string _lastSyncedSessionId;

        public RhinoConnectionManager(MelratiaSettings settings, AccountManager accountManager)
        {
            _settings = settings;
            _accountManager = accountManager;
        }

        public IMelratiaConnection ActiveConnection => _active;

        public bool IsConnected => _active?.IsConnected ?? false;

        public event EventHandler<ConnectionStatusChangedEventArgs> StatusChanged;

        public bool IsSessionLive(string sessionId)
        {
            // Read once, so every check tests the same connection even if a start or stop replaces
            // _active meanwhile.
            var active = _active;
            return !string.IsNullOrEmpty(sessionId)
                && active != null
                && active.IsConnected
                && string.Equals(active.CurrentSessionId, sessionId, StringComparison.Ordinal);
        }

        public async Task<bool> StartConnectionAsync(ConnectionSettings settings, FileConnectionValidation fileValidation)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopActiveAsync(false, false).ConfigureAwait(false);

                IMelratiaConnection connection;
                if (_settings?.UseDesktopChannel ?? true)
                {
                    connection = new DesktopConnection();
                }
                else
                {
                    // The backend session is opened for the signed-in account.
                    var (userId, licenseId) = await _accountManager.GetIdentityAsync().ConfigureAwait(false);
                    // ??= keeps ids the caller already set. These ids are written into the
                    // caller's settings object.
                    settings.UserGuid ??= userId;
                    settings.LicenseId ??= licenseId;
                    connection = new MelratiaClient();
                }

                // Hooked and published before StartAsync, so a Connected event raised during the
                // start already triggers the sync and reaches subscribers.
                connection.StatusChanged += OnConnectionStatusChanged;
                _active = connection;
                bool started;
                try
                {
                    // A throwing start is logged and treated like a false result, so no exception
                    // leaves this method.
                    started = await connection.StartAsync(settings, fileValidation).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not start the connection: " + ex.Message);
                    started = false;
                }

                if (!started)
                {
                    connection.StatusChanged -= OnConnectionStatusChanged;
                    _active = null;
                    connection.Dispose();
                }
                return started;
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task StopConnectionAsync(bool cleanSessionInfo, bool terminateRemoteSession)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await StopActiveAsync(cleanSessionInfo, terminateRemoteSession).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task StopActiveAsync(bool cleanSessionInfo, bool terminateRemoteSession)
        {
            var connection = _active;
            if (connection == null)
                return;

            // The finally unhooks and disposes even when StopAsync throws. That exception still
            // reaches the caller, so a start that hits it returns before building a new
            // connection.
            try
            {
                await connection.StopAsync(cleanSessionInfo, terminateRemoteSession).ConfigureAwait(false);
            }
            finally
            {
                connection.StatusChanged -= OnConnectionStatusChanged;
                _active = null;
                _lastSyncedSessionId = null;
                connection.Dispose();
            }
        }

        private void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            var sessionId = (sender as IMelratiaConnection)?.CurrentSessionId;
            // For example, Connected twice for session "A" gives one sync. After a stop clears the
            // field, "A" connecting again gives another.
            if (e.Status == ConnectionStatus.Connected && !string.IsNullOrEmpty(sessionId)
                && !string.Equals(sessionId, _lastSyncedSessionId, StringComparison.Ordinal))
            {
                _lastSyncedSessionId = sessionId;
                _capabilitySyncer.SyncInBackground(sessionId);
            }

            StatusChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Disposes directly, without the gate or StopAsync.
        /// </summary>
        public void Dispose()
        {
            _active?.Dispose();
            _active = null;
        }
    }
}
