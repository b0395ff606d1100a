/*
 * Shows a single always-on-top notice that a newer client version is required, with buttons to
 * open Rhino's Package Manager or to dismiss. The static Show keeps at most one dialog alive: the
 * shared instance field is set under a lock when a dialog is created and cleared by the Closed
 * handler. The window cancels every close attempt until one of its buttons sets a flag, so it can
 * only be left through those buttons. The constructor builds the content panel once and lays a
 * transparent drag strip over the top of it.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Update;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;
using Rhino;

namespace CyreTra.UI.Views
{
    /// <summary>
    /// Floating dialog shown when a newer client version is required. The user
    /// can open the Package Manager to update or dismiss the dialog.
    /// </summary>
    public class UpdateRequiredDialog : BaseFloatingDialog
    {
        /// <summary>
        /// Guards _currentInstance, which Show reads and writes and the Closed handler clears,
        /// possibly from different calls.
        /// </summary>
        private static readonly object _instanceLock = new object();
        private static UpdateRequiredDialog _currentInstance;

        private const int LogoSize = 60;
        private const int DragAreaHeight = 40;
        protected override int DialogWidth => 455;
        protected override int DialogHeight => 581;
        protected override int BorderRadius => 8;

        /// <summary>
        /// Set only by the two button handlers just before they call Close(); while false, the
        /// Closing handler cancels the close.
        /// </summary>
        private bool _allowClose = false;

        /// <summary>
        /// If a dialog is already open, it is only brought to the front, and the new message and
        /// version arguments are ignored. Otherwise a new dialog is created and shown while the
        /// lock is held.
        /// </summary>
        public static void Show(string message, string minimumVersion = null, string clientVersion = null, string docsUrl = null)
        {
            lock (_instanceLock)
            {
                if (_currentInstance != null)
                {
                    _currentInstance.BringToFront();
                    return;
                }

                _currentInstance = new UpdateRequiredDialog(message, minimumVersion, clientVersion, docsUrl);
                _currentInstance.Show();
            }
        }

        private UpdateRequiredDialog(string message, string minimumVersion, string clientVersion, string docsUrl)
        {
            Title = "Melratia — Update Required";
            Topmost = true;

            // Swallow the H key.
            KeyDown += (s, e) =>
            {
                if (e.Key == Keys.H)
                {
                    e.Handled = true;
                }
            };

            // Cancelling here blocks every close that does not come from a button handler, so the
            // title-bar close does nothing.
            Closing += (s, e) =>
            {
                if (!_allowClose)
                {
                    e.Cancel = true;
                }
            };

            // Clearing the shared reference lets the next Show call build a fresh dialog instead
            // of fronting a closed one.
            Closed += (s, e) =>
            {
                lock (_instanceLock)
                {
                    _currentInstance = null;
                }
            };

            Shown += (s, e) => CenterOnScreen();

            BuildLayout(message, minimumVersion, clientVersion, docsUrl);
        }

        private void BuildLayout(string message, string minimumVersion, string clientVersion, string docsUrl)
        {
            // The content is added first and the drag strip second, both at the origin. The strip
            // spans the full 455 px width and is DragAreaHeight (40 px) tall.
            _layout.Add(CreateContent(message, minimumVersion, clientVersion, docsUrl), Point.Empty);

            // Invisible drag handle covering the top strip.
            var dragArea = new Drawable
            {
                Size = new Size(DialogWidth, DragAreaHeight),
                BackgroundColor = Colors.Transparent
            };
            DraggableWindowHelper.EnableDragging(this, dragArea);
            _layout.Add(dragArea, Point.Empty);
        }

        private Panel CreateContent(string message, string minimumVersion, string clientVersion, string docsUrl)
        {
            const int spacingL = 32;
            const int spacingM = 12;

            var logo = new ImageView
            {
                Image = ImageHelper.LoadSvgImage(
                    "Melratia.Assets.Images.Branding.MelratiaLogo.svg",
                    LogoSize,
                    LogoSize),
                Size = new Size(LogoSize, LogoSize)
            };

            // The width 455 - 48 = 407 matches the 24 px left and right padding of the layout
            // below, so the wrapped text fills the padded area.
            var headline = new Label
            {
                Text = "Update Required",
                Font = MelratiaTheme.GetFontMedium(24),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Width = DialogWidth - 48
            };

            var subhead = new Label
            {
                Text = message,
                Font = MelratiaTheme.GetFontMedium(18),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Width = DialogWidth - 48
            };

            var updateButton = new SubmitButton
            {
                Text = "Open Package Manager",
                Size = new Size(220, 36),
                Font = MelratiaTheme.GetFontMedium(14),
                Enabled = true,
                NormalColor = MelratiaTheme.MelratiaGreenColor,
                HoverColor = MelratiaTheme.MelratiaGreenDimColor,
                PressedColor = MelratiaTheme.MelratiaGreenDarkColor,
                TextColor = MelratiaTheme.MelratiaFontDarkColor
            };
            updateButton.Click += (s, e) =>
            {
                // The flag must be set before Close() or the Closing handler would cancel it. The
                // dialog closes before the Package Manager command is run.
                _allowClose = true;
                Close();
                RhinoApp.RunScript("_PackageManager", false);
            };

            var dismissButton = new SubmitButton
            {
                Text = "Dismiss",
                Size = new Size(220, 36),
                Font = MelratiaTheme.GetFontMedium(14),
                Enabled = true,
                NormalColor = MelratiaTheme.MelratiaAccentAreaColor,
                HoverColor = Color.Parse("#DADAD0"),
                PressedColor = Color.Parse("#C8C8BE"),
                TextColor = MelratiaTheme.MelratiaFontDarkColor
            };
            dismissButton.Click += (s, e) =>
            {
                // Only the dismiss path resets UpdateRequiredHandler; the update button closes
                // without doing so.
                UpdateRequiredHandler.Reset();
                _allowClose = true;
                Close();
            };

            // Optional version info / learn-more link below the buttons.
            Label versionInfo = null;
            // Each non-blank version gets its own line. With both versions, for example "1.0" and
            // "1.2", the label shows "Your version: 1.0" over "Required version: 1.2". With
            // neither, no label and no spacer are added.
            var versionParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(clientVersion))
                versionParts.Add("Your version: " + clientVersion);
            if (!string.IsNullOrWhiteSpace(minimumVersion))
                versionParts.Add("Required version: " + minimumVersion);
            if (versionParts.Count > 0)
            {
                versionInfo = new Label
                {
                    Text = string.Join("\n", versionParts),
                    Font = MelratiaTheme.GetFontRegular(12),
                    TextColor = MelratiaTheme.MelratiaFontMediumColor,
                    TextAlignment = TextAlignment.Center
                };
            }

            LinkButton docsLink = null;
            // The link is created only for a non-blank URL; the click handler captures docsUrl and
            // passes it unchanged to MessageRenderer.OpenUrl.
            if (!string.IsNullOrWhiteSpace(docsUrl))
            {
                docsLink = new LinkButton { Text = "Learn more" };
                docsLink.Click += (s, e) => MessageRenderer.OpenUrl(docsUrl);
            }

            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            // The top spacer is 32 * 1.5 = 48 px, taller than the 32 px gap used between the logo
            // and the headline.
            layout.Add(new Panel { Height = (int)(spacingL * 1.5) });
            layout.AddCentered(logo, verticalCenter: true);
            layout.Add(new Panel { Height = spacingL });
            layout.AddCentered(headline, verticalCenter: true);
            layout.Add(new Panel { Height = spacingM });
            layout.AddCentered(subhead, verticalCenter: true);

            // This null row and the one at the end are the flexible spacers. Leftover height is
            // taken by them, so the buttons and version info float between the subhead and the
            // bottom padding.
            layout.Add(null); // flexible spacer

            layout.AddCentered(updateButton, verticalCenter: true);
            layout.Add(new Panel { Height = spacingM });
            layout.AddCentered(dismissButton, verticalCenter: true);

            if (versionInfo != null)
            {
                layout.Add(new Panel { Height = spacingL });
                layout.AddCentered(versionInfo, verticalCenter: true);
            }

            if (docsLink != null)
            {
                layout.Add(new Panel { Height = spacingM });
                layout.AddCentered(docsLink, verticalCenter: true);
            }

            layout.Add(null); // flexible spacer

            // Sized to the full 455 x 581 dialog so the content fills the window under the drag
            // strip.
            return new Panel
            {
                Size = new Size(DialogWidth, DialogHeight),
                Content = layout
            };
        }
    }
}
