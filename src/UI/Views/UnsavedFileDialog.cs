using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Common;
using CyreTra.Core.Logging;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;
using System;
using System.Threading.Tasks;

namespace CyreTra.UI.Views
{
    /// <summary>
    /// Shown when the user opens Melratia on a brand-new, never-saved Rhino document.
    /// Offers to save the file now; the dialog closes once the save has completed.
    /// Only one instance is shown at a time.
    /// </summary>
    public class UnsavedFileDialog : BaseFloatingDialog
    {
        private const int LogoSize = 60;          // 60px logo
        private const int ButtonWidth = 300;      // Wider buttons
        private const int ButtonHeight = 44;      // Taller buttons to accommodate longer text
        private const int CloseButtonSize = 15;   // 15px close button
        private const int DragAreaHeight = 40;    // 40px draggable area at top
        private static readonly object _instanceLock = new object();
        private static UnsavedFileDialog _currentInstance;

        protected override int DialogWidth => 415;   // Wider dialog
        protected override int DialogHeight => 480;  // Taller dialog
        protected override int BorderRadius => 8;

        public static void ShowDialog()
        {
            // The lock covers both the check and the assignment, so two concurrent calls cannot
            // both create a window.
            lock (_instanceLock)
            {
                if (_currentInstance != null)
                {
                    // A second request reuses the open dialog instead of stacking another one.
                    _currentInstance.BringToFront();
                    return;
                }

                _currentInstance = new UnsavedFileDialog();
                // Clearing the slot on Closed lets the next call create a fresh dialog; it takes
                // the same lock so it cannot interleave with a ShowDialog in progress.
                _currentInstance.Closed += (s, e) =>
                {
                    lock (_instanceLock) { _currentInstance = null; }
                };
                // Show is called while holding the lock; the Closed handler takes the same lock
                // again, which is allowed because C# locks are reentrant on one thread.
                _currentInstance.Show();
            }
        }

        /// <summary>
        /// Internal, so code in this assembly can build an instance that ShowDialog does not track
        /// as the single instance.
        /// </summary>
        internal UnsavedFileDialog()
        {
            Title = "Melratia";

            Shown += (s, e) => CenterOnScreen();

            BuildLayout();
        }

        private void BuildLayout()
        {
            var content = CreateContent();
            _layout.Add(content, Point.Empty);
            AddDraggableAreaAndCloseButton();
        }

        private Panel CreateContent()
        {
            var logoView = new ImageView
            {
                Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Branding.MelratiaLogo.svg", LogoSize, LogoSize),
                Size = new Size(LogoSize, LogoSize)
            };

            var subtitleLabel = new Label
            {
                Text = "This seems to be a brand new file",
                Font = MelratiaTheme.GetFontMedium(18, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Width = ButtonWidth
            };

            var saveButton = new SubmitButton
            {
                Text = "Save",
                Size = new Size(ButtonWidth, ButtonHeight),
                Font = MelratiaTheme.GetFontMedium(14, true),
                Enabled = true,
                NormalColor = MelratiaTheme.MelratiaGreenColor,
                HoverColor = MelratiaTheme.MelratiaGreenDimColor,
                PressedColor = MelratiaTheme.MelratiaGreenDarkColor
            };
            // Rhino's native Save via CyreTra.SaveActiveDocumentAllowingPrompt; the
            // dialog closes only if the document was actually saved (Cancel leaves it open)
            saveButton.Click += async (s, e) => await OnSaveClicked();

            var helpLabel = new Label
            {
                Text = "Save this file to continue and launch Melratia.",
                Font = MelratiaTheme.GetFontRegular(10, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Width = ButtonWidth
            };

            var emailLabel = new Label
            {
                Text = "Need help? Email support@helpdesk.example",
                Font = MelratiaTheme.GetFontRegular(10, true),
                TextColor = MelratiaTheme.MelratiaFontMediumColor,
                TextAlignment = TextAlignment.Center
            };

            // Built with DynamicLayout and AddCentered so the buttons and labels stay
            //     centered regardless of their own sizes; the explicit 415x480 size keeps
            //     the dialog's footprint.
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = 48 });
            layout.AddCentered(logoView);
            layout.Add(new Panel { Height = 32 });
            layout.AddCentered(subtitleLabel);
            layout.Add(null);
            layout.AddCentered(saveButton);
            layout.Add(null);
            layout.AddCentered(helpLabel);
            layout.Add(null);
            layout.AddCentered(emailLabel);
            layout.Add(new Panel { Height = 12 });

            return new Panel
            {
                Size = new Size(DialogWidth, DialogHeight),
                Content = layout
            };
        }

        private async Task OnSaveClicked()
        {
            Logger.Info("[UnsavedFileDialog] Save clicked");

            // With no CyreTra instance the save counts as not done, so the dialog stays open
            // rather than failing.
            bool saved = await (CyreTra.Instance
                ?.SaveActiveDocumentAllowingPrompt() ?? Task.FromResult(false));

            // Close only when the save actually completed (Cancel left the document
            // unsaved; the dialog stays open)
            string doneSavedPath = Rhino.RhinoDoc.ActiveDoc?.Path;
            // Both checks are needed: the save must report success and the active document must
            // now have a path, since a new document has none until it is saved.
            if (saved && !string.IsNullOrEmpty(doneSavedPath))
            {
                Logger.Info("[UnsavedFileDialog] Save completed — closing dialog");
                Close();
            }
            else
            {
                Logger.Debug("[UnsavedFileDialog] Save did not complete (cancelled or failed) — dialog stays open");
            }
        }

        private void AddDraggableAreaAndCloseButton()
        {
            // Same geometry as the duplicate dialog; with a 415px client width the button lands at
            // x = 384 and the drag strip is 368px wide.
            int closeButtonX = ClientSize.Width - CloseButtonSize - 16;
            int closeButtonY = 16;

            // Make the top area clickable and draggable
            var dragArea = new Drawable
            {
                Size = new Size(closeButtonX - 16, DragAreaHeight),
                BackgroundColor = Colors.Transparent
            };
            DraggableWindowHelper.EnableDragging(this, dragArea);
            _layout.Add(dragArea, Point.Empty);

            var closeButton = new ImageBasedButton(
                "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
                "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
                CloseButtonSize
            );
            // Only dismisses the dialog.
            closeButton.Clicked += (s, e) => Close();
            _layout.Add(closeButton, new Point(closeButtonX, closeButtonY));
        }
    }
}
