using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Helpers;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// Small custom Drawable that mimics a task history button.
    /// Uses the same pattern as SendButton for consistent behavior.
    /// </summary>
    public class TaskHistoryButton : Drawable
    {
        /// <summary>
        /// The control is exactly the size of its icon.
        /// </summary>
        private const int IconSize = 16;
        private readonly Icon _taskHistoryIcon;
        private bool _isEnabled;

        public event EventHandler<EventArgs> Click;

        public TaskHistoryButton()
        {
            Size = new Size(IconSize, IconSize);
            CanFocus = false;
            // There is no mouse-enter handling, so the cursor is set here and in IsEnabled and
            // kept in step with the enabled state.
            _isEnabled = true;

            // Load task history SVG icon
            _taskHistoryIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.task history.svg", IconSize);
            
            // Set mouse cursor to pointer for better UX
            Cursor = Cursors.Pointer;
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    // Update cursor based on enabled state
                    Cursor = value ? Cursors.Pointer : Cursors.Default;
                    Invalidate();
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Both states draw the same image; the enabled state affects only the cursor and
            // whether Click fires. A null icon draws nothing.
            if (_taskHistoryIcon != null)
            {
                if (_isEnabled)
                {
                    e.Graphics.DrawImage(_taskHistoryIcon, 0, 0, IconSize, IconSize);
                }
                else
                {
                    e.Graphics.DrawImage(_taskHistoryIcon, 0, 0, IconSize, IconSize);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Click fires on press, only for the primary button while enabled.
            if (_isEnabled && e.Buttons == MouseButtons.Primary)
            {
                Click?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
