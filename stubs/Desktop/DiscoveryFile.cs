// Stand-in for the Melratia Desktop app: the discovery file the plug-in reads to find the pipe.
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelratiaDesktop
{
    public static class DiscoveryFile
    {
        public static readonly string[] Capabilities =
            { "host_control_v1", "selection_v1", "grasshopper_doc_v1", "gh_capabilities_v1" };

        /// <summary>
        /// &lt;LocalApplicationData&gt;/melratia/melratia-desktop-rhino.json, where the plug-in looks. Created
        /// if missing: while that folder does not exist, GetFolderPath gives "" and the path would be relative.
        /// </summary>
        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "melratia", "melratia-desktop-rhino.json");

        public static JObject Build(string endpointName, string authToken) => new JObject
        {
            ["version"] = 1,
            ["pid"] = Environment.ProcessId,
            ["endpoint"] = new JObject { ["name"] = endpointName },
            ["auth_token"] = authToken,
            ["capabilities"] = new JArray(Capabilities),
        };

        /// <summary>Writes the file atomically: a temporary file beside it, then a move over it.</summary>
        public static void Write(string path, string endpointName, string authToken)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, Build(endpointName, authToken).ToString(Formatting.Indented), new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }

        /// <summary>Deletes the file if it still names this endpoint (another Desktop may have replaced it).</summary>
        public static void Remove(string path, string endpointName)
        {
            try
            {
                if (!File.Exists(path))
                    return;
                string named = JObject.Parse(File.ReadAllText(path))["endpoint"]?["name"]?.ToString();
                if (named == endpointName)
                    File.Delete(path);
            }
            catch (Exception)
            {
                // Unreadable or already gone: nothing of ours to remove.
            }
        }
    }
}
