// Stand-in for RhinoCommon (the CAD host's API): a document view, its viewport and the view events.
using System;
using System.Linq;
using Rhino.DocObjects.Tables;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(ViewTable table, RhinoViewport viewport)
        {
            Table = table;
            ActiveViewport = viewport;
        }

        internal ViewTable Table { get; }

        public RhinoViewport ActiveViewport { get; }

        /// <summary>Raised when a view becomes the active one.</summary>
        public static event EventHandler<ViewEventArgs> SetActive;

        internal static void RaiseSetActive(RhinoView view) =>
            SetActive?.Invoke(view?.Table?.Document, new ViewEventArgs(view));
    }

    public class RhinoViewport
    {
        private volatile DisplayModeDescription _displayMode;

        internal RhinoViewport(string name, DisplayModeDescription displayMode)
        {
            Name = name;
            _displayMode = displayMode;
        }

        public string Name { get; }

        /// <summary>
        /// This is read-only here, whereas RhinoCommon's DisplayMode also has a setter.
        /// </summary>
        public DisplayModeDescription DisplayMode => _displayMode;

        /// <summary>Switches the display mode by name; false when no such mode exists.</summary>
        internal bool SetDisplayMode(string modeName)
        {
            var mode = DisplayModeDescription.Find(modeName);
            if (mode == null)
                return false;
            _displayMode = mode;
            return true;
        }
    }

    public class DisplayModeDescription
    {
        /// <summary>
        /// The modes are ten fixed names, while Rhino itself lists them from its settings,
        /// including modes the user creates, which Find never returns here.
        /// </summary>
        private static readonly DisplayModeDescription[] Modes =
            new[] { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Raytraced" }
                .Select(n => new DisplayModeDescription(n))
                .ToArray();

        private DisplayModeDescription(string name)
        {
            LocalName = name;
        }

        public string LocalName { get; }

        internal static DisplayModeDescription Find(string name) =>
            Modes.FirstOrDefault(m => string.Equals(m.LocalName, name, StringComparison.OrdinalIgnoreCase));
    }

    public class ViewEventArgs : EventArgs
    {
        internal ViewEventArgs(RhinoView view)
        {
            View = view;
        }

        internal RhinoView View { get; }
    }
}
