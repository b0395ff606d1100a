using Eto.Forms;
using Eto.Drawing;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// View navigation indicator showing current view name in rounded rect
    ///
    /// FEATURES:
    /// - Displays current view name (e.g., "Top", "Front", "Right")
    /// - Rounded rectangle background with accent color
    /// - Updates dynamically when view changes
    /// </summary>
    public class ViewIndicator : Panel
    {
        #region Private Fields

        /// <summary>
        /// Shown until a view name is set; the ViewName setter also falls back to it when given
        /// null.
        /// </summary>
        private string _viewName = "Perspective";

        private readonly Drawable _labelDrawable;

        /// <summary>
        /// The label has a fixed size, so a long view name is not widened for and may overflow the
        /// rounded shape.
        /// </summary>
        private const int LabelWidth = 75;
        private const int LabelHeight = 20;
        /// <summary>
        /// Half of LabelHeight, so each end becomes a semicircle.
        /// </summary>
        private const int LabelBorderRadius = 10; // Fully rounded ends

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the view name to display
        /// </summary>
        public string ViewName
        {
            get => _viewName;
            set
            {
                // Null is mapped back to the default so painting never has to handle a missing
                // name.
                _viewName = value ?? "Perspective";
                // The null check guards the window before the constructor has created the
                // drawable.
                _labelDrawable?.Invalidate();
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the ViewIndicator class
        /// </summary>
        public ViewIndicator()
        {
            // Simple fixed-size label (no overlay panel)
            _labelDrawable = new Drawable { Size = new Size(LabelWidth, LabelHeight) };
            _labelDrawable.Paint += OnLabelPaint;

            // The drawable is the whole content, so the panel takes the label's fixed size.
            Content = _labelDrawable;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Paint rounded rectangle with view name
        /// </summary>
        private void OnLabelPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            // Painted in the drawable's own coordinates at the constant size, not at the control's
            // current bounds.
            var labelRect = new RectangleF(0, 0, LabelWidth, LabelHeight);

            // Draw rounded rectangle background
            using (var labelPath = Helpers.GraphicsPathHelper.CreateRoundedRect(labelRect, LabelBorderRadius))
            {
                // Disposing the path after the fill is all that is needed, because the text is
                // drawn without it.
                g.FillPath(MelratiaTheme.MelratiaAccentAreaColor, labelPath);
            }

            // Draw view name text (centered)
            var font = MelratiaTheme.GetFontRegular(10, true);
            TextRenderingHelper.DrawCenteredText(g, font, MelratiaTheme.MelratiaFontMediumColor, labelRect, _viewName);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the label drawable for external drawing
        /// </summary>
        public Drawable LabelView => _labelDrawable;

        #endregion
    }
}
