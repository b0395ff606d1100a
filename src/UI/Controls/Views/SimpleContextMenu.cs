/*
 * A borderless, topmost, fixed-size popup window that draws menu items and separators on one
 * Drawable and runs the chosen item's action. Entries are (Text, Action) pairs, and an entry with
 * a null Action is a separator. Height is computed from the entry counts and re-applied whenever
 * the window resizes. Painting and both hit tests step through the entries with the same spacing,
 * so they agree on where each row is. On macOS a polling timer closes the menu on a click outside
 * it; elsewhere losing focus closes it.
 */
using System;
using System.Collections.Generic;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using Rhino;
using Rhino.Runtime;
using Eto.Drawing;
using Eto.Forms;

namespace CyreTra.UI.Controls.Views
{
    /// <summary>
    /// 无边框上下文菜单，Mac 特殊处理防止失焦闪烁
    /// </summary>
    public class SimpleContextMenu : Form
    {
        private const int MenuWidth = 120;
        private const int MenuItemHeight = 22;
        private const int MenuPadding = 4;
        private const int SeparatorHeight = 1;
        private const int SeparatorMargin = 3;
        private const int TextIndent = 8;
        private const int MenuBorderRadius = 6;
        private const int ItemBorderRadius = 4;

        private Drawable _content;
        /// <summary>
        /// A null Action marks the entry as a separator, and its text is never drawn.
        /// </summary>
        private readonly List<(string Text, Action? Action)> _items;
        /// <summary>
        /// Index of the highlighted entry, or -1 when the pointer is over no item.
        /// </summary>
        private int _selectedIndex = -1;

        public SimpleContextMenu(params IEnumerable<(string Text, Action? Action)> items)
        {
            _items = new List<(string, Action?)>(items);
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
                // Queued with AsyncInvoke, so the native window configuration runs after the Shown
                // handler returns instead of inside it.
                Application.Instance.AsyncInvoke(() =>
                {
                    MacWindowHelper.ConfigureTransparentNSWindow(this);
                });
            };

            if (Rhino.Runtime.HostUtils.RunningOnOSX)
            {
                StartOutsideClickMonitor();
            }
            else
            {
                LostFocus += (s, e) => Close();
            }

            var menuHeight = CalculateMenuHeight();
            ClientSize = new Size(MenuWidth, menuHeight);
            // The minimum size equals the computed size, and the SizeChanged handler below snaps
            // the window back to it, so the menu cannot be resized.
            MinimumSize = new Size(MenuWidth, menuHeight);

            SizeChanged += OnSizeChangedPreventResize;
        }

        private void BuildMenuContent()
        {
            _content = new Drawable();
            _content.CanFocus = false;
            _content.Size = new Size(MenuWidth, CalculateMenuHeight());

            _content.Paint += OnContentPaint;
            _content.MouseMove += OnContentMouseMove;
            _content.MouseDown += OnContentMouseDown;
            _content.MouseLeave += (s, e) =>
            {
                _selectedIndex = -1;
                _content.Invalidate();
            };

            Content = _content;
        }

        private void OnSizeChangedPreventResize(object? sender, EventArgs e)
        {
            var menuHeight = CalculateMenuHeight();
            if (ClientSize.Width != MenuWidth || ClientSize.Height != menuHeight)
            {
                ClientSize = new Size(MenuWidth, menuHeight);
            }
        }

        private int CalculateMenuHeight()
        {
            int sepCount = 0, itemCount = 0;
            foreach (var item in _items)
            {
                if (item.Action == null) sepCount++;
                else itemCount++;
            }
            // For three items and one separator: 4*2 + 3*22 + 1*(3*2 + 1) = 8 + 66 + 7 = 81
            // pixels.
            return MenuPadding * 2 + itemCount * MenuItemHeight + sepCount * (SeparatorMargin * 2 + SeparatorHeight);
        }

        private void OnContentPaint(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;

            var rect = new RectangleF
        (
            x: 0f,
            y: 0f,
            width: MenuWidth,
            height: CalculateMenuHeight()
        );

using (var path = GraphicsPathHelper.CreateRoundedRect(rect, MenuBorderRadius))
{
    g.FillPath(MelratiaTheme.MelratiaAccentLinesColor, path);
}

            // ---- 菜单项 ----
            float y = MenuPadding;
            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];

                if (item.Action == null)
                {
                    // Each separator takes 7 pixels: a 3-pixel margin, a 1-pixel line and another
                    // 3-pixel margin. The line is inset 12 pixels on both sides.
                    y += SeparatorMargin;
                    using var sepPen = new Pen(MelratiaTheme.MelratiaFontLightColor, 1);
                    g.DrawLine(sepPen, 12, y, MenuWidth - 12, y);
                    y += SeparatorHeight + SeparatorMargin;
                    continue;
                }

                var itemRect = new RectangleF(MenuPadding, y, MenuWidth - MenuPadding * 2, MenuItemHeight);

                // Only the hovered item gets the rounded highlight behind its text.
                if (i == _selectedIndex)
                {
                    using var sel = GraphicsPathHelper.CreateRoundedRect(itemRect, ItemBorderRadius);
                    g.FillPath(MelratiaTheme.MelratiaAccentAreaColor, sel);
                }

                var font = MelratiaTheme.GetFontRegular(12, true);
                var txtSize = TextRenderingHelper.MeasureText(g, font, item.Text);
                var x = MenuPadding + TextIndent;
                // Centers the text vertically within its 22-pixel row.
                var textY = y + (MenuItemHeight - txtSize.Height) / 2f;
                g.DrawText(font, MelratiaTheme.MelratiaFontDarkColor, x, textY, item.Text);

                y += MenuItemHeight;
            }
        }

        private void OnContentMouseMove(object? sender, MouseEventArgs e)
        {
            var pos = e.Location;
            // Subtracting the top padding makes y relative to the first row, and curY accumulates
            // row tops the same way painting does. With no separators, a pointer at Y=30 gives
            // y=26, which falls in the second row (22 to 44), so the hit index is 1.
            float y = pos.Y - MenuPadding;
            int hit = -1;
            float curY = 0;

            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Action == null)
                {
                    curY += SeparatorHeight + SeparatorMargin * 2;
                    continue;
                }

                if (y >= curY && y < curY + MenuItemHeight)
                {
                    hit = i;
                    break;
                }
                curY += MenuItemHeight;
            }

            // Repaints only when the hovered index actually changes, not on every mouse move.
            if (hit != _selectedIndex)
            {
                _selectedIndex = hit;
                _content.Invalidate();
            }
        }

        private void OnContentMouseDown(object? sender, MouseEventArgs e)
        {
            var pos = e.Location;
            float y = pos.Y - MenuPadding;
            float curY = 0;

            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Action == null)
                {
                    curY += SeparatorHeight + SeparatorMargin * 2;
                    continue;
                }

                if (y >= curY && y < curY + MenuItemHeight)
                {
                    // The menu is closed before the action runs, so the action executes with the
                    // menu already going away. A click on a separator or on the padding matches no
                    // row and does nothing.
                    Close();
                    _items[i].Action?.Invoke();
                    return;
                }
                curY += MenuItemHeight;
            }
        }

        public void ShowAt(Point screenLocation)
        {
            // Registering before Show closes any other open menu first, so only one menu is
            // visible.
            ContextMenuCoordinator.Register(this);
            Location = screenLocation;
            Show();

            // 窗口关闭时从协调器注销
            Closed += (s, e) => ContextMenuCoordinator.Unregister(this);
}

        /// <summary>
/// Mac 专用：通过定时器轮询鼠标状态，检测菜单外点击。
/// </summary>
private void StartOutsideClickMonitor()
{
    // The press that opened the menu is ignored: watching starts only after all mouse buttons have
    // been released once.
    bool waitingForRelease = true;  // 跳过触发菜单的那次点击

    // Polls the mouse every 0.05 seconds, twenty times a second.
    var timer = new UITimer { Interval = 0.05 };
    timer.Elapsed += (s, e) =>
    {
        var buttons = Mouse.Buttons;
        if (waitingForRelease)
        {
            if (buttons == MouseButtons.None)
                waitingForRelease = false;
            return;
        }
        if (buttons == MouseButtons.None)
            return;

        var pos = Mouse.Position;
        var loc = this.Location;
        var sz = this.ClientSize;
        // The rectangle is built from the window's screen location and client size. Any button
        // held down outside it closes the menu.
        var windowRect = new RectangleF(loc.X, loc.Y, sz.Width, sz.Height);

        if (!windowRect.Contains(pos))
        {
            timer.Stop();
            this.Close();
        }
    };
    // Stops the timer on every close, including closes triggered by choosing an item.
    Closed += (s, e) => timer.Stop();
    timer.Start();
}
    }

    /// <summary>
    /// Static registry holding the one active context menu.
    /// </summary>
    internal static class ContextMenuCoordinator
{
    private static Form? _active;

    public static void Register(Form menu)
    {
        // Closes the previous menu unless it is the same form or already disposed.
        if (_active != null && _active != menu && !_active.IsDisposed)
            _active.Close();

        _active = menu;
    }

    public static void Unregister(Form menu)
    {
        // Clears the entry only if the closing menu is still the active one. When B replaces A,
        // A's later Unregister leaves B registered.
        if (_active == menu)
            _active = null;
    }
}
}
