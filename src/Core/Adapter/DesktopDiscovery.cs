using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Adapter;

/// <summary>
/// How a CAD plugin discovers the native Melratia Desktop endpoint.
/// <para>
/// The discovery file is <c>%LOCALAPPDATA%\melratia\melratia-desktop-rhino.json</c>. The CAD does not
/// write this file — Melratia Desktop does — and a missing file is a normal condition (Desktop isn't
/// running), not an error.
/// </para>
/// </summary>
public static class DesktopDiscovery
{
    private const string SignalFileName = "melratia-desktop-rhino.json";
    private const int SupportedVersion = 1;

    /// <summary>
    /// At 5 attempts with 20ms between them, a locked file costs at most about 80ms of sleep before
    /// giving up.
    /// </summary>
    private const int ReadAttempts = 5;

    private const int ReadRetryDelayMs = 20;

    public static string DefaultDirectory()
        => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "melratia");

    /// <summary>The discovery file's full path.</summary>
    public static string DefaultSignalPath() => Path.Combine(DefaultDirectory(), SignalFileName);

    /// <summary>
    /// Watch the discovery file's directory: a create/change/rename there fires
    /// <paramref name="onSignalChanged"/>. Returns <c>null</c> when the watch cannot be set up.
    /// </summary>
    public static IDisposable? WatchSignalDirectory(Action onSignalChanged)
    {
        try
        {
            var directory = DefaultDirectory();
            // The constructor throws if the directory does not exist yet, which falls to the null
            // return, so discovery then relies on the backoff only.
            var watcher = new FileSystemWatcher(directory)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            };
            // Any file event in the directory counts, not just the discovery file; a spurious wake
            // only resets the backoff.
            FileSystemEventHandler changed = (_, _) => onSignalChanged();
            RenamedEventHandler renamed = (_, _) => onSignalChanged();
            watcher.Created += changed;
            watcher.Changed += changed;
            watcher.Renamed += renamed;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception ex)
        {
            Logger.Debug($"[adapter] Not watching for the desktop signal: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Read the default discovery file. A missing, unparsable or stale file (its pid no longer
    /// running) is <c>null</c> — never an exception.
    /// </summary>
    public static DesktopSignal? TryRead() => TryRead(DefaultSignalPath());

    /// <summary>Read a specific discovery file path.</summary>
    internal static DesktopSignal? TryRead(string signalPath)
    {
        var raw = ReadWithRetry(signalPath);
        if (raw == null)
            return null;

        if (!TryParse(raw, out var signal))
        {
            Logger.Debug("[adapter] Discovery file did not parse — treating Desktop as absent");
            return null;
        }
        if (!IsProcessAlive(signal!.Pid))
        {
            Logger.Debug($"[adapter] Discovery file names pid {signal.Pid}, which is not running");
            return null;
        }
        return signal;
    }

    /// <summary>
    /// Parse already-read content: version must match, pid must be positive, the endpoint must
    /// carry a non-empty <c>name</c>, and <c>auth_token</c> must be non-blank.
    /// </summary>
    internal static bool TryParse(string? content, out DesktopSignal? signal)
    {
        signal = null;
        if (string.IsNullOrWhiteSpace(content))
            return false;

        JObject? parsed;
        try
        {
            parsed = JObject.Parse(content!);
        }
        catch
        {
            return false;
        }

        var version = parsed["version"]?.ToString();
        // Compared as text, so both JSON 1 and "1" are accepted.
        if (version != SupportedVersion.ToString())
        {
            Logger.Debug($"[adapter] Discovery file version '{version}' is not supported");
            return false;
        }
        // Value<int> throws on a non-integer pid; that counts as an unparsable file.
        int pid;
        try
        {
            pid = parsed["pid"] == null ? 0 : parsed["pid"]!.Value<int>();
        }
        catch
        {
            return false;
        }
        if (pid <= 0)
            return false;

        var endpoint = parsed["endpoint"];
        var endpointName = endpoint?["name"]?.ToString();
        if (string.IsNullOrWhiteSpace(endpointName))
            return false;

        var authToken = parsed["auth_token"]?.ToString();
        if (string.IsNullOrWhiteSpace(authToken))
            return false;

        // The returned signal always has a positive pid, an endpoint name and a non-blank token.
        signal = new DesktopSignal
        {
            Version = version,
            Pid = pid,
            Endpoint = endpointName!,
            AuthenticationToken = authToken!,
            Capabilities = ParseCapabilities(parsed["capabilities"]),
        };

        Logger.Debug($"[adapter] Discovery: pid={signal.Pid} endpoint={signal.Endpoint} " +
                     $"capabilities=[{string.Join(", ", signal.Capabilities)}]");
        return true;
    }

    /// <summary>
    /// Non-array input yields an empty array, never null, so the log line and HasCapability need no
    /// null check.
    /// </summary>
    private static string[] ParseCapabilities(JToken? token)
    {
        if (token is not JArray array)
            return Array.Empty<string>();

        var result = new List<string>();
        foreach (var item in array)
        {
            var value = item?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
                result.Add(value!);
        }
        return result.ToArray();
    }

    /// <summary>Whether a process with this PID exists.</summary>
    /// <param name="desktopStartedAtUtc">
    /// When supplied, the candidate process's start time is cross-checked against it, so a
    /// recycled PID of an unrelated process does not count as alive. <c>null</c> keeps the bare
    /// pid-exists test.
    /// </param>
    internal static bool IsProcessAlive(int pid, DateTime? desktopStartedAtUtc = null)
    {
        if (pid <= 0)
            return false;
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch
        {
            return false;
        }
        // TryRead passes no start time, so it uses only the pid-exists test.
        if (desktopStartedAtUtc == null)
            return true;
        try
        {
            // StartTime can throw for an exited or protected process; the catch then keeps
            // treating the pid as alive.
            var started = process.StartTime.ToUniversalTime();
            return IsProcessStartPlausible(started, desktopStartedAtUtc.Value);
        }
        catch
        {
            // Access denied / already exited mid-check: keep the pid-only answer.
            return true;
        }
    }

    /// <summary>
    /// Whether a candidate process's start time is within <see cref="ProcessStartSkew"/> of the
    /// claimed start. Both inputs are UTC.
    /// </summary>
    internal static bool IsProcessStartPlausible(DateTime processStartedAtUtc, DateTime desktopStartedAtUtc)
        => (processStartedAtUtc - desktopStartedAtUtc).Duration() <= ProcessStartSkew;

    /// <summary>
    /// Example: a process started 90s off the claimed time passes; one 121s off fails.
    /// </summary>
    internal static readonly TimeSpan ProcessStartSkew = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Bounded reads with a short delay between attempts, tolerating a file that is briefly
    /// locked while Desktop rewrites it.
    /// </summary>
    private static string? ReadWithRetry(string signalPath)
    {
        for (var attempt = 1; attempt <= ReadAttempts; attempt++)
        {
            try
            {
                // A missing file returns at once without retries, since absence is normal when
                // Desktop is not running.
                if (!File.Exists(signalPath))
                    return null;
                return File.ReadAllText(signalPath);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException) when (attempt < ReadAttempts)
            {
                Thread.Sleep(ReadRetryDelayMs);
            }
            catch (IOException)
            {
                Logger.Debug("[adapter] Discovery file stayed locked across every read attempt");
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
        return null;
    }
}

/// <summary>Native discovery payload.</summary>
public class DesktopSignal
{
    /// <summary>Version string the file declared.</summary>
    public string? Version { get; set; }
    public int Pid { get; set; }
    public string? Endpoint { get; set; }
    public string? AuthenticationToken { get; set; }
    public string[]? Capabilities { get; set; }

    public bool HasCapability(string capability)
    {
        if (Capabilities == null)
            return false;
        foreach (var c in Capabilities)
            if (string.Equals(c, capability, StringComparison.Ordinal))
                return true;
        return false;
    }
}
