/*
 * Builds the fixed-size dialog panels for each license-management state of an Eto.Forms dialog,
 * using a shared view model and four button instances passed in by the caller.
 * CreateContentForState dispatches to a per-state builder. Each builder creates fresh labels,
 * inputs and images and reads the view model's current values once. It then hands them to a layout
 * helper that stacks them in a DynamicLayout, using explicit spacer panels for gaps and null rows
 * to absorb leftover height. A built panel therefore reflects later view model changes only when
 * it is built again; the exceptions are the data-bound text boxes and the checkboxes and links
 * that write back to the view model or call its methods. The shared buttons are only positioned
 * here, never configured.
 */
using System;
using System.Diagnostics;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Logging;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.TextBoxes;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.ViewModels;
using CyreTra.UI.Controls.Views;

namespace CyreTra.UI.Views.LicenseManagement
{
    /// <summary>
    /// Builds individual content panels for each <see cref="LicenseManagementState"/>.
    /// Extracted from LicenseManagementView to separate control-building concerns
    /// from window lifecycle and ViewModel wiring.
    /// </summary>
    public class LicenseManagementContentFactory
    {
        /// <summary>
        /// Default edge length for CreateLogoView; every state builder shown passes 60 instead.
        /// </summary>
        private const int LogoSize = 30;
        /// <summary>
        /// Common width for input boxes, section stacks and word-wrapped labels, so text wraps at
        /// the same column as the inputs.
        /// </summary>
        private const int InputTextWidth = 330;
        private const int InputTextHeight = 40;
        /// <summary>
        /// Height reserved under each input for its validation message, whether or not a message is
        /// shown. The main and registration layouts also use it as the gap under the submit button,
        /// so forms keep one height as messages come and go.
        /// </summary>
        private const int ValidationMessageReservedHeight = 18;

        /// <summary>
        /// Read once per build for texts and initial checkbox states; checkbox handlers and link
        /// handlers write back to it or call its methods.
        /// </summary>
        private readonly LicenseManagementViewModel _viewModel;
        /// <summary>
        /// The four shared buttons are placed into whichever panel is built; their text and
        /// handlers are not set by this class.
        /// </summary>
        private readonly SubmitButton _submitButton;
        private readonly SubmitButton _cancelButton;
        private readonly SubmitButton _option1Button;
        private readonly SubmitButton _option2Button;
        /// <summary>
        /// Most panels are sized to these dimensions; the contact-support panel keeps this width
        /// but uses its own fixed height.
        /// </summary>
        private readonly int _dialogWidth;
        private readonly int _dialogHeight;

        // Shared form warning label — updated by UpdateFormWarningLabel().
        private Label _formWarningLabel;

        /// <summary>
        /// Creates a new instance of <see cref="LicenseManagementContentFactory"/>.
        /// </summary>
        /// <param name="viewModel">ViewModel exposing license management state and commands.</param>
        /// <param name="submitButton">Primary action button shared across states.</param>
        /// <param name="cancelButton">Secondary cancel button shared across states.</param>
        /// <param name="option1Button">First option button for two-option states.</param>
        /// <param name="option2Button">Second option button for two-option states.</param>
        /// <param name="dialogWidth">The dialog width in pixels.</param>
        /// <param name="dialogHeight">The dialog height in pixels.</param>
        public LicenseManagementContentFactory(
            LicenseManagementViewModel viewModel,
            SubmitButton submitButton,
            SubmitButton cancelButton,
            SubmitButton option1Button,
            SubmitButton option2Button,
            int dialogWidth,
            int dialogHeight)
        {
            // Every reference argument is checked for null, but the dimensions are stored
            // unchecked.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _submitButton = submitButton ?? throw new ArgumentNullException(nameof(submitButton));
            _cancelButton = cancelButton ?? throw new ArgumentNullException(nameof(cancelButton));
            _option1Button = option1Button ?? throw new ArgumentNullException(nameof(option1Button));
            _option2Button = option2Button ?? throw new ArgumentNullException(nameof(option2Button));
            _dialogWidth = dialogWidth;
            _dialogHeight = dialogHeight;
        }

        /// <summary>
        /// Updates the shared form warning label text — collapses to single space when empty
        /// so no layout shift occurs.
        /// </summary>
        /// <param name="message">Warning text, or null/empty to clear (collapse).</param>
        public void UpdateFormWarningLabel(string message)
        {
            // Has no effect while no warning label has been assigned.
            if (_formWarningLabel == null)
            {
                return;
            }

            // Whitespace-only text counts as empty, just like null.
            var hasContent = !string.IsNullOrWhiteSpace(message);
            // A single space drawn in a transparent colour keeps one line of height, so clearing
            // the warning does not make the controls below jump.
            _formWarningLabel.Text = hasContent ? message : " ";
            _formWarningLabel.TextColor = hasContent
                ? MelratiaTheme.MelratiaLinkMissingColor
                : Colors.Transparent;
        }

        /// <summary>
        /// Creates content panel for a specific state.
        /// </summary>
        public Panel CreateContentForState(LicenseManagementState state)
        {
            // Each call builds a new panel from fresh controls. Any state value not listed falls
            // back to the loading content.
            return state switch
            {
                LicenseManagementState.Loading => CreateLoadingContent(),
                LicenseManagementState.InvalidLicense => CreateInvalidLicenseContent(),
                LicenseManagementState.ServerUnreachable => CreateServerUnreachableContent(),
                LicenseManagementState.Success => CreateSuccessContent(),
                LicenseManagementState.LinkFile => CreateLinkFileContent(),
                LicenseManagementState.ContactSupport => CreateContactSupportContent(),
                LicenseManagementState.BetaMigration => CreateBetaMigrationContent(),
                LicenseManagementState.AccountSetupComplete => CreateAccountSetupCompleteContent(),
                LicenseManagementState.WelcomeSignIn => CreateWelcomeContent(),
                LicenseManagementState.AccountInfo => CreateAccountInfoContent(),
                _ => CreateLoadingContent()
            };
        }

        /// <summary>
        /// Gets the split input width for first/last name fields.
        /// </summary>
        private int SplitInputWidth => 162;

        /// <summary>
        /// Creates the Melratia logo image view.
        /// </summary>
        /// <param name="logoSize">The logo size in pixels.</param>
        /// <returns>The created image view.</returns>
        private ImageView CreateLogoView(int logoSize = LogoSize)
        {
            // The size is set before loading the image, so the view takes up the same space even
            // when loading fails or returns null.
            var imageView = new ImageView { Size = new Size(logoSize, logoSize) };
            try
            {
                // Loads the embedded SVG resource rasterised at the requested size; any exception
                // is swallowed below, leaving an empty but correctly sized view.
                var melratiaLogoImage = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Branding.MelratiaLogo.svg",
                    logoSize, logoSize);
                if (melratiaLogoImage != null)
                {
                    imageView.Image = melratiaLogoImage;
                }
            }
            catch
            {
                // Keep empty image view to preserve spacing.
            }

            return imageView;
        }

        /// <summary>
        /// Creates an input control stack with standard 8px header-to-input spacing and 330px width.
        /// </summary>
        private StackLayout CreateInputSection(Control header, Control input)
        {
            // Header over input with an 8px gap, both constrained to the standard input width.
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                Width = InputTextWidth,
                Items = { (StackLayoutItem)header, (StackLayoutItem)input }
            };
        }

        /// <summary>
        /// Builds header, 8px spacer and input, then a 4px spacer and the error label. When no
        /// label is passed, an 18px empty panel takes its place, so a section always uses 8 + 4 +
        /// 18 = 30px beyond its header and input.
        /// </summary>
        private StackLayout CreateInputSection(Control header, Control input, Control errorLabel)
        {
            var section = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Width = InputTextWidth,
                Items = { (StackLayoutItem)header, (StackLayoutItem)new Panel { Height = 8 }, (StackLayoutItem)input }
            };

            // Spacers are added as explicit panels because the stack's own spacing is 0 here.
            section.Items.Add(new Panel { Height = 4 });
            // Falling back to a placeholder of the reserved height keeps sections with and without
            // an error slot equally tall.
            section.Items.Add((StackLayoutItem)(errorLabel ?? new Panel { Height = ValidationMessageReservedHeight }));

            return section;
        }

        /// <summary>
        /// Same vertical structure as the three-argument CreateInputSection, but with two inputs
        /// side by side 6px apart in the middle row.
        /// </summary>
        private StackLayout CreateSplitInputSection(
            Control header,
            Control leftInput,
            Control rightInput,
            Control errorLabel)
        {
            // Inner row holding both inputs; its width matches the section so the pair lines up
            // with single inputs above and below.
            var inputs = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Width = InputTextWidth,
                Items = { (StackLayoutItem)leftInput, (StackLayoutItem)rightInput }
            };

            var section = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Width = InputTextWidth,
                Items = { (StackLayoutItem)header }
            };
            section.Items.Add(new Panel { Height = 8 });
            section.Items.Add((StackLayoutItem)inputs);
            section.Items.Add(new Panel { Height = 4 });
            section.Items.Add((StackLayoutItem)(errorLabel ?? new Panel { Height = ValidationMessageReservedHeight }));

            return section;
        }

        /// <summary>
        /// Creates a medium-weight section label (14px medium, dark) for input section headers.
        /// </summary>
        private Label CreateInputLabel(string text)
        {
            // Left-aligned so input headers line up with the left edge of their inputs.
            return new Label
            {
                Text = text,
                Font = MelratiaTheme.GetFontMedium(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left
            };
        }

        /// <summary>
        /// Centered 18pt medium title used by the registration form.
        /// </summary>
        private Label CreateRegistrationTitleLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = MelratiaTheme.GetFontMedium(18f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };
        }

        /// <summary>
        /// Returns only the title when the message is null, empty or whitespace; otherwise stacks
        /// the title over a centered message 6px below.
        /// </summary>
        private Control CreateRegistrationHeaderSection(string titleText, string? messageText = null)
        {
            var title = CreateRegistrationTitleLabel(titleText);

            if (string.IsNullOrWhiteSpace(messageText))
            {
                return title;
            }

            var message = new Label
            {
                Text = messageText!,
                Font = MelratiaTheme.GetFontRegular(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            // The center alignment keeps a short title centered over a wider wrapped message.
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { (StackLayoutItem)title, (StackLayoutItem)message }
            };
        }

        /// <summary>
        /// Creates the "License Key:" header label (14px medium, dark, left-aligned) for the license section.
        /// </summary>
        /// <param name="disabled">Whether this header is part of a disabled/non-editable form state.</param>
        private TableLayout CreateLicenseKeyHeader(bool disabled = false)
        {
            // Bottom vertical alignment anchors the text to the lower edge of its row, next to the
            // input below.
            var label = new Label
            {
                Text = "License Key:",
                Font = MelratiaTheme.GetFontMedium(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // A single-cell table of input width lets the label span the full width and stay
            // left-aligned with the input, rather than being centered by the outer layout.
            var table = new TableLayout { Width = InputTextWidth };
            // ScaleWidth makes the one cell fill the table's width.
            table.Rows.Add(new TableRow(new TableCell(label, false) { ScaleWidth = true }));
            return table;
        }

        /// <summary>
        /// Creates the registration agreement row with a checkbox and a link to the license agreement.
        /// </summary>
        /// <param name="enabled">Whether the checkbox and link are interactive.</param>
        private Control CreateRegistrationAgreementSection(bool enabled = true)
        {
            // With enabled false the handler stays null, so CreateLinkLabel gives the link a
            // default cursor and no hover or click behaviour.
            EventHandler<EventArgs>? agreementClickHandler = null;
            if (enabled)
            {
                agreementClickHandler = (s, e) =>
                {
                    OpenUrl("https://www.vendor.example/legal-terms/end-user-license-agreement");
                };
            }

            // The initial state comes from the view model, and the handler below writes every
            // change back.
            var agreementCheckBox = new CheckBox
            {
                Checked = _viewModel.HasAcceptedRegistrationTerms,
                ThreeState = false,
                Enabled = enabled,
                Size = new Size(12, 12)
            };
            // Checked is a nullable bool; comparing with true maps null to false before storing.
            agreementCheckBox.CheckedChanged += (sender, e) =>
            {
                _viewModel.HasAcceptedRegistrationTerms = agreementCheckBox.Checked == true;
            };

            var prefixLabel = new Label
            {
                Text = "By registering, you agree to our ",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            // 12pt link text placed inline after the prefix label, both vertically centered.
            var agreementLink = CreateLinkLabel("End User License Agreement", agreementClickHandler, 12f, true);
            agreementLink.TextAlignment = TextAlignment.Left;
            agreementLink.VerticalAlignment = VerticalAlignment.Center;

            var textLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { (StackLayoutItem)prefixLabel, (StackLayoutItem)agreementLink }
            };

            // The checkbox sits 6px to the left of the sentence, and the whole row is centered.
            var rowLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    (StackLayoutItem)agreementCheckBox,
                    (StackLayoutItem)textLayout
                }
            };

            // Wrapping the row in an outer centered stack keeps it centered horizontally when the
            // dialog layout stretches the control.
            return new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { (StackLayoutItem)rowLayout }
            };
        }

        /// <summary>
        /// Builds a centered checkbox-and-label row like the agreement row, bound to the view
        /// model's flag for new files.
        /// </summary>
        private Control CreateDontAskAgainSection()
        {
            var checkBox = new CheckBox
            {
                Checked = _viewModel.DontAskAgainOnNewFiles,
                ThreeState = false,
                Size = new Size(12, 12)
            };
            // A null Checked value is stored as false, as in the agreement checkbox.
            checkBox.CheckedChanged += (sender, e) =>
            {
                _viewModel.DontAskAgainOnNewFiles = checkBox.Checked == true;
            };

            var label = new Label
            {
                Text = "Don't ask me again on new files",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            var rowLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    (StackLayoutItem)checkBox,
                    (StackLayoutItem)label
                }
            };

            return new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { (StackLayoutItem)rowLayout }
            };
        }

        /// <summary>
        /// Creates a 10px regular validation message label with a fixed reserved height to prevent layout shift.
        /// </summary>
        private Label CreateValidationMessageLabel(string text, TextAlignment textAlignment = TextAlignment.Left)
        {
            // Blank or whitespace text becomes a transparent single space, and the fixed 18px
            // height matches the placeholder in CreateInputSection. For example, string.Empty
            // yields an invisible line the same height as a real message.
            var hasContent = !string.IsNullOrWhiteSpace(text);
            return new Label
            {
                Text = hasContent ? text : " ",
                Font = MelratiaTheme.GetFontRegular(10f, true),
                TextColor = hasContent ? MelratiaTheme.MelratiaLinkMissingColor : Colors.Transparent,
                TextAlignment = textAlignment,
                Height = ValidationMessageReservedHeight
            };
        }

        /// <summary>
        /// Unlike the validation label, this one has no fixed height and wraps by word at input
        /// width, so a long error can grow to several centered lines; blank text still keeps one
        /// invisible line.
        /// </summary>
        private Label CreateAccountTransitionErrorLabel(string? text)
        {
            var hasContent = !string.IsNullOrWhiteSpace(text);
            return new Label
            {
                Text = hasContent ? text : " ",
                Font = MelratiaTheme.GetFontRegular(10f, true),
                TextColor = hasContent ? MelratiaTheme.MelratiaLinkMissingColor : Colors.Transparent,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };
        }

        /// <summary>
        /// Same reserve-a-line behaviour as the validation label, but 12pt in the dark text colour,
        /// for neutral progress text rather than warnings.
        /// </summary>
        private Label CreateLoadingMessageLabel(string? text, TextAlignment textAlignment = TextAlignment.Center)
        {
            var hasContent = !string.IsNullOrWhiteSpace(text);
            return new Label
            {
                Text = hasContent ? text : " ",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = hasContent ? MelratiaTheme.MelratiaFontDarkColor : Colors.Transparent,
                TextAlignment = textAlignment,
                Height = ValidationMessageReservedHeight
            };
        }

        /// <summary>
        /// Creates the "Need help?" support label (12px regular, centered) with a copy-email context menu.
        /// </summary>
        /// <param name="textColor">Optional custom color; defaults to <see cref="MelratiaTheme.MelratiaFontDarkColor"/>.</param>
        private Label CreateSupportLabel(Color? textColor = null)
        {
            // The account-transition states pass the medium colour; every other caller gets the
            // dark default.
            var label = new Label
            {
                Text = "Need help? Email support@vendor.example",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = textColor ?? MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            // The address copied by the context menu is the one shown in the label text.
            AttachCopyEmailContext(label, "support@vendor.example");
            return label;
        }

        /// <summary>
        /// Attaches a right-click context menu with a "Copy email" action to the provided label.
        /// </summary>
        /// <param name="label">The label to receive the context menu.</param>
        /// <param name="email">The email address to copy to clipboard.</param>
        private static void AttachCopyEmailContext(Label label, string email)
        {
            // Only the alternate (usually right) mouse button opens the menu; other buttons pass
            // through without action here.
            label.MouseDown += (s, e) =>
            {
                if (e.Buttons == MouseButtons.Alternate)
                {
                    // e.Location is relative to the label, so it is converted to screen
                    // coordinates and truncated to whole pixels for ShowAt.
                    var screenPoint = label.PointToScreen(e.Location);
                    // A new one-item menu is created on each right-click; choosing it puts the
                    // address on the system clipboard.
                    var menu = new SimpleContextMenu(
                        ("Copy email", () => Clipboard.Instance.Text = email)
                    );
                    menu.ShowAt(new Point((int)screenPoint.X, (int)screenPoint.Y));
                }
            };
        }

        private Label CreateLinkLabel(string text, EventHandler<EventArgs>? clickHandler, float? fontSize = null,
            bool useUnderline = false)
        {
            // Falls back to 10pt when no size is given.
            var resolvedFontSize = fontSize ?? 10f;
            var font = MelratiaTheme.GetFontRegular(resolvedFontSize, true);
            // The pointer cursor is shown only when the label is clickable.
            var label = new Label
            {
                Text = text,
                Font = font,
                TextColor = MelratiaTheme.MelratiaFontMediumColor,
                Cursor = clickHandler != null ? Cursors.Pointer : Cursors.Default
            };

            if (clickHandler != null)
            {
                // On mouse enter the current colour is saved and the text is darkened; mouse leave
                // restores the saved colour. Saving on enter, not at creation, means a colour
                // changed later is what gets restored.
                var originalColor = label.TextColor;
                label.MouseEnter += (s, e) =>
                {
                    originalColor = label.TextColor;
                    label.TextColor = MelratiaTheme.MelratiaFontDarkColor;
                };
                label.MouseLeave += (s, e) =>
                {
                    label.TextColor = originalColor;
                };
                // The handler runs on mouse down rather than on release, and always receives
                // EventArgs.Empty instead of the mouse event arguments.
                label.MouseDown += (s, e) =>
                {
                    clickHandler.Invoke(s, EventArgs.Empty);
                };
            }

            return label;
        }

        /// <summary>
        /// Opens a URL in the default browser.
        /// </summary>
        /// <param name="url">The URL to open.</param>
        private static void OpenUrl(string url)
        {
            // UseShellExecute asks the operating system to open the URL with its default handler
            // instead of treating it as an executable path. Failures are logged, not rethrown, so
            // a missing browser cannot break the dialog.
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error($"Error opening URL: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a main layout with logo, title, optional input sections,
        /// submit button, and optional bottom sections.
        /// </summary>
        private Panel BuildMainContent(
            ImageView logo,
            Label title,
            StackLayout? inputSection1,
            StackLayout? inputSection2,
            SubmitButton button,
            Control? bottomSection1,
            Control? bottomSection2,
            Control? bottomSection3)
        {
            // Vertical rhythm in pixels: a 48px top spacer (32 × 1.5), 12 between logo and title,
            // 32 after the title, 16 after the first input section and 32 after the second.
            var logoHeight = 32;
            var headerToInputSpacing = 16;
            var validationMessageHeight = ValidationMessageReservedHeight;
            var titleToLogoSpacing = 12;
            var closingSpacing = 12;
            // Outer layout spacing is zero, so every gap comes from an explicit spacer panel. The
            // bottom padding is 12 instead of 24.
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, closingSpacing),
                Spacing = new Size(0, 0)
            };

            // The cast truncates 32 × 1.5 to 48.
            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = titleToLogoSpacing });
            layout.AddCentered(title);
            layout.Add(new Panel { Height = logoHeight });

            // Input sections are optional; skipping one also skips the spacer that follows it.
            if (inputSection1 != null)
            {
                // First input section: header integrated in CreateInputSection
                layout.AddCentered(inputSection1);
                layout.Add(new Panel { Height = headerToInputSpacing });
            }

            if (inputSection2 != null)
            {
                layout.AddCentered(inputSection2);
                layout.Add(new Panel { Height = logoHeight });
            }

            layout.AddCentered(button);
            // Reserves a validation-message height under the button.
            layout.Add(new Panel { Height = validationMessageHeight });

            if (bottomSection1 != null)
            {
                layout.AddCentered(bottomSection1);
            }

            // The second bottom section gets a 12px gap above it; the first sits directly under
            // the reserved space.
            if (bottomSection2 != null)
            {
                layout.Add(new Panel { Height = titleToLogoSpacing });
                layout.AddCentered(bottomSection2);
            }

            // Either way a null row takes the leftover height. When there is a third bottom
            // section, that row pushes it to the bottom edge; otherwise it simply closes the
            // layout.
            if (bottomSection3 != null)
            {
                layout.Add(null);
                layout.AddCentered(bottomSection3);
            }
            else
            {
                layout.Add(null);
            }

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        /// <summary>
        /// Builds registration layout for first-time activation with the locked 12/24/10/4 spacing.
        /// </summary>
        private Panel BuildRegistrationContent(
            ImageView logo,
            Control headerSection,
            StackLayout licenseKeySection,
            StackLayout emailSection,
            SubmitButton button,
            Control? agreementSection,
            Control? supportLabel,
            Control? switcherSection = null)
        {
            // Fixed sequence: 32px top spacer, logo, 12, header, 24, license section, 10, email
            // section, 4, button, 18, then the optional agreement. The input sections already
            // carry their own 8 + 4 + 18 internal spacing, so the 10 and 4 gaps are added on top.
            var closingSpacing = 12;
            var comfortablyHeaderToLicenseSpacing = 24;
            var compactLicenseToEmailSpacing = 10;
            var compactEmailToSubmitSpacing = 4;
            var validationMessageHeight = ValidationMessageReservedHeight;
            var headerBottomSpacing = 12;
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, closingSpacing),
                Spacing = new Size(0, 0)
            };

            // The top spacer is 32px here, not the 48px used by the other layouts.
            layout.Add(new Panel { Height = 32 });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = headerBottomSpacing });
            layout.AddCentered(headerSection);
            layout.Add(new Panel { Height = comfortablyHeaderToLicenseSpacing });
            layout.AddCentered(licenseKeySection);
            layout.Add(new Panel { Height = compactLicenseToEmailSpacing });
            layout.AddCentered(emailSection);
            layout.Add(new Panel { Height = compactEmailToSubmitSpacing });
            layout.AddCentered(button);
            layout.Add(new Panel { Height = validationMessageHeight });

            if (agreementSection != null)
            {
                layout.AddCentered(agreementSection);
            }

            // The null row takes the spare height, separating the form above from the switcher and
            // support label, which end up at the bottom.
            layout.Add(null);

            if (switcherSection != null)
            {
                layout.AddCentered(switcherSection);
                // A 6px gap keeps the switcher just above the support label.
                layout.Add(new Panel { Height = 6 });
            }

            if (supportLabel != null)
            {
                layout.AddCentered(supportLabel);
            }

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        /// <summary>
        /// Builds a centered layout with logo, title, spacer, and submit button.
        /// </summary>
        private Panel BuildCenteredContent(
            ImageView logo,
            Label title,
            Label? subtitle,
            Control? info1,
            Control? info2,
            Control? info3,
            SubmitButton button,
            Control? bottomLink)
        {
            // Uses 48px above the logo and 32px below it. The title, info1 and info2 get 12px
            // gaps; the subtitle and info3 are followed by 32px.
            var logoHeight = 32;
            var spacingHeight = 12;
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(title);
            layout.Add(new Panel { Height = spacingHeight });

            if (subtitle != null)
            {
                layout.AddCentered(subtitle);
                layout.Add(new Panel { Height = logoHeight });
            }

            if (info1 != null)
            {
                layout.AddCentered(info1);
                layout.Add(new Panel { Height = spacingHeight });
            }

            if (info2 != null)
            {
                layout.AddCentered(info2);
                layout.Add(new Panel { Height = spacingHeight });
            }

            if (info3 != null)
            {
                layout.AddCentered(info3);
                layout.Add(new Panel { Height = logoHeight });
            }

            // The button sits between two null rows, so the spare height is split above and below
            // it instead of being pushed to one end.
            layout.Add(null);

            layout.AddCentered(button);

            if (bottomLink != null)
            {
                // An optional link hangs 32px below the button, inside the space between the two
                // flexible rows.
                layout.Add(new Panel { Height = logoHeight });
                layout.AddCentered(bottomLink);
            }

            layout.Add(null);

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        /// <summary>
        /// Builds two-option layout with logo, title, two buttons, and bottom link.
        /// </summary>
        private Panel BuildTwoOptionContent(
            ImageView logo,
            Label title,
            Control message,
            SubmitButton option1Button,
            SubmitButton option2Button,
            Control? bottomLink,
            Control? bottomAnchor = null)
        {
            // After 48px of top space, the logo, a 32px gap and the title, a 90px gap sits before
            // the first button; the second button follows 12px below the first.
            var logoHeight = 32;
            var logoToTitleSpacing = 90;
            var buttonSpacing = 12;

            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 12),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(title);
            layout.Add(new Panel { Height = logoToTitleSpacing });
            layout.AddCentered(option1Button);
            layout.Add(new Panel { Height = buttonSpacing });
            layout.AddCentered(option2Button);

            // Each bottom element is preceded by a null row. With both present, the spare height
            // is split between the two rows; with neither, one trailing null row keeps the stack
            // at the top.
            if (bottomLink != null)
            {
                layout.Add(null);
                layout.AddCentered(bottomLink);
            }
            if (bottomAnchor != null)
            {
                layout.Add(null);
                layout.AddCentered(bottomAnchor);
            }
            else if (bottomLink == null)
            {
                layout.Add(null);
            }

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        private Panel BuildAccountTransitionContent(
            ImageView logo,
            Label title,
            Control? subtitle,
            SubmitButton button,
            Control? underButton,
            Control supportLabel,
            Control? errorLabel = null)
        {
            // The title comes 32px below the logo; an optional subtitle follows 24px lower.
            var logoHeight = 32;
            var spacingHeight = 12;
            var subtitleToButtonSpacing = 24;
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(title);

            if (subtitle != null)
            {
                layout.Add(new Panel { Height = subtitleToButtonSpacing });
                layout.AddCentered(subtitle);
            }

            // This null row pushes the button group down from the header.
            layout.Add(null);

            layout.AddCentered(button);

            // The error label comes directly under the button, before any under-button content,
            // with 12px gaps between each.
            if (errorLabel != null)
            {
                layout.Add(new Panel { Height = spacingHeight });
                layout.AddCentered(errorLabel);
            }

            if (underButton != null)
            {
                layout.Add(new Panel { Height = spacingHeight });
                layout.AddCentered(underButton);
            }

            // The second null row pins the support label to the bottom edge, with the button group
            // floating between the two flexible rows.
            layout.Add(null);
            layout.AddCentered(supportLabel);

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        /// <summary>
        /// Builds valid/invalid layout with plan, license id, expiration, button—and optional link content.
        /// </summary>
        private Panel BuildValidInvalidContent(
            ImageView logo,
            Control planControl,
            StackLayout licenseIdSection,
            Label? expirationLabel,
            SubmitButton button,
            Control? linkBelowButton,
            Control bottomLink,
            int? planToSectionSpacing = null)
        {
            // The gap below the plan control defaults to 64px (32 × 2) when planToSectionSpacing
            // is null; the account-info state passes 16. A fixed 48px always follows the license
            // section.
            var logoHeight = 32;
            var spacingHeight = 12;
            var closingSpacing = 12;
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, closingSpacing),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = spacingHeight });
            layout.AddCentered(planControl);
            layout.Add(new Panel { Height = planToSectionSpacing ?? (logoHeight * 2) });
            layout.AddCentered(licenseIdSection);
            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });

            // The optional expiration text sits 12px above the button.
            if (expirationLabel != null)
            {
                layout.AddCentered(expirationLabel);
                layout.Add(new Panel { Height = spacingHeight });
            }

            layout.AddCentered(button);

            if (linkBelowButton != null)
            {
                // A fixed 14px gap sits between the button and the optional link.
                layout.Add(new Panel { Height = 14 });
                layout.AddCentered(linkBelowButton);
            }

            if (bottomLink != null)
            {
                // The bottom link is placed after a 64px gap rather than a flexible row, so its
                // position depends on the height of the content above.
                layout.Add(new Panel { Height = logoHeight * 2 });
                layout.AddCentered(bottomLink);
            }

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        /// <summary>
        /// Builds a link-file layout with logo, title, optional subtitle, optional error label,
        /// action buttons, optional link, and optional bottom link.
        /// </summary>
        /// <param name="logo">Logo image view.</param>
        /// <param name="title">Title label.</param>
        /// <param name="message">Description label.</param>
        /// <param name="errorLabel">Optional error label displayed between description and buttons.</param>
        /// <param name="cancelButton">Cancel button.</param>
        /// <param name="submitButton">Submit button.</param>
        /// <param name="bottomLink">Optional bottom link.</param>
        /// <param name="subtitleLabel">Optional subtitle label displayed below title.</param>
        /// <param name="dontAskRow">Optional "Don't ask again" checkbox row.</param>
        private Panel BuildLinkFileContent(
            ImageView logo,
            Label title,
            Label message,
            Label errorLabel,
            SubmitButton cancelButton,
            SubmitButton submitButton,
            Control? bottomLink = null,
            Label? subtitleLabel = null,
            Control? dontAskRow = null)
        {
            // Order: 48px spacer, logo, 32, title, 12, optional subtitle with 12 below, a null
            // row, error label, 12, submit, 12, cancel, optional checkbox row, 32, the message,
            // and a final null row. The message therefore appears below the buttons, not above
            // them.
            var logoHeight = 32;
            var spacingHeight = 12;
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(title);
            layout.Add(new Panel { Height = spacingHeight });

            if (subtitleLabel != null)
            {
                layout.AddCentered(subtitleLabel);
                layout.Add(new Panel { Height = spacingHeight });
            }

            // This null row absorbs spare height so the error label and buttons are pushed down
            // from the title block.
            layout.Add(null);

            if (errorLabel != null)
            {
                layout.AddCentered(errorLabel);
                layout.Add(new Panel { Height = spacingHeight });
            }

            // The submit button is placed above the cancel button.
            layout.AddCentered(submitButton);
            layout.Add(new Panel { Height = 12 });
            layout.AddCentered(cancelButton);

            if (dontAskRow != null)
            {
                layout.Add(new Panel { Height = spacingHeight });
                layout.AddCentered(dontAskRow);
            }

            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(message);

            // Both branches add a null row. With a bottom link, that row pushes the link to the
            // bottom edge; without one, it just fills the remaining space.
            if (bottomLink != null)
            {
                layout.Add(null);
                layout.AddCentered(bottomLink);
            }
            else
            {
                layout.Add(null);
            }

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        /// <summary>
        /// Creates the loading state content.
        /// </summary>
        private Panel CreateLoadingContent()
        {
            // While a stored license is being checked, a status-only screen is shown instead of
            // the registration form.
            if (_viewModel.IsValidatingStoredLicense)
            {
                return CreateValidatingContent();
            }

            var logo = CreateLogoView();

            var title = CreateRegistrationTitleLabel("Register your license to start\nbuilding with Melratia in Rhino");

            // The registration fields are shown disabled here, so the form keeps its look while
            // the user cannot edit it.
            var licenseKeyInput = new RoundedTextBox
            {
                PlaceholderText = "Enter your license key",
                Size = new Size(InputTextWidth, InputTextHeight),
                Font = MelratiaTheme.GetFontRegular(16f, true),
                BorderRadius = 6,
                BorderColor = MelratiaTheme.MelratiaAccentAreaColor,
                FocusBorderColor = MelratiaTheme.MelratiaLinkedColor,
                Enabled = false
            };
            // The two-way binding resolves against the DataContext that Eto inherits from an
            // enclosing control, not against _viewModel directly, so the field only fills once
            // that context is set.
            licenseKeyInput.InnerTextBox.TextBinding.BindDataContext<LicenseManagementViewModel>(vm => vm.LicenseKeyInput,
                DualBindingMode.TwoWay);

            // The header is built the same way whatever this flag is set to.
            var licenseKeyHeader = CreateLicenseKeyHeader(disabled: true);
            // Empty validation labels reserve the 18px message line invisibly, keeping the same
            // height as when an error is shown.
            var licenseKeySection = CreateInputSection(licenseKeyHeader, licenseKeyInput,
                CreateValidationMessageLabel(string.Empty));

            var emailInput = new RoundedTextBox
            {
                PlaceholderText = "Enter your email",
                Font = MelratiaTheme.GetFontRegular(16f, true),
                Size = new Size(InputTextWidth, InputTextHeight),
                BorderRadius = 6,
                BorderColor = MelratiaTheme.MelratiaAccentAreaColor,
                FocusBorderColor = MelratiaTheme.MelratiaLinkedColor,
                Enabled = false
            };
            // The email box binds the same way to the view model's user id input.
            emailInput.InnerTextBox.TextBinding.BindDataContext<LicenseManagementViewModel>(vm => vm.UserIdInput,
                DualBindingMode.TwoWay);

            var emailHeader = new Label
            {
                Text = "Email:",
                Font = MelratiaTheme.GetFontMedium(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left
            };
            var emailSection = CreateInputSection(emailHeader, emailInput,
                CreateValidationMessageLabel(string.Empty));

            // Disabled agreement: the checkbox cannot be toggled, and the link has no click
            // handler or pointer cursor.
            var agreementSection = CreateRegistrationAgreementSection(false);

            // The agreement row and the loading message are stacked 6px apart and passed together
            // in the agreement slot, so the message sits just under the agreement.
            var loadingFooter = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    (StackLayoutItem)agreementSection,
                    (StackLayoutItem)CreateLoadingMessageLabel(_viewModel.LoadingMessage, TextAlignment.Center)
                }
            };

            var supportLabel = CreateSupportLabel();

            // No switcher section is passed, so the support label alone sits at the bottom.
            return BuildRegistrationContent(
                logo,
                title,
                licenseKeySection,
                emailSection,
                _submitButton,
                loadingFooter,
                supportLabel,
                null);
        }

        /// <summary>
        /// Creates the invalid license state content.
        /// Shows the 60px logo, the My Melratia Plan label, the License Not Validated status,
        /// the expiration text and the submit button.
        /// </summary>
        private Panel CreateInvalidLicenseContent()
        {
            // The status screens use a 60px logo instead of the 30px default.
            var logo = CreateLogoView(60);

            var planLabel = new Label
            {
                Text = "My Melratia Plan",
                Font = MelratiaTheme.GetFontMedium(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                VerticalAlignment = VerticalAlignment.Center
            };

            var statusLabel = new Label
            {
                Text = "License Not Validated",
                Font = MelratiaTheme.GetFontMedium(16f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The error icon is loaded at 20×20 directly, without the try/catch fallback used for
            // the logo.
            var statusIcon = ImageHelper.LoadSvgImage(
                "Melratia.Assets.Images.LicenseManagement.licensing-error.svg", 20, 20);
            var statusIconView = new ImageView { Image = statusIcon, Size = new Size(20, 20) };

            var statusRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    (StackLayoutItem)statusLabel,
                    (StackLayoutItem)statusIconView
                }
            };

            // Giving the section input width keeps the status row left-aligned within a centered
            // 330px column.
            var statusSection = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 9,
                Width = InputTextWidth,
                Items =
                {
                    (StackLayoutItem)statusRow
                }
            };

            // The expiration text comes from the view model at build time.
            var expirationLabel = new Label
            {
                Text = _viewModel.ExpirationDisplayText,
                Font = MelratiaTheme.GetFontMedium(18f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            var supportLabel = CreateSupportLabel();

            // No link goes below the button; the support label is passed as the bottom link, 64px
            // under the button.
            return BuildValidInvalidContent(logo, planLabel, statusSection, expirationLabel,
                _submitButton, null, supportLabel);
        }

        /// <summary>
        /// Builds its own layout: 48px spacer, logo, 32, title, 12, message, a null row, submit
        /// button, 32, support label. Button and support label therefore sit at the bottom.
        /// </summary>
        private Panel CreateServerUnreachableContent()
        {
            var logo = CreateLogoView(60);

            var title = new Label
            {
                Text = "Can't reach the licensing server",
                Font = MelratiaTheme.GetFontMedium(24f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };

            var message = new Label
            {
                Text = "Your license is saved on this machine. We couldn't reach the server to confirm it. Check your connection (firewall, VPN, or proxy) and retry.",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };

            var supportLabel = CreateSupportLabel();

            const int logoHeight = 32;
            const int spacingHeight = 12;
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(title);
            layout.Add(new Panel { Height = spacingHeight });
            layout.AddCentered(message);
            // Spare height goes here, separating the explanation from the retry button.
            layout.Add(null);
            layout.AddCentered(_submitButton);
            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(supportLabel);

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        /// <summary>
        /// Shown while a stored license is being validated. Displays the loading message
        /// (or "Connecting to Melratia...") instead of the register form.
        /// </summary>
        private Panel CreateValidatingContent()
        {
            var logo = CreateLogoView(60);

            // A blank or whitespace loading message is replaced with a default connecting text.
            var statusLabel = new Label
            {
                Text = string.IsNullOrWhiteSpace(_viewModel.LoadingMessage)
                    ? "Connecting to Melratia..."
                    : _viewModel.LoadingMessage,
                Font = MelratiaTheme.GetFontMedium(18f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };

            var supportLabel = CreateSupportLabel();

            const int logoHeight = 32;
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(statusLabel);
            // The null row pushes the support label to the bottom, leaving the status text near
            // the top.
            layout.Add(null);
            layout.AddCentered(supportLabel);

            return new Panel
            {
                Size = new Size(_dialogWidth, _dialogHeight),
                Content = layout
            };
        }

        /// <summary>
        /// Creates the success state content with Done button.
        /// </summary>
        private Panel CreateSuccessContent()
        {
            // Reuses the link-file layout, so success has a status line, an error slot, submit and
            // cancel buttons, then the explanatory text.
            var logo = CreateLogoView(60);

            var successTitle = new Label
            {
                Text = "Success!",
                Font = MelratiaTheme.GetFontMedium(24f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            var successStatus = new Label
            {
                Text = "Your license is active.",
                Font = MelratiaTheme.GetFontMedium(18f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            var successDetail = new Label
            {
                Text = "Your file stays on your device. Melratia connects to it by its saved location. You can connect this file anytime by launching Melratia again.",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };

            // Empty error text yields an invisible 18px line, so the buttons do not move when an
            // error appears.
            var errorLabel = CreateValidationMessageLabel(_viewModel.ErrorMessage, TextAlignment.Center);
            var supportLabel = CreateSupportLabel();

            // successStatus is passed as the subtitle under the title, and the support label as
            // the bottom link; no checkbox row is passed.
            return BuildLinkFileContent(logo, successTitle, successDetail, errorLabel,
                _cancelButton, _submitButton, supportLabel, successStatus);
        }

        private Panel CreateLinkFileContent()
        {
            var logo = CreateLogoView(60);

            var linkTitle = new Label
            {
                Text = "Use Melratia in this file?",
                Font = MelratiaTheme.GetFontMedium(24f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            // The file path may be long, so it wraps at the dialog width minus 40 rather than
            // input width; for a 400px dialog, that is 360px.
            var linkMessage = new Label
            {
                Text = _viewModel.CurrentFilePath,
                Font = MelratiaTheme.GetFontRegular(16f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = _dialogWidth - 40,
                Wrap = WrapMode.Word
            };

            var filePersistenceLabel = new Label
            {
                Text = "Your file stays on your device. Melratia connects to it by its saved location. Renaming or moving the file may disconnect your Melratia history.",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };

            var linkErrorLabel = CreateValidationMessageLabel(_viewModel.ErrorMessage, TextAlignment.Center);
            var linkSupportLabel = CreateSupportLabel();
            var dontAskRow = CreateDontAskAgainSection();

            // The path is shown as the subtitle, the persistence note below the buttons, and the
            // checkbox row under the cancel button.
            return BuildLinkFileContent(logo, linkTitle, filePersistenceLabel, linkErrorLabel,
                _cancelButton, _submitButton, linkSupportLabel, linkMessage, dontAskRow);
        }

        /// <summary>
        /// Shows only a title and a centered address line with a copy menu; no button is placed.
        /// </summary>
        private Panel CreateContactSupportContent()
        {
            var logo = CreateLogoView(60);
            var contactCopy = new Label
            {
                Text = "Need help?",
                Font = MelratiaTheme.GetFontMedium(24f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };
            var email = new Label
            {
                Text = "Please email support@vendor.example",
                Font = MelratiaTheme.GetFontMedium(18f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };
            // Right-clicking the address offers the same copy menu as the support labels.
            AttachCopyEmailContext(email, "support@vendor.example");

            const int logoHeight = 32;
            const int spacingHeight = 12;
            // This panel uses a fixed 300px height instead of the dialog height passed to the
            // constructor.
            const int dialogHeight = 300;
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = (int)(logoHeight * 1.5) });
            layout.AddCentered(logo);
            layout.Add(new Panel { Height = logoHeight });
            layout.AddCentered(contactCopy);
            layout.Add(new Panel { Height = spacingHeight });
            layout.AddCentered(email);
            // The trailing null row keeps the content at the top of the shorter panel.
            layout.Add(null);

            return new Panel
            {
                Size = new Size(_dialogWidth, dialogHeight),
                Content = layout
            };
        }

        private Panel CreateBetaMigrationContent()
        {
            var logo = CreateLogoView(60);
            var title = new Label
            {
                Text = "Melratia is moving out of Beta 🎉",
                Font = MelratiaTheme.GetFontMedium(24f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };
            var message = new Label
            {
                Text = "To keep using Melratia, finish setting up your account. Already have a Melratia account? Use Sign in instead below.",
                Font = MelratiaTheme.GetFontRegular(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };
            var timeNotice = new Label
            {
                Text = "It should take less than 2min.",
                Font = MelratiaTheme.GetFontRegular(10f, true),
                TextColor = MelratiaTheme.MelratiaFontMediumColor,
                TextAlignment = TextAlignment.Center
            };
            var exitingPrefix = new Label
            {
                Text = "Already have an account? ",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = MelratiaTheme.MelratiaFontMediumColor,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The lambda ignores sender and args and just asks the view model to start the sign-in
            // flow.
            var exitingLink = CreateLinkLabel("Sign in instead", (_, _) => _viewModel.BeginSignInInstead(), 12f, true);
            exitingLink.VerticalAlignment = VerticalAlignment.Center;
            var exitingLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { (StackLayoutItem)exitingPrefix, (StackLayoutItem)exitingLink }
            };

            // The time notice and the sign-in row are stacked 4px apart and passed as under-button
            // content, so they appear below the error label.
            var migrationLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { (StackLayoutItem)timeNotice, (StackLayoutItem)exitingLayout }
            };

            // The support label uses the medium text colour in this screen and the other
            // account-transition screens.
            return BuildAccountTransitionContent(
                logo,
                title,
                message,
                _submitButton,
                migrationLayout,
                CreateSupportLabel(MelratiaTheme.MelratiaFontMediumColor),
                CreateAccountTransitionErrorLabel(_viewModel.ErrorMessage));
        }

        private Panel CreateAccountSetupCompleteContent()
        {
            var logo = CreateLogoView(60);
            var title = new Label
            {
                Text = "Account Set Up Complete",
                Font = MelratiaTheme.GetFontMedium(24f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };
            // When the claim email is blank, a generic message without an address is shown.
            var email = _viewModel.ClaimEmail;
            var message = new Label
            {
                Text = string.IsNullOrWhiteSpace(email)
                    ? "All your previous history has been carried over to your new account."
                    : $"All your previous history has been carried over to your account with this email: {email}",
                Font = MelratiaTheme.GetFontRegular(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };

            // Nothing is placed under the button; only the error label and support label follow
            // it.
            return BuildAccountTransitionContent(
                logo,
                title,
                message,
                _submitButton,
                null,
                CreateSupportLabel(MelratiaTheme.MelratiaFontMediumColor),
                CreateAccountTransitionErrorLabel(_viewModel.ErrorMessage));
        }

        private Panel CreateWelcomeContent()
        {
            var logo = CreateLogoView(60);
            var title = new Label
            {
                Text = "Welcome to Melratia",
                Font = MelratiaTheme.GetFontMedium(24f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };
            var message = new Label
            {
                Text = "You'll be redirected to sign in securely",
                Font = MelratiaTheme.GetFontRegular(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };
            var accountPrefix = new Label
            {
                Text = "Don't have an account? ",
                Font = MelratiaTheme.GetFontRegular(12f, true),
                TextColor = MelratiaTheme.MelratiaFontMediumColor,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The sign-up link starts the keyless sign-up flow through the view model.
            var accountLink = CreateLinkLabel("Sign up", (_, _) => _viewModel.BeginKeylessSignUp(), 12f, true);
            accountLink.VerticalAlignment = VerticalAlignment.Center;
            var accountLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { (StackLayoutItem)accountPrefix, (StackLayoutItem)accountLink }
            };

            return BuildAccountTransitionContent(
                logo,
                title,
                message,
                _submitButton,
                accountLayout,
                CreateSupportLabel(MelratiaTheme.MelratiaFontMediumColor),
                CreateAccountTransitionErrorLabel(_viewModel.ErrorMessage));
        }

        /// <summary>
        /// Shows the signed-in account summary, using the valid/invalid layout with the plan title
        /// in the plan slot.
        /// </summary>
        private Panel CreateAccountInfoContent()
        {
            var logo = CreateLogoView(60);
            var title = new Label
            {
                Text = "My Melratia Plan",
                Font = MelratiaTheme.GetFontMedium(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            var statusLabel = new Label
            {
                Text = "Signed in",
                Font = MelratiaTheme.GetFontMedium(16f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The icon view is sized before loading, so a failed or null load leaves a blank 20px
            // square and the row keeps its spacing.
            var statusIconView = new ImageView { Size = new Size(20, 20) };
            try
            {
                var statusIcon = ImageHelper.LoadSvgImage(
                    "Melratia.Assets.Images.LicenseManagement.licensing-success.svg", 20, 20);
                if (statusIcon != null)
                {
                    statusIconView.Image = statusIcon;
                }
            }
            catch
            {
                // Keep blank image when SVG load fails
            }

            var statusRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items = { (StackLayoutItem)statusLabel, (StackLayoutItem)statusIconView }
            };

            // Between a value and the next field heading, the 4px spacer panel adds to the 6px
            // stack spacing on both sides: 6 + 4 + 6 = 16px.
            var infoSection = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Width = InputTextWidth,
                Items =
                {
                    (StackLayoutItem)statusRow,
                    (StackLayoutItem)new Panel { Height = 4 },
                    (StackLayoutItem)CreateInfoFieldLabel("Account:"),
                    (StackLayoutItem)CreateInfoValueLabel(_viewModel.AccountEmail),
                    (StackLayoutItem)new Panel { Height = 4 },
                    (StackLayoutItem)CreateInfoFieldLabel("Plan:"),
                    (StackLayoutItem)CreateInfoValueLabel(_viewModel.AccountPlanDisplay),
                    (StackLayoutItem)new Panel { Height = 4 },
                    (StackLayoutItem)CreateInfoFieldLabel("Acting as:"),
                    (StackLayoutItem)CreateInfoValueLabel(_viewModel.ActingAccountDisplay)
                }
            };

            var supportLabel = CreateSupportLabel();
            var signOutLink = CreateLinkLabel("Sign out", (_, _) => _viewModel.BeginSignOut(), 12f, true);

            // Passes 16 instead of the default 64px below the title, no expiration label, the
            // sign-out link 14px under the button, and the support label at the bottom.
            return BuildValidInvalidContent(
                logo,
                title,
                infoSection,
                null,
                _submitButton,
                signOutLink,
                supportLabel,
                16);
        }

        /// <summary>
        /// Field headings match the input-header style: 14pt medium, left-aligned.
        /// </summary>
        private Label CreateInfoFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                Font = MelratiaTheme.GetFontMedium(14f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left
            };
        }

        /// <summary>
        /// Null or blank values show an em dash, so each field keeps a visible line. Long values
        /// wrap by word at input width.
        /// </summary>
        private Label CreateInfoValueLabel(string? text)
        {
            return new Label
            {
                Text = string.IsNullOrWhiteSpace(text) ? "—" : text,
                Font = MelratiaTheme.GetFontRegular(16f, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left,
                Width = InputTextWidth,
                Wrap = WrapMode.Word
            };
        }
    }
}
