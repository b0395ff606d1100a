using Eto.Drawing;
using Eto.Forms;
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using CyreTra.Core.Logging;
using Rhino.Geometry;
using Rhino.UI;

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// Helper class for loading and managing image resources
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// Loads an SVG icon from embedded resources for Eto.Forms.
        /// Uses Rhino.UI.DrawingUtilities.BitmapFromSvg() which is Rhino 8's official SVG loader
        /// (introduced in Rhino 8 SR10, requires RhinoCommon >= 8.10.24349).
        ///
        /// Pipeline: Embedded SVG resource → System.Drawing.Bitmap (via BitmapFromSvg) → MemoryStream → Eto.Drawing.Bitmap → Eto.Drawing.Icon
        ///
        /// Retina/HiDPI handling strategy:
        /// The screen's LogicalPixelSize (e.g. 2.0 on Retina) determines how many physical pixels
        /// map to one logical pixel. Since Icon(pixelSize) divides the bitmap dimensions by
        /// pixelSize to get logical size, we need:
        ///   bitmap_size / pixelSize == (width, height) logical size
        /// So we render at ceil(pixelSize) times the target size and pass that scale to Icon().
        /// This ensures crisp rendering on Retina displays without blurry upscaling.
        /// </summary>
        /// <param name="resourcePath">Full resource path, e.g. "folder.icon.svg"</param>
        /// <param name="width">Target logical width</param>
        /// <param name="height">Target logical height</param>
        /// <returns>Eto.Drawing.Icon or null if loading fails</returns>
        public static Eto.Drawing.Icon LoadSvgIcon(string resourcePath, int width, int height)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();

                // Get screen's logical pixel size for Retina/HiDPI support
                // On a standard display: 1.0; on Retina Mac: 2.0; on Windows 150% scaling: 1.5
                float pixelSize = 1f;
                try
                {
                    var primaryScreen = Eto.Forms.Screen.PrimaryScreen;
                    if (primaryScreen != null)
                        pixelSize = primaryScreen.LogicalPixelSize;
                }
                catch { }

                // These two values are not used below; the render size comes from renderScale.
                int logicalWidth = (int)(width * pixelSize);
                int logicalHeight = (int)(height * pixelSize);

                // Read SVG content from embedded resources
                string svgContent = null;
                using (Stream stream = assembly.GetManifestResourceStream(resourcePath))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            svgContent = reader.ReadToEnd();
                        }
                    }
                }

                // A missing resource name and an empty resource both end here; the catch logs them
                // and returns null.
                if (string.IsNullOrEmpty(svgContent))
                    throw new Exception($"Resource '{resourcePath}' not found or empty.");

                // Calculate render scale factor based on Retina display
                // Ceiling ensures we always render at least 1x physical resolution
                float renderScale = 1f;
                try
                {
                    // This reads the screen again without a null check; a failure leaves the scale
                    // at 1.
                    renderScale = Eto.Forms.Screen.PrimaryScreen.LogicalPixelSize;                   
                }
                catch { }
                // Rounded up, so 150% scaling renders at 2x: a 16x16 icon becomes a 32x32 bitmap,
                // shown at 16x16 logical size.
                float finalScale = (float)Math.Ceiling(renderScale);

                // Target dimensions: scale the logical size up for crisp rendering
                int targetRenderWidth = (int)(width * finalScale);
                int targetRenderHeight = (int)(height * finalScale);

                // Use Rhino 8's official SVG parser (System.Drawing.Bitmap)
                using (System.Drawing.Bitmap sdBitmap = Rhino.UI.DrawingUtilities.BitmapFromSvg(svgContent, targetRenderWidth, targetRenderHeight))
                {
                    // A null bitmap returns null with no log, unlike the other failure paths.
                    if (sdBitmap == null) return null;

                    // Convert System.Drawing.Bitmap → Eto.Drawing.Bitmap via PNG stream
                    // This is the most reliable cross-platform conversion method
                    using (var stream = new MemoryStream())
                    {
                        sdBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        // The stream must be rewound after Save, or the Eto bitmap reads from the
                        // end and gets no data.
                        stream.Position = 0;

                        // The Eto bitmap decodes from the stream while it is still open, inside
                        // the using block.
                        var etoBitmap = new Eto.Drawing.Bitmap(stream);

                        // Create Icon with the render scale so that:
                        //   icon.Width = bitmap.Width / finalScale ≈ width
                        //   icon.Height = bitmap.Height / finalScale ≈ height
                        // This gives sharp rendering on high-DPI displays
                        return new Eto.Drawing.Icon(finalScale, etoBitmap);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Error loading SVG icon '{resourcePath}': {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Loads an SVG as an Eto.Drawing.Image (backward compatible wrapper)
        /// </summary>
        public static Eto.Drawing.Image LoadSvgImage(string resourcePath, int width, int height)
        {
            // Returns the same Icon; an Icon is also an Image.
            return LoadSvgIcon(resourcePath, width, height);
        }

        /// <summary>
        /// Convenience overload for square icons
        /// </summary>
        public static Eto.Drawing.Icon LoadSvgIcon(string resourcePath, int size)
        {
            return LoadSvgIcon(resourcePath, size, size);
        }
    }
}
