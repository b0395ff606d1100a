using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Models;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// Pure container that displays a horizontal row of image attachment thumbnails.
    /// No knowledge of drag-drop or dock indicator - those are handled externally.
    /// </summary>
    public class ImageAttachmentContainer : Panel
    {
        #region Constants
        /// <summary>
        /// Hard cap; AddAttachment throws past this count.
        /// </summary>
        private const int MaxAttachments = 3;
        private const int ThumbnailSpacing = 8;
        public const int ContainerHeight = 68;
        #endregion

        #region Events
        /// <summary>
        /// Raised when an attachment is added to the container.
        /// </summary>
        public event EventHandler<ImageAttachment> AttachmentAdded;

        /// <summary>
        /// Raised when an attachment is removed from the container.
        /// </summary>
        public event EventHandler<ImageAttachment> AttachmentRemoved;

        /// <summary>
        /// Raised when the attachment limit is reached.
        /// </summary>
        public event EventHandler AttachmentLimitReached;

        /// <summary>
        /// Raised when all attachments are cleared.
        /// </summary>
        public event EventHandler Cleared;
        #endregion

        #region Fields
        private readonly StackLayout _thumbnailLayout;
        private readonly List<ImageAttachment> _attachments;
        #endregion

        #region Constructor
        public ImageAttachmentContainer()
        {
            _attachments = new List<ImageAttachment>();
            
            _thumbnailLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = ThumbnailSpacing,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            
            Content = _thumbnailLayout;
            Height = ContainerHeight;
            // Visibility tracks the list: shown on the first add, hidden when it becomes empty or
            // is cleared.
            Visible = false; // Hidden until first attachment added
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the number of attachments currently in the container.
        /// </summary>
        public int AttachmentCount => _attachments.Count;

        /// <summary>
        /// Gets whether the container has any attachments.
        /// </summary>
        public bool HasImages => _attachments.Count > 0;

        /// <summary>
        /// Gets whether more attachments can be added (not at limit).
        /// </summary>
        public bool CanAddMore => _attachments.Count < MaxAttachments;

        /// <summary>
        /// Gets the current attachments in the container.
        /// </summary>
        public IReadOnlyList<ImageAttachment> Attachments => _attachments.AsReadOnly();

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds an attachment to the container.
        /// </summary>
        /// <param name="attachment">The attachment to add (must have ThumbnailBitmap loaded).</param>
        /// <exception cref="ArgumentNullException">If attachment is null.</exception>
        /// <exception cref="InvalidOperationException">If attachment has no thumbnail or limit reached.</exception>
        public void AddAttachment(ImageAttachment attachment)
        {
            if (attachment == null)
                throw new ArgumentNullException(nameof(attachment));
            
            if (attachment.ThumbnailBitmap == null)
                throw new InvalidOperationException("Attachment must be loaded before adding");
            
            if (!CanAddMore)
                throw new InvalidOperationException($"Cannot add more than {MaxAttachments} attachments");
            
            var thumbnail = new ImageThumbnailView(attachment);
            thumbnail.DeleteRequested += OnThumbnailDeleteRequested;
            
            // Thumbnail and attachment lists are kept in step; RemoveAttachment relies on finding
            // one from the other.
            _thumbnailLayout.Items.Add(thumbnail);
            _attachments.Add(attachment);
            
            if (_attachments.Count == 1)
                Visible = true;
            
            AttachmentAdded?.Invoke(this, attachment);
            
            // Raised immediately after the add that reaches the limit, here the third.
            if (!CanAddMore)
                AttachmentLimitReached?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes an attachment from the container.
        /// </summary>
        /// <param name="attachment">The attachment to remove.</param>
        public void RemoveAttachment(ImageAttachment attachment)
        {
            if (attachment == null)
                return;
            
            // Attachments not shown by this container are ignored without error.
            var thumbnail = FindThumbnailForAttachment(attachment);
            if (thumbnail == null)
                return;
            
            var item = _thumbnailLayout.Items.FirstOrDefault(i => i.Control == thumbnail);
            if (item == null)
                return;
            
            // Unsubscribe before removal so the detached thumbnail cannot raise a second delete.
            thumbnail.DeleteRequested -= OnThumbnailDeleteRequested;
            _thumbnailLayout.Items.Remove(item);
            _attachments.Remove(attachment);
            // The container owns added attachments and disposes them on removal; listeners of
            // AttachmentRemoved receive an already disposed object.
            attachment.Dispose();
            
            if (_attachments.Count == 0)
                Visible = false;
            
            AttachmentRemoved?.Invoke(this, attachment);
        }

        /// <summary>
        /// Clears all attachments from the container.
        /// </summary>
        public void Clear()
        {
            // Handlers are detached first so no delete request arrives while the lists are being
            // emptied.
            foreach (StackLayoutItem item in _thumbnailLayout.Items)
            {
                if (item.Control is ImageThumbnailView thumbnail)
                    thumbnail.DeleteRequested -= OnThumbnailDeleteRequested;
            }
            
            _thumbnailLayout.Items.Clear();
            
            // Disposed before the list is cleared; Cleared does not report which attachments were
            // dropped.
            foreach (var attachment in _attachments.ToList())
                attachment.Dispose();
            
            _attachments.Clear();
            Visible = false;
            
            Cleared?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Matches by reference equality on the attachment.
        /// </summary>
        private ImageThumbnailView FindThumbnailForAttachment(ImageAttachment attachment)
        {
            return _thumbnailLayout.Items
                .Select(item => item.Control as ImageThumbnailView)
                .FirstOrDefault(t => t?.Attachment == attachment);
        }

        private void OnThumbnailDeleteRequested(object sender, ImageAttachment attachment)
        {
            RemoveAttachment(attachment);
        }

        #endregion

        #region Disposal

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the container also disposes every attachment it still holds.
                Clear();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
