/*
 * Runs the LaunchMelratia Rhino command. Whether invoked through RunCommand or through Execute
 * from the Melratia menu, it shows the desktop launch notice and reports success or failure.
 * ExecuteLegacyConnectionFlow is a separate path: a static flag blocks overlapping runs, then
 * ExecuteAsync is posted to the Eto UI thread. ExecuteAsync either hands the saved document to the
 * desktop channel, or checks the version, requires a saved file and token auth, and validates the
 * file's session link. A missing link may be restored from a backend lookup. The flow ends in
 * conflict resolution by user choice or in a direct reconnect.
 */
using Rhino.Commands;
using Rhino.Input.Custom;
using CyreTra.Core;
using CyreTra.Core.Common;
using CyreTra.UI.Views;
using Rhino;
using CyreTra.Core.Logging;
using System;
using System.Threading.Tasks;

namespace CyreTra.Commands
{
    /// <summary>
    /// Command to launch the Melratia agent and establish a connection with the server
    /// </summary>
    [CommandStyle(Style.Hidden)]
    public class LaunchMelratiaCommand : Command
    {
        public LaunchMelratiaCommand()
        {
            // Instance stays null until this constructor runs, and MelratiaCommand.HandleLaunch
            // checks for null before calling Execute.
            Instance = this;
        }

        /// <summary>
        /// The only instance of the LaunchMelratia command
        /// </summary>
        public static LaunchMelratiaCommand Instance { get; private set; }

        /// <summary>
        /// The command name as it appears in the Rhino command list
        /// </summary>
        public override string EnglishName => "LaunchMelratia";

        /// <summary>
        /// Executes the LaunchMelratia command
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Same body as Execute, so the Melratia menu command gets identical behaviour.
            return Execute();
        }

        /// <summary>
        /// The body of LaunchMelratia, callable without going through Rhino's command runner.
        /// </summary>
        public Result Execute()
        {
            // If showing the notice throws, the error is turned into Result.Failure rather than
            // passed on to the caller or Rhino's command runner.
            try
            {
                // Desktop is the only connection path; the legacy flow below is not used.
                DesktopLaunchNoticeView.ShowIfNeeded();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Logger.Error($"[LaunchMelratia] Failed to show the desktop launch notice: {ex.Message}");
                return Result.Failure;
            }

            return Result.Success;
        }

        private Result ExecuteLegacyConnectionFlow()
        {
            // Debounce: a second concurrent call must not start another launch.
            if (_executeInProgress)
            {
                // A duplicate call reports Success, so the caller treats it as handled rather than
                // failed.
                Logger.Info("[LaunchMelratia] Already in progress, ignoring duplicate call");
                return Result.Success;
            }
            // The flag is set before any work, and each exit path resets it: the early return
            // below, the outer catch, or the finally inside the posted delegate. On the success
            // path it stays true until the async work ends.
            _executeInProgress = true;

            try
            {
                // The null-conditional means a missing plugin instance and a missing license
                // manager both end in this failure branch.
                var licenseManager = CyreTra.Instance?.LicenseManager;
                if (licenseManager == null)
                {
                    Logger.Warning("License system not available");
                    _executeInProgress = false;
                    return Result.Failure;
                }

                // AsyncInvoke queues the delegate on the UI thread and returns at once, so the
                // Success below means the launch was scheduled, not that a connection exists.
                Eto.Forms.Application.Instance.AsyncInvoke(async () =>
                {
                    try
                    {
                        await ExecuteAsync(licenseManager);
                    }
                    catch (Exception ex)
                    {
                        // Nothing awaits the posted delegate, so exceptions from the async chain
                        // must be caught and logged here or they would be lost.
                        Logger.Error($"Error launching Melratia: {ex.Message}");
                    }
                    finally
                    {
                        _executeInProgress = false;
                    }
                });

                return Result.Success;
            }
            catch (Exception ex)
            {
                // This catch covers failures before or while scheduling the delegate. Resetting
                // the flag here keeps later launches from being refused.
                _executeInProgress = false;
                Logger.Error($"Failed to launch Melratia: {ex.Message}");
                return Result.Failure;
            }
        }

        // Reentrance guard. See ExecuteLegacyConnectionFlow() for details.
        private static volatile bool _executeInProgress;

        /// <summary>
        /// Gates are checked in order: desktop channel, version check, saved file, token auth,
        /// file-link validation. The first gate that fails shows its dialog or logs, then returns
        /// with no value to the caller.
        /// </summary>
        private static async Task ExecuteAsync(Core.Client.LicenseManager licenseManager)
        {
            // Desktop mode: hand the saved document to the desktop channel.
            var settings = MelratiaDependencyInjection.Settings;
            // A null settings object counts as false, so the server flow below runs.
            if (settings?.UseDesktopChannel ?? false)
            {
                DesktopMigrationNoticeView.ShowIfNeeded();
                var desktopDocPath = RhinoDoc.ActiveDoc?.Path;
                // An unsaved document has a null or empty path, and either one opens the save
                // prompt instead of connecting.
                if (string.IsNullOrEmpty(desktopDocPath))
                {
                    UnsavedFileDialog.ShowDialog();
                    return;
                }

                await CyreTra.Instance.StartDesktopConnectionAsync(desktopDocPath, false);
                return;
            }

            // Check for plugin updates first
            var serverUrl = Core.Config.ConnectionSettings.GetHttpServerUrl();
            // When the version check returns false, the launch stops silently here. Any message to
            // the user comes from the check itself.
            var canProceed = await Core.Client.VersionCheckService.CheckAsync(serverUrl);
            if (!canProceed)
            {
                return; // Don't continue
            }

            // Coalescing to empty makes "no active document" and "unsaved document" the same case
            // for the check below.
            var filePath = RhinoDoc.ActiveDoc?.Path ?? string.Empty;
            if (string.IsNullOrEmpty(filePath))
            {
                Logger.Info("Active document is unsaved — prompting user to save before launching Melratia");
                UnsavedFileDialog.ShowDialog();
                return;
            }

            // Auth is checked before file validation, so an unauthenticated user sees the account
            // dialog without a server lookup of the file link.
            bool isTokenAuthed = await MelratiaDependencyInjection.AccountManager.IsTokenAuthedAsync();
            if (!isTokenAuthed)
            {
                Logger.Info("Not token-authed - opening account dialog");
                LicenseManagementView.ShowDialog(licenseManager);
                return;
            }

            var existingGuid = FileIntegrityManager.GetExistingDocumentGUID(null);
            var fileIntegrity = MelratiaDependencyInjection.FileIntegrityManager;
            var identity = await MelratiaDependencyInjection.AccountManager.GetIdentityAsync();
            // The license id from the identity is used only in the backend session lookup below.
            var (currentUserId, currentLicenseId) = identity;
            var validation = await fileIntegrity.ValidateFileForConnectionAsync(
                filePath, existingGuid, currentUserId);

            // Handle validation results
            if (validation.ValidationError)
            {
                // A validation error only logs; the user gets no dialog and no connection attempt
                // is made.
                Logger.Error($"Error checking file link: {validation.Message}");
                return;
            }

            var connSettings = MelratiaDependencyInjection.Settings.GetDefaultConnectionSettings();

            if (validation.ValidationScenario == FileValidationScenario.NoLinkFound)
            {
                // File has no link - check backend for existing session
                if (MelratiaDependencyInjection.Settings?.UseDesktopChannel != true)
                {
                    // A non-null result replaces validation with a PerfectMatch built from the
                    // backend lookup, so the flow carries on to ConnectToSessionAsync.
                    validation = await TryRestoreSessionFromBackendAsync(
                        filePath, existingGuid, connSettings, fileIntegrity, currentUserId, currentLicenseId);

                    // Null means the backend had no session for this file. The user is sent to the
                    // link-file view of the account dialog instead.
                    if (validation == null)
                    {
                        Logger.Info("No file link found - opening link file dialog");
                        LicenseManagementView.ShowDialogAtLinkFile(licenseManager);
                        return;
                    }
                }
            }

            // Note: File rename detection (FilePathChanged scenario) is handled in FileIntegrityManager

            // A path change on a session that is already live is treated as a conflict.
            if (validation.ValidationScenario == FileValidationScenario.FilePathChanged
                && MelratiaDependencyInjection.ConnectionManager.IsSessionLive(validation.SessionId))
            {
                // The scenario is changed in place. For example, a FilePathChanged result whose
                // session is live becomes FileLinkConflict, so the user is asked instead of being
                // reconnected automatically.
                validation.ValidationScenario = FileValidationScenario.FileLinkConflict;
            }

            // Every other scenario, including PerfectMatch, DuplicateFork and FilePathChanged on a
            // session that is not live, goes to an automatic reconnect.
            if (validation.ValidationScenario == FileValidationScenario.FileLinkConflict)
            {
                await HandleFileLinkConflictAsync(validation, filePath, connSettings);
            }
            else
            {
                await ConnectToSessionAsync(validation, connSettings);
            }
        }

        /// <summary>
        /// Returns null when the lookup returns nothing or a session with no id. Otherwise it
        /// registers the link locally and returns a synthetic PerfectMatch validation.
        /// </summary>
        private static async Task<FileConnectionValidation> TryRestoreSessionFromBackendAsync(
            string filePath,
            string existingGuid,
            Core.Config.ConnectionSettings connSettings,
            FileIntegrityManager fileIntegrity,
            string userId,
            string licenseId)
        {
            var lookup = await Core.Client.MelratiaClient.LookupSessionAsync(
                connSettings.RemoteHttpUrl, userId, licenseId, filePath, existingGuid);

            if (lookup == null || string.IsNullOrEmpty(lookup.SessionId))
            {
                return null;
            }

            Logger.Info("Restored session from backend lookup");
            // When the document has no stored GUID, a fresh one is generated and is used both for
            // the registration and in the returned validation.
            var localGuid = existingGuid ?? Guid.NewGuid().ToString();
            // The registration prefers the path the backend reports and falls back to the current
            // path. The returned validation always carries the current path.
            await fileIntegrity.RegisterLinkedFileAsync(
                lookup.SessionId, lookup.FilePath ?? filePath, localGuid, userId);

            return new FileConnectionValidation
            {
                FilePath = filePath,
                DocumentGUID = localGuid,
                SessionId = lookup.SessionId,
                ValidationScenario = FileValidationScenario.PerfectMatch,
                IsValid = true
            };
        }

        private static async Task HandleFileLinkConflictAsync(
            FileConnectionValidation validation,
            string filePath,
            Core.Config.ConnectionSettings connectionSettings)
        {
            Logger.Info($"Found linked session for FileLinkConflict → showing confirmation dialog");

            // With no linked file info, the dialog is given an empty string for the other file's
            // path.
            var linkedFilePath = validation.LinkedFileInfo?.FilePath ?? string.Empty;

            // Use SaveAsDetector to show the confirmation dialog
            var userChoice = await SaveAsDetector.ShowSaveAsConfirmationDialog(linkedFilePath, filePath);

            Logger.Debug($"User choice: {userChoice}");

            switch (userChoice)
            {
                // This choice forks the existing session's history onto the new file, passing the
                // conflicting session id.
                case SaveAsUserChoice.ContinueWithNewFile:
                    var forkSuccess = await CyreTra.Instance.ContinueWithForkedHistoryAsync(
                        filePath, validation.SessionId, connectionSettings);

                    if (forkSuccess)
                    {
                        Logger.Info("Melratia agent launched");
                        // After a successful launch, at most one dialog appears: onboarding if the
                        // user is not onboarded, otherwise the migration notice if it has not been
                        // shown.
                        if (!MelratiaDependencyInjection.Settings.IsOnboarded)
                        {
                            OnboardingView.ShowDialog();
                        }
                        else if (!MelratiaDependencyInjection.Settings.HasShownDesktopMigrationNotice)
                        {
                            DesktopMigrationNoticeView.ShowDialog();
                        }
                    }
                    break;

                // A new linkage is started from the file path alone; the conflicting session id is
                // not passed on.
                case SaveAsUserChoice.StartNewLinkage:
                    var linkageSuccess = await CyreTra.Instance.StartNewLinkageAsync(
                        filePath, connectionSettings);

                    if (linkageSuccess)
                    {
                        Logger.Info("Melratia agent launched");
                        if (!MelratiaDependencyInjection.Settings.IsOnboarded)
                        {
                            OnboardingView.ShowDialog();
                        }
                        else if (!MelratiaDependencyInjection.Settings.HasShownDesktopMigrationNotice)
                        {
                            DesktopMigrationNoticeView.ShowDialog();
                        }
                    }
                    break;

                case SaveAsUserChoice.Cancel:
                // Cancel and any unrecognised choice only log; no connection is made.
                default:
                    Logger.Info("User cancelled conflict resolution");
                    break;
            }
        }

        /// <summary>
        /// The validation is passed on as is. A failed start is only logged, and the caller gets no
        /// result.
        /// </summary>
        private static async Task ConnectToSessionAsync(
            FileConnectionValidation validation,
            Core.Config.ConnectionSettings connectionSettings)
        {
            Logger.Info($"Found linked session for {validation.ValidationScenario} → reconnect automatically");

            var connectionManager = MelratiaDependencyInjection.ConnectionManager;
            var started = await connectionManager.StartConnectionAsync(connectionSettings, validation);

            if (started)
            {
                Logger.Info("Melratia agent launched");
            }
            else
            {
                Logger.Error("Failed to connect to Melratia server");
            }
        }
    }
}
