/*
 * Shows at most one six-card walkthrough dialog, guarded by a lock and freed on close. The
 * constructor builds a fixed header, card image and footer once. Back and next only move
 * _currentCard within 0 to 5. UpdateCard then reloads the title, card art and page dots from three
 * parallel arrays, and toggles which navigation images are visible. The last card's image button
 * records completion in the app settings and closes the dialog.
 */
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Config;
using CyreTra.Core.Logging;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;
using System;

namespace CyreTra.UI.Views
{
    /// <summary>
    /// Onboarding carousel: 6 cards with back / next navigation. Title,
    /// card graphic, and the lower page-dot row all swap per card.
    /// </summary>
    public class OnboardingView : BaseFloatingDialog
    {
        /// <summary>
        /// Holds the open dialog or null. ShowDialog and the Closed handler set and clear it under
        /// _instanceLock.
        /// </summary>
        private static OnboardingView _currentInstance;
        private static readonly object _instanceLock = new object();

        /// <summary>
        /// Titles, CardPaths and DotsPaths are all indexed by _currentCard, so each needs six
        /// entries in the same order.
        /// </summary>
        private const int TotalCards = 6;
        private const int CardImageWidth = 440;
        private const int CardImageHeight = 393;
        private const int HeaderHeight = 114;
        private const int FooterHeight = 74;
        private const int CardTopGap = 17;
        private const int DotsImageWidth = 133;
        private const int DotsImageHeight = 35;
        private const int DotsBottomMargin = 21;
        private const int BackButtonWidth = 65;
        private const int BackButtonHeight = 28;
        private const int BackButtonLeft = 30;
        private const int NextButtonSize = 45;
        private const int LetsGoButtonWidth = 103;
        private const int LetsGoButtonHeight = 45;
        private const int NavButtonRightMargin = 16;
        private const int NavButtonBottomMargin = 16;

        // Per-card title text.
        private static readonly string[] Titles =
        {
            "A quick tour of Melratia",
            "Hold Shift to move",
            "Press ↑ / ↓ to use previous prompts",
            "Click to stop",
            "Right-click to access the menu",
            "Ask Melratia anything"
        };

        // Per-card art SVG paths + their page-dot SVG path (parallel arrays).
        private static readonly string[] CardPaths =
        {
            "Melratia.Assets.Images.Onboarding.onboarding-initialpage.svg",
            "Melratia.Assets.Images.Onboarding.onboarding-2.svg",
            "Melratia.Assets.Images.Onboarding.onboarding-3.svg",
            "Melratia.Assets.Images.Onboarding.onboarding-4.svg",
            "Melratia.Assets.Images.Onboarding.onboarding-5.svg",
            "Melratia.Assets.Images.Onboarding.onboarding-1.svg",
        };
        /// <summary>
        /// Reloaded at DotsImageWidth by DotsImageHeight on every card change. Entry 0 goes with
        /// the first card.
        /// </summary>
        private static readonly string[] DotsPaths =
        {
            "Melratia.Assets.Images.Onboarding.Page-Count-1.svg",
            "Melratia.Assets.Images.Onboarding.Page-Count-2.svg",
            "Melratia.Assets.Images.Onboarding.Page-Count-3.svg",
            "Melratia.Assets.Images.Onboarding.Page-Count-4.svg",
            "Melratia.Assets.Images.Onboarding.Page-Count-5.svg",
            "Melratia.Assets.Images.Onboarding.Page-Count-6.svg",
        };

        /// <summary>
        /// Zero-based index of the visible card, kept between 0 and 5 by OnNextClicked and
        /// OnBackClicked. At 0 the back image is hidden; at 5 the finish image replaces next.
        /// </summary>
        private int _currentCard = 0;

        private Label _titleLabel;
        private ImageView _cardImageView;
        private ImageView _dotsImageView;
        private ImageView _backButtonView;
        private ImageView _nextButtonView;
        private ImageView _letsGoButtonView;
        private Panel _contentArea;

        /// <summary>
        /// A 520 px width leaves (520 − 440) / 2 = 40 px on each side of the card image.
        /// </summary>
        protected override int DialogWidth { get { return 520; } }
        // header + gap + card + footer (includes dots) = 598.
        protected override int DialogHeight { get { return HeaderHeight + CardTopGap + CardImageHeight + FooterHeight; } }
        protected override int BorderRadius { get { return 8; } }
        protected override Color DialogBackgroundColor => MelratiaTheme.MelratiaAccentAreaColor;

        public static void ShowDialog()
        {
            // Repeated calls only bring the open dialog forward.
            lock (_instanceLock)
            {
                if (_currentInstance != null)
                {
                    _currentInstance.BringToFront();
                    return;
                }

                // The Closed hook is attached before Show so the slot clears on any close,
                // including the one issued by FinishOnboarding.
                _currentInstance = new OnboardingView();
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

        /// <summary>
        /// True from ShowDialog until the dialog's Closed handler runs.
        /// </summary>
        public static bool IsOpen => _currentInstance != null;

        private OnboardingView()
        {
            Title = "Melratia — Getting Started";
            // Centering waits for Shown so it runs once the window is on screen.
            Shown += (s, e) => CenterOnScreen();
            BuildLayout();
        }

        private void BuildLayout()
        {
            // The background is added first so it is drawn beneath the content panel added next.
            _layout.RemoveAll();
            _layout.Add(_background, Point.Empty);
            // The carousel is built once. Card changes then update its controls in place instead
            // of rebuilding the panel.
            _contentArea = BuildContent();
            _layout.Add(_contentArea, Point.Empty);
            Content = _layout;
        }

        private Panel BuildContent()
        {
            // Built from the current index, which is 0 on the first build.
            _titleLabel = new Label
            {
                Text = Titles[_currentCard],
                Font = MelratiaTheme.GetFontMedium(24, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = DialogWidth,
            };

            // The header is 114 px tall, and the title is pushed down by a top padding of
            // FooterHeight, that is, 74 px of those 114.
            var headerArea = new Panel
            {
                Height = HeaderHeight,
                Content = new TableLayout
                {
                    Rows =
                    {
                        new TableRow(new TableCell(_titleLabel, true)),
                    },
                    Padding = new Padding(0, FooterHeight, 0, 0),
                }
            };

            _cardImageView = new ImageView
            {
                Image = ImageHelper.LoadSvgImage(CardPaths[_currentCard], CardImageWidth, CardImageHeight),
                Size = new Size(CardImageWidth, CardImageHeight),
            };

            // The side padding is (520 − 440) / 2 = 40 px each, which centers the 440 px wide
            // image. The card area's total height is 17 + 393 = 410 px.
            var cardArea = new Panel
            {
                Content = new TableLayout
                {
                    Rows =
                    {
                        new TableRow(new TableCell(_cardImageView, scaleWidth: false)),
                    },
                    // Center the card horizontally and push it CardTopGap below the title.
                    Padding = new Padding((DialogWidth - CardImageWidth) / 2, CardTopGap, (DialogWidth - CardImageWidth) / 2, 0),
                }
            };

            // PixelLayout so the dots row and the navigation buttons can be
            // positioned absolutely within the footer.
            var dotsX = (DialogWidth - DotsImageWidth) / 2;
            // dotsY = 74 − 21 − 35 = 18, so the dots end 21 px above the footer's bottom edge.
            // dotsX = (520 − 133) / 2 = 193.
            var dotsY = FooterHeight - DotsBottomMargin - DotsImageHeight;
            // Derived from the dots row: backButtonY = 18 + 17 − 14 = 21.
            var backButtonY = dotsY + CardTopGap - 14;
            // nextButtonX = 520 − 45 − 16 = 459, which keeps a 16 px right margin.
            var nextButtonX = DialogWidth - NextButtonSize - NavButtonRightMargin;
            var nextButtonY = 13;
            // Regular cards show NEXT; the last card swaps in the
            // Lets_go.svg CTA in its place.
            var letsGoButtonX = DialogWidth - LetsGoButtonWidth - NavButtonRightMargin;
            // letsGoButtonX = 520 − 103 − 16 = 401, at the same y of 13 as the next image, so both
            // right-align within the footer.
            var letsGoButtonY = 13;

            _dotsImageView = new ImageView
            {
                Image = ImageHelper.LoadSvgImage(DotsPaths[_currentCard], DotsImageWidth, DotsImageHeight),
                Size = new Size(DotsImageWidth, DotsImageHeight),
            };

            // Back button — only visible on cards 2..6 (first card has no prev).
            _backButtonView = new ImageView
            {
                Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Onboarding.back.svg", BackButtonWidth, BackButtonHeight),
                Size = new Size(BackButtonWidth, BackButtonHeight),
                Visible = _currentCard > 0,
            };
            // Navigation is driven by MouseDown on plain image views. OnBackClicked also ignores
            // presses on the first card.
            _backButtonView.MouseDown += (s, e) => OnBackClicked();

            _nextButtonView = new ImageView
            {
                Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Onboarding.next.svg", NextButtonSize, NextButtonSize),
                Size = new Size(NextButtonSize, NextButtonSize),
                Visible = _currentCard < 5,
            };
            // Next is hidden on the last card, and OnNextClicked refuses to move past index 5 in
            // any case.
            _nextButtonView.MouseDown += (s, e) => OnNextClicked();

            _letsGoButtonView = new ImageView
            {
                Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Onboarding.Lets_go.svg", LetsGoButtonWidth, LetsGoButtonHeight),
                Size = new Size(LetsGoButtonWidth, LetsGoButtonHeight),
                Visible = _currentCard == 5,
            };
            // Shown only on the last card, where it replaces next. It is the only path in this
            // dialog that marks onboarding complete.
            _letsGoButtonView.MouseDown += (s, e) => FinishOnboarding();

            // The footer has a fixed size of DialogWidth by FooterHeight, so the absolute
            // positions computed above hold.
            var footerLayout = new PixelLayout
            {
                Size = new Size(DialogWidth, FooterHeight),
            };
            // All four images are placed in the footer at once. Visibility alone decides which
            // navigation controls appear.
            footerLayout.Add(_dotsImageView, dotsX, dotsY);
            footerLayout.Add(_backButtonView, BackButtonLeft, backButtonY);
            footerLayout.Add(_nextButtonView, nextButtonX, nextButtonY);
            footerLayout.Add(_letsGoButtonView, letsGoButtonX, letsGoButtonY);

            var footerArea = new Panel
            {
                Height = FooterHeight,
                Content = footerLayout,
            };

            // Zero padding and spacing stack the header, card area and footer with no gaps: 114 +
            // 410 + 74 = 598, matching DialogHeight.
            var stack = new DynamicLayout
            {
                Padding = new Padding(0),
                Spacing = new Size(0, 0),
            };
            stack.Add(headerArea);
            stack.Add(cardArea);
            stack.Add(footerArea);

            // An explicit Size on the top-level panel keeps the layout deterministic.
            return new Panel
            {
                Size = new Size(DialogWidth, DialogHeight),
                Content = stack,
            };
        }

        private void OnNextClicked()
        {
            // This guard keeps the index at 5 or below, so the three arrays are never read past
            // their last entry.
            if (_currentCard < 5)
            {
                _currentCard++;
                UpdateCard();
            }
        }

        private void OnBackClicked()
        {
            // This guard keeps the index at 0 or above, so a press on a hidden back image cannot
            // underflow it.
            if (_currentCard > 0)
            {
                _currentCard--;
                UpdateCard();
            }
        }

        /// <summary>
        /// After each image swap the size is assigned again, so the views keep their fixed
        /// dimensions.
        /// </summary>
        private void UpdateCard()
        {
            _titleLabel.Text = Titles[_currentCard];
            _cardImageView.Image = ImageHelper.LoadSvgImage(CardPaths[_currentCard], CardImageWidth, CardImageHeight);
            _cardImageView.Size = new Size(CardImageWidth, CardImageHeight);
            _dotsImageView.Image = ImageHelper.LoadSvgImage(DotsPaths[_currentCard], DotsImageWidth, DotsImageHeight);
            _dotsImageView.Size = new Size(DotsImageWidth, DotsImageHeight);

            // For example, moving to card 5 hides next, shows the finish image and keeps back
            // visible.
            _backButtonView.Visible = _currentCard > 0;
            _nextButtonView.Visible = _currentCard < 5;
            _letsGoButtonView.Visible = _currentCard == 5;
        }

        /// <summary>
        /// Marks onboarding complete, persists settings, and closes this dialog.
        /// Reached from the last card's CTA button.
        /// </summary>
        private void FinishOnboarding()
        {
            // A failure while reading or saving settings is only logged. The dialog closes either
            // way and leaves onboarding unmarked, which also happens when settings are null.
            try
            {
                var settings = CyreTra.Instance?.AppSettings;
                if (settings != null)
                {
                    // Setting this flag stops the license dialog's post-link step from opening
                    // onboarding again.
                    settings.IsOnboarded = true;
                    settings.Save();
                    Logger.Info("Onboarding completed — marked as onboarded.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save onboarding state: " + ex.Message);
            }

            // Closing fires the Closed handler, which frees the single-instance slot so onboarding
            // can be shown again later.
            this.Close();
        }
    }
}
