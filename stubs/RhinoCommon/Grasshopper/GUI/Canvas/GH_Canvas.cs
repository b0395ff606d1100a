// Stand-in for Grasshopper (the CAD host's API): the canvas, which shows one document at a time.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Canvas
{
    /// <summary>
    /// The editor's canvas. Setting <see cref="Document"/> switches the shown document and raises
    /// <see cref="DocumentChanged"/>. Its thread is the host's UI thread.
    /// </summary>
    public class GH_Canvas
    {
        public delegate void DocumentChangedEventHandler(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e);

        private GH_Document _document;

        internal GH_Canvas()
        {
        }

        public GH_Document Document
        {
            get => _document;
            set
            {
                var old = _document;
                if (ReferenceEquals(old, value)) return;
                _document = value;
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs(old, value));
            }
        }

        public event DocumentChangedEventHandler DocumentChanged;

        /// <summary>True when the caller is not on the UI thread.</summary>
        public bool InvokeRequired => Rhino.RhinoApp.InvokeRequired;

        /// <summary>Runs <paramref name="method"/> on the UI thread, waits for it and returns its result.</summary>
        public object Invoke(Delegate method)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            object result = null;
            Exception error = null;
            void Run()
            {
                try
                {
                    result = method.DynamicInvoke();
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    error = ex.InnerException;
                }
            }
            if (InvokeRequired) Rhino.RhinoApp.InvokeOnUiThread((Action)Run);
            else Run();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>Counts redraw requests (nothing is drawn).</summary>
        public void Refresh()
        {
            RefreshCount++;
        }

        internal int RefreshCount { get; private set; }
    }

    /// <summary>Raised with <see cref="GH_Canvas.DocumentChanged"/>.</summary>
    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
        internal GH_CanvasDocumentChangedEventArgs(GH_Document oldDocument, GH_Document newDocument)
        {
            OldDocument = oldDocument;
            NewDocument = newDocument;
        }

        internal GH_Document OldDocument { get; }

        internal GH_Document NewDocument { get; }
    }
}
