// Stand-in for Grasshopper (the CAD host's API): the editor window.
using System;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI
{
    /// <summary>The Grasshopper editor window; it holds the canvas. Nothing is drawn.</summary>
    public class GH_DocumentEditor
    {
        private bool _visible;

        internal GH_DocumentEditor(GH_Canvas canvas)
        {
            Canvas = canvas;
        }

        internal GH_Canvas Canvas { get; }

        public bool Visible
        {
            get => _visible;
            internal set
            {
                if (_visible == value) return;
                _visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;
    }
}
