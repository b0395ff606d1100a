/*
 * Creates a new Grasshopper document and settles a folder and a free .gh file name for it. It then
 * registers the document with the document server, makes it the canvas document when a canvas
 * exists, and saves it at once. The path and name are fixed before the delegate given to
 * Utils.RunOnGhUiThread, so that delegate only registers and saves. Its boolean result chooses
 * between the success reply and the error reply.
 */
using System;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Functions
{
    [MelratiaAgentTool("create_gh_doc",
        "Create a new Grasshopper document",
        ModifiesDocument = true,
        TimeoutMs = 45_000)]
    public class CreateGhDocument : ITool
    {
        public JObject Execute(JObject parameters)
        {
            try
            {
                // A missing active Rhino document, or one with an empty path, leads to the
                // Documents-folder default below.
                string rhinoFilePath = RhinoDoc.ActiveDoc?.Path;

                // Ensure GH runtime is up before we call DocumentServer.AddDocument below.
                Utils.EnsureGrasshopperReady(15000, 100);
                var newDoc = new GH_Document();
                string documentName = parameters?["document_name"]?.ToString();
                // A blank or missing name falls back to a fixed default; an existing file of that
                // name gets a numbered suffix rather than being replaced.
                string safeName = string.IsNullOrWhiteSpace(documentName) ? "untitled_gh_document" : documentName.Trim();

                string pathForSave = parameters?["document_path"]?.ToString();
                if (string.IsNullOrWhiteSpace(pathForSave))
                {
                    // With no document_path, the folder of the open Rhino file is used, or else
                    // the user's Documents folder.
                    pathForSave = !string.IsNullOrEmpty(rhinoFilePath)
                        ? Path.GetDirectoryName(rhinoFilePath)
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    Logger.Debug($"create_gh_doc: defaulting document_path to '{pathForSave}'");
                }
                // Creates the folder and any missing parent folders; a folder that already exists
                // is left as it is.
                Directory.CreateDirectory(pathForSave);

                string ghDocPath = Path.Combine(pathForSave, safeName + ".gh");
                string baseName = safeName;
                // Example: if "site.gh" and "site_1.gh" both exist, the loop tries "site_1.gh" and
                // then settles on "site_2.gh". Suffixes always build on baseName, never on the
                // previous try.
                for (int i = 1; File.Exists(ghDocPath); i++)
                {
                    safeName = $"{baseName}_{i}";
                    ghDocPath = Path.Combine(pathForSave, safeName + ".gh");
                }
                newDoc.FilePath = ghDocPath;

                bool saved = Utils.RunOnGhUiThread(() =>
                {
                    Instances.DocumentServer.AddDocument(newDoc);
                    if (Instances.ActiveCanvas != null)
                    {
                        Instances.ActiveCanvas.Document = newDoc;
                    }
                    var docIo = new GH_DocumentIO(newDoc);
                    // The returned boolean becomes saved, so a failed save produces the error
                    // reply below rather than an exception.
                    return docIo.Save();
                });

                if (!saved)
                {
                    return new JObject
                    {
                        ["status"] = "error",
                        ["message"] = "Fail to create document"
                    };
                }

                return new JObject
                {
                    ["status"] = "success",
                    ["message"] = $"GH Document created successfully",
                    ["document_name"] = safeName,
                    ["document_id"] = newDoc.DocumentID.ToString(),
                    ["document_path"] = ghDocPath
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"create_gh_doc failed: {ex}");
                return ErrorClassifier.Classify(ex, "create_gh_doc", parameters);
            }
        }
    }
}
