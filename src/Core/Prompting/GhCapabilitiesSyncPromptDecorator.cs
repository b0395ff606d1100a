/*
 * Prepends a compact Grasshopper capability summary, serialized as one-line JSON inside a
 * melratia:system tag with source gh_capabilities, to user prompts. Decorate does nothing when the
 * registry feature is off, for tool-result relays or empty prompts, when no session is connected,
 * and when no cached summary with a fingerprint exists. Otherwise it asks the state machine
 * whether this session and fingerprint pair should get the summary. If the answer is yes, it
 * records the attachment afterwards. Any exception along this path is logged, and the prompt is
 * returned unchanged.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using CyreTra.Core.GrasshopperCapabilities;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Prompting;

/// <summary>
/// Sync-mode-only decorator that injects the <see cref="GrasshopperCapabilityCompactSummary"/> under
/// <c>&lt;melratia:system source="gh_capabilities"&gt;</c> exactly once per <c>(sessionId, fingerprint)</c>.
/// Subsequent user messages with an unchanged index are skipped. A different fingerprint
/// or a session change re-attaches the summary on the next message.
/// </summary>
public class GhCapabilitiesSyncPromptDecorator : IPromptDecorator
{
    public const string TagName = "melratia:system";
    public const string SourceKey = "gh_capabilities";

    private readonly Func<(bool IsConnected, string SessionId)> resolveSession;
    private readonly GrasshopperCapabilitySyncStateMachine stateMachine;
    private readonly Func<DateTime> utcNow;
    private readonly GrasshopperCapabilityCompactSummaryCache summaryCache;

    /// <summary>
    /// Uses the static ResolveSession and a fresh state machine; the other constructor then
    /// supplies the real UTC clock and the shared summary cache.
    /// </summary>
    public GhCapabilitiesSyncPromptDecorator()
        : this(ResolveSession, new GrasshopperCapabilitySyncStateMachine())
    {
    }

    public GhCapabilitiesSyncPromptDecorator(
        Func<(bool IsConnected, string SessionId)> resolveSession,
        GrasshopperCapabilitySyncStateMachine stateMachine,
        Func<DateTime>? utcNow = null,
        GrasshopperCapabilityCompactSummaryCache? summaryCache = null)
    {
        this.resolveSession = resolveSession ?? throw new ArgumentNullException(nameof(resolveSession));
        this.stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        this.summaryCache = summaryCache ?? GrasshopperCapabilityCompactSummaryCache.Shared;
    }

    public string Decorate(string prompt, PromptDecorationContext ctx)
    {
        if (!GrasshopperCapabilityFeatures.RegistryEnabled)
        {
            return prompt;
        }
        if (ctx.IsToolResultInjection)
        {
            return prompt;
        }
        if (string.IsNullOrEmpty(prompt))
        {
            return prompt;
        }

        try
        {
            var (isConnected, sessionId) = resolveSession();
            if (!isConnected || string.IsNullOrWhiteSpace(sessionId))
            {
                return prompt;
            }

            // The decorator only reads the cache and never refreshes it; passing TimeSpan.MaxValue
            // as the age argument means the age of the entry is not used to reject it.
            if (!summaryCache.TryGet(utcNow(), TimeSpan.MaxValue, out var summary) || summary is null ||
                string.IsNullOrWhiteSpace(summary.CurrentIndexFingerprint))
            {
                return prompt;
            }

            // Decorate is synchronous, so the async state-machine call is blocked on here; a
            // faulted task rethrows into the catch below.
            var attach = stateMachine
                .ShouldAttachAsync(sessionId, summary.CurrentIndexFingerprint)
                .GetAwaiter()
                .GetResult();
            if (!attach)
            {
                Logger.Debug($"gh_capabilities: not attached — already delivered for session {Logger.MaskSessionId(sessionId)} (fingerprint={summary.CurrentIndexFingerprint})");
                return prompt;
            }

            var payload = GrasshopperCapabilityCompactSummaryJson.ToJObject(summary);
            var innerText = payload.ToString(Formatting.None);
            var decorated = $"<{TagName} source=\"{SourceKey}\">{innerText}</{TagName}>\n\n{prompt}";

            // Marking happens only after the decorated string is fully built, so a failure in
            // ToJObject or ToString leaves the pair unmarked and the next message tries again.
            stateMachine
                .MarkAttachedAsync(sessionId, summary.CurrentIndexFingerprint)
                .GetAwaiter()
                .GetResult();
            Logger.Debug($"gh_capabilities: attached to prompt for session {Logger.MaskSessionId(sessionId)} (fingerprint={summary.CurrentIndexFingerprint}, {innerText.Length} chars)");
            return decorated;
        }
        catch (Exception ex)
        {
            // Swallowing every exception keeps a capability problem from stopping the user's
            // message; the prompt goes out undecorated.
            Logger.Debug("gh_capabilities prompt decoration skipped: " + ex.GetType().Name + ": " + ex.Message);
            return prompt;
        }
    }

    private static (bool IsConnected, string SessionId) ResolveSession()
    {
        try
        {
            // The "as" cast yields null for any other connection manager type, which the
            // null-conditional chain turns into (false, "").
            var connectionManager = MelratiaDependencyInjection.ConnectionManager as RhinoConnectionManager;
            return (
                connectionManager?.IsConnected ?? false,
                connectionManager?.ActiveConnection?.CurrentSessionId ?? string.Empty);
        }
        catch (Exception ex)
        {
            Logger.Debug("gh_capabilities session resolve failed: " + ex.Message);
            return (false, string.Empty);
        }
    }
}
