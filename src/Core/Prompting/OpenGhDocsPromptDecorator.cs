using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.Prompting;

/// <summary>
/// Injects the list of currently open Grasshopper documents plus the foreground one as a
/// compact reference card so the agent can answer "which definition is active right now?"
/// without burning a tool-call. Only fires while the GH editor window is open — when it's
/// closed we emit a tiny <c>{"status":"closed"}</c> marker instead.
/// </summary>
public class OpenGhDocsPromptDecorator : IPromptDecorator
{
    public const string TagName = "melratia:system";
    public const string SourceKey = "grasshopper_doc";

    public string Decorate(string prompt, PromptDecorationContext ctx)
    {
        if (ctx.IsToolResultInjection)
        {
            return prompt;
        }
        if (string.IsNullOrEmpty(prompt))
        {
            return prompt;
        }

        JObject payload;
        // With the window closed, every non-empty, non-relay prompt still gets a tag carrying
        // {"status":"closed"}.
        if (!ctx.IsGrasshopperWindowOpen)
        {
            payload = new JObject { ["status"] = "closed" };
        }
        else
        {
            var docsArr = new JArray();
            // A default-constructed context leaves OpenGhDocs null, because it skips the
            // constructor.
            if (ctx.OpenGhDocs is not null)
            {
                foreach (var (docId, docName) in ctx.OpenGhDocs)
                {
                    docsArr.Add(new JObject
                    {
                        ["document_name"] = docName,
                        ["document_id"] = docId
                    });
                }
            }

            // The default tuple has a null DocumentId, so "no active document" serializes as JSON
            // null rather than being left out.
            JToken activeDoc = string.IsNullOrEmpty(ctx.ActiveGhDoc.DocumentId)
                ? JValue.CreateNull()
                : new JObject
                {
                    ["document_name"] = ctx.ActiveGhDoc.DocumentName,
                    ["document_id"] = ctx.ActiveGhDoc.DocumentId
                };

            payload = new JObject
            {
                ["status"] = "open",
                ["editor_visible"] = true,
                ["open_docs"] = docsArr,
                ["active_doc"] = activeDoc
            };
        }
        // For example, an open editor with no documents gives
        // {"status":"open","editor_visible":true,"open_docs":[],"active_doc":null}.
        var innerText = payload.ToString(Newtonsoft.Json.Formatting.None);
        return $"<{TagName} source=\"{SourceKey}\">{innerText}</{TagName}>\n\n{prompt}";
    }
}
