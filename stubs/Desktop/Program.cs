// Stand-in for the Melratia Desktop app: the console entry point.
using System;

namespace MelratiaDesktop
{
    public static class Program
    {
        /// <summary>
        /// Arguments: none (discovery file at its default place), <c>--discovery &lt;path&gt;</c>, or
        /// <c>--no-discovery</c>.
        /// </summary>
        public static int Main(string[] args)
        {
            string discovery = DiscoveryFile.DefaultPath;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--no-discovery") discovery = null;
                else if (args[i] == "--discovery" && i + 1 < args.Length) discovery = args[++i];
                else { Console.Error.WriteLine("usage: MelratiaDesktop [--discovery <path> | --no-discovery]"); return 2; }
            }

            var server = new DesktopServer(DesktopServer.NewEndpointName(), PipeProof.NewToken(), Console.Out, discovery);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Stop();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                server.Stop();
                Environment.Exit(0);
            };
            server.Start();
            server.Print("type 'help' for commands");

            string line;
            while ((line = Console.ReadLine()) != null)
                if (!ConsoleCommands.Execute(server, line))
                    break;
            server.Stop();
            return 0;
        }
    }
}
