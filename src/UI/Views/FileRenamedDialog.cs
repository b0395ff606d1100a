/*
 * Shows a floating notice that a file's history now continues at a new path, and returns a Task
 * that completes when the notice is dismissed. ShowAsync creates a TaskCompletionSource, passes it
 * to the private constructor, shows the window and returns the task without waiting. The Continue
 * button, the close button and the Closed event all call TrySetResult(true). Whichever happens
 * first completes the task, and the later calls have no effect. The content is a vertical stack of
 * logo, text, shortened path and button, with a drag strip and close button placed over its top.
 */
using System;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;

namespace CyreTra.UI.Views;

/// <summary>
/// Shows a bold notification that the current Rhino file has been renamed or moved,
/// and the history will continue on a different file path.
/// </summary>
public class FileRenamedDialog : BaseFloatingDialog
{
    // ── Dialog dimensions ──────────────────────────────────────────────────

    protected override int DialogWidth => 455;
    protected override int DialogHeight => 480;
    protected override int BorderRadius => 8;

    // ── Layout constants ───────────────────────────────────────────────────

    private const int LogoSize = 60;
    private const int ButtonWidth = 300;
    private const int ButtonHeight = 44;

    // Close button
    private const int CloseButtonSize = 15;
    private const int DragAreaHeight = 40;

    /// <summary>
    /// Character limit for the path label, enforced by TruncatePath.
    /// </summary>
    private const int MaxPathDisplayLength = 45;

    // ── Internal state ─────────────────────────────────────────────────────

    private readonly TaskCompletionSource<bool> _tcs;

    private FileRenamedDialog(TaskCompletionSource<bool> tcs, string newFilePath)
    {
        _tcs = tcs;

        Title = "Melratia";
        Shown += (s, e) => CenterOnScreen();
        // Covers closing by any route other than the two buttons. TrySetResult makes the repeat
        // call after Continue or close harmless.
        Closed += (s, e) => _tcs.TrySetResult(true);

        BuildLayout(newFilePath);
    }

    /// <summary>
    /// Shows the dialog and returns a Task that completes when the user dismisses it.
    /// </summary>
    public static Task ShowAsync(string newFilePath)
    {
        // Created without options, so continuations awaiting the task can run synchronously inside
        // TrySetResult on the UI thread.
        var tcs = new TaskCompletionSource<bool>();
        var dialog = new FileRenamedDialog(tcs, newFilePath);
        dialog.Show();
        // The task only ever completes with true. Nothing here faults or cancels it.
        return tcs.Task;
    }

    // ── Layout ─────────────────────────────────────────────────────────────

    private void BuildLayout(string newFilePath)
    {
        var contentArea = CreateContent(newFilePath);
        _layout.Add(contentArea, Point.Empty);

        // Added after the content so the drag strip and close button sit over its top edge.
        AddDraggableAreaAndCloseButton();
    }

    private Panel CreateContent(string newFilePath)
    {
        // Logo
        var logoImage = new ImageView
        {
            Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Branding.MelratiaLogo.svg", LogoSize, LogoSize),
            Size = new Size(LogoSize, LogoSize)
        };

        var titleLabel = new Label
        {
            Text = "This file has been renamed/moved",
            Font = MelratiaTheme.GetFontMedium(24, true),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center,
        };

        var subtitleLabel = new Label
        {
            Text = "Melratia history will be continued on",
            Font = MelratiaTheme.GetFontRegular(14, true),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center,
        };

        var pathLabel = new Label
        {
            Text = TruncatePath(newFilePath, MaxPathDisplayLength),
            Font = MelratiaTheme.GetFontMedium(14, true),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center,
        };

        // Continue button (single)
        var continueButton = new SubmitButton
        {
            Text = "Continue",
            Size = new Size(ButtonWidth, ButtonHeight),
            Font = MelratiaTheme.GetFontMedium(14, true),
            Enabled = true,
            NormalColor = MelratiaTheme.MelratiaGreenColor,
            HoverColor = MelratiaTheme.MelratiaGreenDimColor,
            PressedColor = MelratiaTheme.MelratiaGreenDarkColor,
        };
        continueButton.Click += (s, e) =>
        {
            _tcs.TrySetResult(true);
            Close();
        };

        var warningLabel = new Label
        {
            Text = "Existing history can only be kept in one file.",
            Font = MelratiaTheme.GetFontRegular(10, true),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center,
            Wrap = WrapMode.Word,
            Width = ButtonWidth,
        };

        var supportLabel = new Label
        {
            Text = "Need help? Email support@vendor.example",
            Font = MelratiaTheme.GetFontRegular(10, true),
            TextColor = MelratiaTheme.MelratiaFontMediumColor,
            TextAlignment = TextAlignment.Center,
        };

        // Compose vertically
        var layout = new DynamicLayout
        {
            Padding = new Padding(24, 24, 24, 16),
            Spacing = new Size(0, 0)
        };

        layout.Add(new Panel { Height = 48 });  // top spacer so logo clears title bar / close button
        layout.AddCentered(logoImage);
        layout.Add(new Panel { Height = 32 });
        layout.AddCentered(titleLabel);
        layout.Add(new Panel { Height = 12 });
        layout.AddCentered(subtitleLabel);
        layout.AddCentered(pathLabel);
        // Null rows in DynamicLayout are stretchable empty space that absorbs leftover height,
        // pushing the button and footer text apart.
        layout.Add(null);
        layout.AddCentered(continueButton);

        layout.Add(null);
        layout.AddCentered(warningLabel);
        layout.Add(null);
        layout.AddCentered(supportLabel);
        layout.Add(new Panel { Height = 12 });

        return new Panel
        {
            Size = new Size(DialogWidth, DialogHeight),
            Content = layout
        };
    }

    // ── Helpers ────────────────────────────────────────────────────────────

    private void AddDraggableAreaAndCloseButton()
    {
        // Uses the live client width. At 455 px this gives 455 - 15 - 16 = 424.
        int closeX = ClientSize.Width - CloseButtonSize - 16;
        int closeY = 16;

        // The strip ends 16 px before the close button, so clicks on the button aren't captured as
        // drags.
        var dragArea = new Drawable
        {
            Size = new Size(closeX - 16, DragAreaHeight),
            BackgroundColor = Colors.Transparent
        };
        DraggableWindowHelper.EnableDragging(this, dragArea);
        _layout.Add(dragArea, Point.Empty);

        var closeBtn = new ImageBasedButton(
            "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
            "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
            CloseButtonSize);
        closeBtn.Clicked += (s, e) =>
        {
            _tcs.TrySetResult(true);
            Close();
        };
        _layout.Add(closeBtn, new Point(closeX, closeY));
    }

    /// <summary>
    /// A null, empty or short path comes back unchanged. For example, a 59-character path ending in
    /// "\Plans\site-model.3dm" becomes ".../Plans/site-model.3dm" (24 chars). Falling through both
    /// shorter forms ends with the raw tail, which needs maxLength of at least 3.
    /// </summary>
    private static string TruncatePath(string path, int maxLength)
    {
        if (string.IsNullOrEmpty(path) || path.Length <= maxLength)
            return path;

        var normalized = path.Replace('\\', '/');
        var parts = normalized.Split('/');
        // A trailing separator leaves fileName empty, producing something like ".../Parent/".
        var fileName = parts[parts.Length - 1];

        if (parts.Length >= 2)
        {
            var candidate = $".../{parts[parts.Length - 2]}/{fileName}";
            if (candidate.Length <= maxLength)
                return candidate;
        }

        var fileOnly = $".../{fileName}";
        if (fileOnly.Length <= maxLength)
            return fileOnly;

        // Keeps the last maxLength - 3 characters of the original, un-normalized path, so the
        // result is exactly maxLength long (45 here).
        return "..." + path.Substring(path.Length - (maxLength - 3));
    }
}
