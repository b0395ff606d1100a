using System;
using System.IO;
using CyreTra.Core.Adapter;

namespace CyreTra.Core.Client
{
    public static class CommandsFactory
    {
        /// <summary>
        /// True when a named pipe of that name is already being served on this machine. On
        /// Windows pipes live under \\.\pipe\; elsewhere .NET serves them as Unix domain sockets
        /// named CoreFxPipe_&lt;name&gt; in the temp folder.
        /// </summary>
        public static bool IsPipeExist(string pipeName)
        {
            if (!PipeEndpointName.TryNormalize(pipeName, out var name, out _))
                return false;
            try
            {
                return OperatingSystem.IsWindows()
                    ? File.Exists(@"\\.\pipe\" + name)
                    : File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
