// Stand-in for Grasshopper (the CAD host's API): the application-wide Grasshopper objects.
using System;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    /// <summary>
    /// The loaded Grasshopper: its servers, editor and canvas. All are null until the host loads
    /// Grasshopper (<see cref="LoadFromHost"/>, or <see cref="ShowEditorFromHost"/> for the
    /// <c>_Grasshopper</c> command, which also creates and shows the editor).
    /// </summary>
    public static class Instances
    {
        public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

        public delegate void CanvasDestroyedEventHandler(GH_Canvas canvas);

        private static readonly object LoadLock = new object();

        public static GH_ComponentServer ComponentServer { get; private set; }

        public static GH_DocumentServer DocumentServer { get; private set; }

        public static GH_DocumentEditor DocumentEditor { get; private set; }

        public static GH_Canvas ActiveCanvas { get; private set; }

        public static event CanvasCreatedEventHandler CanvasCreated;

        public static event CanvasDestroyedEventHandler CanvasDestroyed;

        /// <summary>Loads the Grasshopper kernel (component server, document server) if not yet loaded; no editor.</summary>
        internal static void LoadFromHost()
        {
            lock (LoadLock)
            {
                ComponentServer ??= GH_ComponentServer.Standard;
                DocumentServer ??= new GH_DocumentServer();
            }
        }

        /// <summary>
        /// What the host's <c>_Grasshopper</c> command does: loads Grasshopper if needed, creates the
        /// editor and its canvas the first time (raising <see cref="CanvasCreated"/>), and shows the
        /// editor (raising its VisibleChanged when it was hidden).
        /// </summary>
        internal static void ShowEditorFromHost()
        {
            GH_Canvas created = null;
            GH_DocumentEditor editor;
            lock (LoadLock)
            {
                LoadFromHost();
                if (DocumentEditor == null)
                {
                    created = new GH_Canvas();
                    ActiveCanvas = created;
                    DocumentEditor = new GH_DocumentEditor(created);
                }
                editor = DocumentEditor;
            }
            if (created != null) CanvasCreated?.Invoke(created);
            editor.Visible = true;
        }

        /// <summary>Hides the editor (raising its VisibleChanged); Grasshopper stays loaded.</summary>
        internal static void HideEditorFromHost()
        {
            var editor = DocumentEditor;
            if (editor != null) editor.Visible = false;
        }

        /// <summary>
        /// Unloads Grasshopper: hides the editor, destroys the canvas (raising
        /// <see cref="CanvasDestroyed"/>), drops every server, and removes all static event handlers.
        /// Lets tests start from "Grasshopper not loaded".
        /// </summary>
        internal static void Reset()
        {
            GH_Canvas canvas;
            lock (LoadLock)
            {
                canvas = ActiveCanvas;
                HideEditorFromHost();
                ActiveCanvas = null;
                DocumentEditor = null;
                DocumentServer = null;
                ComponentServer = null;
            }
            if (canvas != null) CanvasDestroyed?.Invoke(canvas);
            CanvasCreated = null;
            CanvasDestroyed = null;
        }
    }
}
