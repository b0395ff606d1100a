/*
 * Draws one task as a rounded card with a 39-pixel header holding an arrow icon and the bold
 * title. A primary click on the header toggles expansion, raising ExpandedChanged and then Clicked
 * with the task id. When expanded, the card paints its messages below the header through
 * MessageRenderer, which fills four hit-area lists that the mouse handlers read to set the cursor,
 * open images, scripts or links, or offer a Copy menu. CalculateHeight gives the owner the card's
 * wanted height, and HeightChanged reports when a paint measures a new one. The card listens to
 * ImageDownloaded from LoadMessages until Dispose.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.TaskManagement;
using CyreTra.UI.Controls.Views;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// Card component for displaying a single task in the task list.
    /// Shows the task title and, when expanded, the task's messages.
    /// </summary>
    public class TaskCard : Drawable
    {
        /// <summary>
        /// Kept mutable so an owner can swap the id in place. Clicked reports whatever value it
        /// holds at click time.
        /// </summary>
        private string _taskId;
        private string _title;
        private bool _isActive;
        private bool _isExpanded;
        /// <summary>
        /// Image hit areas, filled by MessageRenderer.DrawMessages during each expanded paint and
        /// read by OnMouseMove and OnMouseDown. Each entry keeps the bitmap and id that OnMouseDown
        /// hands to the image viewer.
        /// </summary>
        private readonly List<(RectangleF area, Bitmap image, string imageId)> _imageHitAreas = new List<(RectangleF area, Bitmap image, string imageId)>();
        /// <summary>
        /// Areas of whole messages, used only by right-click to find which message's content to
        /// copy.
        /// </summary>
        private readonly List<(RectangleF area, ChatMessage message)> _messageHitAreas = new List<(RectangleF area, ChatMessage message)>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="taskId">Task identifier.</param>
        /// <param name="title">Task title.</param>
        /// <param name="width">Card width.</param>
        /// <param name="height">Card height.</param>
        public TaskCard(string taskId, string title, int width, int height)
        {
            _taskId = taskId;
            // A null title becomes empty, which makes OnPaint skip both the title and the arrow
            // icon.
            _title = title ?? string.Empty;
            // The card holds an empty list until LoadMessages supplies one.
            _messages = new List<ChatMessage>();
            _isActive = false;
            _isExpanded = false;

            // The height passed in is only the starting size; the owner later resizes the card
            // from CalculateHeight.
            Size = new Size(width, height);
            CanFocus = false;
        }

        public string TaskId
        {
            get => _taskId;
            set => _taskId = value;
        }

        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value ?? string.Empty;
                    Invalidate();
                }
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    Invalidate();
                }
            }
        }
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    if (!_isExpanded)
                    {
                        // Dropping the cached height on collapse makes the next expansion fall
                        // back to the estimate in CalculateHeight until a paint measures the
                        // messages again.
                        _lastRenderedExpandedHeight = 0;
                    }
                    // ExpandedChanged fires before the repaint is queued, so a listener can load
                    // messages or collapse other cards first. A header click raises this before
                    // Clicked.
                    ExpandedChanged?.Invoke(this, _isExpanded);
                    Invalidate();
                }
            }
        }

        private List<ChatMessage> _messages;

        public void LoadMessages(List<ChatMessage> messages)
        {
            // A null list is replaced with an empty one, so _messages is never null after this
            // call.
            _messages = messages ?? new List<ChatMessage>();
            // Removing before adding keeps exactly one subscription on the static event, however
            // many times messages are reloaded.
            MessageRenderer.ImageDownloaded -= OnImageDownloaded;
            MessageRenderer.ImageDownloaded += OnImageDownloaded;
            // A collapsed card only stores the list; the messages are drawn the next time the card
            // expands.
            if (_isExpanded)
            {
                Invalidate();
            }
        }

        private void OnImageDownloaded(object sender, EventArgs e)
        {
            // If expanded, redraw to show downloaded image
            if (_isExpanded)
            {
                 // AsyncInvoke queues the repaint on the UI thread, so this works whichever thread
                 // raises ImageDownloaded. Collapsed cards ignore the event.
                 Application.Instance.AsyncInvoke(() => Invalidate());
            }
        }

        /// <summary>
        /// Event fired when the card is clicked.
        /// </summary>
        public event EventHandler<string> Clicked;

        /// <summary>
        /// Event fired when the expanded state changes.
        /// </summary>
        public event EventHandler<bool> ExpandedChanged;

        /// <summary>
        /// Event fired when the content height changes (e.g. due to message streaming).
        /// </summary>
        public event EventHandler HeightChanged;

        /// <summary>
        /// Returns 39 when collapsed. When expanded, it returns the height measured by the last
        /// expanded paint, or an estimate if none is cached yet. Example: with no cache and 100
        /// pixels of message content, the estimate is 39 + 8 + 100 + 16 = 163.
        /// </summary>
        public int CalculateHeight()
        {
            if (!_isExpanded)
            {
                return TaskCardHeight;
            }

            if (_lastRenderedExpandedHeight > 0)
            {
                return _lastRenderedExpandedHeight;
            }

            var contentHeight = MessageRenderer.CalculateMessagesHeight(_messages, 0);
            return TaskCardHeight + TopSpacing + contentHeight + ExpandedPadding; // Header + Top Spacing + Content + Bottom Padding
        }

        private const int CardPadding = 12;
        private const int BorderRadius = 8;
        private const int IconSize = 10;
        private const int IconPadding = 8;
        private const int TaskCardHeight = 39;
        private const int TopSpacing = 8;
        private const int ExpandedPadding = 16; // Padding for expanded state
        /// <summary>
        /// The arrow icons are shared by all cards and loaded once by the static constructor. A
        /// failed load leaves the field null, and the icon is then not drawn.
        /// </summary>
        private static Image _sharedCollapsedIcon;
        private static Image _sharedExpandedIcon;

        static TaskCard()
        {
            _sharedCollapsedIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.Task card-collapsed.svg", IconSize);
            _sharedExpandedIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.Task card-expanded.svg", IconSize);
        }

        /// <summary>
        /// Paint the card.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            g.AntiAlias = true;

            if (_isExpanded)
            {
                // Expanded State: Background fills entire card
                var fullRect = new RectangleF(0, 0, Width, Height);
                // The rounded fill covers the whole card height, so the header and the messages
                // sit on one background.
                var fullPath = GraphicsPathHelper.CreateRoundedRect(fullRect, BorderRadius);
                
                var fillColor = MelratiaTheme.MelratiaAccentAreaColor;
                using (var fillBrush = new SolidBrush(fillColor))
                {
                    g.FillPath(fillBrush, fullPath);
                }

                // Draw Title
                if (!string.IsNullOrEmpty(_title))
                {
                    // Title starts after Icon
                    float iconX = CardPadding; // 12
                    float textX = iconX + IconSize + IconPadding; // 12 + 10 + 8 = 30

                    var titleRect = new RectangleF(textX, 0, Width - CardPadding - textX, TaskCardHeight);

                    var titleColor = MelratiaTheme.MelratiaFontMediumColor;
                    var titleFont = MelratiaTheme.GetFontBold(14);

                    var titleMetrics = TextRenderingHelper.MeasureText(g, titleFont, _title);
                    // Centres the text in the header: half of 39 is 19.5, so a title 17 pixels
                    // tall is drawn at y = 11.
                    float centeredTitleY = (TaskCardHeight / 2f) - (titleMetrics.Height / 2f);

                    g.DrawText(titleFont, titleColor, titleRect.X, centeredTitleY, _title);

                    // Draw Expanded Icon
                    // Y should be aligned with Title Center (19.5)
                    // Icon is 10px high. 19.5 - 5 = 14.5
                    if (_sharedExpandedIcon != null)
                    {
                        float iconY = (TaskCardHeight / 2f) - (IconSize / 2f);
                         g.DrawImage(_sharedExpandedIcon, new RectangleF(CardPadding, iconY, IconSize, IconSize));
                    }
                }

                // Draw Messages
                if (_messages != null && _messages.Count > 0)
                {
                    // Skipped for an empty list, so no measured height is cached and
                    // CalculateHeight keeps returning its estimate.
                    DrawMessages(g);
                }
            }
            else
            {
                // Collapsed State: Background fills the header area
                var fullRect = new RectangleF(0, 0, Width, TaskCardHeight);
                // When collapsed, only the 39-pixel header strip is filled, even if the control
                // itself is taller.
                var fullPath = GraphicsPathHelper.CreateRoundedRect(fullRect, BorderRadius);
                
                var fillColor = MelratiaTheme.MelratiaAccentAreaColor;
                using (var fillBrush = new SolidBrush(fillColor))
                {
                    g.FillPath(fillBrush, fullPath);
                }

                // Draw Title centered vertically
                if (!string.IsNullOrEmpty(_title))
                {
                    // Title starts after Icon
                    float iconX = CardPadding; // 12
                    float textX = iconX + IconSize + IconPadding; // 12 + 10 + 8 = 30
                    
                    var titleRect = new RectangleF(textX, 0, Width - CardPadding - textX, TaskCardHeight);

                    // Baseline text - Use MelratiaFontMediumColor
                    var titleColor = MelratiaTheme.MelratiaFontMediumColor;
                    var titleFont = MelratiaTheme.GetFontBold(14);

                    var titleMetrics = TextRenderingHelper.MeasureText(g, titleFont, _title);
                    float centeredTitleY = (TaskCardHeight / 2f) - (titleMetrics.Height / 2f);

                    // Draw title at same centered height as icon
                    g.DrawText(titleFont, titleColor, titleRect.X, centeredTitleY, _title);

                    // Draw Collapsed Icon
                    if (_sharedCollapsedIcon != null)
                    {
                        float iconY = (TaskCardHeight / 2f) - (IconSize / 2f);
                         g.DrawImage(_sharedCollapsedIcon, new RectangleF(CardPadding, iconY, IconSize, IconSize));
                    }
                }
            }
        }

        /// <summary>
        /// Script areas keep the message text and script that OnMouseDown passes to the editor;
        /// link areas keep the URL to open.
        /// </summary>
        private readonly List<(RectangleF area, string message, string script)> _scriptHitAreas = new List<(RectangleF area, string message, string script)>();
        private readonly List<(RectangleF area, string url)> _linkHitAreas = new List<(RectangleF area, string url)>();

        private void DrawMessages(Graphics g)
        {
            // Message drawing starts at y = 47, which is the 39-pixel header plus 8 pixels of
            // spacing. The call fills all four hit-area lists, and its return value plus 16
            // becomes the cached card height.
            var contentHeight = MessageRenderer.DrawMessages(g, _messages, Width, TaskCardHeight + TopSpacing, 0, _imageHitAreas, _messageHitAreas, _scriptHitAreas, _linkHitAreas);
            
            // Layout valid?
            if (Width > 0)
            {
                 // Check if height change
                 int newHeight = contentHeight + ExpandedPadding;
                 
                 // Only fire if actually different and set
                 if (newHeight != _lastRenderedExpandedHeight)
                 {
                      // Caching before raising the event stops a loop: the owner's resize triggers
                      // another paint, which yields the same height and raises nothing. The event
                      // is posted with AsyncInvoke so the relayout runs after this paint rather
                      // than inside it.
                      _lastRenderedExpandedHeight = newHeight;
                      // Invoke asynchronously to request resize parent list
                      Application.Instance.AsyncInvoke(() => HeightChanged?.Invoke(this, EventArgs.Empty));
                 }
            }
        }

        /// <summary>
        /// Zero means no height has been measured, and CalculateHeight then uses its estimate.
        /// </summary>
        private int _lastRenderedExpandedHeight = 0;
        /// <summary>
        /// Holds the open Copy menu, so a new right-click closes it before opening another.
        /// </summary>
        private SimpleContextMenu _copyMenu;

        /// <summary>
        /// Handle mouse enter to change cursor.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // A collapsed card keeps the pointer cursor everywhere; OnMouseMove only refines the
            // cursor while expanded.
            Cursor = Cursors.Pointer;
        }

        /// <summary>
        /// Handle mouse leave to reset cursor.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Handle mouse move for hover effects.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (!_isExpanded)
            {
                return;
            }

            // Expanded Logic
            bool inHeader = e.Location.Y < TaskCardHeight;
            // The pointer shows over the header, where a click toggles the card, or over any
            // image, script or link area. Message areas alone don't count, since they only take
            // right-clicks.
            bool overClickable = false;
            
            // Check Images
            foreach(var item in _imageHitAreas)
            {
                var area = item.area;
                if (area.Contains(e.Location)) { overClickable = true; break; }
            }
            
            // Check Scripts
            if (!overClickable)
            {
                foreach(var item in _scriptHitAreas)
                {
                    var area = item.area;
                    if (area.Contains(e.Location)) { overClickable = true; break; }
                }
            }
            
            // Check Links
            if (!overClickable)
            {
                foreach(var item in _linkHitAreas)
                {
                    var area = item.Item1;
                    if (area.Contains(e.Location)) { overClickable = true; break; }
                }
            }

            Cursor = inHeader | overClickable ? Cursors.Pointer : Cursors.Default;
        }

        /// <summary>
        /// Handle mouse down for click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Right-click never toggles or opens anything. It only offers to copy text, and it
            // marks the event handled in every case.
            if (e.Buttons == MouseButtons.Alternate) // Right-click
            {
                var headerRect = new RectangleF(0, 0, Width, TaskCardHeight);
                if (headerRect.Contains(e.Location))
                {
                    // The title is captured now, so Copy puts the title as it was at the click on
                    // the clipboard, even if it later changes.
                    var title = _title;
                    var screenPos = PointToScreen(e.Location);
                    _copyMenu?.Close();
                    _copyMenu = new SimpleContextMenu(("Copy", () => Clipboard.Instance.Text = title));
                    // Screen coordinates are truncated to whole pixels for the menu position.
                    _copyMenu.ShowAt(new Point((int)screenPos.X, (int)screenPos.Y));
                }
                else if (_isExpanded)
                {
                    ChatMessage hitMessage = null;
                    // The first message area containing the point wins, and a message with empty
                    // content gets no menu.
                    foreach (var item in _messageHitAreas)
                    {
                        var area = item.area;
                        var msg = item.message;
                        if (area.Contains(e.Location))
                        {
                            hitMessage = msg;
                            break;
                        }
                    }

                    if (hitMessage != null && !string.IsNullOrEmpty(hitMessage.Content))
                    {
                        var content = hitMessage.Content;
                        var screenPos = PointToScreen(e.Location);
                        _copyMenu?.Close();
                        _copyMenu = new SimpleContextMenu(("Copy", () => Clipboard.Instance.Text = content));
                        _copyMenu.ShowAt(new Point((int)screenPos.X, (int)screenPos.Y));
                    }
                }
                e.Handled = true;
                return;
            }

             // Primary click
             if (e.Buttons == MouseButtons.Primary)
             {
                 // Check Header (Collapse Toggle)
                 var headerRect = new RectangleF(0, 0, Width, TaskCardHeight);
                 if (headerRect.Contains(e.Location))
                 {
                     // Toggling through the property raises ExpandedChanged first. Clicked
                     // follows, so listeners see the new expansion state when the selection is
                     // reported.
                     IsExpanded = !IsExpanded;
                     Clicked?.Invoke(this, _taskId); // Notify selection
                     return;
                 }

                 // Check Content Hits
                 {
                     // Has Images
                     foreach(var (area, image, imageId) in _imageHitAreas)
                     {
                         // Content hits are tested as images, then scripts, then links, and the
                         // first match handles the click. A click on plain text does nothing.
                         if (area.Contains(e.Location))
                         {
                             MessageRenderer.OpenImageInSystemViewer(image, imageId);
                             return;
                         }
                     }
                     // Has Scripts
                     foreach(var (area, message, script) in _scriptHitAreas)
                     {
                         if (area.Contains(e.Location))
                         {
                             MessageRenderer.OpenScriptInEditor(message, script);
                             return;
                         }
                     }
                     // Has Links
                     foreach(var (area, url) in _linkHitAreas)
                     {
                         if (area.Contains(e.Location))
                         {
                             MessageRenderer.OpenUrl(url);
                             return;
                         }
                     }
                 }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detaching from the static event stops a disposed card from receiving image
                // notifications and from being referenced by MessageRenderer.
                MessageRenderer.ImageDownloaded -= OnImageDownloaded;
            }
            base.Dispose(disposing);
        }
    }
}
