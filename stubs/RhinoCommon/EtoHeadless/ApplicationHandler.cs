// Stand-in for the host's Eto platform: the headless application, its UI work queue and UI thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// The UI work queue. The UI thread is the thread that created the Application (or last called Run);
    /// work posted from anywhere runs there, in order, while Run or RunPending pumps.
    /// </summary>
    internal static class UiQueue
    {
        private static readonly object gate = new object();
        private static readonly Queue<Action> items = new Queue<Action>();
        private static int uiThreadId = -1;
        private static bool stopRequested;

        internal static bool IsUIThread => Environment.CurrentManagedThreadId == Volatile.Read(ref uiThreadId);

        internal static void SetUIThread() => Volatile.Write(ref uiThreadId, Environment.CurrentManagedThreadId);

        internal static void Post(Action action)
        {
            if (action == null) return;
            lock (gate)
            {
                items.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs inline on the UI thread; elsewhere queues the action and waits until it ran.</summary>
        internal static void Send(Action action)
        {
            if (action == null) return;
            if (IsUIThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                Post(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Pumps the queue on the calling thread until RequestStop.</summary>
        internal static void Pump(Action first)
        {
            lock (gate) stopRequested = false;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new HeadlessSynchronizationContext());
            try
            {
                Execute(first);
                while (true)
                {
                    Action next;
                    lock (gate)
                    {
                        while (items.Count == 0 && !stopRequested) Monitor.Wait(gate);
                        if (stopRequested) break;
                        next = items.Dequeue();
                    }
                    Execute(next);
                }
            }
            finally
            {
                lock (gate) stopRequested = false;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        internal static void RequestStop()
        {
            lock (gate)
            {
                stopRequested = true;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs queued work (and work it queues) until the queue is empty; returns how many ran.</summary>
        internal static int RunPending(int limit = 100000)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new HeadlessSynchronizationContext());
            int count = 0;
            try
            {
                while (count < limit)
                {
                    Action next;
                    lock (gate)
                    {
                        if (items.Count == 0) break;
                        next = items.Dequeue();
                    }
                    Execute(next);
                    count++;
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            return count;
        }

        internal static void Execute(Action action)
        {
            if (action == null) return;
            try { action(); }
            catch (Exception ex) { Report(ex); }
        }

        /// <summary>An exception from queued UI work: written to standard error and raised as Application.UnhandledException.</summary>
        internal static void Report(Exception ex)
        {
            Console.Error.WriteLine("[ui error] " + ex);
            var app = Application.Instance;
            if (app == null) return;
            try
            {
                var callback = ((ICallbackSource)app).Callback as Application.ICallback;
                callback?.OnUnhandledException(app, new UnhandledExceptionEventArgs(ex, false));
            }
            catch (Exception inner)
            {
                Console.Error.WriteLine("[ui error] " + inner);
            }
        }
    }

    /// <summary>Sends async continuations that started on the UI thread back to the UI queue.</summary>
    internal sealed class HeadlessSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => UiQueue.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => UiQueue.Send(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    internal sealed class ApplicationHandler : WidgetHandler<Application>, Application.IHandler
    {
        public ApplicationHandler()
        {
            UiQueue.SetUIThread();
        }

        private Application.ICallback Events => (Application.ICallback)Callback;

        public void Attach(object context) { }

        public void Run()
        {
            UiQueue.SetUIThread();
            UiQueue.Pump(() => Events.OnInitialized(Widget, EventArgs.Empty));
        }

        public void Quit()
        {
            var args = new CancelEventArgs();
            Events.OnTerminating(Widget, args);
            if (args.Cancel) return;
            // Quitting closes the windows still open, as a desktop platform does.
            foreach (var window in HeadlessDesktop.Windows.Reverse())
                HeadlessDesktop.Guard(window.Close);
            UiQueue.RequestStop();
        }

        public void Open(string url) { }

        public void Invoke(Action action) => UiQueue.Send(action);

        public void AsyncInvoke(Action action) => UiQueue.Post(action);

        public void OnMainFormChanged() { }

        public void Restart() { }

        public void RunIteration() => UiQueue.RunPending();

        public bool QuitIsSupported => true;

        public Keys CommonModifier => Keys.Control;

        public Keys AlternateModifier => Keys.Alt;

        public string BadgeLabel { get; set; }

        public bool IsActive => true;

        public Theme Theme { get; set; }
    }
}
