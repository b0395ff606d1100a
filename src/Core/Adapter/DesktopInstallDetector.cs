using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Adapter;

/// <summary>
/// Detects whether Melratia Desktop is installed on this machine and where its main executable lives,
/// so an adapter can offer to launch Desktop when it isn't running. Detection uses the Windows
/// uninstall registry entries.
/// </summary>
public static class DesktopInstallDetector
{
    private const string DisplayName = "Melratia";

    private const string ExecutableName = "Melratia.exe";

    /// <summary>
    /// Walks HKCU's and HKLM's Uninstall keys for a matching <c>DisplayName</c>, resolving
    /// <c>InstallLocation\Melratia.exe</c> first and falling back to <c>DisplayIcon</c>'s own directory.
    /// </summary>
    public static bool TryGetInstallPath(out string? executablePath)
    {
        executablePath = null;
        // The uninstall registry exists only on Windows: elsewhere no install is found.
        if (!OperatingSystem.IsWindows())
            return false;

        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall == null)
                continue;

            foreach (var subKeyName in uninstall.GetSubKeyNames())
            {
                using var entry = uninstall.OpenSubKey(subKeyName);
                var displayName = entry?.GetValue("DisplayName") as string;
                // Prefix match, so any display name that starts with "Melratia" counts too.
                if (displayName == null || !displayName.StartsWith(DisplayName, StringComparison.Ordinal))
                    continue;

                // If neither candidate exists for this entry, later entries and HKLM are checked.
                var installLocation = entry!.GetValue("InstallLocation") as string;
                if (!string.IsNullOrEmpty(installLocation))
                {
                    var candidate = Path.Combine(installLocation!, ExecutableName);
                    if (File.Exists(candidate))
                    {
                        executablePath = candidate;
                        return true;
                    }
                }

                var displayIcon = entry.GetValue("DisplayIcon") as string;
                if (!string.IsNullOrEmpty(displayIcon))
                {
                    // DisplayIcon is assumed to be a bare path; a value with an icon index or
                    // quotes yields a directory that usually does not exist.
                    var directory = Path.GetDirectoryName(displayIcon!);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        var candidate = Path.Combine(directory!, ExecutableName);
                        if (File.Exists(candidate))
                        {
                            executablePath = candidate;
                            return true;
                        }
                    }
                }

                // A matching DisplayName was found but neither candidate resolved to a real file.
                Logger.Warning("[DesktopInstallDetector] Found Melratia's uninstall entry but no usable executable path.");
                continue;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks the registry and disk on every call; nothing is cached.
    /// </summary>
    public static bool IsInstalled() => TryGetInstallPath(out _);

    /// <summary>
    /// Starts Melratia Desktop's own executable with <c>UseShellExecute = true</c>. Returns as soon
    /// as the process is created. Returns <c>false</c> (never throws) if Desktop isn't installed
    /// or the launch itself fails.
    /// </summary>
    public static bool TryLaunch()
    {
        if (!TryGetInstallPath(out var executablePath))
        {
            Logger.Warning("[DesktopInstallDetector] Melratia Desktop is not installed — cannot launch.");
            return false;
        }
        try
        {
            // Any throw from Process.Start, including a missing file, is caught below and returned
            // as false.
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("[DesktopInstallDetector] Failed to launch Melratia Desktop: " + ex.Message);
            return false;
        }
    }
}
