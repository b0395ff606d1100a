using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Runtime;
using CyreTra.Core.SlashCommands;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.Views
{
    /// <summary>
    /// Popup window that displays slash-command suggestions directly above the chat panel.
    /// </summary>
    public class AutocompletePopupWindow : Form
    {
        /// <summary>
        /// Width is fixed; SetCommands only changes the height.
        /// </summary>
        private const int PopupWidth = 250;
        private const int ItemHeight = 44;
        /// <summary>
        /// Items beyond this count are neither drawn nor counted in the height, but the mouse hit
        /// tests still accept their indexes.
        /// </summary>
        private const int MaxVisibleItems = 4;
        private const int MenuPadding = 8;
        private const int TextIndent = 8;
        private const int MenuBorderRadius = 10;
        private const int ItemBorderRadius = 6;
        /// <summary>
        /// Zero puts the description directly under the title; painting adds this gap between the
        /// two text lines.
        /// </summary>
        private const int LabelDescGap = 0;

        private List<ISlashCommand> _commands = new List<ISlashCommand>();
        private int _selectedIndex = 0;
        private Drawable _content;
        private UITimer _outsideClickMonitor;
        private bool _outsideClickWaitingForRelease = false;

        public event EventHandler<ISlashCommand> CommandSelected;
        public event EventHandler Dismissed;

        public AutocompletePopupWindow()
        {
            InitializeWindow();
            BuildContent();
        }

        private void InitializeWindow()
        {
            WindowStyle = WindowStyle.None;
            BackgroundColor = Colors.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            Padding = 0;

            Shown += (s, e) =>
            {
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    if (Rhino.Runtime.HostUtils.RunningOnOSX)
                    {
                        MacWindowHelper.ConfigureTransparentNSWindow(this);
                    }
                });
            };
            MinimumSize = new Size(PopupWidth, 0);
            ClientSize = new Size(PopupWidth, 0);
            // Keeping focus off the popup leaves typing in the chat box while the list is shown.
            CanFocus = false;

            Shown += (s, e) => StartOutsideClickMonitor();

            LostFocus += (s, e) => Dismiss();

            Closed += (s, e) =>
            {
                StopOutsideClickMonitor();
            };

            // Dismiss stops polling itself, so a second dismiss cannot come from the timer while
            // the owner reacts.
            Dismissed += (s, e) =>
            {
                StopOutsideClickMonitor();
            };
        }

        private void StartOutsideClickMonitor()
        {
            if (_outsideClickMonitor == null)
            {
                // Polls every 50 ms because the popup cannot take focus, so a click elsewhere may
                // never reach it as an event.
                _outsideClickMonitor = new UITimer { Interval = 0.05 };
                _outsideClickMonitor.Elapsed += OnOutsideClickMonitorElapsed;
            }

            // Arm in the waiting state so a button still held from the gesture that opened the
            // popup does not dismiss it at once.
            _outsideClickWaitingForRelease = true;
            _outsideClickMonitor.Start();
        }

        private void StopOutsideClickMonitor()
        {
            _outsideClickMonitor?.Stop();
        }

        private void OnOutsideClickMonitorElapsed(object sender, EventArgs e)
        {
            // Stops the timer if the window was hidden or disposed without going through Dismiss
            // or Closed.
            if (IsDisposed || !Visible)
            {
                StopOutsideClickMonitor();
                return;
            }

            MouseButtons buttons = Mouse.Buttons;

            // Ignores presses until every button has been released once; only a fresh press after
            // that counts as outside.
            if (_outsideClickWaitingForRelease)
            {
                if (buttons == MouseButtons.None)
                    _outsideClickWaitingForRelease = false;
                return;
            }

            if (buttons == MouseButtons.None)
                return;

            PointF screenPos = Mouse.Position;
            var loc = Location;
            var size = ClientSize;
            // Uses the client size as screen bounds, so a press on any window frame or chrome
            // would count as outside.
            var bounds = new RectangleF(loc.X, loc.Y, size.Width, size.Height);
            // Raises Dismissed only; the window stays open and the owner decides whether to hide
            // or close it.
            if (!bounds.Contains(screenPos))
                Dismiss();
        }

        private void BuildContent()
        {
            _content = new Drawable
            {
                CanFocus = false,
                Size = new Size(PopupWidth, 0)
            };
            _content.Paint += OnContentPaint;
            _content.MouseMove += OnContentMouseMove;
            _content.MouseDown += OnContentMouseDown;
            Content = _content;
        }

        /// <summary>
        /// Sets the commands to display in the popup.
        /// </summary>
        /// <param name="commands">Commands to display.</param>
        /// <param name="startWithSelection">When true, the first item is highlighted; when false, nothing is highlighted.</param>
        public void SetCommands(IEnumerable<ISlashCommand> commands, bool startWithSelection = true)
        {
            // A null sequence counts as empty; the list is copied so later changes to the source
            // do not affect the popup.
            _commands = commands?.ToList() ?? new List<ISlashCommand>();
            // An index of -1 means no highlight and makes SelectedCommand null until the user
            // moves or hovers.
            _selectedIndex = startWithSelection ? 0 : -1;

            // Example: 6 commands show 4 rows, so the height is 4 * 44 + 16 = 192; no commands
            // give height 0.
            int visibleItems = Math.Min(_commands.Count, MaxVisibleItems);

            // Height: items + menu padding (8px top + 8px bottom = 16px total)
            int height = visibleItems > 0
                ? visibleItems * ItemHeight + (MenuPadding * 2)
                : 0;

            ClientSize = new Size(PopupWidth, height);
            _content.Size = new Size(PopupWidth, height);
            _content.Invalidate();
        }

        /// <summary>
        /// Whether there are commands to display.
        /// </summary>
        public bool HasCommands => _commands.Count > 0;

        /// <summary>
        /// Currently selected command, or null if none selected.
        /// </summary>
        public ISlashCommand SelectedCommand
        {
            get
            {
                if (_commands.Count > 0 && _selectedIndex >= 0 && _selectedIndex < _commands.Count)
                    return _commands[_selectedIndex];
                return null;
            }
        }

        /// <summary>
        /// Move selection up.
        /// </summary>
        public void SelectPrevious()
        {
            if (_commands.Count == 0) return;
            // Wraps around within the drawn rows: from index 0 it goes to the last visible item;
            // from -1 with 3 items it goes to (−2 + 3) % 3 = 1.
            int visibleCount = Math.Min(_commands.Count, MaxVisibleItems);
            _selectedIndex = (_selectedIndex - 1 + visibleCount) % visibleCount;
            _content.Invalidate();
        }

        /// <summary>
        /// Move selection down.
        /// </summary>
        public void SelectNext()
        {
            if (_commands.Count == 0) return;
            // From -1 the first press selects index 0; from the last visible index it wraps back to 0.
            _selectedIndex = (_selectedIndex + 1) % Math.Min(_commands.Count, MaxVisibleItems);
            _content.Invalidate();
        }

        /// <summary>
        /// Confirm the current selection (triggered by Enter key).
        /// </summary>
        public void ConfirmSelection()
        {
            // Does nothing when no item is highlighted, so Enter with no selection raises no
            // event.
            var selected = SelectedCommand;
            if (selected != null)
            {
                CommandSelected?.Invoke(this, selected);
            }
        }

        /// <summary>
        /// Dismiss the popup window.
        /// </summary>
        public void Dismiss()
        {
            Dismissed?.Invoke(this, EventArgs.Empty);
        }

        private void OnContentPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;

            // Draw background with border and rounded corners
            var backgroundRect = new RectangleF(0, 0, PopupWidth, _content.Height);
            using (var menuPath = GraphicsPathHelper.CreateRoundedRect(backgroundRect, MenuBorderRadius))
            {
                g.FillPath(MelratiaTheme.MelratiaAccentLinesColor, menuPath);
            }

            if (_commands.Count == 0)
                return;

            // Fonts
            var titleFont = MelratiaTheme.GetFontRegular(12);
            var descFont = MelratiaTheme.GetFontRegular(10);

            int textX = MenuPadding + TextIndent;

            // Draw items
            int y = MenuPadding;
            int visibleCount = Math.Min(_commands.Count, MaxVisibleItems);
            // Rows are laid out top down from MenuPadding, matching the index arithmetic in the
            // mouse handlers.
            for (int i = 0; i < visibleCount; i++)
            {
                var command = _commands[i];
                bool isSelected = i == _selectedIndex;

                // Item rectangle for highlight
                var itemRect = new RectangleF(MenuPadding, y, PopupWidth - (MenuPadding * 2), ItemHeight);

                // Highlight background for selected item with rounded corners
                if (isSelected)
                {
                    using (var highlightPath = GraphicsPathHelper.CreateRoundedRect(itemRect, ItemBorderRadius))
                    {
                        g.FillPath(MelratiaTheme.MelratiaAccentAreaColor, highlightPath);
                    }
                }

                // Measure text to calculate positions
                string title = "/" + command.Name;
                string desc = command.Description;
                var titleSize = g.MeasureString(titleFont, title);
                var descSize = g.MeasureString(descFont, desc);

                // Total text height and gap (using exact tight line spacing)
                float totalTextHeight = titleSize.Height + LabelDescGap + descSize.Height;

                // Calculate starting Y position to center text block (not just title)
                float textY = y + (ItemHeight - totalTextHeight) / 2f;

                // Draw title at calculated position
                g.DrawText(titleFont, MelratiaTheme.MelratiaFontDarkColor,
                    textX, textY, title);

                // Draw description right below title with minimal gap
                g.DrawText(descFont, MelratiaTheme.MelratiaFontMediumColor,
                    textX, textY + titleSize.Height + LabelDescGap, desc);

                y += ItemHeight;
            }
        }

        private void OnContentMouseDown(object sender, MouseEventArgs e)
        {
            if (_commands.Count == 0) return;

            // Find which item was clicked
            int clickedIndex = (int)((e.Location.Y - MenuPadding) / ItemHeight);
            if (clickedIndex >= 0 && clickedIndex < _commands.Count)
            {
                _selectedIndex = clickedIndex;
                _content.Invalidate();
                // Confirms at once on mouse down; there is no separate release step.
                ConfirmSelection();
            }
        }

        private void OnContentMouseMove(object sender, MouseEventArgs e)
        {
            if (_commands.Count == 0) return;

            // Update selection on hover
            int hoveredIndex = (int)((e.Location.Y - MenuPadding) / ItemHeight);
            // Only repaints when the hovered row changes, so plain motion inside one row costs no
            // redraw.
            if (hoveredIndex >= 0 && hoveredIndex < _commands.Count && hoveredIndex != _selectedIndex)
            {
                _selectedIndex = hoveredIndex;
                _content.Invalidate();
            }
        }
    }
}
