// Stand-in for the Melratia backend server and its web app: the console entry point (`dotnet run --project stubs/Backend`).
using System;

namespace MelratiaBackend
{
    public static class Program
    {
        private const string Usage =
            "usage: MelratiaBackend [--min-plugin-version <version>] [--machine-limit <n>] [--reply-delay-ms <n>] [--approval-timeout-s <n>]";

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
                    case "--reply-delay-ms":
                        ok = int.TryParse(value, out var delay) && delay >= 0;
                        options.ReplyDelayMs = delay;
                        i++;
                        break;
                    case "--approval-timeout-s":
                        ok = int.TryParse(value, out var seconds) && seconds > 0;
                        options.ApprovalTimeout = TimeSpan.FromSeconds(seconds);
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
