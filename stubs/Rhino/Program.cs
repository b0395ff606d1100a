// Stand-in for the CAD host program: the entry point (`dotnet run --project stubs/Rhino -- [document path]`).
using System;

namespace Rhino.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new RhinoHost(args.Length > 0 ? args[0] : null);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                host.RequestExit();
            };
            host.ReadStandardInput();
            return host.Run();
        }
    }
}
