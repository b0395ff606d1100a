using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using CyreTra.Core.Logging;

namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// Serialises plugin tool commands onto a single background worker.
    /// </summary>
    /// <remarks>
    /// The intake only enqueues and returns, so it is never held up while a tool occupies the
    /// worker.
    ///
    /// The worker runs exactly one command at a time, in arrival order, so results go out in the
    /// order the commands were received.
    ///
    /// Cancellation is cooperative. A running command is never aborted; a cancelled command that
    /// is still queued is dropped before it runs.
    /// </remarks>
    public sealed class ToolCommandQueue
    {
        /// <summary>
        /// Bounded intake. TryAdd without a timeout returns false at capacity instead of blocking,
        /// which keeps TryAccept from waiting.
        /// </summary>
        private readonly BlockingCollection<ToolCommandWorkItem> _queue;
        private readonly Func<ToolCommandWorkItem, Task> _runOne;
        private readonly Func<string, string, string, Task> _sendFallback;
        /// <summary>
        /// Holds one token source per command id from acceptance until Complete or
        /// ReleasePendingAndDispose. Cancel and the duplicate-id check both rely on an id being
        /// present only while its command is queued or running.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellations =
            new ConcurrentDictionary<string, CancellationTokenSource>();

        /// <param name="capacity">Intake bound.</param>
        /// <param name="runOne">Executes one command and sends its single response.</param>
        /// <param name="sendFallback">Answers a command that could not be run.</param>
        public ToolCommandQueue(int capacity, Func<ToolCommandWorkItem, Task> runOne, Func<string, string, string, Task> sendFallback)
        {
            // The bound must be at least one.
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            _queue = new BlockingCollection<ToolCommandWorkItem>(capacity);
            _runOne = runOne ?? throw new ArgumentNullException(nameof(runOne));
            _sendFallback = sendFallback ?? throw new ArgumentNullException(nameof(sendFallback));
        }

        /// <summary>Starts the worker. It runs until the intake is completed or <paramref name="ct"/> fires.</summary>
        public Task Start(CancellationToken ct) => Task.Run(() => RunAsync(ct));

        /// <summary>
        /// Accepts a command. Never blocks.
        /// </summary>
        public bool TryAccept(string id, string tool, JObject parameters, CancellationToken parentToken)
        {
            // The id is the key for cancellation. A blank id is refused before anything is
            // registered, and no refusal is sent.
            if (string.IsNullOrWhiteSpace(id))
            {
                Logger.Warning("[queue] Refusing a command with no id");
                return false;
            }

            // Linked to the parent token, so cancelling the parent cancels every command accepted
            // under it. Cancel(id) reaches only this one.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(parentToken);

            // A second command carrying an id that is already in flight would overwrite the first
            // one's token source, so its cancel could never reach it.
            if (!_cancellations.TryAdd(id, cancellation))
            {
                cancellation.Dispose();
                Logger.Warning($"[queue] Ignoring a second command with id {id} — the one already in flight owns that id and will answer for it");
                return false;
            }

            var item = new ToolCommandWorkItem
            {
                Id = id,
                Tool = tool,
                Parameters = parameters,
                Cancellation = cancellation
            };

            // Once adding is completed, TryAdd throws instead of returning false, so that case is
            // checked first and refused like a full queue.
            if (_queue.IsAddingCompleted || !_queue.TryAdd(item))
            {
                // Frees the id before answering, so a retry with the same id can be accepted.
                Complete(item);
                Logger.Warning($"[queue] Command intake queue full — refusing {tool} ({id})");
                // The refusal is not awaited so intake never waits on a send. Only a faulted send
                // is logged.
                _sendFallback(id, tool, "plugin command queue is full")
                    .ContinueWith(t => Logger.Error($"[queue] Failed to send the refusal for {id}: {t.Exception?.GetBaseException().Message}"),
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted,
                        TaskScheduler.Default);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cancels the command with the given id.
        /// </summary>
        /// <remarks>
        /// An id leaves <see cref="_cancellations"/> only when its command has finished, so a miss
        /// means there is nothing left to cancel.
        /// </remarks>
        public void Cancel(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;

            if (!_cancellations.TryGetValue(id, out var target))
            {
                Logger.Debug($"[queue] Cancel for {id} arrived after it finished");
                return;
            }

            // This only signals the token. A running command stops only if it observes it.
            try { target.Cancel(); }
            // The command finished and disposed its token source between the lookup and the
            // cancel, so there is nothing left to stop.
            catch (ObjectDisposedException) { }
        }

        /// <summary>Stops accepting new commands. The worker drains what is already queued, then ends.</summary>
        public void CompleteAdding()
        {
            try { _queue.CompleteAdding(); }
            catch (ObjectDisposedException) { }
        }

        private async Task RunAsync(CancellationToken ct)
        {
            try
            {
                // Blocks until an item arrives or adding completes. When ct fires, this throws and
                // items still queued are never run.
                foreach (var item in _queue.GetConsumingEnumerable(ct))
                {
                    // A command dropped here gets no response.
                    if (item.Cancellation.IsCancellationRequested)
                    {
                        // Cancelled while still queued — dropped without running.
                        Logger.Info($"[queue] Skipping {item.Id} — cancelled before it started");
                        Complete(item);
                        continue;
                    }

                    try
                    {
                        // Awaiting here keeps one command at a time. The next item is not taken
                        // until this one finishes.
                        await _runOne(item).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // runOne already converts a tool exception into an error response, so this
                        // is a failure of the send path itself.
                        Logger.Error($"[queue] Command {item.Id} failed outside its own handling: {ex.Message}");
                        // A cancelled command gets no fallback answer.
                        if (!item.Cancellation.IsCancellationRequested)
                        {
                            try
                            {
                                await _sendFallback(item.Id, item.Tool, ex.Message).ConfigureAwait(false);
                            }
                            catch (Exception sendEx)
                            {
                                Logger.Error($"[queue] Failed to send the fallback for {item.Id}: {sendEx.Message}");
                            }
                        }
                    }
                    finally
                    {
                        // Frees the id whether the command ran, failed or threw.
                        Complete(item);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected — the connection is closing.
            }
            catch (ObjectDisposedException)
            {
                // Expected — the queue was disposed while the worker was still draining.
            }
            catch (Exception ex)
            {
                Logger.Error($"[queue] Command worker stopped: {ex.Message}");
            }
        }

        /// <summary>
        /// Disposes only if the id is still registered. When ReleasePendingAndDispose has already
        /// removed it, nothing is disposed twice.
        /// </summary>
        private void Complete(ToolCommandWorkItem item)
        {
            if (item == null || item.Id == null) return;
            if (_cancellations.TryRemove(item.Id, out var source))
            {
                try { source.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Cancels and releases every command still registered, then disposes the queue.
        /// </summary>
        public void ReleasePendingAndDispose()
        {
            // TryRemove guards against the worker completing the same id at the same moment.
            foreach (var id in _cancellations.Keys)
            {
                if (_cancellations.TryRemove(id, out var source))
                {
                    // Cancel before dispose, so a command still running sees the cancellation.
                    try { source.Cancel(); } catch { }
                    try { source.Dispose(); } catch { }
                }
            }

            try { _queue.Dispose(); } catch { }
        }
    }
}
