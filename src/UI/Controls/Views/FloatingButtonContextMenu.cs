/*
 * Draws a fixed list of menu entries, with null entries standing for separators, on one
 * borderless, topmost form, and turns clicks into actions on the floating button, the chat window,
 * settings and the support dialog. CalculateMenuHeight is the single height formula, and window
 * sizing, the resize guard, painting and ShowAt all reuse it. Painting and both mouse handlers
 * walk the GetMenuItems list with the same per-row offsets, so row positions stay consistent as
 * long as they share those constants. On macOS a polling timer closes the menu when a click lands
 * outside it; on other platforms losing focus closes it.
 */
using System;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Runtime;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.Views
{
    /// <summary>
    /// Hover-triggered context menu anchored above the floating button.
    /// </summary>
    public class FloatingButtonContextMenu : Form
    {
        /// <summary>
        /// Also used in ShowAt as the horizontal offset from the anchor, so the menu's right edge
        /// lines up with the anchor point.
        /// </summary>
        private const int MenuWidth = 200;
        private const int MenuItemHeight = 30;
        private const int MenuPadding = 8;
        private const int SeparatorHeight = 1;
        private const int SeparatorMargin = 4;
        
        private Drawable _content;
        /// <summary>
        /// Index into the full GetMenuItems array, separator slots included; -1 means no row is
        /// highlighted. Hit-tests skip separators, so a separator index is never stored here.
        /// </summary>
        private int _selectedIndex = -1;

        public FloatingButtonContextMenu()
        {
            InitializeWindow();
            BuildMenuContent();
        }

        private void InitializeWindow()
        {
            WindowStyle = WindowStyle.None;
            Topmost = true;
            ShowInTaskbar = false;
            BackgroundColor = Colors.Transparent;
            Padding = 0;

            Shown += (s, e) =>
            {
                // The native window setup is deferred with AsyncInvoke so it runs after the Shown
                // handler returns, when the window has been shown.
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    MacWindowHelper.ConfigureTransparentNSWindow(this);
                });
            };

            // Close menu when focus is lost (from non-Mac platforms)
            if (Rhino.Runtime.HostUtils.RunningOnOSX)
            {
                // The monitor starts in the constructor, before the form is visible. Its first
                // ticks only wait for every mouse button to be up before any outside-click test is
                // made.
                StartOutsideClickMonitor();
            }
            else
            {
                LostFocus += (s, e) => Close();
            }

            int height = CalculateMenuHeight();
            ClientSize = new Size(MenuWidth, height);
            // MinimumSize equals the computed size, so together with the SizeChanged guard the
            // window keeps exactly one size.
            MinimumSize = new Size(MenuWidth, height);

            // Prevent resizing - keep size fixed
            SizeChanged += OnSizeChangedPreventResize;
        }

        private int CalculateMenuHeight()
        {
            var items = GetMenuItems();
            int itemCount = items.Length;
            int separatorCount = 0;
            
            // Count separators in list
            foreach (var item in items)
            {
                if (item == null) separatorCount++;
            }
            
            int regularItems = itemCount - separatorCount;
            // Each separator takes 2 × 4 + 1 = 9 px. With the current list of 9 entries, 2 of
            // which are null, the height is 16 + 7 × 30 + 2 × 9 = 244.
            return (MenuPadding * 2) + (regularItems * MenuItemHeight) + (separatorCount * (SeparatorMargin * 2 + SeparatorHeight));
        }

        private void BuildMenuContent()
        {
            _content = new Drawable
            {
                CanFocus = false,
                Size = new Size(MenuWidth, CalculateMenuHeight())
            };
            _content.Paint += OnContentPaint;
            _content.MouseMove += OnContentMouseMove;
            _content.MouseDown += OnContentMouseDown;
            Content = _content;
        }

        private void OnSizeChangedPreventResize(object sender, EventArgs e)
        {
            // Keep fixed size - prevent any resizing from outside
            int height = CalculateMenuHeight();
            // Setting ClientSize raises SizeChanged again, but the sizes then match, so the
            // handler does not recurse further.
            if (ClientSize.Width != MenuWidth || ClientSize.Height != height)
            {
                ClientSize = new Size(MenuWidth, height);
            }
        }

        private void OnContentPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            // Draw background with border and rounded corners
            int height = CalculateMenuHeight();
            var backgroundRect = new RectangleF(0, 0, MenuWidth, height);
            // Fills the whole client area with a rounded background; the corner radius of 6 is
            // separate from the item highlight radius of 4.
            using (var menuPath = GraphicsPathHelper.CreateRoundedRect(backgroundRect, 6))
            {
                g.FillPath(MelratiaTheme.MelratiaAccentLinesColor, menuPath);
            }

            var items = GetMenuItems();

            // Draw items with separators and highlight
            int y = MenuPadding;
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i];

                // A separator advances y by 4, draws the line, then advances 4 + 1. This totals 9
                // px, the same amount CalculateMenuHeight and both hit-tests add for it.
                if (item == null)
                {
                    // Draw separator line
                    y += SeparatorMargin;
                    int separatorY = y;
                    int separatorX = 16;
                    int separatorWidth = MenuWidth - 32;
                    using (var pen = new Pen(MelratiaTheme.MelratiaFontLightColor, 1))
                    {
                        g.DrawLine(pen, separatorX, separatorY, separatorX + separatorWidth, separatorY);
                    }
                    y += SeparatorMargin + SeparatorHeight;
                    continue;
                }

                bool isSelected = i == _selectedIndex;

                // Inset rounded rectangle for the item
                var itemRect = new RectangleF(MenuPadding, y, MenuWidth - MenuPadding * 2, MenuItemHeight);

                // Highlight background with rounded corners
                if (isSelected)
                {
                    // The highlight is drawn before the text so the label stays on top of it.
                    using (var highlightPath = GraphicsPathHelper.CreateRoundedRect(itemRect, 4))
                    {
                        g.FillPath(MelratiaTheme.MelratiaAccentAreaColor, highlightPath);
                    }
                }

                var font = MelratiaTheme.GetFontRegular(12);
                // Vertical centering uses the measured height. For example, text 16 px tall in a
                // 30 px row gives textY = y + 7.
                var textSize = TextRenderingHelper.MeasureText(g, font, item);
                int textX = 16;

                // Center text vertically
                float textY = y + ((MenuItemHeight - textSize.Height) / 2f);

                g.DrawText(font, MelratiaTheme.MelratiaFontDarkColor, textX, textY, item);

                y += MenuItemHeight;
            }
        }

        private string[] GetMenuItems()
        {
            // The array is rebuilt on every call so the AutoStart label follows the current
            // setting. If reading the settings throws, the label stays "AutoStart", which goes to
            // the switch's default branch and is only logged.
            var autoStartItem = "AutoStart";
            try
            {
                var settings = Core.MelratiaDependencyInjection.Settings;
                autoStartItem = settings.AutoStart ? "AutoStart: On" : "AutoStart: Off";
            }
            catch { }

            // The order here fixes both the drawing order and the hit-test rows. Labels must match
            // the case strings in OnMenuItemClicked exactly.
            return new[]
            {
                "Use last prompt",
                "Collapse all task cards",
                null,
                "Reset position",
                "Minimize window",
                autoStartItem,
                null,
                "Contact support",
                "Quit Melratia"
            };
        }

        private void OnContentMouseDown(object sender, MouseEventArgs e)
        {
            var items = GetMenuItems();
            if (items.Length == 0)
                return;

            // localY is measured from the top of the first row. A click in the top padding gives a
            // negative value and matches no row.
            float localY = e.Location.Y - MenuPadding;
            float currentY = 0;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == null)
                {
                    currentY += (SeparatorMargin * 2) + SeparatorHeight;
                    continue;
                }

                // Example: a click at Y = 80 gives localY = 72. Rows 0 and 1 cover [0,30) and
                // [30,60), the separator moves currentY to 69, and row 3 ("Reset position") covers
                // [69,99), so it is chosen.
                if (localY >= currentY && localY < currentY + MenuItemHeight)
                {
                    _selectedIndex = i;
                    _content.Invalidate();
                    // The action runs before the menu closes. Close then disposes the Drawable
                    // through OnClosed.
                    OnMenuItemClicked(items[i]);
                    Close();
                    return;
                }

                currentY += MenuItemHeight;
            }
        }

        /// <summary>
        /// Uses the same walk as OnContentMouseDown, but only repaints when the hovered row differs
        /// from the current highlight.
        /// </summary>
        private void OnContentMouseMove(object sender, MouseEventArgs e)
        {
            var items = GetMenuItems();
            if (items.Length == 0)
                return;

            float localY = e.Location.Y - MenuPadding;
            float currentY = 0;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == null)
                {
                    currentY += (SeparatorMargin * 2) + SeparatorHeight;
                    continue;
                }

                if (localY >= currentY && localY < currentY + MenuItemHeight)
                {
                    if (i != _selectedIndex)
                    {
                        _selectedIndex = i;
                        _content.Invalidate();
                    }
                    return;
                }

                currentY += MenuItemHeight;
            }
        }

        public void ShowAt(Point screenLocation)
        {
            // Register this context menu as the active one
            ContextMenuCoordinator.Register(this);
            
            // Position menu above and to the left of the anchor point
            int height = CalculateMenuHeight();
            // The anchor becomes the menu's bottom-right corner. An anchor at (1000, 800) with
            // height 244 places the menu at (800, 556).
            int x = screenLocation.X - MenuWidth;
            int y = screenLocation.Y - height;

            Location = new Point(x, y);
            Show();

            // Unregister when menu closes
            Closed += (s, e) => ContextMenuCoordinator.Unregister(this);
        }

        private void OnMenuItemClicked(string itemName)
        {
            switch (itemName)
            {
                // Matching is on the displayed label text. Both AutoStart labels share one case,
                // so either state toggles the setting.
                case "Quit Melratia":
                    AgentFloatingButton.QuitMelratia();
                    break;
                case "Minimize window":
                    MinimizeAllWindows();
                    break;
                case "Use last prompt":
                    UseLastPrompt();
                    break;
                case "Reset position":
                    ResetFloatingButtonPosition();
                    break;
                case "AutoStart: Off":
                case "AutoStart: On":
                    ToggleAutoStart();
                    break;
                case "Collapse all task cards":
                    // When no chat window is active, the null-conditional makes this do nothing.
                    AgentFloatingButton.ActiveChatWindow?.CollapseAllTaskCards();
                    break;
                case "Contact support":
                    OpenContactSupportDialog();
                    break;
                default:
                    Core.Logging.Logger.Debug($"Context menu item clicked: {itemName}");
                    break;
            }
        }

        private void UseLastPrompt()
        {
            try
            {
                // Get last command from history
                var currentSessionId = (Core.MelratiaDependencyInjection.ConnectionManager.ActiveConnection as Core.Client.MelratiaClient)?.CurrentSessionId;
                var historyItems = Core.History.CommandHistoryStore.Instance.GetAllCommands(currentSessionId);
                if (historyItems.Count > 0)
                {
                    // Element 0 is taken as the last prompt, so the store's ordering decides which
                    // prompt is reused.
                    string lastCommand = historyItems[0];
                    
                    var floatingButton = AgentFloatingButton.GetInstance();
                    if (floatingButton != null)
                    {
                        // The chat window is shown before the text is set, so the text goes into
                        // an open input.
                        floatingButton.ShowChatWindow();
                        floatingButton.SetChatInputText(lastCommand);
                    }
                    
                    Core.Logging.Logger.Debug("Last prompt loaded from history");
                }
                else
                {
                    Core.Logging.Logger.Debug("No command history available.");
                }
            }
            catch (Exception ex)
            {
                Core.Logging.Logger.Debug($"Error loading last prompt: {ex.Message}");
            }
        }

        private void MinimizeAllWindows()
        {
            try
            {
                var floatingButton = AgentFloatingButton.GetInstance();
                if (floatingButton != null)
                {
                    floatingButton.CloseChatWindow();
                    Core.Logging.Logger.Debug("Chat window minimized.");
                }
            }
            catch (Exception ex)
            {
                Core.Logging.Logger.Debug($"Error minimizing windows: {ex.Message}");
            }
        }

        private void ResetFloatingButtonPosition()
        {
            try
            {
                var floatingButton = AgentFloatingButton.GetInstance();
                if (floatingButton != null)
                {
                    // Reset the floating button to its default position and state
                    floatingButton.ResetPosition();
                    // Also close the chat window if it's open
                    floatingButton.CloseChatWindow();
                    Core.Logging.Logger.Debug("Floating button position reset to default.");
                }
            }
            catch (Exception ex)
            {
                Core.Logging.Logger.Debug($"Error resetting floating button position: {ex.Message}");
            }
            finally
            {
                // The finally block closes the menu even when the reset throws. OnContentMouseDown
                // also calls Close after this returns.
                Close();
            }
        }

        private void ToggleAutoStart()
        {
            try
            {
                var settings = Core.MelratiaDependencyInjection.Settings;
                // The setting is flipped and saved right away. The next GetMenuItems call then
                // shows the new label.
                settings.AutoStart = !settings.AutoStart;
                settings.Save();
                Core.Logging.Logger.Debug($"AutoStart {(settings.AutoStart ? "enabled" : "disabled")}.");
            }
            catch (Exception ex)
            {
                Core.Logging.Logger.Debug($"Error toggling AutoStart: {ex.Message}");
            }
        }

        private void OpenContactSupportDialog()
        {
            try
            {
                var licenseManager = Core.MelratiaDependencyInjection.LicenseManager;
                UI.Views.LicenseManagementView.ShowDialogAtContactSupport(licenseManager);
                Core.Logging.Logger.Debug("Opened Contact Support dialog.");
            }
            catch (Exception ex)
            {
                Core.Logging.Logger.Debug($"Error showing Contact Support dialog: {ex.Message}");
            }
        }

        private void StartOutsideClickMonitor()
        {
            // The flag and the timer are locals captured by the lambda, so each call builds its
            // own independent 50 ms polling loop.
            bool waitingForRelease = true;
            var timer = new UITimer { Interval = 0.05 };
            timer.Elapsed += (s, e) =>
            {
                var buttons = Mouse.Buttons;
                if (waitingForRelease)
                {
                    // Any button held when polling starts is ignored until every button is up.
                    // After that, the first press is tested against the window bounds.
                    if (buttons == MouseButtons.None)
                        waitingForRelease = false;
                    return;
                }
                
                if (buttons == MouseButtons.None)
                    return;
                
                var screenPos = Mouse.Position;
                var loc = Location;
                var size = ClientSize;
                // Bounds come from Location and ClientSize, both in screen units, and are compared
                // with the screen mouse position. A press inside the menu is left to the
                // Drawable's own handlers.
                var bounds = new RectangleF(loc.X, loc.Y, size.Width, size.Height);
                if (!bounds.Contains(screenPos))
                {
                    timer.Stop();
                    Close();
                }
            };
            // Stops polling when the menu closes for any reason, including a close from a menu
            // action.
            Closed += (s, e) => timer.Stop();
            timer.Start();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The Drawable is disposed after base.OnClosed has run. A closed menu cannot be
            // reopened, and a new instance is needed each time.
            Content?.Dispose();
        }
    }
}
