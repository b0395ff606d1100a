using System;
using System.Linq;
using Eto.Drawing;

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// Helper class for creating advanced graphics paths including rounded corners
    /// </summary>
    public static class GraphicsPathHelper
    {
        /// <summary>
        /// Creates a graphics path with rounded corners for drawing operations
        /// </summary>
        /// <param name="rect">The rectangle bounds</param>
        /// <param name="radius">Corner radius</param>
        /// <returns>IGraphicsPath with rounded corners</returns>
        public static IGraphicsPath CreateRoundedRect(RectangleF rect, float radius)
        {
            // Returned to the caller, who owns and disposes it.
            GraphicsPath path = new GraphicsPath();
            
            // Clamp radius to prevent overlapping corners
            float actualRadius = Math.Min(radius, Math.Min(rect.Width / 2, rect.Height / 2));
            // The radius is clamped to half the shorter side, so a 40x20 rect with radius 50 gets
            // radius 10 and a diameter of 20, and the short ends become full half circles.
            float diameter = actualRadius * 2;

            // If radius is too small, draw simple rectangle
            if (diameter <= 0)
            {
                // A zero or negative radius, or an empty or negative rect, gives a plain
                // rectangle.
                path.AddRectangle(rect);
                return path;
            }

            float x = rect.X, y = rect.Y;
            float right = rect.Right, bottom = rect.Bottom;

            // Start from top edge (after top-left corner)
            path.MoveTo(x + actualRadius, y);
            
            // Top edge to top-right corner
            path.LineTo(right - actualRadius, y);
            // Angles are in degrees, measured clockwise from the positive X axis in screen
            // coordinates; 270 starts at the top of the corner arc.
            path.AddArc(right - diameter, y, diameter, diameter, 270, 90);
            
            // Right edge to bottom-right corner
            path.LineTo(right, bottom - actualRadius);
            path.AddArc(right - diameter, bottom - diameter, diameter, diameter, 0, 90);
            
            // Bottom edge to bottom-left corner
            path.LineTo(x + actualRadius, bottom);
            path.AddArc(x, bottom - diameter, diameter, diameter, 90, 90);
            
            // Left edge to top-left corner
            path.LineTo(x, y + actualRadius);
            // The arcs are added in clockwise order (top-right, bottom-right, bottom-left,
            // top-left) so each straight line joins the end of the previous arc.
            path.AddArc(x, y, diameter, diameter, 180, 90);
            
            // Close the path
            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Creates a rounded rectangle path with border clipping
        /// </summary>
        /// <param name="width">Width of the rectangle</param>
        /// <param name="height">Height of the rectangle</param>
        /// <param name="radius">Corner radius</param>
        /// <param name="borderThickness">Border thickness for clipping</param>
        /// <returns>IGraphicsPath with rounded corners</returns>
        public static IGraphicsPath CreateRoundedRectWithBorder(float width, float height, float radius, float borderThickness)
        {
            // The rect is inset by half the border so a centred stroke stays inside width x
            // height. Example: 100x50 with border 2 gives (1,1,98,48).
            float halfBorder = borderThickness > 0 ? borderThickness / 2 : 0;
            RectangleF rect = new RectangleF(halfBorder, halfBorder, 
                                           width - halfBorder * 2, height - halfBorder * 2);
            // A border wider than the size gives a negative rect, which falls back to a plain
            // rectangle there.
            return CreateRoundedRect(rect, radius);
        }
    }
}
