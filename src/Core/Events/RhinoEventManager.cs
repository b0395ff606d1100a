/*
 * Singleton that, while enabled, forwards Rhino selection, save, open and view-activation events
 * through its own events. It also polls the active document every 250 ms on a timer thread. Each
 * poll goes through TryConfirmDocChange, which reports a change only after two consecutive polls
 * agree on the new serial and path. A confirmed change is raised as ActiveDocumentChanged on the
 * Eto UI thread. Enable(true) attaches the handlers, sets the poll baseline and starts the timer;
 * Enable(false) or Dispose detaches them and disposes the timer.
 */
using System;
using System.Threading;
using System.Timers;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Events
{
    /// <summary>
    /// Carries the confirmed document's path (empty when Rhino reports none) and serial.
    /// IsSameDocument is true only when the path changed under an unchanged, known serial.
    /// </summary>
    public class ActiveDocumentChangedEventArgs : EventArgs
    {
        public string FilePath { get; }
        public uint RuntimeSerialNumber { get; }
        public bool IsSameDocument { get; }
        public ActiveDocumentChangedEventArgs(string filePath, uint runtimeSerialNumber, bool isSameDocument)
        { FilePath = filePath; RuntimeSerialNumber = runtimeSerialNumber; IsSameDocument = isSameDocument; }
    }

    public class RhinoEventManager : IDisposable
    {
        private static readonly object _lock = new object();
        private static RhinoEventManager _instance;
        private bool _isEnabled;
        private System.Timers.Timer _activeDocPollTimer;

        /// <summary>
        /// Last confirmed serial and path, plus a candidate change seen on one poll that waits for
        /// the next poll to confirm it.
        /// </summary>
        internal struct ActiveDocPollState
        {
            public uint LastSerial; public string LastPath;
            public bool Pending; public uint PendingSerial; public string PendingPath;
        }
        private ActiveDocPollState _pollState;
        /// <summary>
        /// Holds 1 while a poll callback runs and 0 otherwise; it is swapped with Interlocked so
        /// overlapping timer callbacks skip instead of running together.
        /// </summary>
        private int _pollInFlight;
        private int _suppressedPollCount;

        public static RhinoEventManager Instance
        {
            // Created lazily under the lock. After Dispose clears the field, the next access
            // builds a fresh, disabled instance.
            get { lock (_lock) { return _instance ?? (_instance = new RhinoEventManager()); } }
        }

        private RhinoEventManager() { }

        public bool IsEnabled => _isEnabled;

        /// <summary>
        /// Debounce step. With LastSerial 5 and path a.3dm, a poll that sees 7 and b.3dm only sets
        /// Pending; the next poll with 7 and b.3dm matches Pending, returns true with isSameDoc
        /// false, and makes 7 and b.3dm the baseline. Different values restart Pending, while
        /// values back at the baseline or an opening document drop it. A LastSerial of 0 means no
        /// known serial, so then only a path difference counts.
        /// </summary>
        internal static bool TryConfirmDocChange(
            ref ActiveDocPollState state,uint serial,string path,bool isOpening,out bool isSameDoc)
        {
            isSameDoc = false;
            if (isOpening) { state.Pending = false; return false; }
            bool serialChanged = serial != state.LastSerial && state.LastSerial != 0;
            bool pathChanged = !string.Equals(path, state.LastPath, StringComparison.Ordinal);
            if (!serialChanged && !pathChanged) { state.Pending = false; return false; }
            if (!state.Pending) { state.Pending = true; state.PendingSerial = serial; state.PendingPath = path; return false; }
            if (serial != state.PendingSerial || !string.Equals(path, state.PendingPath, StringComparison.Ordinal))
            { state.PendingSerial = serial; state.PendingPath = path; return false; }
            state.Pending = false;
            isSameDoc = !serialChanged && state.LastSerial != 0;
            state.LastSerial = serial; state.LastPath = path;
            return true;
        }

        public event EventHandler<RhinoObjectSelectionEventArgs> ObjectsSelected;
        public event EventHandler<RhinoObjectSelectionEventArgs> ObjectsDeselected;
        public event EventHandler<RhinoDeselectAllObjectsEventArgs> AllObjectsDeselected;
        public event EventHandler<DocumentSaveEventArgs> DocumentSaveStarted;
        public event EventHandler<DocumentSaveEventArgs> DocumentSaveCompleted;
        public event EventHandler<DocumentEventArgs> DocumentOpened;
        public event EventHandler<ActiveDocumentChangedEventArgs> ActiveDocumentChanged;
        public event EventHandler<ViewEventArgs> ActiveViewportChanged;

        public void Enable(bool enable)
        {
            // Repeat calls with the current state do nothing, so the handlers are never attached
            // twice.
            if (enable == _isEnabled) return;
            if (enable) SubscribeToRhinoEvents();
            else UnsubscribeFromRhinoEvents();
            _isEnabled = enable;
        }

        private void SubscribeToRhinoEvents()
        {
            RhinoDoc.SelectObjects += OnRhinoSelectObjects;
            RhinoDoc.DeselectObjects += OnRhinoDeselectObjects;
            RhinoDoc.DeselectAllObjects += OnRhinoDeselectAllObjects;
            RhinoDoc.BeginSaveDocument += OnRhinoBeginSaveDocument;
            RhinoDoc.EndSaveDocument += OnRhinoEndSaveDocument;
            RhinoDoc.EndOpenDocument += OnRhinoEndOpenDocument;
            // The baseline comes from the document active now, so the first polls do not report it
            // as a change. With no active document, the serial is 0 and the path is empty.
            var initDoc = RhinoDoc.ActiveDoc;
            _pollState = new ActiveDocPollState { LastSerial = initDoc?.RuntimeSerialNumber ?? 0, LastPath = initDoc?.Path ?? string.Empty };
            _pollInFlight = 0;
            _suppressedPollCount = 0;
            // Fires every 250 ms on thread-pool threads, so a slow poll can overlap the next one.
            _activeDocPollTimer = new System.Timers.Timer(250);
            _activeDocPollTimer.Elapsed += OnActiveDocPollTimerElapsed;
            _activeDocPollTimer.AutoReset = true;
            _activeDocPollTimer.Start();
            RhinoView.SetActive += OnViewSetActive;
        }

        private void UnsubscribeFromRhinoEvents()
        {
            RhinoDoc.SelectObjects -= OnRhinoSelectObjects;
            RhinoDoc.DeselectObjects -= OnRhinoDeselectObjects;
            RhinoDoc.DeselectAllObjects -= OnRhinoDeselectAllObjects;
            RhinoDoc.BeginSaveDocument -= OnRhinoBeginSaveDocument;
            RhinoDoc.EndSaveDocument -= OnRhinoEndSaveDocument;
            RhinoDoc.EndOpenDocument -= OnRhinoEndOpenDocument;
            if (_activeDocPollTimer != null)
            {
                _activeDocPollTimer.Stop();
                _activeDocPollTimer.Elapsed -= OnActiveDocPollTimerElapsed;
                _activeDocPollTimer.Dispose();
                _activeDocPollTimer = null;
            }
            RhinoView.SetActive -= OnViewSetActive;
        }

        /// <summary>
        /// These pass-throughs re-raise Rhino's event with the same sender and arguments, on
        /// whatever thread Rhino raised it.
        /// </summary>
        private void OnRhinoSelectObjects(object sender, RhinoObjectSelectionEventArgs e) => ObjectsSelected?.Invoke(sender, e);
        private void OnRhinoDeselectObjects(object sender, RhinoObjectSelectionEventArgs e) => ObjectsDeselected?.Invoke(sender, e);
        private void OnRhinoDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e) => AllObjectsDeselected?.Invoke(sender, e);
        private void OnRhinoBeginSaveDocument(object sender, DocumentSaveEventArgs e) => DocumentSaveStarted?.Invoke(sender, e);
        private void OnRhinoEndSaveDocument(object sender, DocumentSaveEventArgs e) => DocumentSaveCompleted?.Invoke(sender, e);
        private void OnRhinoEndOpenDocument(object sender, DocumentEventArgs e) => DocumentOpened?.Invoke(sender, e);

        private void OnActiveDocPollTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Reentrancy guard — skip overlapping elapsed
            if (Interlocked.Exchange(ref _pollInFlight, 1) == 1)
            {
                Interlocked.Increment(ref _suppressedPollCount);
                return; // do NOT touch _pollState nor fire event
            }
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return; // AFTER guard acquired, BEFORE state mutation
                // Read before TryConfirmDocChange, which overwrites the baseline on a confirmed
                // change, so the log can show both old and new values.
                uint oldSerial = _pollState.LastSerial;
                var oldPath = _pollState.LastPath;
                uint newSerial = doc.RuntimeSerialNumber;
                // A null path maps to empty, matching the baseline used at subscription, so a
                // document that still has no path is not seen as a path change.
                var newPath = doc.Path ?? string.Empty;
                bool opening = doc.IsOpening;
                bool changed = TryConfirmDocChange(ref _pollState, newSerial, newPath, opening, out var isSameDoc);
                if (!changed) return;
                Logger.Info($"[RhinoEventManager] Active doc changed (confirmed): serial {oldSerial}→{newSerial}, file '{System.IO.Path.GetFileName(oldPath)}'→'{System.IO.Path.GetFileName(newPath)}'");
                string capturedPath = newPath;
                uint capturedSerial = newSerial;
                var args = new ActiveDocumentChangedEventArgs(capturedPath, capturedSerial, isSameDoc);
                // The event is raised later on the UI thread. A subscriber's exception is caught
                // and logged there, because it would not reach the catch below.
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    try { ActiveDocumentChanged?.Invoke(this, args); }
                    catch (Exception ex) { Logger.Warning("[RhinoEventManager] ActiveDocumentChanged subscriber threw: " + ex.Message); }
                });
            }
            catch (Exception ex)
            {
                Logger.Warning("[RhinoEventManager] Active doc poll error: " + ex.Message);
            }
            finally
            {
                // The skip count is read and reset before the guard is released, then logged once
                // per completed poll rather than once per skipped callback.
                int suppressed = Interlocked.Exchange(ref _suppressedPollCount, 0);
                Volatile.Write(ref _pollInFlight, 0);
                if (suppressed > 0) Logger.Debug($"[RhinoEventManager] suppressed {suppressed} overlapping poll callback(s)");
            }
        }

        private void OnViewSetActive(object sender, ViewEventArgs e) => ActiveViewportChanged?.Invoke(sender, e);

        public void Dispose()
        {
            Enable(false);
            _instance = null;
        }
    }
}
