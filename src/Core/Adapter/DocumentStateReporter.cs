using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Adapter;

/// <summary>
/// Maps live Rhino / Grasshopper document state into a <see cref="DocumentState"/> fragment:
/// open Grasshopper documents, the active Grasshopper document, editor visibility, the active
/// viewport's name and display mode, and a summary of the current selection.
///
/// Grasshopper calls are isolated in a non-inlined method that touches Grasshopper.* types only
/// inside its own body, so the plugin loads fine in Rhino without GH.dll.
///
/// Every read swallows and logs its failures and falls back to defaults, so the request is sent
/// without that part of the decoration rather than failing.
/// </summary>
public static class DocumentStateReporter
{
    public static DocumentState Read(bool includeViewport)
    {
        // Assigned on every path below, so it is always set before use on the return line.
        GhReading gh;
        try
        {
            gh = ReadGrasshopperState();
        }
        catch (Exception ex)
        {
            // GH read failed — send the request with empty GH fields and is_editor_visible=false.
            gh = GhReading.None;
            // The exception type name is logged too, since a missing Grasshopper assembly and a
            // failing call can share similar messages.
            Logger.Warning($"Grasshopper state unavailable; sending without GH decoration: {ex.GetType().Name}: {ex.Message}");
        }

        string viewportName = "";
        string viewportDisplayMode = "";
        try
        {
            // With includeViewport false, both viewport fields stay "" and Rhino's views are never
            // read.
            if (includeViewport)
            {
                var view = Rhino.RhinoDoc.ActiveDoc?.Views?.ActiveView;
                if (view?.ActiveViewport != null)
                {
                    viewportName = view.ActiveViewport.Name ?? "";
                    viewportDisplayMode = view.ActiveViewport.DisplayMode?.LocalName ?? "";
                }
            }
        }
        catch (Exception ex)
        {
            // Viewport name/display-mode unavailable; send "".
            viewportName = "";
            viewportDisplayMode = "";
            Logger.Warning($"Viewport read failed; sending without viewport decoration: {ex.Message}");
        }

        // Selection counts are read last and swallow their own failures, so this call never throws
        // for a selection error.
        return new DocumentState(gh.OpenGhDocs, gh.ActiveGhDoc, gh.IsEditorVisible, viewportName, viewportDisplayMode, ReadSelectionCounts());
    }

    /// <summary>
    /// Mutable carrier for the GH-derived reads.
    /// </summary>
    private sealed class GhReading
    {
        /// <summary>
        /// Empty rather than null when no documents are open or the read failed.
        /// </summary>
        public List<(string Id, string DisplayName)> OpenGhDocs = new();
        /// <summary>
        /// Left as the default tuple, with both strings null, when no canvas shows a document.
        /// </summary>
        public (string Id, string DisplayName) ActiveGhDoc;
        public bool IsEditorVisible;

        /// <summary>
        /// Each access makes a fresh instance, so a caller changing the result cannot alter later
        /// fallbacks.
        /// </summary>
        public static GhReading None => new GhReading();
    }

    // Grasshopper touches are confined here so the main class can load
    // without GH.dll present. The method below stays its own JIT unit,
    // and the GH type references inside it resolve lazily at first
    // invocation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static GhReading ReadGrasshopperState()
    {
        var reading = new GhReading();
        var server = Grasshopper.Instances.DocumentServer;
        // With no document server, both the visibility probe and the document list are skipped,
        // but the active canvas is still read below.
        if (server != null)
        {
            var editor = Grasshopper.Instances.DocumentEditor;
            if (editor != null)
            {
                try
                {
                    var visibleProp = editor.GetType().GetProperty("Visible");
                    if (visibleProp != null && visibleProp.CanRead)
                    {
                        // Visible is found by reflection rather than a typed call, so a missing or
                        // write-only property leaves IsEditorVisible at its default false instead
                        // of throwing.
                        reading.IsEditorVisible = (bool)visibleProp.GetValue(editor)!;
                    }
                }
                catch (Exception ex)
                {
                    // A failed probe costs only the visibility flag; the document list below is
                    // still gathered.
                    Logger.Warning($"GH editor visibility probe failed: {ex.GetType().Name}: {ex.Message}");
                    reading.IsEditorVisible = false;
                }
            }

            foreach (var doc in server)
            {
                // A document with a null display name is reported as "Untitled"; its ID string
                // still tells such documents apart.
                reading.OpenGhDocs.Add((doc.DocumentID.ToString(), doc.DisplayName ?? "Untitled"));
            }
        }

        var canvas = Grasshopper.Instances.ActiveCanvas;
        if (canvas?.Document != null)
        {
            reading.ActiveGhDoc = (canvas.Document.DocumentID.ToString(), canvas.Document.DisplayName ?? "Untitled");
        }

        return reading;
    }

    /// <summary>
    /// Subscribes to GH document/editor changes and calls <paramref name="onChanged"/> when the document set,
    /// a document's file path, a canvas's document, or the editor's visibility changes.
    /// Events used: <c>Instances.DocumentServer.DocumentAdded/DocumentRemoved</c>,
    /// <c>Instances.CanvasCreated/CanvasDestroyed</c>, per-doc <c>GH_Document.FilePathChanged</c>,
    /// per-canvas <c>GH_Canvas.DocumentChanged</c>, and the editor's <c>VisibleChanged</c>.
    ///
    /// Returns a cleanup delegate that removes every subscription, or null when nothing was subscribed.
    /// Any exception is logged and swallowed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Action? TrySubscribeGrasshopperDocEvents(Action onChanged)
    {
        try
        {
            var server = Grasshopper.Instances.DocumentServer;
            // Without a document server nothing is attached and no cleanup delegate is returned.
            if (server == null)
            {
                return null;
            }

            var canvases = new System.Collections.Generic.HashSet<Grasshopper.GUI.Canvas.GH_Canvas>();
            var documents = new System.Collections.Generic.HashSet<Grasshopper.Kernel.GH_Document>();

            // Handler instances are captured once and used for both subscribe and unsubscribe, so cleanup removes
            // exactly what it added.
            Grasshopper.Kernel.GH_Document.FilePathChangedEventHandler onFilePathChanged = (sender, args) => onChanged();
            Grasshopper.GUI.Canvas.GH_Canvas.DocumentChangedEventHandler onCanvasDocumentChanged = (sender, args) => onChanged();

            void AttachCanvas(Grasshopper.GUI.Canvas.GH_Canvas? canvas)
            {
                // HashSet.Add returns false for a canvas already tracked, which keeps
                // DocumentChanged from being hooked twice and onChanged from firing twice per
                // event.
                if (canvas == null || !canvases.Add(canvas))
                {
                    return;
                }
                canvas.DocumentChanged += onCanvasDocumentChanged;
            }

            void DetachCanvas(Grasshopper.GUI.Canvas.GH_Canvas? canvas)
            {
                // Only canvases this subscription attached are unhooked; an untracked canvas is
                // left alone.
                if (canvas == null || !canvases.Remove(canvas))
                {
                    return;
                }
                canvas.DocumentChanged -= onCanvasDocumentChanged;
            }

            void AttachDoc(Grasshopper.Kernel.GH_Document? document)
            {
                if (document == null || !documents.Add(document))
                {
                    return;
                }
                document.FilePathChanged += onFilePathChanged;
            }

            void DetachDoc(Grasshopper.Kernel.GH_Document? document)
            {
                if (document == null || !documents.Remove(document))
                {
                    return;
                }
                document.FilePathChanged -= onFilePathChanged;
            }

            void OnDocumentAdded(Grasshopper.Kernel.GH_DocumentServer s, Grasshopper.Kernel.GH_Document doc)
            {
                AttachDoc(doc);
                onChanged();
            }

            void OnDocumentRemoved(Grasshopper.Kernel.GH_DocumentServer s, Grasshopper.Kernel.GH_Document doc)
            {
                DetachDoc(doc);
                onChanged();
            }

            void OnCanvasCreated(Grasshopper.GUI.Canvas.GH_Canvas canvas)
            {
                // Unlike the other handlers, canvas creation does not call onChanged; only the
                // later DocumentChanged on that canvas does.
                AttachCanvas(canvas);
            }

            void OnCanvasDestroyed(Grasshopper.GUI.Canvas.GH_Canvas canvas)
            {
                DetachCanvas(canvas);
                onChanged();
            }

            // These four subscriptions sit outside any rollback, so an exception after this point
            // returns null while they stay attached.
            server.DocumentAdded += OnDocumentAdded;
            server.DocumentRemoved += OnDocumentRemoved;
            Grasshopper.Instances.CanvasCreated += OnCanvasCreated;
            Grasshopper.Instances.CanvasDestroyed += OnCanvasDestroyed;

            // Only the canvas that is active right now is attached up front; canvases made later
            // arrive through CanvasCreated.
            AttachCanvas(Grasshopper.Instances.ActiveCanvas);
            // Documents already open when subscribing never raise DocumentAdded, so they are
            // attached here; the HashSet makes a second attach of the same document a no-op.
            foreach (var doc in server)
            {
                AttachDoc(doc);
            }

            // The editor's VisibleChanged fires when the canvas window hides/shows; the event is looked up by reflection.
            var editor = Grasshopper.Instances.DocumentEditor;
            // When the editor is null, or has no VisibleChanged event, the lookup yields null and
            // the ?. calls skip both the add here and the remove in cleanup, so visibility changes
            // then go unreported.
            var visibleChangedEvent = editor?.GetType().GetEvent("VisibleChanged");
            // One delegate instance is built so that RemoveEventHandler in cleanup is given the
            // same object that was added.
            var editorHandler = (EventHandler)((sender, args) => onChanged());
            visibleChangedEvent?.AddEventHandler(editor!, editorHandler);

            return () =>
            {
                try
                {
                    server.DocumentAdded -= OnDocumentAdded;
                    server.DocumentRemoved -= OnDocumentRemoved;
                    Grasshopper.Instances.CanvasCreated -= OnCanvasCreated;
                    Grasshopper.Instances.CanvasDestroyed -= OnCanvasDestroyed;
                    visibleChangedEvent?.RemoveEventHandler(editor!, editorHandler);
                    // The set is copied to a list first because DetachCanvas removes from the set
                    // being walked, which would otherwise throw during enumeration.
                    foreach (var canvas in new System.Collections.Generic.List<Grasshopper.GUI.Canvas.GH_Canvas>(canvases))
                    {
                        DetachCanvas(canvas);
                    }
                    // Copied for the same reason as the canvases: DetachDoc mutates the documents
                    // set.
                    foreach (var document in new System.Collections.Generic.List<Grasshopper.Kernel.GH_Document>(documents))
                    {
                        DetachDoc(document);
                    }
                }
                catch (Exception ex)
                {
                    // If one removal throws, the removals after it in this block are skipped; the
                    // failure is logged and not rethrown.
                    Logger.Warning($"Could not unsubscribe from Grasshopper document events: {ex.Message}");
                }
            };
        }
        catch (Exception ex)
        {
            // Swallow and return null.
            Logger.Warning($"Could not subscribe to Grasshopper document events: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Rhino-side selection summary: counts of currently selected objects by type (e.g. "Curve 3, Surface 1"),
    /// counts of selected sub-objects (faces, edges, vertices, segments), plus a separate "Control Point" count
    /// for selected grips on objects whose grips are on.
    /// Returns <b>(label, count)</b> pairs.
    ///
    /// Lights and grips are excluded from the object selection.
    ///
    /// Best-effort: empty on failure or when there is no active document.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<(string Label, int Count)> ReadSelectionCounts()
    {
        var rows = new System.Collections.Generic.List<(string Label, int Count)>();
        try
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                // By-type counts of selected objects (includeLights=false, includeGrips=false).
                var counts = new System.Collections.Generic.Dictionary<string, int>();
                // Lights and grips are excluded here; grips are counted apart as "Control Point"
                // below, so a selected grip is never counted twice.
                var objects = doc.Objects.GetSelectedObjects(/*includeLights*/false, /*includeGrips*/false);
                foreach (var obj in objects)
                {
                    var label = FriendlySelectionTypeName(obj.ObjectType);
                    // Labels are case-sensitive dictionary keys; since the sub-object labels share
                    // this dictionary, a "Face" from a Brep and one from a mesh add to one row.
                    counts[label] = counts.TryGetValue(label, out var c) ? c + 1 : 1;
                }

                // By-type counts of selected sub-objects — e.g. a single face highlighted on a Brep.
                foreach (var robj in doc.Objects)
                {
                    var subObjects = robj.GetSelectedSubObjects();
                    if (subObjects == null || subObjects.Length == 0)
                    {
                        continue;
                    }
                    foreach (var ci in subObjects)
                    {
                        // Example: two Brep faces and one mesh face selected yield a single row
                        // ("Face", 3).
                        var label = FriendlySubObjectTypeName(ci.ComponentIndexType);
                        counts[label] = counts.TryGetValue(label, out var c) ? c + 1 : 1;
                    }
                }

                // Control Points: selected grips of objects whose grips are turned on.
                int controlPointCount = 0;
                foreach (var obj in doc.Objects)
                {
                    // Grips can be selected only while grips are on, so objects with grips off are
                    // skipped without fetching them.
                    if (!obj.GripsOn) continue;
                    var grips = obj.GetGrips();
                    if (grips == null) continue;
                    foreach (var grip in grips)
                    {
                        if (grip == null) continue;
                        // IsSelected returns a selection level; zero or less means not selected,
                        // so any positive level counts.
                        if (grip.IsSelected(false) <= 0) continue;
                        controlPointCount++;
                    }
                }
                // Row order follows dictionary enumeration, which is not guaranteed; "Control
                // Point" always comes last when present.
                foreach (var kvp in counts)
                {
                    rows.Add((kvp.Key, kvp.Value));
                }
                // A zero count adds no row, so an empty selection yields an empty list.
                if (controlPointCount > 0)
                {
                    rows.Add(("Control Point", controlPointCount));
                }
            }
        }
        catch (Exception ex)
        {
            // Best-effort — drop everything rather than send a half-filled count set.
            rows.Clear();
            Logger.Warning($"Selection summary collection failed; sending without rhino_selection decoration: {ex.Message}");
        }
        return rows;
    }

    /// <summary>
    /// Maps Rhino's ObjectType enum values to one-token display labels. Only types commonly seen in user
    /// selections are mapped explicitly; everything else falls through to ObjectType.ToString().
    /// </summary>
    internal static string FriendlySelectionTypeName(Rhino.DocObjects.ObjectType t) => t switch
    {
        Rhino.DocObjects.ObjectType.Point => "Point",
        Rhino.DocObjects.ObjectType.PointSet => "PointCloud",
        Rhino.DocObjects.ObjectType.Curve => "Curve",
        Rhino.DocObjects.ObjectType.Surface => "Surface",
        Rhino.DocObjects.ObjectType.Brep => "Brep",
        Rhino.DocObjects.ObjectType.Extrusion => "Extrusion",
        Rhino.DocObjects.ObjectType.SubD => "SubD",
        Rhino.DocObjects.ObjectType.Mesh => "Mesh",
        Rhino.DocObjects.ObjectType.Annotation => "Annotation",
        Rhino.DocObjects.ObjectType.InstanceReference => "Block",
        Rhino.DocObjects.ObjectType.Hatch => "Hatch",
        Rhino.DocObjects.ObjectType.Light => "Light",
        _ => t.ToString(),
    };

    /// <summary>
    /// Maps Rhino's ComponentIndexType values — the per-object selection slots returned by
    /// RhinoObject.GetSelectedSubObjects — to short labels. Brep, mesh and SubD components map to
    /// Face/Edge/Vertex, polycurve segments to Segment; everything else falls through to ToString().
    /// </summary>
    internal static string FriendlySubObjectTypeName(Rhino.Geometry.ComponentIndexType t) => t switch
    {
        Rhino.Geometry.ComponentIndexType.BrepFace => "Face",
        Rhino.Geometry.ComponentIndexType.BrepEdge => "Edge",
        Rhino.Geometry.ComponentIndexType.BrepVertex => "Vertex",
        Rhino.Geometry.ComponentIndexType.MeshFace => "Face",
        Rhino.Geometry.ComponentIndexType.MeshTopologyEdge => "Edge",
        Rhino.Geometry.ComponentIndexType.MeshVertex => "Vertex",
        Rhino.Geometry.ComponentIndexType.MeshTopologyVertex => "Vertex",
        Rhino.Geometry.ComponentIndexType.SubdFace => "Face",
        Rhino.Geometry.ComponentIndexType.SubdEdge => "Edge",
        Rhino.Geometry.ComponentIndexType.SubdVertex => "Vertex",
        Rhino.Geometry.ComponentIndexType.PolycurveSegment => "Segment",
        _ => t.ToString(),
    };
}
