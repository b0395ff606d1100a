using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Common;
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
    /// The duplicate-file fork dialog, presented at Rhino's native Save moment.
    ///
    /// The message and the original file's path sit between the logo and the buttons.
    /// The primary action CONTINUES the previous conversation, the secondary one STARTS
    /// A NEW LINKAGE. Closing the window unresolved aborts the save.
    /// </summary>
    public class SaveAsDialog : BaseFloatingDialog
    {
        private const int LogoSize = 60;          // 60px logo
        private const int ButtonWidth = 300;      // Wider buttons
        private const int ButtonHeight = 44;      // Taller buttons to accommodate longer text
        private const int CloseButtonSize = 15;   // 15px close button
        private const int DragAreaHeight = 40;    // 40px draggable area at top
        private const int MaxPathDisplayLength = 45;

        private readonly TaskCompletionSource<SaveAsUserChoice> _tcs;

        protected override int DialogWidth => 455;   // Wider dialog
        protected override int DialogHeight => 610;  // Taller dialog for the path line + wrapped button text
        protected override int BorderRadius => 8;

        /// <summary>
        /// Shows the dialog and resolves with the user's choice.
        /// </summary>
        /// <param name="originalPath">The path of the file this one was duplicated from.</param>
        public static Task<SaveAsUserChoice> ShowAsync(string originalPath)
        {
            var tcs = new TaskCompletionSource<SaveAsUserChoice>();
            // Creating and showing the window is queued onto the UI thread, since this may be
            // called off it; the task is handed back before the dialog exists.
            Application.Instance.AsyncInvoke(() =>
            {
                var dialog = new SaveAsDialog(tcs, originalPath);
                dialog.Show();
            });
            return tcs.Task;
        }

        private SaveAsDialog(TaskCompletionSource<SaveAsUserChoice> tcs, string originalPath)
        {
            _tcs = tcs;
            Title = "Melratia";

            // Centering waits for Shown, when the window has its real size.
            Shown += (s, e) => CenterOnScreen();
            // Any close that didn't resolve via a button (window X) aborts the save.
            Closed += (s, e) => _tcs.TrySetResult(SaveAsUserChoice.Cancel);

            BuildLayout(originalPath);
        }

        private void BuildLayout(string originalPath)
        {
            var content = CreateContent(originalPath);
            _layout.Add(content, Point.Empty);
            AddDraggableAreaAndCloseButton();
        }

        private Panel CreateContent(string originalPath)
        {
            var logoView = new ImageView
            {
                Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Branding.MelratiaLogo.svg", LogoSize, LogoSize),
                Size = new Size(LogoSize, LogoSize)
            };

            var titleLabel = new Label
            {
                Text = "This file is a duplicate",
                Font = MelratiaTheme.GetFontMedium(24, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            var subtitleLabel = new Label
            {
                Text = "Duplicated from",
                Font = MelratiaTheme.GetFontRegular(14, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            // Original file's path (a .3dm) — shortened by TruncatePath
            var pathLabel = new Label
            {
                Text = TruncatePath(originalPath, MaxPathDisplayLength),
                Font = MelratiaTheme.GetFontMedium(14, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center
            };

            // Primary (recommended): keeps the conversation going.
            var continueButton = new SubmitButton
            {
                Text = "Continue with previous history",
                Size = new Size(ButtonWidth, ButtonHeight),
                Font = MelratiaTheme.GetFontMedium(14, true),
                Enabled = true,
                NormalColor = MelratiaTheme.MelratiaGreenColor,
                HoverColor = MelratiaTheme.MelratiaGreenDimColor,
                PressedColor = MelratiaTheme.MelratiaGreenDarkColor
            };
            continueButton.Click += (s, e) =>
            {
                // The Closed handler also calls TrySetResult with Cancel, and Close runs after
                // this line, so the button's choice must be set first; once set, the later Cancel
                // is ignored.
                _tcs.TrySetResult(SaveAsUserChoice.ContinueWithNewFile); // TrySetResult not SetResult because other cases might have also resolved before
                Close();
            };

            // Secondary: a fresh conversation.
            var newLinkageButton = new SubmitButton
            {
                Text = "Start fresh",
                Size = new Size(ButtonWidth, ButtonHeight),
                Font = MelratiaTheme.GetFontMedium(14, true),
                Enabled = true,
                NormalColor = MelratiaTheme.MelratiaAccentAreaColor,
                HoverColor = MelratiaTheme.MelratiaAccentLinesColor,
                PressedColor = MelratiaTheme.MelratiaSelectionColor
            };
            newLinkageButton.Click += (s, e) =>
            {
                // Same order as the primary button: set the choice, then close, so the Closed
                // handler's Cancel loses.
                _tcs.TrySetResult(SaveAsUserChoice.StartNewLinkage);
                Close();
            };

            var infoLabel = new Label
            {
                Text = "This starts a separate conversation from the original's. Close this window to decide later.",
                Font = MelratiaTheme.GetFontRegular(10, true),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Center,
                Wrap = WrapMode.Word,
                Width = ButtonWidth
            };

            var helpLabel = new Label
            {
                Text = "Need help? Email support@helpdesk.example",
                Font = MelratiaTheme.GetFontRegular(10, true),
                TextColor = MelratiaTheme.MelratiaFontMediumColor,
                TextAlignment = TextAlignment.Center
            };

            // Built with DynamicLayout and AddCentered so the content column sits centered;
            //     the explicit size keeps the dialog's 455x610 footprint.
            var layout = new DynamicLayout
            {
                Padding = new Padding(24, 24, 24, 16),
                Spacing = new Size(0, 0)
            };

            layout.Add(new Panel { Height = 48 });
            layout.AddCentered(logoView);
            layout.Add(new Panel { Height = 32 });
            layout.AddCentered(titleLabel);
            layout.Add(new Panel { Height = 12 });
            layout.AddCentered(subtitleLabel);
            layout.AddCentered(pathLabel);

            // Flexible spacer below the message; buttons sit lower but still above the
            // text at the bottom.
            layout.Add(null);

            layout.AddCentered(continueButton);
            layout.Add(new Panel { Height = 12 });
            layout.AddCentered(newLinkageButton);
            layout.Add(null);

            layout.AddCentered(infoLabel);
            layout.Add(null);

            layout.AddCentered(helpLabel);
            layout.Add(new Panel { Height = 12 });

            return new Panel
            {
                Size = new Size(DialogWidth, DialogHeight),
                Content = layout
            };
        }

        private void AddDraggableAreaAndCloseButton()
        {
            // Right edge minus button size minus a 16px margin; with a 455px client width that
            // puts the button at x = 424.
            int closeButtonX = ClientSize.Width - CloseButtonSize - 16;
            int closeButtonY = 16;

            // Make the top area clickable and draggable
            var dragArea = new Drawable
            {
                Size = new Size(closeButtonX - 16, DragAreaHeight),
                BackgroundColor = Colors.Transparent
            };
            DraggableWindowHelper.EnableDragging(this, dragArea);
            // Added after the content so it sits above it and receives the mouse events in the top
            // 40px.
            _layout.Add(dragArea, Point.Empty);

            var closeButton = new ImageBasedButton(
                "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
                "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
                CloseButtonSize
            );
            // Treated like the window X: abort the save.
            closeButton.Clicked += (s, e) =>
            {
                // Resolved before Close so the result is Cancel whether or not the Closed handler
                // runs.
                _tcs.TrySetResult(SaveAsUserChoice.Cancel);
                Close();
            };
            _layout.Add(closeButton, new Point(closeButtonX, closeButtonY));
        }

        private static string TruncatePath(string path, int maxLength)
        {
            // Null, empty or already-short paths pass through unchanged, so a null path yields
            // null label text.
            if (string.IsNullOrEmpty(path) || path.Length <= maxLength)
                return path;

            // Both separator styles are normalized so Windows and forward-slash paths split the
            // same way; the shortened forms always use '/'.
            var parts = path.Replace('\\', '/').Split('/');
            string fileName = parts[parts.Length - 1];

            if (parts.Length >= 2)
            {
                // Prefers keeping the parent folder, e.g. ".../Models/part.3dm" when that fits in
                // 45 characters.
                string withParent = ".../" + parts[parts.Length - 2] + "/" + fileName;
                if (withParent.Length <= maxLength)
                    return withParent;
            }

            string fileOnly = ".../" + fileName;
            if (fileOnly.Length <= maxLength)
                return fileOnly;

            // Last resort keeps the tail: "..." plus the final maxLength - 3 characters, so the
            // result is exactly maxLength long (45 here). This uses the original path, so its
            // separators are not normalized.
            return "..." + path.Substring(path.Length - (maxLength - 3));
        }
    }
}
