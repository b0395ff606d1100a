/*
 * Runs a one-time, four-card notice in a floating dialog, with a static entry point that keeps at
 * most one instance open through ShowDialog. ShowIfNeeded checks app settings and then calls
 * ShowDialog, which either brings the open instance forward or creates a new one. It also
 * registers a Closed handler that clears the static reference. The constructor picks one of two
 * title sets from a settings flag and builds the controls once. Back and next then change
 * _currentCard, and UpdateCard rewrites those same controls' text, images and visibility in place.
 * The last card's close button and call-to-action both go through FinishNotice, which records the
 * notice as shown, saves settings and closes.
 */
using System;
using System.Diagnostics;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;
using CyreTra.Core.Logging;

namespace CyreTra.UI.Views;

/// <summary>
/// Desktop Migration Notice — a 4-card onboarding-style view shown once to users
/// who have completed onboarding, informing them Melratia is moving to a Desktop App.
/// Card 4 surfaces a "Get Melratia Desktop" CTA.
/// </summary>
public class DesktopMigrationNoticeView : BaseFloatingDialog
{
    // ── Dialog dimensions ──────────────────────────────────────────────────

    protected override int DialogWidth => 535;
    /// <summary>
    /// The stacked sections fill this height exactly: header 114 + card area (17 gap + 393 image) +
    /// footer 74 = 598, so changing any of those constants means adjusting this value too.
    /// </summary>
    protected override int DialogHeight => 598;
    protected override int BorderRadius => 8;
    protected override Color DialogBackgroundColor => MelratiaTheme.MelratiaAccentAreaColor;

    // ── Card content constants ─────────────────────────────────────────────

    private const int TotalCards = 4;

    /// <summary>
    /// Indexed by _currentCard, like DotsPaths and Titles, so all three arrays need TotalCards
    /// entries or navigation throws an index error.
    /// </summary>
    private static readonly string[] CardPaths =
    {
        "Melratia.Assets.Images.Offboarding.offboarding-1.svg",
        "Melratia.Assets.Images.Offboarding.offboarding-2.svg",
        "Melratia.Assets.Images.Offboarding.offboarding-3.svg",
        "Melratia.Assets.Images.Offboarding.offboarding-4.svg"
    };

    /// <summary>
    /// The page indicator is a whole image per card index rather than something drawn, so the entry
    /// at index i is what shows on card i.
    /// </summary>
    private static readonly string[] DotsPaths =
    {
        "Melratia.Assets.Images.Offboarding.Page-Count-1.svg",
        "Melratia.Assets.Images.Offboarding.Page-Count-2.svg",
        "Melratia.Assets.Images.Offboarding.Page-Count-3.svg",
        "Melratia.Assets.Images.Offboarding.Page-Count-4.svg"
    };

    // ── Processed title texts per card ─────────────────────────────────────

    private readonly string[] Titles;

    // ── Layout constants ───────────────────────────────────────────────────

    private const int HeaderHeight = 114;
    /// <summary>
    /// The title label's height is HeaderHeight minus this padding (114 - 24 = 90), so the two
    /// together keep the label inside the header.
    /// </summary>
    private const int HeaderTitlePaddingTop = 24;
    private const int FooterHeight = 74;
    private const int CardImageWidth = 455;
    private const int CardImageHeight = 393;
    private const int CardTopGap = 17;
    private const int DotsImageWidth = 133;
    private const int DotsImageHeight = 35;
    private const int DotsBottomMargin = 21;

    // Navigation buttons
    private const int BackButtonWidth = 65;
    private const int BackButtonHeight = 28;
    private const int BackButtonLeft = 30;

    private const int NextButtonSize = 45;

    private const int CtaButtonWidth = 150;
    private const int CtaButtonHeight = 45;

    /// <summary>
    /// Besides placing the next and CTA buttons, this margin is also reused as the close button's
    /// top offset.
    /// </summary>
    private const int NavButtonRightMargin = 16;
    private const int NavButtonBottomMargin = 16;

    // Close button
    private const int CloseButtonSize = 15;

    // ── Singleton management ───────────────────────────────────────────────

    private static DesktopMigrationNoticeView? _currentInstance;
    /// <summary>
    /// Guards _currentInstance in both ShowDialog and the Closed handler, so opening and closing
    /// never interleave on the reference.
    /// </summary>
    private static readonly object _instanceLock = new();

    /// <summary>
    /// Show the migration notice once to onboarded users who have not yet dismissed it.
    /// Does nothing if the dialog is not needed.
    /// </summary>
    public static void ShowIfNeeded()
    {
        // If there is no app instance or settings object, nothing is shown and nothing is
        // recorded.
        var settings = CyreTra.Instance?.AppSettings;
        if (settings == null) return;

        // Skip new installs — they land in the onboarding wizard instead
        if (!settings.IsOnboarded) return;

        // Skip if already dismissed on a prior launch
        if (settings.HasShownDesktopMigrationNotice) return;

        ShowDialog();
    }

    public static void ShowDialog()
    {
        lock (_instanceLock)
        {
            // A second request while the notice is open brings the existing window forward instead
            // of stacking another copy.
            if (_currentInstance != null)
            {
                _currentInstance.BringToFront();
                return;
            }

            _currentInstance = new DesktopMigrationNoticeView();
            // Clearing the reference on close lets a later ShowDialog build a fresh dialog.
            // Without it, IsOpen would stay true and ShowDialog would keep targeting a closed
            // window.
            _currentInstance.Closed += (s, e) =>
            {
                lock (_instanceLock)
                {
                    _currentInstance = null;
                }
            };
            _currentInstance.Show();
        }
    }

    public static bool IsOpen => _currentInstance != null;

    // ── State ──────────────────────────────────────────────────────────────

    private int _currentCard;

    // Dynamic content controls — rebuilt on card transitions
    private Label _titleLabel;
    private ImageView _cardImageView;
    private ImageView _dotsImageView;
    private ImageView _backButtonView;
    private ImageView _nextButtonView;
    private GetMelratiaDesktopButton _ctaButtonView;
    private ImageBasedButton _closeButtonView;
    private Panel _contentArea;

    internal DesktopMigrationNoticeView()
    {
        // The flag falls back to false when the instance or settings are missing. The two title
        // sets differ only at index 1, and each "\n" splits a title onto two lines.
        var isDesktopUsers = CyreTra.Instance?.AppSettings?.UseDesktopChannel ?? false;
        Titles = isDesktopUsers ? new[] 
        { 
            "Starting Friday, Sep 25, Melratia\nis moving into a Desktop App",
            "Melratia now works with Rhino\nthrough the Desktop App",
            "You will be able to choose\nfrom the most advanced models",
            "More features, Desktop only\nDownload now to get ready",
        } : new[]
        {
            "Starting Friday, Sep 25, Melratia\nis moving into a Desktop App", 
            "All your work history and\nconnected files will be there",
            "You will be able to choose\nfrom the most advanced models",
            "More features, Desktop only\nDownload now to get ready",
        };

        Title = "Melratia — Moving to Desktop";
        // Centering waits for Shown so the window already has its final size when positioned.
        Shown += (s, e) => CenterOnScreen();
        // Must run after Titles is assigned, because BuildContent reads Titles[_currentCard].
        BuildLayout();
    }

    // ── Layout ─────────────────────────────────────────────────────────────

    private void BuildLayout()
    {
        // Clearing first means a repeated call replaces the children instead of adding duplicates.
        // The background, content and close button are then added in that order.
        _layout.RemoveAll();

        // Background (no outline — the migration notice is a focused onboarding-style view)
        _layout.Add(_background, Point.Empty);

        // Main content
        _contentArea = BuildContent();
        _layout.Add(_contentArea, Point.Empty);

        // Close button (top-right) — only visible on card 4
        _closeButtonView = new ImageBasedButton(
            "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
            "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
            CloseButtonSize)
        {
            Visible = _currentCard == 3
        };
        // Routing through FinishNotice means closing this way also saves the dismissal, unlike
        // simply closing the window.
        _closeButtonView.Clicked += (s, e) => FinishNotice();

        // 535 - 15 - 16 = 504 puts the button 16 px from the right edge.
        int closeX = DialogWidth - CloseButtonSize - NavButtonRightMargin;
        int closeY = NavButtonRightMargin;
        _layout.Add(_closeButtonView, new Point(closeX, closeY));

        Content = _layout;
    }

    /// <summary>
    /// Assigns the control fields that UpdateCard later mutates, so it must run before any
    /// navigation.
    /// </summary>
    private Panel BuildContent()
    {
        // Title (shared across all cards — size/style constant)
        _titleLabel = new Label
        {
            Text = Titles[_currentCard],
            Font = MelratiaTheme.GetFontMedium(24, true),
            TextColor = MelratiaTheme.MelratiaFontDarkColor,
            TextAlignment = TextAlignment.Center,
            Size = new Size(DialogWidth, HeaderHeight - HeaderTitlePaddingTop)
        };

        var headerPanel = new Panel { Height = HeaderHeight, Content = new TableLayout
        {
            Rows = { new TableRow(new TableCell(_titleLabel, true)) },
            Padding = new Padding(0, HeaderTitlePaddingTop, 0, 0)
        }};

        // Card image
        _cardImageView = new ImageView
        {
            Image = ImageHelper.LoadSvgImage(CardPaths[_currentCard], CardImageWidth, CardImageHeight),
            Size = new Size(CardImageWidth, CardImageHeight)
        };

        // Equal side padding of (535 - 455) / 2 = 40 centres the image horizontally, and the top
        // padding adds the 17 px gap under the header.
        var cardPanel = new Panel { Content = new TableLayout
        {
            Rows = { new TableRow(new TableCell(_cardImageView, false)) },
            Padding = new Padding((DialogWidth - CardImageWidth) / 2, CardTopGap, (DialogWidth - CardImageWidth) / 2, 0)
        }};

        // Dots image (positions below are relative to the footer)
        int dotsX = (DialogWidth - DotsImageWidth) / 2;
        // Integer division gives dotsX = (535 - 133) / 2 = 201.
        int dotsY = FooterHeight - DotsImageHeight - DotsBottomMargin;  // 74 - 35 - 21 = 18

        _dotsImageView = new ImageView
        {
            Image = ImageHelper.LoadSvgImage(DotsPaths[_currentCard], DotsImageWidth, DotsImageHeight),
            Size = new Size(DotsImageWidth, DotsImageHeight)
        };

        // Navigation — back arrow
        int backY = dotsY + CardTopGap - 14;  // 21

        // Hidden on the first card. UpdateCard toggles Visible afterwards instead of rebuilding
        // the control.
        _backButtonView = new ImageView
        {
            Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Onboarding.back.svg", BackButtonWidth, BackButtonHeight),
            Size = new Size(BackButtonWidth, BackButtonHeight),
            Visible = _currentCard > 0
        };

        // Navigation fires on mouse press rather than on release.
        _backButtonView.MouseDown += (s, e) => OnBackClicked();

        // Next button
        int nextX = DialogWidth - NextButtonSize - NavButtonRightMargin;
        // nextX = 535 - 45 - 16 = 474, aligning its right edge with the close button's margin.
        int nextY = FooterHeight - NextButtonSize - NavButtonBottomMargin;  // 13

        _nextButtonView = new ImageView
        {
            Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Onboarding.next.svg", NextButtonSize, NextButtonSize),
            Size = new Size(NextButtonSize, NextButtonSize),
            Visible = _currentCard < 3
        };

        _nextButtonView.MouseDown += (s, e) => OnNextClicked();

        // CTA button (replaces next on card 4)
        int ctaX = DialogWidth - CtaButtonWidth - NavButtonRightMargin;
        // ctaX = 535 - 150 - 16 = 369. It shares the footer's bottom-right corner with the next
        // button, and their opposite visibility ensures only one shows at a time.
        int ctaY = FooterHeight - CtaButtonHeight - NavButtonBottomMargin;  // 13

        _ctaButtonView = new GetMelratiaDesktopButton
        {
            Visible = _currentCard == 3
        };
        _ctaButtonView.Click += (s, e) => OnGetDesktopClicked();

        // Compose footer overlay
        var footerOverlay = new PixelLayout { Size = new Size(DialogWidth, FooterHeight) };
        // Coordinates here are relative to the 74 px footer, not to the dialog.
        footerOverlay.Add(_dotsImageView, dotsX, dotsY);
        footerOverlay.Add(_backButtonView, BackButtonLeft, backY);
        footerOverlay.Add(_nextButtonView, nextX, nextY);
        footerOverlay.Add(_ctaButtonView, ctaX, ctaY);

        var footerPanel = new Panel
        {
            Height = FooterHeight,
            Content = footerOverlay
        };

        // Assemble
        var dynamicLayout = new DynamicLayout
        {
            Padding = new Padding(0),
            Spacing = new Size(0, 0)
        };

        // Rows stack top to bottom with zero spacing, which is what makes the 598 px total add up.
        dynamicLayout.Add(headerPanel);
        dynamicLayout.Add(cardPanel);
        dynamicLayout.Add(footerPanel);

        return new Panel
        {
            Size = new Size(DialogWidth, DialogHeight),
            Content = dynamicLayout
        };
    }

    // Test-friendly navigation: advance to a target card without firing events through the dialog.
    internal void AdvanceToCardForTesting(int cardIndex)
    {
        // Stops at the last card even when cardIndex is larger. A target at or below the current
        // card does nothing, since this only moves forward.
        while (_currentCard < cardIndex && _currentCard < TotalCards - 1)
            OnNextClicked();
    }

    // ── Navigation logic ───────────────────────────────────────────────────

    private void OnNextClicked()
    {
        // The bound keeps _currentCard within 0..3 so the array lookups in UpdateCard stay valid.
        if (_currentCard < TotalCards - 1)
        {
            _currentCard++;
            UpdateCard();
        }
    }

    private void OnBackClicked()
    {
        if (_currentCard > 0)
        {
            _currentCard--;
            UpdateCard();
        }
    }

    /// <summary>
    /// Transition to the current card state by updating control properties in place.
    /// </summary>
    private void UpdateCard()
    {
        // Title
        _titleLabel.Text = Titles[_currentCard];

        // Card image
        _cardImageView.Image = ImageHelper.LoadSvgImage(CardPaths[_currentCard], CardImageWidth, CardImageHeight);
        // Size is reapplied alongside each new image. The same pattern repeats for the dots
        // indicator.
        _cardImageView.Size = new Size(CardImageWidth, CardImageHeight);

        // Dots indicator
        _dotsImageView.Image = ImageHelper.LoadSvgImage(DotsPaths[_currentCard], DotsImageWidth, DotsImageHeight);
        _dotsImageView.Size = new Size(DotsImageWidth, DotsImageHeight);

        // Back button
        _backButtonView.Visible = _currentCard > 0;

        // Next button
        _nextButtonView.Visible = _currentCard < TotalCards - 1;

        // CTA button (only on card 4)
        _ctaButtonView.Visible = _currentCard == TotalCards - 1;

        // Close button (only on card 4)
        _closeButtonView.Visible = _currentCard == TotalCards - 1;
    }

    // ── CTA handler ────────────────────────────────────────────────────────

    private const string GetDesktopUrl = "https://app.vendor.example/account/get";

    private void OnGetDesktopClicked()
    {
        // OpenUrl logs and swallows its own failures, so the notice is still marked shown and
        // closed even if no browser opens.
        OpenUrl(GetDesktopUrl);
        FinishNotice();
    }

    private void FinishNotice()
    {
        // A failed save is only logged. The flag may already be set in memory, and the dialog
        // closes regardless.
        try
        {
            var settings = CyreTra.Instance?.AppSettings;
            if (settings != null)
            {
                settings.HasShownDesktopMigrationNotice = true;
                settings.Save();
                Logger.Info("Desktop migration notice dismissed — marked as shown.");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to save desktop migration notice state: {ex.Message}");
        }

        Close();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute = true makes the operating system open the URL with its default
            // handler. Without it, Process.Start would try to run the string as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Error($"Error opening URL: {ex.Message}");
        }
    }
}
