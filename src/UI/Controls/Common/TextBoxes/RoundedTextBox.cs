/*
 * A rounded input built from a PixelLayout with two children. A Drawable at the back paints the
 * fill, the border and the placeholder, and a borderless, transparent native TextBox sits on top.
 * Focus, hover and text changes on either child set flags and invalidate the background; its paint
 * chooses the border color and thickness from those flags. On each size change the background is
 * stretched over the whole control and the text box is laid across the inner width, centered
 * vertically. The wrapper's Text, Font and TextColor pass straight through to the inner TextBox.
 */
using System;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using Eto.Drawing;
using Eto.Forms;

namespace CyreTra.UI.Controls.Common.TextBoxes
{
    /// <summary>
    /// 圆角输入框：内部手动绘制边框，内含透明原生 TextBox。
    /// 使用 PixelLayout 手动管理布局。
    /// </summary>
    public class RoundedTextBox : PixelLayout
    {
        private int _radius = DefaultBorderRadius;
        private int _borderThickness = DefaultBorderThickness;
        /// <summary>
        /// Left and right padding set the text box's width and left offset. Top padding only
        /// positions it before the first size change, after which its Y position is computed by
        /// centering.
        /// </summary>
        private Padding _padding = new Padding(DefaultPaddingH, DefaultPaddingV);
        private string _placeholderText = string.Empty;

        private Color _borderColorNormal = Colors.Gray;
        private Color _borderColorHover = Colors.DarkGray;
        private Color _borderColorFocus = Colors.Blue;
        private Color _fillColor = Colors.White;

        private const int DefaultHeight = 35;
        private const int DefaultBorderRadius = 10;
        private const int DefaultBorderThickness = 1;
        private const int DefaultPaddingH = 10;
        private const int DefaultPaddingV = 5;

        private bool _isFocused;
        private bool _isHovered;
        private Drawable _background;
        private TextBox _textBox;

        public Color BorderColor
        {
            get => _borderColorNormal;
            // Only this setter and FillColor repaint immediately; new hover and focus colors
            // appear on the next repaint triggered by some other change.
            set { _borderColorNormal = value; _background.Invalidate(); }
        }
        public Color HoverBorderColor
        {
            get => _borderColorHover;
            set { _borderColorHover = value; }
        }
        public Color FocusBorderColor
        {
            get => _borderColorFocus;
            set { _borderColorFocus = value; }
        }
        public Color FillColor
        {
            get => _fillColor;
            set { _fillColor = value; _background.Invalidate(); }
        }

        public RoundedTextBox()
        {
            _background = new Drawable();
            _background.Paint += OnBackgroundPaint;

            _textBox = new TextBox { ShowBorder = false };
            _textBox.BackgroundColor = Colors.Transparent;
            _textBox.TextColor = Colors.Black;

            MacTextBoxHelper.TryHideBorder(_textBox);
            MacTextBoxHelper.ConfigureForMac(_textBox);
            MacTextBoxHelper.DisableSelectAllOnFocus(_textBox);

            _textBox.GotFocus += (s, e) => { _isFocused = true; _background.Invalidate(); };
            _textBox.LostFocus += (s, e) => { _isFocused = false; _background.Invalidate(); };
            _textBox.TextChanged += (s, e) => { _background.Invalidate(); };

            MouseEnter += OnMouseEnter;
            MouseLeave += OnMouseLeave;
            // Handlers are attached to both the layout and the inner text box, so hover is tracked
            // over the text box as well as over the padding around it.
            _textBox.MouseEnter += OnMouseEnter;
            _textBox.MouseLeave += OnMouseLeave;

            this.Cursor = Cursors.IBeam;
            _textBox.Cursor = Cursors.IBeam;

            // The background is added first so that it sits beneath the text box.
            Add(_background, 0, 0);
            Add(_textBox, _padding.Left, _padding.Top);

            SizeChanged += OnSizeChanged;
            // Setting Height raises SizeChanged, which runs the first layout. If the width is not
            // yet positive, OnSizeChanged returns early and layout waits for the next size change.
            Height = DefaultHeight; // 触发初始化布局
        }

        private void OnMouseEnter(object? sender, MouseEventArgs e)
        {
            _isHovered = true;
            _background.Invalidate();
        }

        private void OnMouseLeave(object? sender, MouseEventArgs e)
        {
            _isHovered = false;
            _background.Invalidate();
        }

        private void OnSizeChanged(object? sender, EventArgs e)
        {
            if (Width <= 0 || Height <= 0) return;

            _background.Size = Size;

            // 根据控件宽度计算文本框尺寸
            var innerWidth = Width - (_padding.Left + _padding.Right);
            // A height of -1 lets the TextBox pick its natural height, which the next step reads
            // back. With a width of 200 and 10-pixel padding on each side, the inner width is 180.
            _textBox.Size = new Size(Math.Max(0, innerWidth), -1); // -1 = 自动高度

            // 垂直居中文本框
            var textY = (Height - _textBox.Height) / 2;
            Move(_textBox, _padding.Left, Math.Max(0, textY));

            _background.Invalidate();
        }

        private void OnBackgroundPaint(object? sender, PaintEventArgs e)
        {
            // Skips painting while the background is too small for the inset rectangle to have a
            // positive size.
            if (_background.Width <= 1 || _background.Height <= 1) return;

            var g = e.Graphics;
            g.AntiAlias = true;

            // The half-pixel inset puts a 1-pixel stroke on pixel centers so the border is not
            // clipped at the edges.
            var rect = new RectangleF(0.5f, 0.5f, _background.Width - 1, _background.Height - 1);
            var path = GraphicsPathHelper.CreateRoundedRect(rect, _radius);

            g.FillPath(_fillColor, path);

            Color borderColor = _borderColorNormal;
            // Focus takes priority over hover when choosing the border color.
            if (_isFocused) borderColor = _borderColorFocus;
            else if (_isHovered) borderColor = _borderColorHover;

            // A focused border is drawn one unit thicker, so the default thickness of 1 becomes 2.
            float bt = _isFocused ? _borderThickness + 1 : _borderThickness;
            g.DrawPath(new Pen(borderColor, bt), path);

            // 绘制占位文本
            if (!_isFocused && string.IsNullOrEmpty(_textBox.Text) && !string.IsNullOrEmpty(_placeholderText))
            {
                var font = MelratiaTheme.GetFontRegular(12f, true);
                var phColor = MelratiaTheme.MelratiaFontLightColor;
                var sizePh = g.MeasureString(font, _placeholderText);
                // The placeholder starts 2 pixels right of the left padding, at 12 by default,
                // close to where typed text begins.
                var x = _padding.Left + 2f;
                float y = (_background.Height - sizePh.Height) / 2;
                g.DrawText(font, phColor, new PointF(x, y), _placeholderText);
            }
        }

        public int BorderRadius
        {
            get => _radius;
            set { _radius = value; _background.Invalidate(); }
        }
        public string PlaceholderText
        {
            get => _placeholderText;
            // A null value is stored as an empty string, which hides the placeholder.
            set { _placeholderText = value ?? string.Empty; _background?.Invalidate(); }
        }
        public Font Font
        {
            get => _textBox.Font;
            set => _textBox.Font = value;
        }
        public string Text
        {
            get => _textBox.Text;
            set => _textBox.Text = value;
        }
        public Color TextColor
        {
            get => _textBox.TextColor;
            set => _textBox.TextColor = value;
        }
        public TextBox InnerTextBox => _textBox;
    }
}
