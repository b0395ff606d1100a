/*
 * Shows a fixed 90 × 28 borderless, always-on-top label that draws its text centred on a rounded
 * background; the text defaults to "Stop task".
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.Views;

public class StopTaskTooltip : Form
{
    public const int TooltipWidth = 90;
    public const int TooltipHeight = 28;

    private string _text = "Stop task";
    private Drawable _content = null!;

    public StopTaskTooltip()
    {
        InitializeWindow();
        BuildContent();
    }

    /// <summary>
    /// Null becomes an empty string. A repaint is requested only when the text actually changes.
    /// </summary>
    public void SetText(string? text)
    {
        var t = text ?? string.Empty;
        if (_text == t)
            return;
        _text = t;
        _content?.Invalidate();
    }

    private void InitializeWindow()
    {
        WindowStyle = WindowStyle.None;
        Topmost = true;
        ShowInTaskbar = false;
        BackgroundColor = Colors.Transparent;
        Padding = Padding.Empty;

        // The native window setup runs via AsyncInvoke after Shown, on every platform.
        Shown += (s, e) =>
        {
            Application.Instance.AsyncInvoke(() =>
            {
                MacWindowHelper.ConfigureTransparentNSWindow(this);
            });
        };

        ClientSize = new Size(TooltipWidth, TooltipHeight);
        MinimumSize = new Size(TooltipWidth, TooltipHeight);
        // Any resize is set back to the fixed size, since painting draws with these constants
        // rather than the current size.
        SizeChanged += OnSizeChangedPreventResize;
    }

    private void BuildContent()
    {
        _content = new Drawable { CanFocus = false, Size = new Size(TooltipWidth, TooltipHeight) };
        _content.Paint += OnContentPaint;
        Content = _content;
    }

    private void OnContentPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;

        var rect = new RectangleF(0, 0, TooltipWidth, TooltipHeight);
        // The corner radius of 6 applies to the full client rectangle, so the transparent window
        // background shows only at the corners.
        using (var path = GraphicsPathHelper.CreateRoundedRect(rect, 6))
        {
            g.FillPath(MelratiaTheme.MelratiaTooltipPopupColor, path);
        }

        var font = MelratiaTheme.GetFontMedium(10);
        var text = _text;
        var size = font.MeasureString(text);
        // The text is centred in the fixed box: a string 50 px wide and 14 px tall lands at x 20
        // and y 7.
        var x = (TooltipWidth - size.Width) / 2f;
        var y = (TooltipHeight - size.Height) / 2f;
        g.DrawText(font, MelratiaTheme.MelratiaWhiteColor, x, y, text);
    }

    private void OnSizeChangedPreventResize(object? sender, EventArgs e)
    {
        if (ClientSize.Width != TooltipWidth || ClientSize.Height != TooltipHeight)
            ClientSize = new Size(TooltipWidth, TooltipHeight);
    }
}
