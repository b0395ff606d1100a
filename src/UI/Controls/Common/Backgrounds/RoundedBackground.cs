/*
 * A Drawable that paints a filled rounded rectangle covering its whole bounds. Setting the fill
 * color, border color or radius through the properties triggers a repaint.
 */
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using Eto.Drawing;
using Eto.Forms;

namespace CyreTra.UI.Controls.Common.Backgrounds
{
    public class RoundedBackground : Drawable
    {
        private int _borderRadius;
        private Color _fillColor;
        private Color? _borderColor;

        public RoundedBackground(
            Size size,
            int borderRadius = 0,
            Color? fillColor = null
        )
        {
            Size = size;
            // A zero or negative radius falls back to 8 here, so passing 0 gives 8-pixel corners.
            // The BorderRadius setter applies no such fallback.
            _borderRadius = borderRadius > 0 ? borderRadius : 8;
            _fillColor = fillColor ?? MelratiaTheme.MelratiaDarkBackgroundColor;
            _borderColor = MelratiaTheme.MelratiaAccentLinesColor;

            Paint += OnPaint;
        }

        public Color FillColor
        {
            get => _fillColor;
            set { _fillColor = value; Invalidate(); }
        }

        public Color? BorderColor
        {
            get => _borderColor;
            set { _borderColor = value; Invalidate(); }
        }

        public int BorderRadius
        {
            get => _borderRadius;
            set { _borderRadius = value; Invalidate(); }
        }

        private void OnPaint(object? sender, PaintEventArgs e)
        {

            var g = e.Graphics;
            g.AntiAlias = true;

            // Width and Height are read at paint time, so the shape follows later resizes rather
            // than the size given to the constructor.
            var rect = new RectangleF(0, 0, Width, Height);

            using var path = GraphicsPathHelper.CreateRoundedRect(rect, _borderRadius);
            g.FillPath(_fillColor, path);
        }

    }
}
