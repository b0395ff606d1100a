/*
 * Shows a small topmost prompt asking the user to approve a tool call, naming the script it will
 * run, and reports the choice through OnDecision together with the approval request id. Allow
 * reports "allow_session" when the "don't ask again" box is checked and "allow_once" otherwise.
 * While the box is checked, Reject is drawn with its disabled image and ignores clicks, and it
 * repaints whenever the box toggles. The window repositions itself above the floating agent button
 * on each ButtonMoved event and unsubscribes when it closes. The first decision is final, because
 * a flag blocks later ones.
 */
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using CyreTra.UI.Controls;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;
using System;

namespace CyreTra.UI.Views
{
    public partial class ApprovalWindow : BaseFloatingDialog
    {
        /// <summary>
        /// Pixel layout constants; the buttons are 82x27, and the SVG images are rendered at
        /// exactly that size.
        /// </summary>
        private const int ButtonWidth = 82;
        private const int ButtonHeight = 27;
        private const int RightMargin = 14;
        private const int BottomMargin = 14;
        private const int CancelGap = 8;
        private const int LeftMargin = 14;
        private const int TopTextMargin = 30;

        private readonly string _approvalRequestId;
        private readonly string _toolName;
        private readonly JObject _args;
        private CheckBox _dontAskCheckBox;
        private Drawable _rejectBtn;
        private Image _rejectEnabledImage;
        private Image _rejectDisabledImage;
        private bool _decided;
        /// <summary>
        /// The handler is kept in a field so that Closed can remove the same delegate from the
        /// static ButtonMoved event.
        /// </summary>
        private EventHandler _buttonMovedHandler;

        public event Action<string, string> OnDecision;

        protected override int DialogWidth => 366;
        protected override int DialogHeight => 124;
        protected override int BorderRadius => 16;
        protected override Color DialogBackgroundColor => MelratiaTheme.MelratiaAccentAreaColor;
        public JObject Args => _args;

        public ApprovalWindow(string approvalRequestId, string toolName, JObject args = null)
        {
            _approvalRequestId = approvalRequestId;
            _toolName = toolName;
            _args = args;

            // The background fill is set to the same accent colour that DialogBackgroundColor
            // returns.
            _background.FillColor = MelratiaTheme.MelratiaAccentAreaColor;
            Topmost = true;

            BuildContent();
            SubscribeToButtonMoved();
        }

        private void BuildContent()
        {
            // Allow and Reject buttons are pinned to the bottom edge.
            // The allow button is at the bottom-right corner; the reject button sits
            // on the same row, directly to its left.
            int allowX = DialogWidth - RightMargin - ButtonWidth;
            // Worked numbers: allowX = 366 - 14 - 82 = 270 and allowY = 124 - 14 - 27 = 83.
            int allowY = DialogHeight - BottomMargin - ButtonHeight;

            // rejectX = 270 - 8 - 82 = 180, on the same row as Allow.
            int rejectX = allowX - CancelGap - ButtonWidth;
            int rejectY = allowY;

            // Text spans 366 - 14 - 14 = 338 pixels; a height of -1 lets the label grow with the
            // wrapped lines.
            int textWidth = DialogWidth - LeftMargin - RightMargin;

            var titleLabel = new Label
            {
                Text = $"Melratia has brewed {ResolveScriptDisplayName()}.\nThis may modify your file.",
                Font = MelratiaTheme.GetFontRegular(14),
                TextColor = MelratiaTheme.MelratiaFontDarkColor,
                TextAlignment = TextAlignment.Left,
                Wrap = WrapMode.Word,
                Size = new Size(textWidth, -1)
            };
            _layout.Add(titleLabel, LeftMargin, TopTextMargin);

            // Checkbox + caption sit side-by-side on the same row as the Allow/Reject buttons.
            _dontAskCheckBox = new CheckBox
            {
                ThreeState = false,
                Checked = false
            };
            var dontAskCaption = new Label
            {
                Text = "Don't ask again for this file",
                Font = MelratiaTheme.GetFontRegular(10),
                TextColor = MelratiaTheme.MelratiaFontMediumColor,
                VerticalAlignment = VerticalAlignment.Center // anchor caption against the checkbox's vertical center
            };
            // With rejectX at 180, the stack is 180 - 14 - 8 = 158 pixels wide.
            int stackWidth = rejectX - LeftMargin - CancelGap; // leaves a gap before the reject button
            var stack = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
                Size = new Size(stackWidth, ButtonHeight),
                Items = { _dontAskCheckBox, dontAskCaption }
            };
            // The stack is placed at allowY with the button height, so the checkbox row lines up
            // with both buttons.
            _layout.Add(stack, LeftMargin, allowY);

            var allowImage = ImageHelper.LoadSvgImage("Melratia.Assets.Images.AgentChat.hitl-allow.svg", ButtonWidth, ButtonHeight);
            // Both reject images are loaded once up front, so Paint only has to choose between
            // them.
            _rejectEnabledImage = ImageHelper.LoadSvgImage("Melratia.Assets.Images.AgentChat.hitl-reject-enabled.svg", ButtonWidth, ButtonHeight);
            _rejectDisabledImage = ImageHelper.LoadSvgImage("Melratia.Assets.Images.AgentChat.hitl-reject-disabled.svg", ButtonWidth, ButtonHeight);

            _rejectBtn = CreateRejectButton();
            // Checked is a nullable bool, so comparing it with true treats an indeterminate or
            // null state as unchecked.
            var allowBtn = CreateImageButton(allowImage, () => Decide(_dontAskCheckBox.Checked == true ? "allow_session" : "allow_once"));

            _layout.Add(_rejectBtn, rejectX, rejectY);
            _layout.Add(allowBtn, allowX, allowY);

            // Toggling the box only invalidates Reject; the paint handler then reads the box again
            // and picks the matching image.
            _dontAskCheckBox.CheckedChanged += (s, e) => _rejectBtn.Invalidate();
        }

        private Drawable CreateRejectButton()
        {
            var btn = new Drawable
            {
                Size = new Size(ButtonWidth, ButtonHeight)
            };

            btn.Paint += (sender, e) =>
            {
                // Enabled state is not stored anywhere; each paint derives it from the checkbox,
                // which keeps the image in step with the click guard in MouseDown.
                bool isDisabled = _dontAskCheckBox?.Checked == true;
                var image = isDisabled ? _rejectDisabledImage : _rejectEnabledImage;
                if (image != null)
                    e.Graphics.DrawImage(image, new RectangleF(0, 0, ButtonWidth, ButtonHeight));
            };

            btn.MouseDown += (sender, e) =>
            {
                // Only respond to primary (left) button — ignore right-click
                if (e.Buttons != MouseButtons.Primary)
                    return;
                // Reject is disabled when "don't ask again" is checked.
                if (_dontAskCheckBox?.Checked == true)
                    return;
                Decide("reject");
            };

            btn.Cursor = Cursors.Pointer;

            return btn;
        }

        /// <summary>
        /// Resolves the script display name shown in the approval text: the
        /// "script_name" argument of execute_rhino_script with a ".py" extension
        /// appended when missing, otherwise the tool name, otherwise "a script".
        /// </summary>
        private string ResolveScriptDisplayName()
        {
            if (_toolName == "execute_rhino_script" && _args != null)
            {
                // A missing key yields null through the null-conditional, which falls through to
                // the tool name; for example, "make_box" becomes "make_box.py", while
                // "make_box.py" is kept as is.
                var scriptName = _args["script_name"]?.ToString();
                if (!string.IsNullOrEmpty(scriptName))
                {
                    if (!scriptName.EndsWith(".py"))
                        return scriptName + ".py";
                    return scriptName;
                }
            }
            // Any tool other than execute_rhino_script is named by its tool name, and "a script"
            // is used only when the tool name is null or empty.
            if (!string.IsNullOrEmpty(_toolName))
                return _toolName;
            return "a script";
        }

        private static Drawable CreateImageButton(Image image, Action onClick)
        {
            var btn = new Drawable
            {
                Size = new Size(ButtonWidth, ButtonHeight)
            };

            btn.Paint += (sender, e) =>
            {
                // A null image leaves the button blank, but it still responds to clicks.
                if (image != null)
                    e.Graphics.DrawImage(image, new RectangleF(0, 0, ButtonWidth, ButtonHeight));
            };

            btn.MouseDown += (sender, e) =>
            {
                // Only respond to primary (left) button — ignore right-click
                if (e.Buttons == MouseButtons.Primary)
                    onClick?.Invoke();
            };

            btn.Cursor = Cursors.Pointer;

            return btn;
        }

        private void SubscribeToButtonMoved()
        {
            _buttonMovedHandler = (sender, e) =>
            {
                // A Point.Empty result is ignored, so the window stays where it was.
                var position = AgentFloatingButton.GetWindowPositionAboveButton(ClientSize);
                if (position != Point.Empty)
                    SetFixedPosition(position);
            };
            AgentFloatingButton.ButtonMoved += _buttonMovedHandler;

            Closed += (sender, e) =>
            {
                // Removing the handler on close stops the static event from holding a reference to
                // this window after it closes.
                AgentFloatingButton.ButtonMoved -= _buttonMovedHandler;
                _buttonMovedHandler = null;
            };
        }

        /// <summary>
        /// Reports the first decision ("allow_once", "allow_session" or "reject") for this
        /// request and closes the window; later clicks are ignored.
        /// </summary>
        private void Decide(string decision)
        {
            if (_decided)
                return;
            _decided = true;
            // _decided is set before OnDecision runs, so a Decide call made during the handler or
            // before Close completes returns early.
            OnDecision?.Invoke(_approvalRequestId, decision);
            Close();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Horizontal arrow keys are swallowed here.
            if (e.Key == Keys.Left || e.Key == Keys.Right)
            {
                // Marking the Left and Right keys handled keeps them away from the base dialog's
                // key handling.
                e.Handled = true;
                return;
            }

            base.OnKeyDown(e);
        }
    }
}
