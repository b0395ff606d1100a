/*
 * Pairs a small icon with a rounded pill label that shows a selection count, laid out side by side
 * in a horizontal StackLayout. Setting SelectionCount calls UpdateUI, which picks the icon,
 * rebuilds the label text and invalidates the label so OnLabelPaint redraws it. This class does
 * not track the selection itself; the owner must set SelectionCount. IconView and LabelView expose
 * the two parts for outside adjustment.
 */
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// Pure container that composes a static selection icon (none/active) with a compact pill label
    /// showing the current Rhino viewport selection count. Parent owns selection tracking behavior.
    /// </summary>
    public class SelectionIndicator : Panel
    {
        #region Constants
        private const int IconSize = 18;
        private const int IconLabelSpacing = 8;
        private const int LabelToAttachmentSpacing = 12;
        #endregion
        #region Fields
        /// <summary>
        /// Label size and radius are read-only and set once in the constructor, so the pill cannot
        /// be resized later.
        /// </summary>
        private readonly int _labelWidth;
        private readonly int _labelHeight;
        private readonly int _labelBorderRadius;
        private readonly ImageView _icon;
        private readonly Drawable _labelDrawable;
        private readonly Icon _activeIcon;
        private readonly Icon _noneIcon;

        private int _selectionCount;
        /// <summary>
        /// Starts at the text for a count of 0, so the pill shows a correct label before the count
        /// is first set.
        /// </summary>
        private string _labelText = "0 selected";
        #endregion
        #region Properties
        public int SelectionCount
        {
            get => _selectionCount;
            set
            {
                // There is no check for an unchanged value, so every set swaps the icon and
                // repaints the label.
                _selectionCount = value;
                UpdateUI();
            }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// With the default 20 px height, a 10 px radius makes the ends of the pill fully round.
        /// </summary>
        public SelectionIndicator(int labelWidth = 75, int labelHeight = 20, int labelBorderRadius = 10)
        {
            _labelWidth = labelWidth;
            _labelHeight = labelHeight;
            _labelBorderRadius = labelBorderRadius;

            _activeIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.selection-active.svg", IconSize);
            _noneIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.selection-none.svg", IconSize);

            // The icon starts as the "none" icon, which matches the initial count of 0.
            _icon = new ImageView
            {
                Size = new Size(IconSize, IconSize),
                Image = _noneIcon
            };

            _labelDrawable = new Drawable();
            _labelDrawable.Size = new Size(_labelWidth, _labelHeight);
            _labelDrawable.Paint += OnLabelPaint;

            var layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = IconLabelSpacing,
                Items =
                {
                    _icon,
                    _labelDrawable
                }
            };

            Content = layout;
        }
        #endregion
        #region Paint
        private void OnLabelPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            // Like the label size, the pill's bounds come from the constructor values, not from
            // the Drawable's current size.
            var bounds = new RectangleF(0, 0, _labelWidth, _labelHeight);
            using (var path = GraphicsPathHelper.CreateRoundedRect(bounds, _labelBorderRadius))
            {
                g.FillPath(MelratiaTheme.MelratiaAccentAreaColor, path);
            }

            var font = MelratiaTheme.GetFontRegular(10, true);
            TextRenderingHelper.DrawCenteredText(g, font, MelratiaTheme.MelratiaFontMediumColor, bounds, _labelText);
        }
        #endregion
        #region Public Methods
        private void UpdateUI()
        {
            // Any count above 0 shows the active icon; 0, or a negative value, shows the none
            // icon.
            _icon.Image = _selectionCount > 0 ? _activeIcon : _noneIcon;
            // Example: a count of 3 gives "3 selected", which is drawn centred inside the 75 px
            // pill on the next paint.
            _labelText = $"{_selectionCount} selected";
            _labelDrawable.Invalidate();
        }

        /// <summary>
        /// Gets the icon view for external control.
        /// </summary>
        public ImageView IconView => _icon;
        /// <summary>
        /// Gets the pill label drawable for external control.
        /// </summary>
        public Drawable LabelView => _labelDrawable;
        #endregion
    }
}
