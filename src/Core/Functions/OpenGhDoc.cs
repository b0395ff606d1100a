using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;
using System;
using System.IO;

namespace CyreTra.Core.Functions
{
    /// <summary>
    /// Open a Grasshopper file from disk into the GH editor and make it the
    /// active document on the canvas. Path-driven: the caller passes the
    /// absolute path of an existing <c>.gh</c> file.
    /// </summary>
    [MelratiaAgentTool(
        "open_gh_doc",
        "Open a Grasshopper .gh file from disk into the GH editor. After a " +
        "successful call the document is active and visible on the canvas. " +
        "file_path is required and must be an absolute path to an existing .gh file.",
        ModifiesDocument = false,
        TimeoutMs = 45000)]
    public class OpenGhDoc : ITool
    {
        public JObject Execute(JObject parameters)
        {
            try
            {
                // Only missing or empty paths are rejected here; relative paths go on to
                // File.Exists.
                string? filePath = parameters?["file_path"]?.ToString();
                if (string.IsNullOrEmpty(filePath))
                    throw new ArgumentException(
                        "file_path is required. Pass the absolute path to the .gh file to open.");

                // Grasshopper has to be loaded before its document server and canvas can be used,
                // so the wait happens before the UI-thread call.
                Utils.EnsureGrasshopperReady(15000, 100);

                GH_Document? loaded = null;

                Utils.RunOnGhUiThread(() =>
                {
                    // Existence is checked inside the UI-thread call, just before the open, so the
                    // file is checked and read in one step.
                    if (!File.Exists(filePath))
                        throw new FileNotFoundException($"File not found: '{filePath}'. Verify the path is correct.", filePath);

                    var documentIO = new GH_DocumentIO();
                    // A false return carries the grasshopper_open_failed prefix so it can be told
                    // apart from a missing file.
                    if (!documentIO.Open(filePath))
                        throw new InvalidOperationException(
                            $"grasshopper_open_failed: GH_DocumentIO.Open returned false for '{filePath}'. " +
                            "The .gh archive may be corrupt or incompatible with this version of Grasshopper.");

                    loaded = documentIO.Document;
                    // The document is registered with the server first; making it active is a
                    // separate step that needs a canvas.
                    Instances.DocumentServer.AddDocument(loaded);

                    // Bring the new doc onto the canvas. Without an active canvas,
                    // AddDocument alone still leaves it in the doc list.
                    if (Instances.ActiveCanvas != null)
                        Instances.ActiveCanvas.Document = loaded;
                });

                // `loaded` is set by the lambda above. The document name falls back
                // to the file's base name.
                var result = new JObject
                {
                    ["status"] = "success",
                    ["document_id"] = loaded!.DocumentID.ToString(),
                    ["document_name"] = loaded.DisplayName ?? Path.GetFileNameWithoutExtension(filePath),
                    ["file_path"] = filePath,
                    ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error($"open_gh_doc failed: {ex}");
                return ErrorClassifier.Classify(ex, "open_gh_doc", parameters);
            }
        }
    }
}
