/*
 * Shows a document name inside a fixed-size, filled, rounded pill. DocName stores the text and
 * repaints the inner Drawable, whose Paint handler draws the pill and the centred text. LabelView
 * exposes that Drawable so a parent can place or adjust it.
 */
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// GH document indicator for the chat header.
    /// A filled pill label showing the active GH doc name.
    /// </summary>
    public class GhDocIndicator : Panel
    {
        #region Constants
        public const string EmptyStateText = "No GH doc";

        private const int LabelWidth = 110;
        private const int LabelHeight = 20;
        private const int LabelBorderRadius = 10;
        #endregion
        #region Fields
        private string _docName = EmptyStateText;
        private readonly Drawable _labelDrawable;
        #endregion
        #region Properties
        public string DocName
        {
            get => _docName;
            set
            {
                // A null or empty name shows EmptyStateText, so the pill never shows blank text.
                _docName = string.IsNullOrEmpty(value) ? EmptyStateText : value;
                // Setting the name only invalidates; the new text appears on the next paint of the
                // label.
                _labelDrawable?.Invalidate();
            }
        }
        #endregion
        #region Constructor
        public GhDocIndicator()
        {
            // The size is fixed, so longer names are not made room for; they are drawn centred in
            // the same 110 × 20 box.
            _labelDrawable = new Drawable
            {
                Size = new Size(LabelWidth, LabelHeight)
            };
            _labelDrawable.Paint += OnLabelPaint;
            Content = _labelDrawable;
        }
        #endregion
        #region Paint
        private void OnLabelPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            // The pill is drawn from the constants, not from the Drawable's current size. A radius
            // of 10 is half the 20 px height, which makes both ends fully rounded.
            var bounds = new RectangleF(0, 0, LabelWidth, LabelHeight);
            using (var path = GraphicsPathHelper.CreateRoundedRect(bounds, LabelBorderRadius))
            {
                g.FillPath(MelratiaTheme.MelratiaAccentAreaColor, path);
            }

            var font = MelratiaTheme.GetFontRegular(10, true);
            TextRenderingHelper.DrawCenteredText(g, font, MelratiaTheme.MelratiaFontMediumColor, bounds, _docName);
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Gets the pill label drawable for external control.
        /// </summary>
        public Drawable LabelView => _labelDrawable;
        #endregion
    }
}
