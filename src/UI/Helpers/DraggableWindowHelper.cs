using Eto.Drawing;
using Eto.Forms;
using System;

using CyreTra.UI.Views.Base;
using Rhino;

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// Utility class for enabling window dragging on Eto.Forms forms
    /// </summary>
    public static class DraggableWindowHelper
    {
        /// <summary>
        /// Enables window dragging for the specified form using a drag area control
        /// </summary>
        /// <param name="form">The form to make draggable</param>
        /// <param name="dragArea">The control to use as drag area (e.g., header panel, button bar)</param>
        public static void EnableDragging(Form form, Control dragArea)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));
            if (dragArea == null) throw new ArgumentNullException(nameof(dragArea));

            // Mouse down: initiate drag
            bool isDragging = false;
            PointF dragStartPosition = PointF.Empty;
            
            // Get floating dialog reference if it's one
            var floatingDialog = form as BaseFloatingDialog;
            
            // Each call adds new handlers and its own drag state, so calling this twice on the
            // same area runs two drags at once.
            dragArea.MouseDown += (sender, e) =>
            {
                if (e.Buttons == MouseButtons.Primary)
                {
                    isDragging = true;
                    // The start point is kept in form-relative coordinates and turned into a
                    // screen point again on every move, so each move adds the offset from the grab
                    // point.
                    dragStartPosition = e.Location;
                    
                    // Allow position change when user drags
                    if (floatingDialog != null)
                    {
                        // Left true until MouseUp; if the button is released elsewhere, the flag
                        // stays set until the next release over this area.
                        floatingDialog.AllowPositionChange = true;
                    }
                }
            };

            // Mouse move: move window
            dragArea.MouseMove += (sender, e) =>
            {
                // The button test stops a drag that ended outside the area, where MouseUp was
                // never seen.
                if (isDragging && e.Buttons == MouseButtons.Primary)
                {
                    // Calculate new window position
                    PointF screenPosition = form.PointToScreen(e.Location);
                    // Both points are mapped through the form's current location, so the
                    // difference is the cursor offset from the grab point. Grabbing at (10,5) and
                    // moving to (30,5) moves the form right by 20.
                    PointF startScreenPosition = form.PointToScreen(dragStartPosition);

                    Point newLocation = new Point(
                        form.Location.X + (int)(screenPosition.X - startScreenPosition.X),
                        form.Location.Y + (int)(screenPosition.Y - startScreenPosition.Y)
                    );

                    // Update position with user-defined flag
                    if (floatingDialog != null)
                    {
                        // Floating dialogs go through SetFixedPosition instead of a plain Location
                        // set.
                        floatingDialog.SetFixedPosition(newLocation);
                    }
                    else
                    {
                        form.Location = newLocation;
                    }
                }
            };

            // Mouse up: end drag
            dragArea.MouseUp += (sender, e) =>
            {
                // Runs for any button, so releasing the secondary button also ends a primary drag.
                isDragging = false;
                
                // Stop allowing position changes after drag ends
                if (floatingDialog != null)
                {
                    floatingDialog.AllowPositionChange = false;
                }
            };
        }

        /// <summary>
        /// Enables window dragging for the specified form using multiple drag area controls
        /// </summary>
        /// <param name="form">The form to make draggable</param>
        /// <param name="dragAreas">Multiple controls to use as drag areas</param>
        public static void EnableDragging(Form form, params Control[] dragAreas)
        {
            // A null or empty array throws here; a null item in the array throws
            // ArgumentNullException from the single-area overload.
            if (dragAreas == null || dragAreas.Length == 0)
                throw new ArgumentException("At least one drag area must be specified", nameof(dragAreas));

            foreach (var dragArea in dragAreas)
            {
                // A null form fails on the first area, so with several areas none are wired.
                EnableDragging(form, dragArea);
            }
        }
    }
}
