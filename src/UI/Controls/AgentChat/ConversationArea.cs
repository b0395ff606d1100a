/*
 * Draws a chat conversation onto a Drawable and makes parts of it clickable. Refresh stores the
 * message list and invalidates. OnPaint hands drawing to MessageRenderer, which also fills four
 * hit-area lists that OnMouseMove and OnMouseDown later search. Height works in two stages: before
 * a paint the height is an estimate from MessageRenderer.CalculateMessagesHeight, and after a
 * paint the measured height is cached in _lastRenderedHeight. When the measured height changes,
 * ContentHeightChanged is raised so the parent can resize. A handler on the static
 * MessageRenderer.ImageDownloaded event repaints the control, and Dispose removes that handler.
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
    public class ConversationArea : Drawable
    {
        /// <summary>
        /// Floor for every height this control reports, including the height used when there are no
        /// messages.
        /// </summary>
        public int MinContentHeight { get; set; } = MinHeight;
        /// <summary>
        /// Passed to MessageRenderer for both measuring and drawing, so the estimate and the
        /// painted result use the same line limit.
        /// </summary>
        public int MaxDisplayLines { get; set; }
        public bool ShowSeparatorWhenEmpty { get; set; } = true;

        public const int MinHeight = 60;
        private const string SeparatorLabel = "New Task";
        private const int SeparatorTopPadding = 12;
        public const int MessageTopPadding = 12;
        public const int MessageBottomPadding = 9;
        private const int DashSegmentLength = 5;
        private const int DashGap = 3;
        private const int LabelSideMargin = 9;
        private const int SidePadding = 0;

        private IReadOnlyList<ChatMessage> _messages;
        /// <summary>
        /// Hit areas are filled by MessageRenderer.DrawMessages during OnPaint, so they match the
        /// last painted frame and are empty until the first paint with messages.
        /// </summary>
        private readonly List<(RectangleF Bounds, Bitmap Image, string Path)> _imageHitAreas = new List<(RectangleF, Bitmap, string)>();
        private readonly List<(RectangleF Bounds, ChatMessage Message)> _messageHitAreas = new List<(RectangleF, ChatMessage)>();
        private readonly List<(RectangleF Bounds, string Title, string ScriptPath)> _scriptHitAreas = new List<(RectangleF, string, string)>();
        private readonly List<(RectangleF Bounds, string Url)> _linkHitAreas = new List<(RectangleF, string)>();
        private SimpleContextMenu _copyMenu;
        /// <summary>
        /// Message count from the previous Refresh, compared with the next one to decide whether
        /// the cached height is still usable.
        /// </summary>
        private int _lastRefreshMessageCount;
        /// <summary>
        /// Height measured in the last paint; -1 means not measured yet, and ContentHeight then
        /// falls back to the estimate.
        /// </summary>
        private int _lastRenderedHeight = -1;
        private readonly EventHandler _imageDownloadedHandler;

        public ConversationArea()
        {
            // The delegate is kept in a field so Dispose can remove this same instance from the
            // static event; a new lambda there would not match.
            _imageDownloadedHandler = (s, e) => Invalidate();
            MessageRenderer.ImageDownloaded += _imageDownloadedHandler;
        }

        public event EventHandler ContentHeightChanged;

        public void Refresh(IReadOnlyList<ChatMessage> messages)
        {
            // A null list is treated like an empty one, with a count of 0.
            int newCount = messages?.Count ?? 0;
            _messages = messages;
            // The cached height is dropped when the list becomes empty or its count changes. When
            // the count stays the same and is not zero, for example while the last message's text
            // grows, the old measured height stays until the next paint measures again.
            if (newCount == 0)
                _lastRenderedHeight = -1;
            else if (newCount != _lastRefreshMessageCount)
                _lastRenderedHeight = -1;
            _lastRefreshMessageCount = newCount;
            Invalidate();
        }

        public int ContentHeight
        {
            get
            {
                // With no messages the height is MinContentHeight, 60 by default.
                if (_messages == null || _messages.Count == 0)
                    return MinContentHeight;
                // Once a paint has measured the height, that value wins over the estimate.
                if (_lastRenderedHeight > 0)
                    return _lastRenderedHeight;
                int messagesHeight = MessageRenderer.CalculateMessagesHeight(_messages, MaxDisplayLines);
                // Estimate example: with 150 px of messages the result is 12 + 150 + 9 = 171; if
                // messages take only 20 px, 12 + 20 + 9 = 41 is raised to MinContentHeight, 60.
                return Math.Max(MinContentHeight, MessageTopPadding + messagesHeight + MessageBottomPadding);
            }
        }

        /// <summary>
        /// Height to use for layout. Never smaller than the last rendered height, so the
        /// scroll area does not shrink while messages are being added.
        /// </summary>
        public int ContentHeightForLayout
        {
            get
            {
                if (_messages == null || _messages.Count == 0)
                    return MinContentHeight;
                int calculatedHeight = MessageRenderer.CalculateMessagesHeight(_messages, MaxDisplayLines);
                int calculatedContent = Math.Max(MinContentHeight, MessageTopPadding + calculatedHeight + MessageBottomPadding);
                if (_lastRenderedHeight <= 0)
                    return calculatedContent;
                // The larger of the cached height and a fresh estimate is used. If a message was
                // added but not yet painted, the taller estimate wins; if the paint measured
                // taller than the estimate, the cached value wins.
                return Math.Max(_lastRenderedHeight, calculatedContent);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            g.AntiAlias = true;

            // With no messages the hit lists are cleared by hand, because DrawMessages is not
            // called and old areas would otherwise stay clickable.
            if (_messages == null || _messages.Count == 0)
            {
                _imageHitAreas.Clear();
                _messageHitAreas.Clear();
                _scriptHitAreas.Clear();
                _linkHitAreas.Clear();
                if (ShowSeparatorWhenEmpty)
                    DrawNewTaskSeparator(g);
                return;
            }

            // DrawMessages starts drawing at the top padding and returns a y value; only the
            // bottom padding is added after it.
            int contentHeight = MessageRenderer.DrawMessages(g, _messages, Width, MessageTopPadding, MaxDisplayLines, _imageHitAreas, _messageHitAreas, _scriptHitAreas, _linkHitAreas);
            // A zero width would give a meaningless measurement, so the cache and the event are
            // skipped until the control has a width.
            if (Width > 0)
            {
                // Example: if DrawMessages returns 200, newHeight = max(60, 200 + 9) = 209.
                int newHeight = Math.Max(MinContentHeight, contentHeight + MessageBottomPadding);
                if (newHeight != _lastRenderedHeight)
                {
                    _lastRenderedHeight = newHeight;
                    // The event is queued with AsyncInvoke rather than raised inside OnPaint, so a
                    // parent that resizes in response does so after this paint has finished. It
                    // fires only when the measured height actually changes, which keeps paint and
                    // resize from repeating each other without end.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        ContentHeightChanged?.Invoke(this, EventArgs.Empty);
                    });
                }
            }
        }

        /// <summary>
        /// Draws a dashed line, the "New Task" text, and another dashed line to the right edge.
        /// </summary>
        private void DrawNewTaskSeparator(Graphics g)
        {
            // Layout uses Width/2 and draws up to Width, so nothing is drawn before the control
            // has a width.
            if (Width <= 0) return;

            var font = MelratiaTheme.GetFontRegular(10, true);
            var dashAndTextColor = MelratiaTheme.MelratiaAccentTextColor;
            var labelSize = font.MeasureString(SeparatorLabel);
            float labelWidth = labelSize.Width;
            // The dashes sit at the vertical middle of the label text, which is drawn starting at
            // SeparatorTopPadding.
            float lineY = SeparatorTopPadding + labelSize.Height / 2f;
            float centerX = Width / 2f;
            // Example: with Width 300 and a 50 px label, centerX is 150, the text spans 125–175,
            // and the dashes stop at 116 on the left and start again at 184 on the right because
            // of the 9 px margin.
            float textLeft = centerX - labelWidth / 2f - LabelSideMargin;
            float textRight = centerX + labelWidth / 2f + LabelSideMargin;

            // Left dashed line, then "New Task"
            DrawDashedLine(g, dashAndTextColor, SidePadding, lineY, textLeft, lineY);
            g.DrawText(font, new SolidBrush(dashAndTextColor), centerX - labelWidth / 2f, SeparatorTopPadding, SeparatorLabel);
            // Right dashed line
            DrawDashedLine(g, dashAndTextColor, textRight, lineY, Width, lineY);
        }

        /// <summary>
        /// Draws horizontal dashes at y from x1 to x2, each 5 px long with a 3 px gap, so one dash
        /// and gap take 8 px. If x2 is not past x1, nothing is drawn.
        /// </summary>
        private static void DrawDashedLine(Graphics g, Color color, float x1, float y, float x2, float y2)
        {
            using (var pen = new Pen(color, 1f))
            {
                float x = x1;
                float dashPlusGap = DashSegmentLength + DashGap;
                // Example from 0 to 20: full dashes at 0–5 and 8–13. At x = 16 a full dash would
                // end at 21, past 20, so the loop stops.
                while (x + DashSegmentLength <= x2)
                {
                    g.DrawLine(pen, x, y, x + DashSegmentLength, y);
                    x += dashPlusGap;
                }
                // A shorter dash fills the rest, 16–20 in the example above, so the line reaches
                // x2 exactly.
                if (x < x2)
                    g.DrawLine(pen, x, y, x2, y);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Images, then scripts, then links are checked, and each search stops at its first
            // hit. The cursor becomes a pointer over any clickable area and returns to the default
            // elsewhere.
            bool isOverClickable = false;
            foreach (var (bounds, _, _) in _imageHitAreas)
            {
                if (bounds.Contains(e.Location))
                {
                    isOverClickable = true;
                    break;
                }
            }
            if (!isOverClickable)
            {
                // Script preview (Grasshopper, CSharp) or Markdown link: show pointer
                foreach (var (bounds, _, _) in _scriptHitAreas)
                {
                    if (bounds.Contains(e.Location))
                    {
                        isOverClickable = true;
                        break;
                    }
                }
                if (!isOverClickable)
                {
                    foreach (var (bounds, _) in _linkHitAreas)
                    {
                        if (bounds.Contains(e.Location))
                        {
                            isOverClickable = true;
                            break;
                        }
                    }
                }
            }
            Cursor = isOverClickable ? Cursors.Pointer : Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A right-click is always marked handled and never reaches base.OnMouseDown, even when
            // it hits no message or an empty one.
            if (e.Buttons == MouseButtons.Alternate)
            {
                // Right-click: copy message content
                ChatMessage hitMessage = null;
                foreach (var (bounds, message) in _messageHitAreas)
                {
                    if (bounds.Contains(e.Location))
                    {
                        hitMessage = message;
                        break;
                    }
                }

                if (hitMessage != null && !string.IsNullOrEmpty(hitMessage.Content))
                {
                    // The text is copied into a local before the menu is built, so the Copy action
                    // uses the text from the time of the click.
                    string content = hitMessage.Content;
                    var screenPt = PointToScreen(e.Location);
                    // Any menu still open is closed before a new one replaces it, so at most one
                    // menu created here stays open.
                    _copyMenu?.Close();
                    _copyMenu = new SimpleContextMenu(("Copy", () =>
                    {
                        Clipboard.Instance.Text = content;
                    }));
                    _copyMenu.ShowAt(new Point((int)screenPt.X, (int)screenPt.Y));
                }
                e.Handled = true;
                return;
            }

            // For a left-click the first hit wins, checked in the order image, script, link. A
            // handled click returns early without calling base.OnMouseDown; a click on nothing
            // falls through to it.
            if (e.Buttons == MouseButtons.Primary)
            {
                // Check image clicks
                foreach (var (bounds, image, path) in _imageHitAreas)
                {
                    if (bounds.Contains(e.Location))
                    {
                        MessageRenderer.OpenImageInSystemViewer(image, path);
                        return;
                    }
                }

                // Check script preview clicks (open in editor for Grasshopper/CSharp)
                foreach (var (bounds, title, scriptPath) in _scriptHitAreas)
                {
                    if (bounds.Contains(e.Location))
                    {
                        MessageRenderer.OpenScriptInEditor(title, scriptPath);
                        return;
                    }
                }

                // Check markdown link clicks (open URL in browser)
                foreach (var (bounds, url) in _linkHitAreas)
                {
                    if (bounds.Contains(e.Location))
                    {
                        MessageRenderer.OpenUrl(url);
                        return;
                    }
                }
            }

            base.OnMouseDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The static event would otherwise keep a reference to this control through the
            // handler.
            if (disposing)
                MessageRenderer.ImageDownloaded -= _imageDownloadedHandler;
            base.Dispose(disposing);
        }
    }
}
