using System.Threading;
using CyreTra.Core.Logging;
using CyreTra.UI.Views;
using Eto.Forms;

namespace CyreTra.Core.Update;

/// <summary>
/// Process-wide gate that ensures the "Plugin update required" dialog is shown at most once
/// until <see cref="Reset"/> is called. Once fired, subsequent calls are dropped.
/// </summary>
public static class UpdateRequiredHandler
{
    private static int _activated;
    private const string DefaultMessage =
        "This version of the plugin is no longer supported.\n" +
        "Please open the Package Manager in Rhino\n" +
        "and update to the latest version.";

    public static bool IsUpdateRequired => _activated == 1;
    public static string? LastMinimumVersion { get; private set; }

    /// <summary>
    /// Clear the one-shot gate so the dialog can be shown again.
    /// </summary>
    public static void Reset()
    {
        Interlocked.Exchange(ref _activated, 0);
        Logger.Debug("UpdateRequiredHandler: gate reset — dialog can be shown again.");
    }

    public static void Activate(string? message = null, string? minimumVersion = null, string? clientVersion = null, string? docsUrl = null)
    {
        // Interlocked.Exchange returns the previous value, so only the first caller since the last
        // Reset sees 0 and goes on. Concurrent or later callers return here and their arguments
        // are dropped.
        if (Interlocked.Exchange(ref _activated, 1) == 1)
        {
            return; // Already activated — one dialog until reset.
        }

        // Only the call that wins the gate records its minimum version.
        LastMinimumVersion = minimumVersion;
        Logger.Warning("UpdateRequiredHandler: plugin update required — blocking UI.");
        var finalMessage = string.IsNullOrWhiteSpace(message) ? DefaultMessage : message!;

        // AsyncInvoke queues the dialog on the UI thread, so Activate can be called from any
        // thread without blocking.
        Application.Instance.AsyncInvoke(() =>
        {
            UpdateRequiredDialog.Show(finalMessage, minimumVersion, clientVersion, docsUrl);
        });
    }
}
