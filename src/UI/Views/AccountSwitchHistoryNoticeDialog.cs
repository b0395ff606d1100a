/*
 * Shows a one-time notice in a floating dialog and lets the caller await its dismissal. ShowAsync
 * queues construction on the UI thread and hands back a task. The constructor wires the Shown and
 * Closed handlers before building a fixed-size content panel, a drag strip and a close button.
 * Every way of closing the dialog runs the same Closed handler. That handler persists the "don't
 * show again" choice only if the box is ticked at that moment, then completes the task.
 */
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Config;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;

namespace CyreTra.UI.Views;

/// <summary>
/// Floating-dialog notice explaining that conversations are now scoped to the
/// acting account, so existing conversation history won't show up under a
/// different account/org — this is intended behaviour, not a bug.
/// </summary>
public class AccountSwitchHistoryNoticeDialog : BaseFloatingDialog
{
    /// <summary>
    /// Pixel sizes shared by the content panel and the top-right close button and drag strip.
    /// </summary>
    private const int LogoSize = 60;
    private const int ButtonWidth = 300;
    private const int ButtonHeight = 44;
    private const int CloseButtonSize = 15;
    private const int DragAreaHeight = 40;

    /// <summary>
    /// Completed only from the Closed handler, so the task returned by ShowAsync finishes after any
    /// settings have been saved.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs;
    /// <summary>
    /// Tracks the checkbox as it changes; it is read once, when the dialog closes.
    /// </summary>
    private bool _dontShowAgain;

    protected override int DialogWidth => 455;
    protected override int DialogHeight => 480;
    protected override int BorderRadius => 8;

    /// <summary>
    /// Shows the notice and returns a task that completes when the user dismisses it.
    /// </summary>
    public static Task ShowAsync()
    {
        var tcs = new TaskCompletionSource<bool>();
        // AsyncInvoke queues construction on the UI thread, so ShowAsync returns at once from any
        // thread and the returned task completes only later, on close.
        Application.Instance.AsyncInvoke(() =>
        {
            var view = new AccountSwitchHistoryNoticeDialog(tcs);
            view.Show();
        });
        return tcs.Task;
    }

    private AccountSwitchHistoryNoticeDialog(TaskCompletionSource<bool> tcs)
    {
        _tcs = tcs;
        Title = "Melratia";

        Shown += (s, e) => CenterOnScreen();
        // The Done button and the close button both only call Close, so this handler is the single
        // place where the outcome is handled.
        Closed += (s, e) =>
        {
            if (_dontShowAgain)
            {
                // If the app instance or its settings are unavailable, the choice is silently not
                // persisted, but the task below still completes.
                var settings = CyreTra.Instance?.AppSettings;
                if (settings != null)
                {
                    settings.HasShownAccountSwitchHistoryNotice = true;
                    settings.Save();
                }
            }
            // TrySetResult does not throw if the result was already set; the value is always true,
            // and callers see it only as a plain Task.
            _tcs.TrySetResult(true);
        };

        // Runs after the handlers are attached; the layout reads ClientSize for the close-button
        // position.
        BuildLayout();
    }

    private void BuildLayout()
    {
        // The content fills the dialog from the origin; the drag strip and close button are added
        // afterwards over its top edge.
        _layout.Add(CreateContent(), new Point(0, 0));
        AddDraggableAreaAndCloseButton();
    }

    private Panel CreateContent()
    {
        var logoImage = ImageHelper.LoadSvgImage(
            "Melratia.Assets.Images.Branding.MelratiaLogo.svg",
            LogoSize, LogoSize);

        var logoImageView = new ImageView
        {
            Image = logoImage,
            Size = new Size(LogoSize, LogoSize)
        };

        var headerLabel = new Label
        {
            Text = "Separate chats per account",
            Font = MelratiaTheme.GetFontMedium(24),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center
        };

        var doneButton = new SubmitButton
        {
            Text = "Done",
            Size = new Size(ButtonWidth, ButtonHeight),
            Font = MelratiaTheme.GetFontMedium(14),
            Enabled = true,
            NormalColor = MelratiaTheme.MelratiaGreenColor,
            HoverColor = MelratiaTheme.MelratiaGreenDimColor,
            PressedColor = MelratiaTheme.MelratiaGreenDarkColor
        };
        doneButton.Click += (s, e) => Close();

        // "Don't show this again" checkbox + label.
        var dontShowCheckBox = new CheckBox
        {
            Checked = false,
            ThreeState = false,
            Size = new Size(12, 12)
        };
        // Checked is a nullable bool; ?? false treats an indeterminate state as unchecked, so
        // nothing is persisted in that case.
        dontShowCheckBox.CheckedChanged += (s, e) => _dontShowAgain = dontShowCheckBox.Checked ?? false;

        var dontShowLabel = new Label
        {
            Text = "Don't show this again",
            Font = MelratiaTheme.GetFontRegular(12),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };

        var dontShowChecker = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Items =
            {
                dontShowCheckBox,
                dontShowLabel
            }
        };

        var descriptionLabel = new Label
        {
            Text = "If you use Melratia with both an individual and a team plan, each acting account now keeps its own conversation for a given file. Switching accounts won't show the other account's chat history.",
            Font = MelratiaTheme.GetFontRegular(10),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center,
            Wrap = WrapMode.Word,
            Width = ButtonWidth
        };

        var helpLabel = new Label
        {
            Text = "Need help? Email support@app.example",
            Font = MelratiaTheme.GetFontRegular(10),
            TextColor = MelratiaTheme.MelratiaFontMediumColor,
            TextAlignment = TextAlignment.Center
        };

        var layout = new DynamicLayout
        {
            Padding = new Padding(24, 24, 24, 16),
            Spacing = new Size(0, 0)
        };

        // Empty panels of fixed height act as spacers, while each Add(null) inserts an empty row
        // that takes up leftover vertical space between the groups.
        layout.Add(new Panel { Height = 48 });
        layout.AddCentered(logoImageView);
        layout.Add(new Panel { Height = 32 });
        layout.AddCentered(headerLabel);
        layout.Add(null);
        layout.AddCentered(doneButton);
        layout.Add(new Panel { Height = 12 });
        layout.AddCentered(dontShowChecker);
        layout.Add(null);
        layout.AddCentered(descriptionLabel);
        layout.Add(null);
        layout.AddCentered(helpLabel);
        layout.Add(new Panel { Height = 12 });

        // The wrapper is sized to the dialog's own width and height (455 by 480) so the layout's
        // padding and stretching rows are measured against the whole dialog.
        return new Panel
        {
            Size = new Size(DialogWidth, DialogHeight),
            Content = layout
        };
    }

    private void AddDraggableAreaAndCloseButton()
    {
        // The button sits 16 pixels in from the top-right corner; for a client width of 455 this
        // gives x = 455 - 15 - 16 = 424.
        var buttonX = ClientSize.Width - CloseButtonSize - 16;
        var buttonY = 16;

        // The drag strip ends 16 pixels before the close button (408 wide in the example above),
        // so clicks on the button are not taken as drags.
        var dragAreaWidth = buttonX - 16;
        var dragArea = new Drawable
        {
            Size = new Size(dragAreaWidth, DragAreaHeight),
            BackgroundColor = Colors.Transparent
        };

        DraggableWindowHelper.EnableDragging(this, dragArea);
        _layout.Add(dragArea, new Point(0, 0));

        // The same image is passed for both states, so the button's look does not change between
        // them.
        var closeButton = new ImageBasedButton(
            "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
            "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
            CloseButtonSize);

        closeButton.Clicked += (s, e) => Close();

        _layout.Add(closeButton, new Point(buttonX, buttonY));
    }
}
