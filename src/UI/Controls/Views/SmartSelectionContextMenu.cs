/*
 * Shows a borderless, always-on-top menu with three fixed selection choices, each a name over a
 * description, and reports the chosen name through SelectionTypeChosen before closing. Size,
 * painting and hit-testing all come from the same three-element arrays, so the window is 8 + 3 ×
 * 44 + 8 = 148 px tall and 250 wide, and any size change is undone. ShowAbove registers the menu
 * with ContextMenuCoordinator, places its bottom edge at the given point and shows it; closing
 * unregisters it and disposes the drawn content. On macOS a 50 ms timer closes the menu on a new
 * press outside it; elsewhere, losing focus closes it.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.Views;

public class SmartSelectionContextMenu : Form
{
    private const int MenuWidth = 250;
    private const int MenuItemHeight = 44;
    private const int MenuPadding = 8;
    private const int LabelDescGap = 0;
    private const int TextIndent = 8;
    private const int MenuBorderRadius = 10;
    private const int ItemBorderRadius = 6;

    private Drawable _content = null!;
    private int _selectedIndex = -1;

    public event EventHandler<string>? SelectionTypeChosen;

    public SmartSelectionContextMenu()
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
        Padding = Eto.Drawing.Padding.Empty;
        Shown += (s, e) =>
        {
            Application.Instance.AsyncInvoke(() =>
            {
                MacWindowHelper.ConfigureTransparentNSWindow(this);
            });
        };

        // The platform check happens once, at construction, so each instance gets either the
        // polling monitor or the LostFocus close, never both.
        if (Rhino.Runtime.HostUtils.RunningOnOSX)
            StartOutsideClickMonitor();
        else
            LostFocus += (s, e) => Close();

        var menuHeight = CalculateMenuHeight();
        ClientSize = new Size(MenuWidth, menuHeight);
        MinimumSize = new Size(MenuWidth, menuHeight);
        SizeChanged += OnSizeChangedPreventResize;
    }

    private static int CalculateMenuHeight()
    {
        var menuItems = GetMenuItems();
        return MenuPadding * 2 + menuItems.Length * MenuItemHeight;
    }

    private void BuildMenuContent()
    {
        _content = new Drawable();
        _content.CanFocus = false;
        _content.Size = new Size(MenuWidth, CalculateMenuHeight());
        _content.Paint += OnContentPaint;
        _content.MouseMove += OnContentMouseMove;
        _content.MouseDown += OnContentMouseDown;
        Content = _content;
    }

    private void OnSizeChangedPreventResize(object? sender, EventArgs e)
    {
        var menuHeight = CalculateMenuHeight();
        if (ClientSize.Width != MenuWidth || ClientSize.Height != menuHeight)
            ClientSize = new Size(MenuWidth, menuHeight);
    }

    /// <summary>
    /// The item names double as the values sent to SelectionTypeChosen. GetMenuDescriptions is read
    /// with the same index, so both arrays must keep the same length and order.
    /// </summary>
    private static string[] GetMenuItems()
    {
        return new[] { "all-identical", "same-layer", "same-material" };
    }

    private static string[] GetMenuDescriptions()
    {
        return new[]
        {
            "objects identical to selected",
            "objects in the same layer as selected",
            "objects with same material to selected"
        };
    }

    private void OnContentPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        
        var rect = new RectangleF(0, 0, MenuWidth, CalculateMenuHeight());
        using var menuPath = GraphicsPathHelper.CreateRoundedRect(rect, MenuBorderRadius);
        g.FillPath(MelratiaTheme.MelratiaAccentLinesColor, menuPath);

        var menuItems = GetMenuItems();
        var menuDescriptions = GetMenuDescriptions();
        var font = MelratiaTheme.GetFontRegular(12);
        var descFont = MelratiaTheme.GetFontRegular(10);
        
        var x = MenuPadding + TextIndent;
        var baseY = MenuPadding;

        for (var i = 0; i < menuItems.Length; i++)
        {
            var isSelected = i == _selectedIndex;
            var itemRect = new RectangleF(MenuPadding, baseY,
                MenuWidth - 2 * MenuPadding, MenuItemHeight);
            
            if (isSelected)
            {
                using var itemPath = GraphicsPathHelper.CreateRoundedRect(itemRect, ItemBorderRadius);
                g.FillPath(MelratiaTheme.MelratiaAccentAreaColor, itemPath);
            }

            // Measure accurate text widths
            var nameSize = TextRenderingHelper.MeasureText(g, font, menuItems[i]);
            var descSize = TextRenderingHelper.MeasureText(g, descFont, menuDescriptions[i]);

            var totalTextHeight = nameSize.Height + LabelDescGap + descSize.Height;
            // The name and description are centred together in each 44 px row; baseY then advances
            // one row per item.
            var nameY = baseY + (MenuItemHeight - totalTextHeight) / 2;

            g.DrawText(font, MelratiaTheme.MelratiaFontDarkColor, x, nameY, menuItems[i]);
            g.DrawText(descFont, MelratiaTheme.MelratiaFontMediumColor, x, nameY + nameSize.Height + LabelDescGap, menuDescriptions[i]);
            
            baseY += MenuItemHeight;
        }
    }

    private void OnContentMouseMove(object? sender, MouseEventArgs e)
    {
        var menuItems = GetMenuItems();
        // y is measured from the first row's top: a cursor at 60 px gives 52, which falls in row
        // 1, [44, 88). Inside the top padding y is negative and matches no row, so the highlight
        // clears to -1.
        var y = e.Location.Y - MenuPadding;
        var currentY = 0f;

        for (var i = 0; i < menuItems.Length; i++)
        {
            if (y >= currentY && y < currentY + MenuItemHeight)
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

        if (_selectedIndex != -1)
        {
            _selectedIndex = -1;
            _content.Invalidate();
        }
    }

    /// <summary>
    /// Uses the same row test as hover. A press in the padding does nothing; a press on a row sets
    /// the highlight, raises the event with that row's name and closes the menu.
    /// </summary>
    private void OnContentMouseDown(object? sender, MouseEventArgs e)
    {
        var menuItems = GetMenuItems();
        var y = e.Location.Y - MenuPadding;
        var currentY = 0f;

        for (var i = 0; i < menuItems.Length; i++)
        {
            if (y >= currentY && y < currentY + MenuItemHeight)
            {
                _selectedIndex = i;
                _content.Invalidate();
                SelectionTypeChosen?.Invoke(this, menuItems[i]);
                Close();
                return;
            }
            currentY += MenuItemHeight;
        }
    }

    /// <summary>
    /// Y is shifted up by the menu height so that the menu's bottom edge sits at screenLocation: a
    /// point at y 900 gives a top of 752.
    /// </summary>
    public void ShowAbove(Point screenLocation)
    {
        ContextMenuCoordinator.Register(this);

        var menuHeight = CalculateMenuHeight();
        var x = screenLocation.X;
        var y = screenLocation.Y - menuHeight;

        Location = new Point(x, y);
        Show();

        Closed += (s, e) => ContextMenuCoordinator.Unregister(this);
    }

    private void StartOutsideClickMonitor()
    {
        // This state is local to each menu. The first polls only wait for all buttons to be up, so
        // the press that opened the menu is not taken as an outside click.
        var waitingForRelease = true;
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
            var screen = Mouse.Position;
            var loc = Location;
            var size = ClientSize;
            var rect = new RectangleF(loc.X, loc.Y, size.Width, size.Height);
            // A press outside the window's screen bounds stops the timer and closes the menu.
            // Closed stops the timer as well, for any other way of closing.
            if (!rect.Contains(screen))
            {
                timer.Stop();
                Close();
            }
        };
        Closed += (s, e) => timer.Stop();
        timer.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Releases the Drawable after the base close handling, so a closed menu is left without
        // its content.
        Content?.Dispose();
    }
}
