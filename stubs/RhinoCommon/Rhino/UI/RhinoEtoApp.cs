// Stand-in for RhinoCommon (the CAD host's API): the host's Eto main window and drawing helpers.
namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>The host's main window; set by the host program. The console stand-in host has none (null).</summary>
        public static Eto.Forms.Window MainWindow { get; internal set; }
    }

    public static class DrawingUtilities
    {
        /// <summary>
        /// Renders an SVG document to a bitmap. No SVG renderer exists in the stand-in host, so
        /// there is never a bitmap (null), as when the host cannot render the image.
        /// </summary>
        public static System.Drawing.Bitmap BitmapFromSvg(string svg, int width, int height) => null;
    }
}
