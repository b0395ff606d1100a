/*
 * Shows a borderless, always-on-top popup that lists plug-in entries, each drawn on one Drawable
 * as a name with an optional component count, and reports a clicked entry through PluginSelected.
 * SetPlugins must run before display so the window and scroll viewport are sized from the list.
 * Painting, hit-testing and the scrollbar all read the shared _items, _scrollOffset,
 * _viewportHeight and _selectedIndex. A 50 ms UITimer started on Shown watches global mouse state
 * and calls Dismiss on a new press outside the window, as LostFocus also does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.Views;

public class GhPluginPopupWindow : Form
{
    private const int PopupWidth = 250;
    private const int ItemHeight = 44;
    private const int MaxVisibleItems = 5;
    private const int MenuPadding = 8;
    private const int TextIndent = 8;
    private const int MenuBorderRadius = 10;
    private const int ItemBorderRadius = 6;
    private const int LabelDescGap = 0;
    private const int ScrollbarWidth = 3;

    /// <summary>
    /// One row's data. Name is drawn and also passed to PluginSelected; a ComponentCount of zero or
    /// less draws no second line.
    /// </summary>
    public sealed class GhPluginItem
    {
        public string Name { get; set; } = string.Empty;
        public int ComponentCount { get; set; }
    }

    private List<GhPluginItem> _items = new();
    /// <summary>
    /// Index of the highlighted row, set by hover and by click. -1 means none, which is also the
    /// result when the cursor is outside every row.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// Pixels scrolled from the top of the list. The wheel handler keeps it between 0 and
    /// MaxScrollOffset, and SetPlugins resets it.
    /// </summary>
    private int _scrollOffset = 0;
    private int _viewportHeight = 0;
    private Drawable _content = null!;
    private UITimer? _outsideClickMonitor;
    /// <summary>
    /// True from each start of the monitor until a poll sees no button held, so the press that
    /// opened the popup is ignored.
    /// </summary>
    private bool _outsideClickWaitingForRelease;

    public event EventHandler<string>? PluginSelected;
    public event EventHandler? Dismissed;

    public GhPluginPopupWindow()
    {
        InitializeWindow();
        BuildContent();
    }

    private void InitializeWindow()
    {
        WindowStyle = WindowStyle.None;
        // Ensure any GPU/WebView surface under the popup (matches Agent Chat plug-in dropdown).
        BackgroundColor = Colors.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        Padding = Padding.Empty;
        Shown += (s, e) =>
        {
            Application.Instance.AsyncInvoke(() =>
            {
                if (Rhino.Runtime.HostUtils.RunningOnOSX)
                    MacWindowHelper.ConfigureTransparentNSWindow(this);
            });
        };
        MinimumSize = new Size(PopupWidth, 0);
        ClientSize = new Size(PopupWidth, 0);

        // Don't allow keyboard focus — the popup must not steal focus from the chat input
        CanFocus = false;

        // Restarts the monitor on every Shown, which re-arms the wait-for-release phase each time
        // the popup appears.
        Shown += (s, e) => StartOutsideClickMonitor();

        LostFocus += (s, e) =>
        {
            Dismiss();
        };

        // LostFocus can miss a second click while this window holds NSWindowLevel.floating (above InvisibleWindow's popup mainmenu level).
        Closed += (_, _) => StopOutsideClickMonitor();
        // Because Dismiss raises this event, every Dismiss also stops polling, even though the
        // form itself stays open.
        Dismissed += (_, _) => StopOutsideClickMonitor();
    }

    /// <summary>
    /// Polls the global cursor while the popup is visible. Eto's <see cref="Mouse.Buttons"/> updates via native notifications
    /// that can stall for the app window; a short timer and a two-phase "release then a new press outside our bounds" rule
    /// makes dismissal reliable for the second click and for clicks on other Rhino panels (e.g. Agent Chat).
    /// </summary>
    private void StartOutsideClickMonitor()
    {
        _outsideClickMonitor ??= new UITimer { Interval = 0.05 };
        // Removing the handler before adding it keeps exactly one handler attached when Shown
        // fires again on the reused timer.
        _outsideClickMonitor.Elapsed -= OnOutsideClickMonitorElapsed;
        _outsideClickMonitor.Elapsed += OnOutsideClickMonitorElapsed;
        // First press may be the click that opened the popup; do not dismiss until after at least one idle poll.
        _outsideClickWaitingForRelease = true;
        _outsideClickMonitor.Start();
    }

    private void StopOutsideClickMonitor()
    {
        _outsideClickMonitor?.Stop();
    }

    private void OnOutsideClickMonitorElapsed(object? sender, EventArgs e)
    {
        // A hidden or disposed popup stops its own timer, so polling does not outlive the visible
        // window.
        if (IsDisposed || !Visible)
        {
            StopOutsideClickMonitor();
            return;
        }
        var buttons = Mouse.Buttons;
        if (_outsideClickWaitingForRelease)
        {
            if (buttons == MouseButtons.None)
                _outsideClickWaitingForRelease = false;
            return;
        }
        if (buttons == MouseButtons.None)
            return;
        var screen = Mouse.Position;
        var loc = Location;
        var size = ClientSize;
        // The window's screen bounds come from Location and ClientSize. A press inside them, such
        // as on a row, leaves the popup open.
        var rect = new RectangleF(loc.X, loc.Y, size.Width, size.Height);
        if (!rect.Contains(screen))
            Dismiss();
    }

    private void BuildContent()
    {
        _content = new Drawable
        {
            CanFocus = false,
            Size = new Size(PopupWidth, 0),
        };
        _content.Paint += OnContentPaint;
        _content.MouseMove += OnContentMouseMove;
        _content.MouseDown += OnContentMouseDown;
        _content.MouseWheel += OnContentMouseWheel;
        Content = _content;
    }

    /// <summary>
    /// Replaces the list and resizes the window to fit at most five rows plus top and bottom
    /// padding; a null argument counts as an empty list. Selection and scroll are reset so old
    /// indices can't point past the new list.
    /// </summary>
    public void SetPlugins(IEnumerable<GhPluginItem>? plugins)
    {
        _items = plugins?.ToList() ?? new List<GhPluginItem>();
        _selectedIndex = -1;
        _scrollOffset = 0;
        // An empty list still reserves one row for the info message. 0 items give a 44 px viewport
        // and a 60 px window, 3 items give 132 and 148, and 9 items are capped at 5 rows, giving
        // 220 and 236.
        var rows = Math.Max(1, _items.Count);
        var visibleRows = Math.Min(rows, MaxVisibleItems);
        _viewportHeight = visibleRows * ItemHeight;
        var totalHeight = _viewportHeight + MenuPadding * 2;
        ClientSize = new Size(PopupWidth, totalHeight);
        _content.Size = new Size(PopupWidth, totalHeight);
        _content.Invalidate();
    }

    public bool HasPlugins => _items.Count > 0;

    /// <summary>
    /// Raises Dismissed only; it neither hides nor closes the form.
    /// </summary>
    public void Dismiss()
    {
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    private int MaxScrollOffset
    {
        get
        {
            // The scroll range is the height of all rows minus the viewport: 7 items give 308 -
            // 220 = 88. Five or fewer rows give 0, which disables wheel scrolling and the
            // scrollbar.
            var totalContentHeight = _items.Count * ItemHeight;
            return Math.Max(0, totalContentHeight - _viewportHeight);
        }
    }

    private void OnContentMouseWheel(object? sender, MouseEventArgs e)
    {
        if (MaxScrollOffset <= 0)
            return;
        // One wheel unit moves one row, and a negative Height scrolls toward later rows: Height -1
        // gives +44. A fraction that truncates to 0, such as 0.01, still moves a whole row in the
        // direction of its sign.
        var delta = (int)(-e.Delta.Height * ItemHeight);
        if (delta == 0)
            delta = e.Delta.Height > 0 ? -ItemHeight : ItemHeight;
        var newOffset = _scrollOffset + delta;
        newOffset = Math.Max(0, Math.Min(newOffset, MaxScrollOffset));
        if (newOffset != _scrollOffset)
        {
            _scrollOffset = newOffset;
            _content.Invalidate();
        }
        e.Handled = true;
    }

    private void OnContentPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var rect = new RectangleF(0, 0, PopupWidth, _content.Height);

        using (var menuPath = GraphicsPathHelper.CreateRoundedRect(rect, MenuBorderRadius))
        {
            g.FillPath(MelratiaTheme.MelratiaAccentLinesColor, menuPath);
        }

        // With no items the popup shows a single hint line, centred in the first row's space, and
        // draws neither rows nor a scrollbar.
        if (_items.Count == 0)
        {
            var infoFont = MelratiaTheme.GetFontRegular(12);
            const string info = "No plug-ins installed — open Grasshopper";
            var infoSize = g.MeasureString(infoFont, info);
            const int x = 16;
            var y = MenuPadding + (ItemHeight - infoSize.Height) / 2f;
            g.DrawText(infoFont, MelratiaTheme.MelratiaFontMediumColor, x, y, info);
            return;
        }

        var fontName = MelratiaTheme.GetFontRegular(12);
        var fontDesc = MelratiaTheme.GetFontRegular(10);
        var x2 = MenuPadding + TextIndent;
        var baseYStart = MenuPadding;

        g.SetClip(new RectangleF(MenuPadding, MenuPadding, PopupWidth - 2 * MenuPadding, _viewportHeight));

        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            // Row tops move up by the scroll offset. Rows lying wholly above or below the viewport
            // are skipped before any measuring.
            var baseY = baseYStart + i * ItemHeight - _scrollOffset;
            if (baseY + ItemHeight < MenuPadding || baseY > MenuPadding + _viewportHeight)
                continue;
            var isSelected = i == _selectedIndex;

            var itemRect = new RectangleF(MenuPadding, baseY, PopupWidth - 2 * MenuPadding,
                ItemHeight);

            if (isSelected)
            {
                using (var itemPath = GraphicsPathHelper.CreateRoundedRect(itemRect, ItemBorderRadius))
                {
                    g.FillPath(MelratiaTheme.MelratiaAccentAreaColor, itemPath);
                }
            }

            var pluginName = item.Name;
            // A count of 1 gives "1 component" and a count of 3 gives "3 components".
            var componentsLabel = item.ComponentCount > 0
                ? $"{item.ComponentCount} component{(item.ComponentCount == 1 ? "" : "s")}"
                : string.Empty;

            var nameSize = g.MeasureString(fontName, pluginName);
            var hasDescription = !string.IsNullOrEmpty(componentsLabel);
            var descSize = hasDescription ? g.MeasureString(fontDesc, componentsLabel) : SizeF.Empty;
            var totalTextHeight = nameSize.Height + (hasDescription ? LabelDescGap + descSize.Height : 0);
            // The name, with the count below it when present, is centred as a block in the row
            // height; without a count the name alone is centred.
            var nameY = baseY + (ItemHeight - totalTextHeight) / 2;

            g.DrawText(fontName, MelratiaTheme.MelratiaFontDarkColor, x2, nameY, pluginName);
            if (hasDescription)
            {
                g.DrawText(fontDesc, MelratiaTheme.MelratiaFontMediumColor, x2, nameY + nameSize.Height + LabelDescGap, componentsLabel);
            }
        }
        g.ResetClip();

        DrawScrollbar(g);
    }

    private void DrawScrollbar(Graphics g)
    {
        var maxOffset = MaxScrollOffset;
        if (maxOffset <= 0)
            return;
        var totalContentHeight = _items.Count * ItemHeight;
        const int barTop = MenuPadding;
        var barHeight = _viewportHeight;
        // The thumb's length is the visible share of the track, with a minimum of 20 px: 7 items
        // give 220 / 308 × 220 ≈ 157.
        var thumbHeight = Math.Max(20, (int)((float)_viewportHeight / totalContentHeight * barHeight));
        // This starts from barTop, which equals MenuPadding, the same top used for the viewport. For
        // example, offset 66 of 132 with a 220 bar and 137 thumb gives 8 + 41 = 49.
        var thumbY = barTop + (int)((float)_scrollOffset / maxOffset * (barHeight - thumbHeight));
        var thumbX = PopupWidth - MenuPadding - ScrollbarWidth;
        var thumbRect = new RectangleF(thumbX, thumbY, ScrollbarWidth, thumbHeight);
        using (var path = GraphicsPathHelper.CreateRoundedRect(thumbRect, ScrollbarWidth / 2f))
        {
            g.FillPath(MelratiaTheme.MelratiaFontMediumColor, path);
        }
    }

    /// <summary>
    /// Maps a y within the Drawable to a row, or returns -1 outside the viewport or past the last
    /// row. With y = 100 and offset 44, (100 - 8 + 44) / 44 = 3.09, so row 3.
    /// </summary>
    private int IndexAt(float y)
    {
        if (_items.Count == 0)
            return -1;
        const int baseY = MenuPadding;
        if (y < baseY || y > baseY + _viewportHeight)
            return -1;
        var index = (int)((y - baseY + _scrollOffset) / ItemHeight);
        return (index < 0 || index >= _items.Count) ? -1 : index;
    }

    /// <summary>
    /// A click highlights the row and reports its Name. This handler neither dismisses nor closes
    /// the popup.
    /// </summary>
    private void OnContentMouseDown(object? sender, MouseEventArgs e)
    {
        var index = IndexAt(e.Location.Y);
        if (index < 0)
            return;
        _selectedIndex = index;
        _content.Invalidate();
        PluginSelected?.Invoke(this, _items[index].Name);
    }

    private void OnContentMouseMove(object? sender, MouseEventArgs e)
    {
        // Hover highlighting. Leaving the rows sets -1, and a repaint is requested only when the
        // index changes.
        var index = IndexAt(e.Location.Y);
        if (index != _selectedIndex)
        {
            _selectedIndex = index;
            _content.Invalidate();
        }
    }
}
