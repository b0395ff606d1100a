/*
 * Reports every open Grasshopper document, plus the one on the active canvas, as name and id
 * pairs. Execute calls Utils.EnsureGrasshopperReady, reads the document server and the canvas
 * inside Utils.RunOnGhUiThread, and returns that callback's result. Any exception, including the
 * not-loaded check, becomes a classified error.
 */
using System;
using Grasshopper;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("get_gh_doc_info", "Get basic information about the current grasshopper scene", TimeoutMs = 20000)]
    public class GetGhDocumentInfo : ITool
    {
        public JObject Execute(JObject parameters)
        {
            Logger.Info("Getting document info from grasshopper...");
            try
            {
                Utils.EnsureGrasshopperReady();
                return Utils.RunOnGhUiThread(() =>
                {
                    // The thrown message contains Grasshopper is not loaded, which ErrorClassifier
                    // maps to GrasshopperNotLoaded.
                    var docServer = Instances.DocumentServer
                        ?? throw new InvalidOperationException("Grasshopper is not loaded. Open Grasshopper before calling GH tools.");
                    var activeDoc = Instances.ActiveCanvas?.Document;

                    var allDocs = new JArray();
                    foreach (var doc in docServer)
                    {
                        allDocs.Add(new JObject
                        {
                            ["document_name"] = doc.DisplayName,
                            ["document_id"] = doc.DocumentID.ToString(),
                        });
                    }

                    // With no active canvas, both fields are empty strings rather than null. The
                    // active document is returned inside a one-element array.
                    var activeInfo = new JObject
                    {
                        ["document_name"] = activeDoc?.DisplayName ?? "",
                        ["document_id"] = activeDoc?.DocumentID.ToString() ?? "",
                    };

                    return new JObject
                    {
                        ["status"] = "success",
                        ["editor_visible"] = true,
                        ["all_documents"] = allDocs,
                        ["active_document"] = new JArray { activeInfo },
                        ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    };
                });
            }
            catch (Exception e)
            {
                Logger.Error($"get_gh_doc_info failed: {e}");
                return ErrorClassifier.Classify(e, "get_gh_doc_info", parameters);
            }
        }
    }
}
