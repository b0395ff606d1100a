/*
 * Builds a machine fingerprint as the lowercase hex SHA-256 of the OS machine id joined to the
 * host name by "|". The work runs on a thread-pool thread. When no id can be read, the result has
 * Succeeded false and a null Fingerprint, and LicenseManager then falls back to the fingerprint
 * stored with the licence. Read errors are logged and never thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Client
{
    public class MachineFingerprintResult
    {
        public bool Succeeded { get; set; }
        public string Fingerprint { get; set; }
    }

    /// <summary>
    /// A stable, non-reversible identifier of this machine: the SHA-256 of the OS's machine id
    /// (Windows: MachineGuid, Linux: /etc/machine-id, macOS: IOPlatformUUID) with the host name.
    /// </summary>
    public static class MachineFingerprinting
    {
        public static Task<MachineFingerprintResult> GenerateMachineFingerprintAsync(CancellationToken ct = default)
        {
            // Task.Run keeps the registry, file and process reads off the caller's thread.
            return Task.Run(() =>
            {
                var machineId = ReadMachineId();
                if (string.IsNullOrWhiteSpace(machineId))
                    return new MachineFingerprintResult { Succeeded = false };

                // Trim keeps a trailing newline from an id file out of the hash; changing the host
                // name changes the fingerprint.
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineId.Trim() + "|" + Environment.MachineName));
                // A SHA-256 hash is 32 bytes, so the fingerprint is always 64 lowercase hex
                // characters.
                return new MachineFingerprintResult { Succeeded = true, Fingerprint = Convert.ToHexString(hash).ToLowerInvariant() };
            });
        }

        private static string ReadMachineId()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                    return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
                if (OperatingSystem.IsMacOS())
                    return ReadMacPlatformUuid();
                // The systemd path is tried before the dbus one; the first file that exists wins
                // even if it is blank, in which case the caller reports failure.
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                        return File.ReadAllText(path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Machine id could not be read: " + ex.Message);
            }
            return null;
        }

        private static string ReadMacPlatformUuid()
        {
            var start = new System.Diagnostics.ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var process = System.Diagnostics.Process.Start(start);
            // If the process could not be started, the output is empty and no UUID is found.
            var output = process?.StandardOutput.ReadToEnd() ?? string.Empty;
            process?.WaitForExit();
            foreach (var line in output.Split('\n'))
            {
                if (line.Contains("IOPlatformUUID"))
                    return line.Substring(line.IndexOf('=') + 1).Trim().Trim('"');
            }
            return null;
        }
    }
}
