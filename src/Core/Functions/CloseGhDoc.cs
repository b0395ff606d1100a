/*
 * Closes one Grasshopper document, chosen by document_id or else the active canvas document, by
 * removing it from the document server without saving it. The document is resolved, its id and
 * display name are captured, and it is removed, all in one delegate passed to
 * Utils.RunOnGhUiThread. The captured values then feed the log line and the JSON reply.
 */
using System;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("close_gh_doc",
        "Close an open Grasshopper document and remove it from the editor. document_id is optional; if omitted, closes the active canvas document. This does NOT save the document first — call save_gh_doc before closing if needed.",
        ModifiesDocument = false,
        TimeoutMs = 45_000)]
    public class CloseGhDoc : ITool
    {
        public JObject Execute(JObject parameters)
        {
            try
            {
                string documentId = parameters?["document_id"]?.ToString();
                GH_Document doc = null;
                // These locals are written inside the delegate and read after it returns. They are
                // filled before RemoveDocument runs, so the reply describes the document that was
                // just removed.
                string capturedId = null;
                string capturedName = null;

                Utils.RunOnGhUiThread(() =>
                {
                    doc = Utils.ResolveTargetDocument(documentId, ensureReady: true);
                    capturedId = doc.DocumentID.ToString();
                    capturedName = doc.DisplayName;
                    Instances.DocumentServer.RemoveDocument(doc);
                });

                Logger.Info($"close_gh_doc: removed document {capturedId} ({capturedName})");

                var result = new JObject
                {
                    ["status"] = "success",
                    ["document_id"] = capturedId,
                    ["document_name"] = capturedName,
                    ["closed_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions that reach this point are logged and returned as ErrorClassifier's
                // JSON rather than rethrown.
                Logger.Error($"close_gh_doc failed: {ex}");
                return ErrorClassifier.Classify(ex, "close_gh_doc", parameters);
            }
        }
    }
}
