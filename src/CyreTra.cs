using System;
using System.Threading.Tasks;
using Rhino;
using Rhino.PlugIns;
using CyreTra.Core;
using CyreTra.Core.Adapter;
using CyreTra.Core.Common;
using CyreTra.Core.Config;
using CyreTra.Core.Connection;
using CyreTra.Core.Client;
using CyreTra.Core.Events;
using CyreTra.Core.History;
using CyreTra.Core.Logging;
using CyreTra.UI.Controls;
using CyreTra.UI.Views;

namespace CyreTra
{
    /// <summary>
    /// The plug-in the host loads. On load it starts the services (settings and the DI
    /// container), the host event hooks, the Desktop channel for the active saved document and
    /// the host-control client; on shutdown it stops them in reverse order.
    /// </summary>
    public class CyreTra : PlugIn
    {
        private HostControlClient _hostControl;

        public CyreTra()
        {
            Instance = this;
        }

        public static CyreTra Instance { get; private set; }

        /// <summary>True inside the host program itself, false when hosted elsewhere (e.g. Rhino.Inside).</summary>
        public static bool IsHostRhino => Rhino.Runtime.HostUtils.RunningInRhino;

        /// <summary>The same settings object as <see cref="MelratiaDependencyInjection.Settings"/>.</summary>
        public MelratiaSettings AppSettings { get; private set; }

        public IConnectionManager ConnectionManager => AppSettings == null ? null : MelratiaDependencyInjection.ConnectionManager;
        public LicenseManager LicenseManager => AppSettings == null ? null : MelratiaDependencyInjection.LicenseManager;
        public FileIntegrityManager FileIntegrityManager => AppSettings == null ? null : MelratiaDependencyInjection.FileIntegrityManager;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            MelratiaDependencyInjection.Initialize(this);
            AppSettings = MelratiaDependencyInjection.Settings;
            RhinoEventManager.Instance.Enable(true);
            CommandHistoryStore.Instance.StartNewSession();
            _ = MelratiaDependencyInjection.TaskHistoryManager.LoadAsync();
            RhinoEventManager.Instance.ActiveDocumentChanged += OnActiveDocumentChanged;
            RhinoEventManager.Instance.DocumentOpened += OnDocumentOpened;
            ConnectionManager.StatusChanged += OnConnectionStatusChanged;

            var path = RhinoDoc.ActiveDoc?.Path;
            if (!string.IsNullOrEmpty(path))
                _ = ConnectAtLoadAsync(path);

            _hostControl = new HostControlClient();
            _hostControl.Start();

            Logger.Success("Melratia plug-in loaded");
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            AgentFloatingButton.ForceClose();
            try
            {
                // Off the UI thread: what these await must not wait for the UI thread blocked here.
                Task.Run(() => CommandHistoryStore.Instance.SaveAsync()).GetAwaiter().GetResult();
                _hostControl?.StopAsync().GetAwaiter().GetResult();
                _hostControl?.Dispose();
                _hostControl = null;
                Task.Run(() => ConnectionManager?.StopConnectionAsync(false, false) ?? Task.CompletedTask).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.Error("Error stopping Melratia connections: " + ex.Message);
            }

            ConnectionManager.StatusChanged -= OnConnectionStatusChanged;
            RhinoEventManager.Instance.DocumentOpened -= OnDocumentOpened;
            RhinoEventManager.Instance.ActiveDocumentChanged -= OnActiveDocumentChanged;
            RhinoEventManager.Instance.Enable(false);
            MelratiaDependencyInjection.Dispose();
            AppSettings = null;
            Logger.Info("Melratia plug-in shut down");
            Logger.Shutdown();
        }

        /// <summary>
        /// The Desktop channel follows the active document: a saved document at another path
        /// moves the channel to it; an unsaved one closes it.
        /// </summary>
        private void OnActiveDocumentChanged(object sender, ActiveDocumentChangedEventArgs e)
        {
            _hostControl?.RefreshResource();
            if (AppSettings?.UseDesktopChannel != true)
                return;

            var current = ConnectionManager?.ActiveConnection?.CurrentFilePath;
            if (string.IsNullOrEmpty(e.FilePath))
                _ = ConnectionManager?.StopConnectionAsync(false, false);
            else if (!string.Equals(FileIntegrityManager.NormalizeFilePath(current), FileIntegrityManager.NormalizeFilePath(e.FilePath), StringComparison.OrdinalIgnoreCase))
                _ = StartDesktopConnectionAsync(e.FilePath, false);
        }

        /// <summary>
        /// The saved document at load gets the Desktop channel, or, with the Desktop channel off,
        /// the backend session of the signed-in account.
        /// </summary>
        private async Task ConnectAtLoadAsync(string path)
        {
            if (AppSettings.UseDesktopChannel || await MelratiaDependencyInjection.AccountManager.IsTokenAuthedAsync())
                await StartDesktopConnectionAsync(path, false);
        }

        /// <summary>AutoStart: once the active connection is up, the floating button shows.</summary>
        private void OnConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            if (e.Status == ConnectionStatus.Connected && AppSettings?.AutoStart == true)
                AgentFloatingButton.ShowButton();
        }

        /// <summary>
        /// Desktop's hand-off note for the document that opened: a note for another account than
        /// the signed-in one gets its notice.
        /// </summary>
        private async void OnDocumentOpened(object sender, DocumentEventArgs e)
        {
            try
            {
                var path = e.Document?.Path;
                if (string.IsNullOrEmpty(path))
                    return;
                var intent = await OpenIntentReader.TryConsumeMatchingAsync(FileIntegrityManager.GetExistingDocumentGUID(e.Document), path);
                if (intent == null)
                    return;
                var account = await MelratiaDependencyInjection.AccountManager.GetStoredAccountAsync();
                if (!string.Equals(intent.UserId, account?.UserId, StringComparison.Ordinal))
                    _ = OpenIntentNoticeDialog.ShowDifferentUser();
                else
                    Logger.Info("Desktop hand-off note matches the opened document and the signed-in account.");
            }
            catch (Exception ex)
            {
                Logger.Error("Error reading the Desktop hand-off note: " + ex.Message);
            }
        }

        /// <summary>
        /// Hands the saved document at <paramref name="filePath"/> to the Desktop channel;
        /// <paramref name="presenceOnly"/> reports it without registering it.
        /// </summary>
        public Task<bool> StartDesktopConnectionAsync(string filePath, bool presenceOnly)
        {
            var validation = new FileConnectionValidation
            {
                FilePath = filePath,
                DocumentGUID = FileIntegrityManager.GetExistingDocumentGUID(),
                PresenceOnly = presenceOnly
            };
            return ConnectionManager.StartConnectionAsync(AppSettings.GetDefaultConnectionSettings(), validation);
        }

        /// <summary>
        /// Connects a saved-as copy to a fork of <paramref name="sessionId"/>: the copy gets a
        /// document identity of its own and keeps the original's history.
        /// </summary>
        public Task<bool> ContinueWithForkedHistoryAsync(string filePath, string sessionId, ConnectionSettings settings)
        {
            var guid = Guid.NewGuid().ToString();
            FileIntegrityManager.SetDocumentGUID(guid);
            return ConnectionManager.StartConnectionAsync(settings, new FileConnectionValidation
            {
                FilePath = filePath,
                DocumentGUID = guid,
                SessionId = sessionId,
                ValidationScenario = FileValidationScenario.DuplicateFork,
                IsValid = true
            });
        }

        /// <summary>Connects <paramref name="filePath"/> to a new session, under a new document identity.</summary>
        public Task<bool> StartNewLinkageAsync(string filePath, ConnectionSettings settings)
        {
            var guid = Guid.NewGuid().ToString();
            FileIntegrityManager.SetDocumentGUID(guid);
            return ConnectionManager.StartConnectionAsync(settings, new FileConnectionValidation
            {
                FilePath = filePath,
                DocumentGUID = guid,
                ValidationScenario = FileValidationScenario.NoLinkFound
            });
        }

        /// <summary>
        /// Runs the host's own Save on the UI thread (it asks for a file name when the document
        /// has none); true when the active document is saved afterwards.
        /// </summary>
        public Task<bool> SaveActiveDocumentAllowingPrompt()
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    var saved = RhinoApp.RunScript("_Save", false);
                    done.TrySetResult(saved && !string.IsNullOrEmpty(RhinoDoc.ActiveDoc?.Path));
                }
                catch (Exception ex)
                {
                    Logger.Error("Save failed: " + ex.Message);
                    done.TrySetResult(false);
                }
            });
            return done.Task;
        }
    }
}
