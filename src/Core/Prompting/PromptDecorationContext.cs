using System.Collections.Generic;

namespace CyreTra.Core.Prompting;

/// <summary>
/// This is an immutable snapshot that is shared by every decorator in one pipeline run. The
/// constructor turns null lists and strings into empty ones. However,
/// default(PromptDecorationContext) skips the constructor, which leaves the lists and strings null,
/// so readers still guard against null.
/// </summary>
public readonly struct PromptDecorationContext
{
    public PromptDecorationContext(
        bool isRenderMode,
        bool isToolResultInjection,
        bool isGrasshopperMode = false,
        bool isGrasshopperWindowOpen = false,
        IReadOnlyList<(string DocumentId, string DocumentName)>? openGhDocs = null,
        (string DocumentId, string DocumentName) activeGhDoc = default,
        string activeViewportName = "",
        string activeDisplayMode = "",
        bool isSyncMode = false,
        IReadOnlyList<(string TypeName, int Count)>? selectionCounts = null,
        bool isDrawingMode = false)
    {
        IsRenderMode = isRenderMode;
        IsToolResultInjection = isToolResultInjection;
        IsGrasshopperMode = isGrasshopperMode;
        IsGrasshopperWindowOpen = isGrasshopperWindowOpen;
        // Each new context gets a fresh empty list, so decorators can enumerate it without a null
        // check.
        OpenGhDocs = openGhDocs ?? new List<(string, string)>();
        // default here means both tuple fields are null, not empty strings.
        ActiveGhDoc = activeGhDoc;
        // Null is normalised to empty, so the render decorator's IsNullOrEmpty checks leave out
        // the field either way.
        ActiveViewportName = activeViewportName ?? string.Empty;
        ActiveDisplayMode = activeDisplayMode ?? string.Empty;
        IsSyncMode = isSyncMode;
        SelectionCounts = selectionCounts ?? new List<(string, int)>();
        IsDrawingMode = isDrawingMode;
    }

    /// <summary>
    /// Read only by RenderFidelityPromptDecorator, to decide whether the render tag is emitted.
    /// </summary>
    public bool IsRenderMode { get; }
    public bool IsGrasshopperMode { get; }
    /// <summary>
    /// This chooses between the open and closed grasshopper_doc payloads. Either this or
    /// IsGrasshopperMode starts the capability warm-up.
    /// </summary>
    public bool IsGrasshopperWindowOpen { get; }

    /// <summary>
    /// Sync Mode (Rhino Bypass Mode) is enabled for the user. Lets decorators gate
    /// regardless of which UI surface (Overview / Grasshopper / Chat) is active.
    /// </summary>
    public bool IsSyncMode { get; }

    /// <summary>
    /// List of (documentId, documentName) tuples for every Grasshopper document currently open
    /// in Grasshopper's canvas. Empty when GH isn't running or has no documents.
    /// The decorator picks the right one based on <see cref="ActiveGhDoc"/>.
    /// </summary>
    public IReadOnlyList<(string DocumentId, string DocumentName)> OpenGhDocs { get; }

    /// <summary>
    /// The foreground / "original spot" Grasshopper document, as seen on
    /// the active Grasshopper canvas. Empty tuple when GH isn't
    /// running or none of its open documents look like an active definition.
    /// </summary>
    public (string DocumentId, string DocumentName) ActiveGhDoc { get; }

    /// <summary>
    /// An empty value is left out of the render tag rather than emitted as "viewport=".
    /// </summary>
    public string ActiveViewportName { get; }
    public string ActiveDisplayMode { get; }

    /// <summary>
    /// Current Rhino selection, ordered by descending count (filtered to non-zero).
    /// Each tuple is (lower-case Rhino type name singular, count). Decorators that care
    /// about selection (e.g. the Rhino Selection decorator) read this; everything else
    /// ignores it. Empty when nothing is selected or no active document.
    /// </summary>
    public IReadOnlyList<(string TypeName, int Count)> SelectionCounts { get; }

    /// <summary>
    /// True for the app's internal tool-result relay ("continue with tool results"). Those messages
    /// drive an in-flight agent turn and must reach the agent untouched — identical bytes every time
    /// so the backend's turn-level result cache can match them. Every context-injecting decorator
    /// checks this and returns <c>prompt</c> verbatim.
    /// </summary>
    public bool IsToolResultInjection { get; }

    /// <summary>
    /// True when the "Drawing (2D)" checkbox is on in Rhino Bypass Mode (i.e.
    /// the agent is constrained to gh_2d_drawer tools). Read by
    /// <see cref="DrawingPromptDecorator"/> to tag the message with the
    /// originating "/" function.
    /// </summary>
    public bool IsDrawingMode { get; }
}
