/*
 * Shows one image attachment as a thumbnail that becomes a delete button while the mouse is over
 * it. Mouse enter and leave switch a hover flag and the cursor, then repaint. OnPaint draws the
 * bitmap and, while hovered, a full-size overlay with a centred trash icon. A primary click while
 * hovered raises DeleteRequested with the attachment, and the owner decides what removal means. If
 * the attachment is still loading, the view repaints once the ThumbnailLoaded event fires.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Helpers;
using CyreTra.UI.Models;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// Pure drawable showing a single image thumbnail with delete overlay on hover.
    /// </summary>
    public class ImageThumbnailView : Drawable
    {
        private const int TrashIconSize = 24;
        #region Constructor
        public ImageThumbnailView(ImageAttachment attachment)
        {
            _attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));
            // The control takes the thumbnail's size when it is created and is not resized later.
            Size = new Size(_attachment.ThumbnailDimensions.Width, _attachment.ThumbnailDimensions.Height);
            CanFocus = false;
            _trashIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.trash-icon.svg", TrashIconSize);
            
            // The view subscribes only while the attachment is loading. OnThumbnailLoaded removes
            // the subscription after the first event, so it runs at most once.
            if (_attachment.IsLoading)
            {
                _attachment.ThumbnailLoaded += OnThumbnailLoaded;
            }
        }
        #endregion
        private readonly ImageAttachment _attachment;
        private bool _isHovered;
        private readonly Icon _trashIcon;

        #region Events

        /// <summary>
        /// Raised when the user clicks the delete button on this thumbnail.
        /// </summary>
        public event EventHandler<ImageAttachment> DeleteRequested;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the underlying attachment.
        /// </summary>
        public ImageAttachment Attachment => _attachment;

        /// <summary>
        /// Gets whether the mouse is currently hovering over this thumbnail.
        /// </summary>
        public bool IsHovered => _isHovered;

        #endregion

        #region Paint

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            
            // Until a bitmap exists the image area stays blank; the hover overlay can still be
            // drawn over it.
            if (_attachment?.ThumbnailBitmap != null)
            {
                e.Graphics.DrawImage(_attachment.ThumbnailBitmap, 0, 0, Width, Height);
            }
            
            if (_isHovered)
            {
                using (var overlay = new SolidBrush(Color.FromArgb(128, 128, 128, 120)))
                {
                    e.Graphics.FillRectangle(overlay, new RectangleF(0, 0, Width, Height));
                }
                
                if (_trashIcon != null)
                {
                    // The icon is centred with integer division. Example: a 64 px thumbnail gives
                    // (64 − 24) / 2 = 20. Odd remainders round down, toward the top-left.
                    int x = (Width - TrashIconSize) / 2;
                    int y = (Height - TrashIconSize) / 2;
                    e.Graphics.DrawImage(_trashIcon, x, y, TrashIconSize, TrashIconSize);
                }
            }
        }

        #endregion

        #region Mouse Events

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            _isHovered = true;
            Cursor = Cursors.Pointer;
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
            
            // Deleting needs hover plus a primary click, so any left-click on the thumbnail after
            // the mouse has entered it counts as delete.
            if (_isHovered && e.Buttons == MouseButtons.Primary)
            {
                DeleteRequested?.Invoke(this, _attachment);
            }
        }

        #endregion

        #region Private Methods

        private void OnThumbnailLoaded(object sender, EventArgs e)
        {
            _attachment.ThumbnailLoaded -= OnThumbnailLoaded;
            Invalidate();
        }

        #endregion

        #region Disposal

        protected override void Dispose(bool disposing)
        {
            if (disposing && _attachment != null)
            {
                // Removing the handler here covers a view that is disposed before loading
                // finished, when OnThumbnailLoaded has not yet removed it.
                _attachment.ThumbnailLoaded -= OnThumbnailLoaded;
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
