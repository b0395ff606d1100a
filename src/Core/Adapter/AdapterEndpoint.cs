using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// One adapter session's end of the desktop channel: a named-pipe client
    /// speaking one JSON object per line, UTF-8 without a byte-order mark.
    /// </summary>
    public sealed class AdapterEndpoint : IDisposable
    {
        /// <summary>
        /// Longest JSON line, in characters, the adapter will send — one
        /// megabyte.
        /// </summary>
        public const int MaxLineLength = 1024 * 1024;

        /// <summary>
        /// Holds the name already normalized by PipeEndpointName, not the raw endpoint string given
        /// to TryCreate.
        /// </summary>
        private readonly string _pipeName;

        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can make Dispose run only once across
        /// threads.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// One slot only, so only one WriteLineAsync is ever in flight on the shared writer.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        private AdapterEndpoint(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Validates the endpoint name and prepares a client for it without
        /// connecting — the desktop may not be running yet at startup, and
        /// <see cref="ConnectAsync"/> is where that wait happens. Returns
        /// <c>false</c> with a reason when the name is malformed.
        /// </summary>
        public static bool TryCreate(string endpoint, out AdapterEndpoint adapterEndpoint, out string error)
        {
            adapterEndpoint = null;
            string pipeName;
            // A malformed name returns false without creating anything, so there is nothing to
            // dispose on that path.
            if (!PipeEndpointName.TryNormalize(endpoint, out pipeName, out error))
            {
                return false;
            }

            adapterEndpoint = new AdapterEndpoint(pipeName);
            return true;
        }

        /// <summary>Whether the pipe is currently open.</summary>
        public bool IsConnected
        {
            get
            {
                // Read into a local first, because Dispose may set _pipe to null between the null
                // check and the IsConnected call.
                var pipe = _pipe;
                return pipe != null && pipe.IsConnected;
            }
        }

        /// <summary>
        /// Waits for the desktop's listener to accept, up to
        /// <paramref name="timeoutMs"/>. Cancelled through
        /// <paramref name="cancellationToken"/>, in which case the pending
        /// connect throws <see cref="OperationCanceledException"/>. A failed
        /// attempt leaves the endpoint reusable for the next try.
        /// </summary>
        public async Task ConnectAsync(int timeoutMs, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();

            var pipe = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            try
            {
                // A timeout throws TimeoutException; the pipe is disposed below and no fields are
                // touched, so ConnectAsync can be called again.
                await pipe.ConnectAsync(timeoutMs, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Disposes only the pipe created in this call, which is never stored when the
                // connect fails.
                pipe.Dispose();
                throw;
            }

            // A second successful connect replaces these fields without disposing the earlier
            // pipe, reader and writer.
            _pipe = pipe;
            // Encoding without a byte-order mark and detection turned off, so a BOM never appears
            // as the start of the first frame.
            _reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
            // AutoFlush sends each line as soon as it is written; without it, frames would wait in
            // the 1024-byte buffer.
            _writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
            {
                AutoFlush = true,
            };

            Logger.Debug($"[adapter] Connected to the desktop channel on {_pipeName}");
        }

        /// <summary>
        /// Writes one frame, serialised so concurrent senders never interleave
        /// a line. Returns <c>false</c> when there is no open writer or the
        /// line is too long. Cancellation still propagates.
        /// </summary>
        public async Task<bool> TrySendAsync(string json, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }
            // The limit is counted in UTF-16 characters, not bytes, so a frame at the limit can
            // take more than a megabyte of UTF-8.
            if (json.Length > MaxLineLength)
            {
                Logger.Warning(
                    $"[adapter] Refusing to send a {json.Length}-character frame; " +
                    $"the channel accepts at most {MaxLineLength}");
                return false;
            }

            // Taken once before the lock. A Dispose that runs while a send is waiting turns that
            // send into an ObjectDisposedException, not false.
            var writer = _writer;
            if (writer == null)
            {
                return false;
            }

            // Waiting here can throw OperationCanceledException, and nothing has been written when
            // it does.
            await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await writer.WriteLineAsync(json).ConfigureAwait(false);
                return true;
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Reads the next frame, or <c>null</c> once the peer has closed the
        /// stream — the signal that the adapter's lifetime is over.
        ///
        /// Pending reads cannot be cancelled through the stream itself, so
        /// cancellation disposes the pipe, which completes the pending read
        /// with an exception that is then surfaced as
        /// <see cref="OperationCanceledException"/>.
        /// </summary>
        public async Task<string> ReadFrameAsync(CancellationToken cancellationToken)
        {
            ThrowIfDisposed();
            var reader = _reader;
            if (reader == null)
            {
                return null;
            }

            // Disposing the pipe is the only way to break a pending ReadLineAsync. After that the
            // endpoint cannot read or write until it reconnects.
            using (cancellationToken.Register(() =>
            {
                try
                {
                    _pipe?.Dispose();
                }
                catch
                {
                    // Teardown race; the pending read reports the failure.
                }
            }))
            {
                try
                {
                    string line;
                    do
                    {
                        // Checked before each read, including after blank lines are skipped, so a
                        // request already cancelled never starts another read.
                        cancellationToken.ThrowIfCancellationRequested();
                        line = await reader.ReadLineAsync().ConfigureAwait(false);
                        // A line that arrives after cancellation is dropped, because the pipe may
                        // already be torn down.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (line == null)
                        {
                            // A null line means end of stream, not an empty frame; blank frames
                            // are skipped by the loop condition below.
                            return null;
                        }
                    }
                    // Blank lines are skipped so a peer that pads its frames
                    // with a trailing newline stays interoperable.
                    while (string.IsNullOrWhiteSpace(line));

                    return line;
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    // Any read error that happens once cancellation has been requested is reported
                    // as a cancellation. Errors while not cancelled pass through unchanged.
                    throw new OperationCanceledException(cancellationToken);
                }
            }
        }

        public void Dispose()
        {
            // Only the first caller gets past this point; later or concurrent calls return without
            // doing anything.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // Fields are copied and cleared first so that IsConnected and TrySendAsync see null,
            // not half-disposed objects.
            var writer = _writer;
            var reader = _reader;
            var pipe = _pipe;
            _writer = null;
            _reader = null;
            _pipe = null;

            // The writer and reader were opened with leaveOpen, so the pipe is disposed
            // separately, last.
            try { writer?.Dispose(); } catch { /* teardown race */ }
            try { reader?.Dispose(); } catch { /* teardown race */ }
            try { pipe?.Dispose(); } catch { /* teardown race */ }

            // A TrySendAsync already waiting on the lock will throw once the lock is disposed.
            _writeLock.Dispose();
        }

        private void ThrowIfDisposed()
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(AdapterEndpoint));
            }
        }
    }
}
