// Stand-in for RhinoCommon (the CAD host's API): facts about the platform and the process the host API runs in.
using System;
using System.Reflection;

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>The name of the stand-in host program's assembly.</summary>
        internal const string HostProgramAssemblyName = "Rhino";

        public static bool RunningOnOSX => OperatingSystem.IsMacOS();

        /// <summary>
        /// True when the process is the host program itself, false when the API is used from another
        /// program (a test runner, or an application embedding the host).
        /// </summary>
        public static bool RunningInRhino =>
            string.Equals(Assembly.GetEntryAssembly()?.GetName().Name, HostProgramAssemblyName, StringComparison.Ordinal);
    }
}
