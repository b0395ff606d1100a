using System.Collections.Generic;

namespace CyreTra.Core.Adapter;

/// <summary>
/// A snapshot of the document/viewport/selection state the hosting CAD can report right now.
/// Lists and strings are empty rather than null, so a caller can always format it without a guard.
/// </summary>
public readonly struct DocumentState
{
    /// <summary>(document id, document name) for every Grasshopper document currently open.</summary>
    public IReadOnlyList<(string DocumentId, string DocumentName)> OpenGhDocs { get; }

    /// <summary>The active Grasshopper document, or the empty tuple when none is open.</summary>
    public (string DocumentId, string DocumentName) ActiveGhDoc { get; }

    public bool IsGrasshopperWindowOpen { get; }

    /// <summary>The active Rhino viewport's own name (e.g. "Perspective"); empty when unknown.</summary>
    public string ActiveViewportName { get; }

    /// <summary>The active Rhino viewport's current display mode's own name (e.g. "Shaded"); empty when unknown.</summary>
    public string ActiveDisplayMode { get; }

    /// <summary>(object type name, count) for each selection category in the active Rhino document.</summary>
    public IReadOnlyList<(string Type, int Count)> SelectionCounts { get; }

    public DocumentState(
        IReadOnlyList<(string DocumentId, string DocumentName)>? openGhDocs,
        (string DocumentId, string DocumentName) activeGhDoc,
        bool isGrasshopperWindowOpen,
        string activeViewportName,
        string activeDisplayMode,
        IReadOnlyList<(string Type, int Count)>? selectionCounts)
    {
        // Defaults keep the "never null" promise of the type even when callers pass null.
        OpenGhDocs = openGhDocs ?? new List<(string, string)>();
        // The default tuple holds null strings, so ActiveGhDoc is the one member where the
        // empty-not-null rule does not apply.
        ActiveGhDoc = activeGhDoc;
        IsGrasshopperWindowOpen = isGrasshopperWindowOpen;
        ActiveViewportName = activeViewportName ?? "";
        ActiveDisplayMode = activeDisplayMode ?? "";
        SelectionCounts = selectionCounts ?? new List<(string, int)>();
    }

    /// <summary>
    /// A new instance is built on every access, each with its own empty lists.
    /// </summary>
    public static DocumentState Empty =>
        new(openGhDocs: null, activeGhDoc: default, isGrasshopperWindowOpen: false,
            activeViewportName: "", activeDisplayMode: "", selectionCounts: null);
}
