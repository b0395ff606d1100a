/*
 * Keeps at most one floating license dialog open. Each static Show method takes a lock, brings an
 * existing instance to the front or builds a new one, and frees the shared slot when that window
 * closes. The constructor creates a view model, four shared buttons and a content factory, draws
 * the root layout once, and only then subscribes to view-model events. Each relevant property
 * change is queued onto the UI thread. There, only the state content is replaced and the primary
 * button restyled, and the drag strip and close button are stacked back above the new content.
 * Dismissing a dialog that was opened at the link-file step without linking saves the prompt
 * opt-out and runs the quit command.
 */
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Client;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.ViewModels;
using CyreTra.UI.Views.Base;
using CyreTra.UI.Views.LicenseManagement;
using System;

namespace CyreTra.UI.Views
{
    /// <summary>
    /// Dialog for checking the user's Melratia license status inside Rhino.
    /// The content area is rebuilt for each license state.
    /// </summary>
    public class LicenseManagementView : BaseFloatingDialog
    {
        /// <summary>
        /// DialogHeight picks between these two heights. The shorter one applies only while an
        /// instance is being built for the contact-support state.
        /// </summary>
        private const int StandardDialogHeight = 581;
        private const int ContactSupportDialogHeight = 300;
        private const int CloseButtonSize = 15;
        /// <summary>
        /// Height of the transparent strip along the top that lets the borderless dialog be
        /// dragged. Its width always stops 16 px short of the close button.
        /// </summary>
        private const int DragAreaHeight = 40;
        private const int ButtonWidth = 300;
        private const int ButtonHeight = 40;

        private readonly LicenseManager _licenseManager;
        private readonly LicenseManagementViewModel _viewModel;
        /// <summary>
        /// Not readonly because RebuildContentArea replaces it on each rebuild, passing the current
        /// client height instead of DialogHeight.
        /// </summary>
        private LicenseManagementContentFactory _contentFactory;

        private ImageBasedButton _closeBtn;
        private Drawable _dragArea;
        private SubmitButton _submitButton;
        private SubmitButton _cancelButton;
        private SubmitButton _option1Button;
        private SubmitButton _option2Button;
        private Panel _contentArea;
        /// <summary>
        /// Set once in the constructor. OnClosed combines it with _linkFileSucceeded to decide
        /// whether a close counts as abandoning the link step.
        /// </summary>
        private readonly bool _openedAtLinkFile;
        /// <summary>
        /// OnLinkFileSucceeded sets this before it calls Close, so OnClosed treats that close as a
        /// successful link and skips the opt-out save and the quit.
        /// </summary>
        private bool _linkFileSucceeded;

        // ========== static single-instance ==========
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Holds the open dialog or null. The Show methods write it under _instanceLock, and the
        /// Closed handler each of them attaches clears it.
        /// </summary>
        private static LicenseManagementView _currentInstance;
        /// <summary>
        /// Non-null only while a Show method is running the constructor. This lets DialogHeight
        /// answer from static state before the instance's own view model exists.
        /// </summary>
        private static LicenseManagementState? _pendingInitialState;

        protected override int DialogWidth => 455;
        /// <summary>
        /// Sizing reads the static pending state rather than the view model. Once construction ends
        /// it yields 581, even for a dialog opened in the contact-support state.
        /// </summary>
        protected override int DialogHeight =>
            _pendingInitialState == LicenseManagementState.ContactSupport
                ? ContactSupportDialogHeight
                : StandardDialogHeight;
        protected override int BorderRadius => 8;

        /// <summary>
        /// Shows the license management dialog (singleton implementation)
        /// </summary>
        /// <param name="licenseManager">The license manager instance to use</param>
        public static void ShowDialog(LicenseManager licenseManager)
        {
            // A second call while a dialog is open only raises the existing window. The lock stops
            // two callers from each creating one.
            lock (_instanceLock)
            {
                if (_currentInstance != null)
                {
                    _currentInstance.BringToFront();
                    return;
                }

                // The pending state is cleared on both sides of construction, so a leftover value
                // cannot shrink this default dialog. The Closed hook is attached before Show so
                // the slot is freed however the window ends.
                _pendingInitialState = null;
                _currentInstance = new LicenseManagementView(licenseManager);
                _pendingInitialState = null;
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
        /// Shows the dialog already in LinkFile state.
        /// </summary>
        public static void ShowDialogAtLinkFile(LicenseManager licenseManager)
        {
            lock (_instanceLock)
            {
                if (_currentInstance != null)
                {
                    _currentInstance.BringToFront();
                    return;
                }

                _pendingInitialState = LicenseManagementState.LinkFile;
                // Passing LinkFile also sets _openedAtLinkFile, which arms the opt-out save and
                // the quit in OnClosed.
                _currentInstance = new LicenseManagementView(licenseManager, LicenseManagementState.LinkFile);
                _pendingInitialState = null;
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
        /// Shows the dialog already in ContactSupport state.
        /// </summary>
        public static void ShowDialogAtContactSupport(LicenseManager licenseManager)
        {
            lock (_instanceLock)
            {
                if (_currentInstance != null)
                {
                    _currentInstance.BringToFront();
                    return;
                }

                // This is the only entry point that makes DialogHeight return 300 during
                // construction. As a result, the content factory built in the constructor receives
                // the short height.
                _pendingInitialState = LicenseManagementState.ContactSupport;
                _currentInstance = new LicenseManagementView(licenseManager, LicenseManagementState.ContactSupport);
                _pendingInitialState = null;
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
        /// Gets whether the license management dialog is currently open
        /// </summary>
        public static bool IsOpen
        {
            // True from the moment a Show method stores a new instance until its Closed handler
            // clears the slot.
            get { return _currentInstance != null; }
        }

        private LicenseManagementView(LicenseManager licenseManager, LicenseManagementState? initialState = null)
        {
            // A null manager throws here, before the view model or any control is created.
            _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            // A null initialState leaves the choice of starting state to the view model.
            _viewModel = new LicenseManagementViewModel(_licenseManager, initialState);
            _openedAtLinkFile = initialState == LicenseManagementState.LinkFile;

            // Centering waits for the Shown event so it runs once the window is on screen.
            Shown += (s, e) => CenterOnScreen();

            InitializeDialogSpecifics();

            // The buttons must exist before the factory, because it receives these instances and
            // places them into whichever state content it builds.
            CreateSubmitButton();
            CreateCancelButton();
            CreateOption1Button();
            CreateOption2Button();

            _contentFactory = new LicenseManagementContentFactory(
                _viewModel,
                _submitButton,
                _cancelButton,
                _option1Button,
                _option2Button,
                DialogWidth,
                DialogHeight);

            // Subscriptions are attached only after the first layout exists. That way any queued
            // property-change rebuild finds _dragArea and _closeBtn already created.
            BuildLayout();

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.LinkFileSucceeded += OnLinkFileSucceeded;
            _viewModel.CloseRequested  += OnCloseRequested;
            // Cleanup runs on every close, including the close issued by OnLinkFileSucceeded.
            Closed += (s, e) => _viewModel?.Cleanup();
        }

        // ── Layout ───────────────────────────────────────────────────────────

        private void InitializeDialogSpecifics()
        {
            Title = "Melratia License";
            _layout.Cursor = Cursors.Default;
            _background.Cursor = Cursors.Default;
        }

        private void CreateSubmitButton()
        {
            _submitButton = new SubmitButton
            {
                Text = _viewModel.ButtonText,
                Size = new Size(ButtonWidth, ButtonHeight),
                Font = MelratiaTheme.GetFontMedium(14, true),
                Enabled = _viewModel.ButtonEnabled,
                NormalColor = MelratiaTheme.MelratiaGreenColor,
                HoverColor = MelratiaTheme.MelratiaGreenDimColor,
                PressedColor = MelratiaTheme.MelratiaGreenDarkColor
            };
            // A click runs the view model's command only when CanExecute returns true. A null
            // command makes the click do nothing.
            _submitButton.Click += (sender, e) =>
            {
                if (_viewModel.ButtonActionCommand?.CanExecute(null) == true)
                    _viewModel.ButtonActionCommand.Execute(null);
            };
        }

        private void CreateCancelButton()
        {
            _cancelButton = new SubmitButton
            {
                Text = "Not right now",
                Size = new Size(ButtonWidth, ButtonHeight),
                Font = MelratiaTheme.GetFontMedium(14, true),
                Enabled = true,
                NormalColor = MelratiaTheme.MelratiaAccentAreaColor,
                HoverColor = MelratiaTheme.MelratiaAccentLinesColor,
                PressedColor = MelratiaTheme.MelratiaSelectionColor
            };
            // This close also passes through OnClosed. On a dialog opened at the link-file step it
            // therefore counts as dismissing without linking.
            _cancelButton.Click += (sender, e) => this.Close();
        }

        private void CreateOption1Button()
        {
            _option1Button = new SubmitButton
            {
                Text = "Placeholder Button 1",
                Size = new Size(ButtonWidth, ButtonHeight),
                Font = MelratiaTheme.GetFontMedium(14, true),
                Enabled = true,
                NormalColor = MelratiaTheme.MelratiaGreenColor,
                HoverColor = MelratiaTheme.MelratiaGreenDimColor,
                PressedColor = MelratiaTheme.MelratiaGreenDarkColor
            };
            // Both option buttons only log and close, and like the cancel button their close goes
            // through OnClosed.
            _option1Button.Click += (sender, e) => OnContinueOption1Requested(sender, e);
        }

        private void CreateOption2Button()
        {
            _option2Button = new SubmitButton
            {
                Text = "Placeholder Button 2",
                Size = new Size(ButtonWidth, ButtonHeight),
                Font = MelratiaTheme.GetFontMedium(14, true),
                Enabled = true,
                NormalColor = MelratiaTheme.MelratiaAccentAreaColor,
                HoverColor = MelratiaTheme.MelratiaAccentLinesColor,
                PressedColor = MelratiaTheme.MelratiaSelectionColor
            };
            _option2Button.Click += (sender, e) => OnContinueOption2Requested(sender, e);
        }

        private void OnLinkFileSucceeded(object sender, EventArgs e)
        {
            // Must be set before Close so that OnClosed, which checks it, treats this close as a
            // successful link.
            _linkFileSucceeded = true;
            // Dismiss this dialog, then chain Melratia onboarding (first-run) or the
            // desktop migration notice (later runs) so the user sees it next.
            Close();
            // Onboarding comes first. The migration notice shows only to onboarded users who have
            // not yet seen it, and nothing shows when both flags are already set.
            if (!CyreTra.Instance.AppSettings.IsOnboarded)
                OnboardingView.ShowDialog();
            else if (!CyreTra.Instance.AppSettings.HasShownDesktopMigrationNotice)
                DesktopMigrationNoticeView.ShowDialog();
        }

        /// <summary>
        /// If the dialog was opened in LinkFile state and is dismissed without
        /// linking, persist the new-file prompt opt-out and quit the Melratia agent.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Only a dialog opened at the link-file step and closed by any path other than a
            // successful link reaches the opt-out save and the quit.
            if (_openedAtLinkFile && !_linkFileSucceeded)
            {
                var settings = CyreTra.Instance?.AppSettings;
                // The setting is written only when it differs. For example, if the user ticked
                // don't-ask-again while the stored value is false, it becomes true and is saved;
                // an unchanged value skips both the write and the save.
                if (settings != null && settings.DontPromptOnNewFiles != _viewModel.DontAskAgainOnNewFiles)
                {
                    settings.DontPromptOnNewFiles = _viewModel.DontAskAgainOnNewFiles;
                    settings.Save();
                    Core.Logging.Logger.Info($"New-file prompt opt-out set to {_viewModel.DontAskAgainOnNewFiles}");
                }
                Core.Logging.Logger.Info("LinkFile dialog dismissed without linking — quitting Melratia agent");
                // The quit runs even when settings are unavailable or unchanged.
                Commands.QuitMelratiaCommand.Instance.Execute();
            }
        }

        private void OnCloseRequested(object sender, EventArgs e)
        {
            Core.Logging.Logger.Info("Close requested from ViewModel (ContactSupport state)");
            // Closing from the view model goes through OnClosed like any other close.
            this.Close();
        }

        private void OnContinueOption1Requested(object sender, EventArgs e)
        {
            Core.Logging.Logger.Info("User clicked Continue Option 1 (Placeholder)");
            this.Close();
        }

        private void OnContinueOption2Requested(object sender, EventArgs e)
        {
            Core.Logging.Logger.Info("User clicked Continue Option 2 (Placeholder)");
            this.Close();
        }

        private void OnContinueOption3Requested(object sender, EventArgs e)
        {
            Core.Logging.Logger.Info("User clicked Continue Option 3 (Placeholder)");
            this.Close();
        }

        /// <summary>
        /// Every branch queues its work with AsyncInvoke instead of touching controls directly.
        /// Property changes raised on any thread therefore reach the controls only on the UI
        /// thread.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A state change needs both a new content panel and a button update, because
            // UpdateButton picks the button colors by state.
            if (e.PropertyName == nameof(LicenseManagementViewModel.CurrentState))
            {
                // Marshal every rebuild to the Eto UI thread.
                Application.Instance.AsyncInvoke(() =>
                {
                    RebuildContentArea();
                    UpdateButton();
                });
            }
            else if (e.PropertyName == nameof(LicenseManagementViewModel.ButtonText) ||
                     e.PropertyName == nameof(LicenseManagementViewModel.ButtonEnabled) ||
                     e.PropertyName == nameof(LicenseManagementViewModel.CanRegisterNow))
            {
                // Button text, enablement and CanRegisterNow only refresh the shared primary
                // button. The content panel is left as it is.
                Application.Instance.AsyncInvoke(() => UpdateButton());
            }
            else if (e.PropertyName == nameof(LicenseManagementViewModel.ClaimEmail) &&
                     _viewModel.CurrentState == LicenseManagementState.AccountSetupComplete)
            {
                // The claim email is part of the built content, so it forces a full rebuild, but
                // only in the AccountSetupComplete state. In other states the change is ignored.
                Application.Instance.AsyncInvoke(() => RebuildContentArea());
            }
            else if (e.PropertyName == nameof(LicenseManagementViewModel.ErrorMessage) &&
                     (_viewModel.CurrentState == LicenseManagementState.LinkFile ||
                      _viewModel.CurrentState == LicenseManagementState.Success ||
                      _viewModel.CurrentState == LicenseManagementState.BetaMigration ||
                      _viewModel.CurrentState == LicenseManagementState.AccountSetupComplete ||
                      _viewModel.CurrentState == LicenseManagementState.WelcomeSignIn))
            {
                // Error text is rebuilt into the content only for these five states. In any other
                // state, an ErrorMessage change causes no redraw.
                Application.Instance.AsyncInvoke(() => RebuildContentArea());
            }
            else if (e.PropertyName == nameof(LicenseManagementViewModel.ActingAccountDisplay) &&
                     _viewModel.CurrentState == LicenseManagementState.AccountInfo)
            {
                // Account display changes redraw only the AccountInfo content. In other states
                // they are ignored.
                Application.Instance.AsyncInvoke(() => RebuildContentArea());
            }
        }

        /// <summary>
        /// Assembles the root layout once: the background, the drag strip /
        /// close button, and the state content. Only <c>_contentArea</c> is
        /// rebuilt afterward.
        /// </summary>
        private void BuildLayout()
        {
            // Starts from an empty layout so the background is added first and sits beneath every
            // control added later.
            _layout.RemoveAll();
            _layout.Add(_background, Point.Empty);

            // Creates _dragArea and _closeBtn. RebuildContentArea removes and re-adds them, so
            // they must exist before it runs.
            AddDraggableAreaAndCloseButton();

            // The first content is built through the same path as later rebuilds, so the overlay
            // ordering is identical from the start.
            RebuildContentArea();

            Content = _layout;
            // The view model becomes the data context of the whole dialog.
            DataContext = _viewModel;
        }

        /// <summary>
        /// Swaps the content for the current state and re-adds the drag/close
        /// overlay on top of it.
        /// </summary>
        private void RebuildContentArea()
        {
            // Remove old content if it exists
            if (_contentArea != null)
            {
                // Without this removal, each rebuild would stack another state panel under the
                // overlay.
                _layout.Remove(_contentArea);
            }

            // Update content factory in case button references changed
            _contentFactory = new LicenseManagementContentFactory(
                _viewModel,
                _submitButton,
                _cancelButton,
                _option1Button,
                _option2Button,
                DialogWidth,
                ClientSize.Height);

            // Create new content based on current state
            _contentArea = _contentFactory.CreateContentForState(_viewModel.CurrentState);
            // Each state panel is placed at the origin after the background, so it covers the
            // background but not the overlay re-added below.
            _layout.Add(_contentArea, Point.Empty);

            // Remove the previous overlay controls before re-adding so they
            // stay on top of the new content.
            _layout.Remove(_dragArea);
            _layout.Remove(_closeBtn);

            // With a 455 px wide client, the close button sits at x = 455 − 15 − 16 = 424 and y =
            // 16. The drag strip then spans 424 − 16 = 408 px from the left edge, leaving a 16 px
            // gap before the button.
            int closeBtnX = ClientSize.Width - CloseButtonSize - 16;
            int closeBtnY = 16;
            int dragAreaWidth = closeBtnX - 16;

            // The strip is resized on every rebuild to follow the current client width.
            _dragArea.Size = new Size(dragAreaWidth, DragAreaHeight);
            _layout.Add(_dragArea, Point.Empty);
            _layout.Add(_closeBtn, new Point(closeBtnX, closeBtnY));
        }

        /// <summary>
        /// Updates the button based on current ViewModel state.
        /// </summary>
        private void UpdateButton()
        {
            // Null-guard: a late UI invoke may arrive after the button is gone.
            if (_submitButton == null) return;

            // Text and enablement are copied from the view model on every call, whatever property
            // triggered it.
            _submitButton.Text = _viewModel.ButtonText;
            _submitButton.Enabled = _viewModel.ButtonEnabled;

            // AccountInfo uses the accent-area color; every other state's CTA
            // is the solid MelratiaGreen primary button.
            if (_viewModel.CurrentState == LicenseManagementState.AccountInfo)
            {
                // All three colors are the same, so hover and press show no color change in this
                // state.
                _submitButton.NormalColor = MelratiaTheme.MelratiaAccentAreaColor;
                _submitButton.HoverColor = MelratiaTheme.MelratiaAccentAreaColor;
                _submitButton.PressedColor = MelratiaTheme.MelratiaAccentAreaColor;
            }
            else
            {
                _submitButton.NormalColor = MelratiaTheme.MelratiaGreenColor;
                _submitButton.HoverColor = MelratiaTheme.MelratiaGreenDimColor;
                _submitButton.PressedColor = MelratiaTheme.MelratiaGreenDarkColor;
            }
            // Requests a redraw so the updated colors are painted.
            _submitButton.Invalidate();
        }

        private void AddDraggableAreaAndCloseButton()
        {
            // This geometry matches RebuildContentArea. The two must stay in step, or the overlay
            // would shift after the first rebuild.
            int closeBtnX = ClientSize.Width - CloseButtonSize - 16;
            int closeBtnY = 16;
            int dragAreaWidth = closeBtnX - 16;

            _dragArea = new Drawable
            {
                Size = new Size(dragAreaWidth, DragAreaHeight),
                BackgroundColor = Colors.Transparent
            };
            // Dragging is hooked to this strip only. The close button lies outside the strip's
            // bounds.
            DraggableWindowHelper.EnableDragging(this, _dragArea);
            _layout.Add(_dragArea, Point.Empty);

            _closeBtn = new ImageBasedButton(
                "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
                "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
                CloseButtonSize);
            // Closing here also goes through OnClosed, so at the link-file step it triggers the
            // opt-out save and the quit.
            _closeBtn.Clicked += (s, e) => this.Close();
            _layout.Add(_closeBtn, new Point(closeBtnX, closeBtnY));
        }
    }
}
