// Stand-in for the Melratia backend server and its web app: the console entry point (`dotnet run --project stubs/Backend`).
using System;

namespace MelratiaBackend
{
    public static class Program
    {
        private const string Usage =
            "usage: MelratiaBackend [--min-plugin-version <version>] [--machine-limit <n>]";

        public static int Main(string[] args)
        {
            var options = new BackendOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                bool ok;
                switch (args[i])
                {
                    case "--min-plugin-version":
                        ok = Version.TryParse(value, out var minimum);
                        options.MinimumPluginVersion = minimum;
                        i++;
                        break;
                    case "--machine-limit":
                        ok = int.TryParse(value, out var limit) && limit > 0;
                        options.MachineLimit = limit;
                        i++;
                        break;
                    default:
                        ok = false;
                        break;
                }
                if (!ok)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            using var server = new BackendServer(options, Console.Out);
            server.Start();
            server.WaitForShutdown();
            return 0;
        }
    }
}
