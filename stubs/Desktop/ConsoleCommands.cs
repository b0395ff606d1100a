// Stand-in for the Melratia Desktop app: the lines a user types at its console.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelratiaDesktop
{
    public static class ConsoleCommands
    {
        public const string Help =
            "commands:\n" +
            "  <tool> [json params]   send a command to the adapter connection (params default {})\n" +
            "  cancel <id>            cancel a command\n" +
            "  render_context         ask for the active viewport and display mode\n" +
            "  open <path>            host_command open_resource_v1 on the host-control connection\n" +
            "  intent <path> <user>   write the hand-off note for that document and user id\n" +
            "  help                   this list\n" +
            "  quit                   remove the discovery file and exit";

        /// <summary>Runs one console line; false when it was <c>quit</c>.</summary>
        public static bool Execute(DesktopServer server, string line)
        {
            line = line?.Trim() ?? "";
            if (line.Length == 0)
                return true;
            int space = line.IndexOfAny(new[] { ' ', '\t' });
            string word = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            try
            {
                switch (word)
                {
                    case "quit":
                    case "exit":
                        return false;
                    case "help":
                        server.Print(Help);
                        break;
                    case "cancel":
                        if (rest.Length == 0) { server.Print("usage: cancel <id>"); break; }
                        Watch(server, server.SendCancelAsync(rest));
                        break;
                    case "render_context":
                        Watch(server, server.RequestRenderContextAsync());
                        break;
                    case "open":
                        if (rest.Length == 0) { server.Print("usage: open <path>"); break; }
                        Watch(server, server.OpenResourceAsync(rest));
                        break;
                    case "intent":
                        int split = rest.LastIndexOfAny(new[] { ' ', '\t' });
                        if (split < 0) { server.Print("usage: intent <path> <user id>"); break; }
                        server.Print("hand-off note written: " + server.WriteOpenIntent(rest.Substring(0, split).Trim().Trim('"'), rest.Substring(split + 1)));
                        break;
                    default:
                        JObject parameters = rest.Length == 0 ? new JObject() : JObject.Parse(rest);
                        Watch(server, server.SendCommandAsync(word, parameters));
                        break;
                }
            }
            catch (JsonException ex)
            {
                server.Print("params are not a JSON object: " + ex.Message);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
            {
                server.Print(ex.Message);
            }
            return true;
        }

        // Replies are printed as received frames; only a failure to send is reported here.
        private static void Watch(DesktopServer server, Task task)
        {
            task.ContinueWith(t =>
            {
                Exception ex = t.Exception?.GetBaseException();
                if (ex != null)
                    server.Print("failed: " + ex.Message);
            }, TaskScheduler.Default);
        }
    }
}
