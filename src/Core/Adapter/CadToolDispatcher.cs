using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rhino;
using CyreTra.Core.Common;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Adapter;

/// <summary>
/// Dispatch a CAD tool requested by a connected Desktop client and hand its result back. The
/// tool runs through <see cref="ToolExecutor.ProcessTool"/> with an <c>"agent"</c> envelope whose
/// arguments sit on a <c>params</c> object.
/// </summary>
public static class CadToolDispatcher
{
    /// <summary>Base64 image of the last <c>capture_rhino_viewport</c> result.</summary>
    internal static volatile string? PendingViewportScreenshot;

    /// <summary>Raw JSON of the last <c>update_gh_nodes</c> result.</summary>
    internal static volatile string? PendingUpdateGhNodesResult;

    /// <summary>
    /// Run <paramref name="tool"/> on the UI thread and send its result through
    /// <paramref name="sendAsync"/>. A tool that exceeds its time budget gets a timeout result;
    /// if it modifies the document, its change is undone once it finishes.
    /// </summary>
    public static async Task HandleCommandAsync(
        string tool,
        JObject? parameters,
        string requestId,
        Func<CadToolResult, Task<bool>> sendAsync)
    {
        if (sendAsync == null)
            throw new ArgumentNullException(nameof(sendAsync));

        parameters ??= new JObject();
        Logger.Info("→ Tool call: " + tool);

        var sw = Stopwatch.StartNew();
        try
        {
            var tcs = new TaskCompletionSource<string>();
            RhinoDoc? toolDoc = null;

            // Task.Run keeps the UI-thread marshal from blocking this caller, so the timeout below
            // can fire even when the UI thread is busy.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    RhinoApp.InvokeOnUiThread((Action)(() =>
                    {
                        try
                        {
                            toolDoc = RhinoDoc.ActiveDoc;
                            var result = MelratiaDependencyInjection.ToolExecutor.ProcessTool(
                                new JObject { ["type"] = tool, ["params"] = parameters },
                                "agent");
                            // The UI delegate completes tcs only once; only the dispatch-failure
                            // path below uses TrySet.
                            tcs.SetResult(result);
                        }
                        catch (Exception ex) { tcs.SetException(ex); }
                    }));
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to dispatch tool '" + tool + "' to UI thread: " + ex.Message);
                    // TrySet because the UI delegate may already have completed tcs before the
                    // marshal threw.
                    tcs.TrySetException(ex);
                }
            });

            // Read before awaiting so the late-completion continuation below can use it.
            var modifiesDocument = MelratiaDependencyInjection.ToolExecutor.ModifiesDocument(tool);
            var timeoutMs = MelratiaDependencyInjection.ToolExecutor.GetTimeoutMs(tool);
            var finished = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));

            if (finished != tcs.Task)
            {
                sw.Stop();
                Logger.Warning($"✗ Tool timed out: {tool} ({sw.ElapsedMilliseconds}ms) — notifying backend");

                // Once the still-running call resolves, undo its document change.
                var elapsedAtTimeout = sw.ElapsedMilliseconds;
                // The tool is not cancelled on timeout; it keeps running, and this continuation
                // runs whether it then succeeds or faults.
                tcs.Task.ContinueWith(t =>
                {
                    var lateBy = sw.ElapsedMilliseconds - elapsedAtTimeout;
                    Logger.Warning($"Tool '{tool}' resolved {lateBy}ms after timeout — " +
                        $"{(modifiesDocument ? "rolling back document mutations" : "no mutations to roll back")}");
                    if (modifiesDocument && t.Status == TaskStatus.RanToCompletion)
                    {
                        // Undo targets the document that was active when the tool started.
                        RhinoApp.InvokeOnUiThread((Action)(() => toolDoc?.Undo()));
                    }
                }, TaskScheduler.Default);

                // Returns right after sending the timeout result; a later tool result is never
                // sent for this request.
                await sendAsync(CadToolResult.TimedOut(requestId, tool, modifiesDocument, timeoutMs));
                return;
            }

            var resultJson = await tcs.Task;
            sw.Stop();

            var data = JObject.Parse(resultJson);
            // A result without a "status" field counts as "success"; status and timestamp are
            // removed so they are not repeated inside Data.
            var status = data["status"]?.ToString() ?? "success";
            data.Remove("status");
            data.Remove("timestamp");

            if (tool == "capture_rhino_viewport")
            {
                // The image is parsed from the raw JSON string, since data has already had fields
                // removed.
                PendingViewportScreenshot = ImagePayloadParser.TryExtractBase64(resultJson);
                Logger.Info($"← Tool response: {tool} ({sw.ElapsedMilliseconds}ms) [image data]");
            }
            else
            {
                if (tool == "update_gh_nodes")
                    PendingUpdateGhNodesResult = resultJson;
                Logger.Info($"← Tool response: {tool} ({sw.ElapsedMilliseconds}ms)");
                Logger.Debug("← Tool response data: " + Logger.SanitizeJson(data?.ToString()));
            }

            await sendAsync(CadToolResult.FromTool(requestId, tool, status, data));
        }
        catch (Exception ex)
        {
            sw.Stop();
            Logger.Error($"✗ Tool error: {tool} ({sw.ElapsedMilliseconds}ms) — {ex.Message}");
            // Also covers unparsable result JSON and a tool that threw on the UI thread; the
            // client receives only the exception message.
            await sendAsync(CadToolResult.Failed(requestId, tool, ex.Message));
        }
    }
}
