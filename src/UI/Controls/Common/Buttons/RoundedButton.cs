/*
 * Base class for drawn buttons. It tracks hover and press state from mouse events and paints a
 * rounded background with centered text in colors chosen from that state. Click is raised only
 * when a primary-button press is released inside the bounds. Subclasses set the text, font, size
 * and the three state colors. The text, font and radius setters repaint; the color setters do not,
 * so code that changes colors afterwards calls Invalidate itself, as SubmitButton does.
 */
using System;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using Eto.Drawing;
using Eto.Forms;

namespace CyreTra.UI.Controls.Common.Buttons
{
    public abstract class RoundedButton : Drawable
    {
        private string _text = "Button";
        private int _radius = DefaultBorderRadius;
        private Font _font = SystemFonts.Default();

        private const int DefaultWidth = 120;
        private const int DefaultHeight = 40;
        private const int DefaultBorderRadius = 10;

        /// <summary>
        /// All state colors default to transparent, so a subclass that sets none shows only its
        /// text.
        /// </summary>
        public Color NormalColor { get; set; } = Colors.Transparent;
        public Color HoverColor { get; set; } = Colors.Transparent;
        public Color PressedColor { get; set; } = Colors.Transparent;
        public Color TextColor { get; set; } = Colors.Black;
        public Color BorderColor { get; set; } = Colors.Transparent;
        public int BorderThickness { get; set; } = 0;

        private bool _isHovered;
        private bool _isPressed;

        public event EventHandler<EventArgs> Click;

        public RoundedButton()
        {
            Size = new Size(DefaultWidth, DefaultHeight);
            Cursor = Cursors.Pointer;

            MouseEnter += (s, e) => { _isHovered = true; Invalidate(); };
            // Leaving also clears the press, so a press dragged outside and released never clicks,
            // even if the pointer comes back before release.
            MouseLeave += (s, e) => { _isHovered = false; _isPressed = false; Invalidate(); };
            MouseDown += (s, e) =>
            {
                // Only the primary button arms the press; marking the event handled stops it from
                // propagating further.
                if (e.Buttons == MouseButtons.Primary)
                {
                    _isPressed = true;
                    Invalidate();
                    e.Handled = true;
                }
            };

            MouseUp += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Primary && _isPressed)
                {
                    _isPressed = false;
                    Invalidate();

                    var pos = e.Location;
                    // The location is relative to the control, and the bounds include the right
                    // and bottom edges, so a release at exactly Width or Height still counts.
                    if (pos.X >= 0 && pos.Y >= 0 && pos.X <= Width && pos.Y <= Height)
                    {
                        Click?.Invoke(this, EventArgs.Empty);
                    }
                    e.Handled = true;
                }
            };
        }

        public string Text
        {
            get => _text;
            set { _text = value; Invalidate(); }
        }

        public Font Font
        {
            get => _font;
            set { _font = value; Invalidate(); }
        }

        public int BorderRadius
        {
            get => _radius;
            set { _radius = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.AntiAlias = true;

            // 确定颜色
            Color bgColor;
            Color txtColor;

            // When disabled, fixed theme colors override every state color, including any colors a
            // subclass has set.
            if (!Enabled)
            {
                bgColor = MelratiaTheme.MelratiaAccentAreaColor;
                txtColor = MelratiaTheme.MelratiaFontDarkColor;
            }
            else
            {
                // Pressed takes priority over hover, and hover over normal.
                bgColor = _isPressed ? PressedColor : (_isHovered ? HoverColor : NormalColor);
                txtColor = TextColor;
            }

            // --- 绘制背景 ---
            var path = GraphicsPathHelper.CreateRoundedRectWithBorder(Width, Height, _radius, BorderThickness);
            g.FillPath(bgColor, path);

            if (BorderThickness > 0 && BorderColor.A > 0)
            {
                g.DrawPath(new Pen(BorderColor, BorderThickness), path);
            }

            // --- 绘制文本 ---
            if (!string.IsNullOrEmpty(_text))
            {
                var size = TextRenderingHelper.MeasureText(g, _font, _text);
                // Centers the text: for an 80-pixel-wide button and text 40 pixels wide, x = 20.
                var x = (Width - size.Width) / 2;
                var y = (Height - size.Height) / 2;
                g.DrawText(_font, txtColor, x, y, _text);
            }
        }
    }
}
