/*
 * Draws a fixed 27-pixel square send control as one of four preloaded SVG icons, chosen by two
 * flags: enabled and hovered. It raises Click on a primary press while enabled. Mouse enter and
 * leave update the hover flag and the cursor, and IsEnabled changes the other flag. Each change
 * calls Invalidate so that OnPaint redraws with the matching icon.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Helpers;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// Small custom Drawable that mimics a round send button.
    /// By inheriting Drawable, no unwanted margin or button-like spacing is added around the graphic.
    /// </summary>
    public class SendButton : Drawable
    {
        public const int ButtonSize = 27;

        // SVG icons for send button states
        private readonly Icon _enabledIcon;
        private readonly Icon _enabledHoverIcon;
        private readonly Icon _disabledIcon;
        private readonly Icon _disabledHoverIcon;

        private bool _isEnabled;
        private bool _isHovered;

        public event EventHandler<EventArgs> Click;

        public SendButton()
        {
            Size = new Size(ButtonSize, ButtonSize);
            CanFocus = false;

            // All four icons load once here at ButtonSize. OnPaint skips drawing when the chosen
            // icon is null, which leaves the area blank.
            _enabledIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.send-enabled-regular.svg", ButtonSize);
            _enabledHoverIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.send-enabled-hover.svg", ButtonSize);
            _disabledIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.send-disabled-regular.svg", ButtonSize);
            _disabledHoverIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.send-disabled-hover.svg", ButtonSize);

            // Starts disabled, so the button shows the disabled icon and ignores presses until
            // IsEnabled is set to true.
            _isEnabled = false;
            _isHovered = false;
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Repaints only on a real change, so setting the same value twice does nothing.
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    Invalidate();
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Icon iconToRender;
            if (_isEnabled)
            {
                iconToRender = _isHovered ? _enabledHoverIcon : _enabledIcon;
            }
            else
            {
                iconToRender = _isHovered ? _disabledHoverIcon : _disabledIcon;
            }

            if (iconToRender != null)
            {
                e.Graphics.DrawImage(iconToRender, 0, 0, ButtonSize, ButtonSize);
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            _isHovered = true;
            // Hovering a disabled button still switches to the disabled hover icon but keeps the
            // default cursor.
            Cursor = _isEnabled ? Cursors.Pointer : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _isHovered = false;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Click fires on the press rather than on release, and only for the primary button
            // while enabled.
            if (_isEnabled && e.Buttons == MouseButtons.Primary)
            {
                Click?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
