using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTra.Core.Client;
using CyreTra.Core.Common;
using CyreTra.Core.Config;
using CyreTra.Core.Connection;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Adapter;

/// <summary>
/// An <see cref="IMelratiaConnection"/> that reaches Melratia Desktop over a
/// <see cref="CadAdapterConnection"/> instead of opening its own socket.
/// <para>
/// <see cref="StartAsync"/> returns before Desktop answers: the connection loop runs in the
/// background, reconnects with a backoff, and reports its progress through
/// <see cref="StatusChanged"/> and <see cref="IsConnected"/>.
/// </para>
/// </summary>
/// <remarks>
/// A document without a file path cannot be connected; <see cref="StartAsync"/> then returns
/// <c>false</c>.
/// </remarks>
public sealed class DesktopConnection : IMelratiaConnection
{
    // Injectable channel factory, inter-attempt delay and Desktop-signal watch.
    private readonly Func<CancellationToken, CadAdapterConnection> _createChannel;
    /// <summary>
    /// Injectable so tests can replace the real Task.Delay backoff wait.
    /// </summary>
    private readonly Func<int, CancellationToken, Task> _delay;
    private readonly Func<Action, IDisposable?> _watchDesktopSignal;

    private CancellationTokenSource? _lifetime;
    private Task? _runner;
    private CadAdapterConnection? _channel;
    private ConnectionStatus _status = ConnectionStatus.Disconnected;
    /// <summary>
    /// A committed attempt survives channel restarts so a reconnect adopts it instead of
    /// registering the document again.
    /// </summary>
    private CadRegistrationAttempt? _committedAttempt;

    /// <summary>The Desktop-signal watch behind <see cref="Wake"/> — owned here, disposed on stop.</summary>
    private IDisposable? _signalWatch;

    /// <summary>The loop's current backoff sleep, ended early by a Desktop-signal event.</summary>
    private volatile TaskCompletionSource<bool>? _wake;

    private FileConnectionValidation? _fileValidation;

    public DesktopConnection()
        : this(
            createChannel: ct => new CadAdapterConnection(ct),
            delay: null,
            watchDesktopSignal: null)
    {
    }

    internal DesktopConnection(
        Func<CancellationToken, CadAdapterConnection> createChannel,
        Func<int, CancellationToken, Task>? delay = null,
        Func<Action, IDisposable?>? watchDesktopSignal = null)
    {
        _createChannel = createChannel ?? throw new ArgumentNullException(nameof(createChannel));
        _delay = delay ?? ((milliseconds, token) => Task.Delay(milliseconds, token));
        _watchDesktopSignal = watchDesktopSignal ?? DesktopDiscovery.WatchSignalDirectory;
    }

    public bool IsConnected => _channel?.IsConnected ?? false;

    public ConnectionStatus Status => _status;

    public ConnectionSettings? Settings { get; private set; }

    public string? CurrentFilePath { get; private set; }

    public string? CurrentSessionId => _channel?.CurrentSessionId;

    /// <summary><c>true</c> while the current file validation is presence-only.</summary>
    public bool PresenceOnly => _fileValidation?.PresenceOnly ?? false;

    public event EventHandler<CommandReceivedEventArgs>? CommandReceived;

    public event EventHandler<ConnectionStatusChangedEventArgs>? StatusChanged;

    /// <inheritdoc />
    /// <remarks>
    /// The reconnect loop runs on the thread pool. Returns once the loop is running — Desktop's
    /// answer arrives asynchronously through <see cref="IsConnected"/> and
    /// <see cref="StatusChanged"/>.
    /// </remarks>
    public Task<bool> StartAsync(
        ConnectionSettings settings,
        FileConnectionValidation fileValidation,
        LicenseValidationResult? licenseValidation = null)
    {
        // One start per instance: StopAsync clears _lifetime, after which StartAsync may run
        // again.
        if (_lifetime != null)
            throw new InvalidOperationException("Connection already started");

        // Checked before any state is set, so a rejected start leaves the instance unstarted and
        // StopAsync does nothing.
        if (string.IsNullOrWhiteSpace(fileValidation?.FilePath))
            return Task.FromResult(false);

        Settings = settings;
        CurrentFilePath = fileValidation.FilePath;
        _fileValidation = fileValidation;
        _lifetime = new CancellationTokenSource();
        var token = _lifetime.Token;

        SetStatus(ConnectionStatus.Connecting, "Waiting for Melratia Desktop. Open Desktop to connect.");

        // A change of the discovery file ends the current backoff early; a watch that could
        // not be set up just leaves the backoff in charge.
        _signalWatch = _watchDesktopSignal(Wake);

        // Returning true means only that the loop started, not that Desktop answered.
        _runner = Task.Run(() => RunAsync(fileValidation, token));
        return Task.FromResult(true);
    }

    /// <summary>End the current backoff sleep early after a Desktop-signal event. Any thread.</summary>
    private void Wake() => _wake?.TrySetResult(true);

    private async Task RunAsync(FileConnectionValidation fileValidation, CancellationToken ct)
    {
        // The reconnect backoff: 1s, doubling to a 15s cap, reset after a connection that
        // actually started or a Desktop-signal wake.
        var delayMs = 1000;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // RunContinuationsAsynchronously keeps the loop's resumption from running inline
                // on the status-event thread that completes ended.
                var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (ct.Register(() => ended.TrySetCanceled()))
                using (var channel = _createChannel(ct))
                {
                    _channel = channel;
                    // On the first cycle this passes null, because nothing has been committed yet.
                    channel.AdoptRegistration(_committedAttempt);

                    EventHandler<ConnectionStatusChangedEventArgs> onStatus = (_, args) =>
                    {
                        if (ct.IsCancellationRequested)
                            return;

                        // The first session from Desktop leaves presence-only mode.
                        if (fileValidation.PresenceOnly && channel.CurrentSessionId != null)
                            fileValidation.PresenceOnly = false;

                        // A disconnect or failure ends this cycle so the loop backs off.
                        if (args.Status == ConnectionStatus.Disconnected || args.Status == ConnectionStatus.Failed)
                            ended.TrySetResult(true);

                        SetStatus(args.Status, args.Message);
                    };
                    channel.StatusChanged += onStatus;

                    try
                    {
                        var started = await channel.StartAsync(Settings!, fileValidation, null).ConfigureAwait(false);
                        if (started)
                        {
                            delayMs = 1000;
                            await ended.Task.ConfigureAwait(false);
                        }

                        // Terminal failure and AutoReconnect off both leave the loop, but the
                        // finally block still stops the channel and keeps any commit first.
                        if (channel.HasTerminalFailure)
                            return;

                        if (Settings?.AutoReconnect == false)
                            return;
                    }
                    finally
                    {
                        channel.StatusChanged -= onStatus;
                        // Session info is kept and the remote session is left open, so the next
                        // cycle can resume the same registration.
                        await channel.StopAsync(cleanSessionInfo: false, terminateRemoteSession: false).ConfigureAwait(false);
                        // Carry a confirmed attempt to the next cycle.
                        if (channel.Registration?.HasCommittedBinding ?? false)
                            _committedAttempt = channel.Registration;
                        _channel = null;
                    }
                }

                // Throwing here lets a cancel during the channel cycle exit through the graceful
                // catch instead of reporting Reconnecting.
                ct.ThrowIfCancellationRequested();
                SetStatus(ConnectionStatus.Reconnecting, "Reconnecting to Melratia Desktop. No action is required while Desktop restarts.");

                var wake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Published before the sleep starts; a Wake before this line completes the
                // previous TCS and is lost.
                _wake = wake;
                var delayTask = _delay(delayMs, ct);
                var completed = await Task.WhenAny(delayTask, wake.Task).ConfigureAwait(false);

                if (completed == wake.Task)
                {
                    delayMs = 1000;
                }
                else
                {
                    // Awaiting the finished delay rethrows its cancellation, so StopAsync during a
                    // backoff ends the loop.
                    await delayTask.ConfigureAwait(false);
                    // Example: 1s, 2s, 4s, 8s, then 15s on every later failure, since 16s is
                    // capped.
                    delayMs = Math.Min(delayMs * 2, 15000);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // StopAsync cancelled the loop — a graceful exit.
        }
        catch (Exception ex)
        {
            Logger.Error("[adapter] Desktop connection stopped: " + ex.Message);
            SetStatus(ConnectionStatus.Failed, "Could not connect to Desktop. Run Melratia to try again.");
        }
    }

    public async Task StopAsync(bool cleanSessionInfo = false, bool terminateRemoteSession = false)
    {
        var lifetime = _lifetime;
        if (lifetime == null)
            return;

        lifetime.Cancel();
        // Waits for the loop so the channel is stopped before the status flips to Disconnected.
        if (_runner != null)
            await _runner.ConfigureAwait(false);

        _runner = null;
        _lifetime = null;
        lifetime.Dispose();
        _signalWatch?.Dispose();
        _signalWatch = null;
        SetStatus(ConnectionStatus.Disconnected, "Disconnected from the desktop app");
    }

    /// <summary>
    /// This connection has no inbound command stream of its own — nothing ever raises
    /// <see cref="CommandReceived"/>, so a direct caller gets <c>false</c>.
    /// </summary>
    public Task<bool> SendResponseAsync(string responseJson, string? clientId = null)
        => Task.FromResult(false);

    private void SetStatus(ConnectionStatus status, string message)
    {
        _status = status;
        StatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(status, message));
    }

    public void Dispose()
    {
        try { _lifetime?.Cancel(); } catch { }
        try { _signalWatch?.Dispose(); } catch { }
        // Only cancels and does not await the runner; the loop's own finally stops the channel it
        // was using.
        _channel?.Dispose();
    }
}
