/*
 * Shows a notice dialog that changes its text and button action depending on whether a separate
 * desktop app is detected. ShowIfNeeded decides whether to show it and keeps at most one instance
 * open at a time, using a shared lock and static field. The constructor records the install state,
 * then wires centering and a Closed handler. That handler marks the notice as seen only in the
 * installed case. The action button either launches the app or opens a download page in the shell,
 * then closes the dialog.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Adapter;
using CyreTra.Core.Config;
using CyreTra.Core.Logging;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;

namespace CyreTra.UI.Views;

public class DesktopLaunchNoticeView : BaseFloatingDialog
{
    private const int LogoSize = 60;
    private const int ButtonWidth = 300;
    private const int ButtonHeight = 44;
    private const int CloseButtonSize = 15;
    private const int DragAreaHeight = 40;
    /// <summary>
    /// Opened through the shell when the app is not installed.
    /// </summary>
    private const string GetDesktopUrl = "https://app.example/account/get";

    /// <summary>
    /// Captured once at construction; text, button label, button action and persistence on close
    /// all branch on this value.
    /// </summary>
    private readonly bool _installed;

    /// <summary>
    /// Guards _currentInstance, which both ShowIfNeeded and each instance's Closed handler read and
    /// write.
    /// </summary>
    private static readonly object _instanceLock = new();
    private static DesktopLaunchNoticeView _currentInstance;

    protected override int DialogWidth => 450;
    protected override int DialogHeight => 520;
    protected override int BorderRadius => 8;

    public static void ShowIfNeeded()
    {
        // Without an install the check below is skipped, and the "seen" flag is never set in that
        // case, so the notice appears on every call until the app is detected.
        bool installed = DesktopInstallDetector.IsInstalled();
        if (installed)
        {
            var settings = CyreTra.Instance?.AppSettings;
            // A missing settings object also suppresses the notice in the installed case, because
            // there would be nowhere to record that it was shown.
            if (settings == null || settings.HasShownDesktopLaunchNotice)
            {
                return;
            }
        }

        lock (_instanceLock)
        {
            // A second call while a dialog is open only raises the existing one rather than
            // stacking duplicates.
            if (_currentInstance != null)
            {
                _currentInstance.BringToFront();
                return;
            }
            _currentInstance = new DesktopLaunchNoticeView(installed);
            // Clearing the field on close lets a later call create a new dialog; it takes the same
            // lock because close can race with another ShowIfNeeded.
            _currentInstance.Closed += (_, _) =>
            {
                lock (_instanceLock) { _currentInstance = null; }
            };
            _currentInstance.Show();
        }
    }

    internal DesktopLaunchNoticeView(bool installed)
    {
        _installed = installed;
        Title = "Melratia";
        Shown += (s, e) => CenterOnScreen();
        Closed += (s, e) =>
        {
            // Only the installed variant is recorded as seen, matching the skip condition in
            // ShowIfNeeded.
            if (_installed)
            {
                var settings = CyreTra.Instance?.AppSettings;
                if (settings != null)
                {
                    settings.HasShownDesktopLaunchNotice = true;
                    settings.Save();
                }
            }
        };
        BuildLayout();
    }

    private void BuildLayout()
    {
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
            Text = "Melratia is moving to Desktop 🖥️",
            Font = MelratiaTheme.GetFontMedium(24),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center
        };

        // Example: with the app installed, the header is followed by the "works through the
        // Desktop App" and "already there" lines; otherwise by the download and "will carry over"
        // lines.
        var line2Text = _installed
            ? "Melratia now works with Rhino through the Desktop App."
            : "To keep using Melratia, download the Desktop App.";
        var line3Text = _installed
            ? "Your work history and connected files are already there."
            : "All your work history will carry over.";

        var descriptionLine2Label = new Label
        {
            Text = line2Text,
            Font = MelratiaTheme.GetFontRegular(14),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center
        };

        var descriptionLine3Label = new Label
        {
            Text = line3Text,
            Font = MelratiaTheme.GetFontRegular(14),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center
        };

        var actionButton = new SubmitButton
        {
            Text = _installed ? "Open Melratia Desktop" : "Get Melratia Desktop",
            Size = new Size(ButtonWidth, ButtonHeight),
            Font = MelratiaTheme.GetFontMedium(14),
            Enabled = true,
            NormalColor = MelratiaTheme.MelratiaGreenColor,
            HoverColor = MelratiaTheme.MelratiaGreenDimColor,
            PressedColor = MelratiaTheme.MelratiaGreenDarkColor
        };
        // The dialog closes whether or not the launch or URL open succeeds; failures are only
        // logged.
        actionButton.Click += (s, e) =>
        {
            if (_installed)
            {
                // A false result means the launch did not happen; the dialog still closes, and
                // with an install present it is marked as seen.
                if (!DesktopInstallDetector.TryLaunch())
                {
                    Logger.Warning("[DesktopLaunchNoticeView] Could not launch Melratia Desktop.");
                }
            }
            else
            {
                OpenUrl(GetDesktopUrl);
            }
            Close();
        };

        var versionLabel = new Label
        {
            Text = "Rhino plug-in 0.0.18 still works inside Rhino until Oct. 12, 2026.",
            Font = MelratiaTheme.GetFontRegular(10),
            TextColor = MelratiaTheme.MelratiaFontMediumColor,
            TextAlignment = TextAlignment.Center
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

        // Center block — logo through help
        layout.Add(new Panel { Height = 48 });
        layout.AddCentered(logoImageView);
        layout.Add(new Panel { Height = 32 });
        layout.AddCentered(headerLabel);
        layout.Add(new Panel { Height = 12 });
        layout.AddCentered(descriptionLine2Label);
        layout.AddCentered(descriptionLine3Label);
        layout.Add(new Panel { Height = 64 });
        layout.AddCentered(actionButton);
        layout.Add(new Panel { Height = 16 });
        layout.AddCentered(versionLabel);
        layout.Add(null);
        layout.AddCentered(helpLabel);

        return new Panel
        {
            Size = new Size(DialogWidth, DialogHeight),
            Content = layout
        };
    }

    private void AddDraggableAreaAndCloseButton()
    {
        // The close button sits 16 pixels from the top-right corner; with a client width of 450 it
        // lands at x = 450 - 15 - 16 = 419, and the drag strip is 403 wide.
        var buttonX = ClientSize.Width - CloseButtonSize - 16;
        var buttonY = 16;

        var dragAreaWidth = buttonX - 16;
        var dragArea = new Drawable
        {
            Size = new Size(dragAreaWidth, DragAreaHeight),
            BackgroundColor = Colors.Transparent
        };

        DraggableWindowHelper.EnableDragging(this, dragArea);
        _layout.Add(dragArea, new Point(0, 0));

        var closeButton = new ImageBasedButton(
            "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
            "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
            CloseButtonSize);

        closeButton.Clicked += (s, e) => Close();

        _layout.Add(closeButton, new Point(buttonX, buttonY));
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute = true lets the operating system open the URL in the default
            // handler; without it, a URL would be treated as an executable name.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the error does not reach the caller, and the
            // click handler goes on to close the dialog.
            Logger.Error($"[DesktopLaunchNoticeView] Error opening URL: {ex.Message}");
        }
    }
}
