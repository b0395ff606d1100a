// Stand-in for RhinoCommon (the CAD host's API): the document's views (the four standard ones) and which is active.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        private readonly List<RhinoView> _views;
        private volatile RhinoView _active;

        internal ViewTable(RhinoDoc doc)
        {
            Document = doc;
            _views = new[] { "Top", "Front", "Right", "Perspective" }
                .Select(name => new RhinoView(this, new RhinoViewport(name, DisplayModeDescription.Find(name == "Perspective" ? "Shaded" : "Wireframe"))))
                .ToList();
            _active = _views[_views.Count - 1];
        }

        internal RhinoDoc Document { get; }

        public RhinoView ActiveView => _active;

        internal IReadOnlyList<RhinoView> Views => _views;

        internal RhinoView Find(string viewportName) =>
            _views.FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, viewportName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Makes the named view active and raises <see cref="RhinoView.SetActive"/>; false when there is no such view.</summary>
        internal bool SetActiveView(string viewportName)
        {
            var view = Find(viewportName);
            if (view == null)
                return false;
            _active = view;
            RhinoView.RaiseSetActive(view);
            return true;
        }
    }
}
