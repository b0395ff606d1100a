/*
 * Shows a small non-modal notice window with a logo, a title, a Done button and a wrapped
 * explanation, reporting the outcome of a request to open a session. Each public method picks
 * fixed wording and goes through Show, which builds the window on the UI thread through
 * AsyncInvoke and returns a task. That task completes with true once the window closes, whether
 * through Done or the corner close button, so callers can await dismissal. No other choice by the
 * user is reported back.
 */
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Controls.AgentChat;
using CyreTra.UI.Controls.Common.Buttons;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Views.Base;

namespace CyreTra.UI.Views
{
  public class OpenIntentNoticeDialog : BaseFloatingDialog
  {
    private const int LogoSize = 60;
    private const int ButtonWidth = 300;
    private const int ButtonHeight = 44;
    private const int CloseButtonSize = 15;
    private const int DragAreaHeight = 40;

    /// <summary>
    /// Created by Show and completed only in the Closed handler, so the awaited task ends when this
    /// window goes away.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs;

    protected override int DialogWidth => 455;
    protected override int DialogHeight => 480;
    protected override int BorderRadius => 8;

    public static Task ShowDifferentUser() =>
      Show("Different Melratia account", "This session belongs to a different Melratia account. Sign in with that account to open it here — Melratia did not change your current sign-in.");

    /// <summary>
    /// A null or empty server message falls back to generic wording. Otherwise the server text is
    /// kept and the reassurance is appended, so "Access denied." becomes "Access denied. Your
    /// current connection, if any, was not affected."
    /// </summary>
    public static Task ShowNotMember(string serverMessage) =>
      Show(
        "No access to that team",
        string.IsNullOrEmpty(serverMessage)
          ? "You don't have access to that team. Your current connection, if any, was not affected."
          : $"{serverMessage} Your current connection, if any, was not affected."
      );

    public static Task ShowSwitchFailed() =>
      Show("Couldn't switch account", "Couldn't switch to the requested session's team. Your current connection, if any, was not affected — you can still connect manually via Melratia → Launch.");

    public static Task ShowHandoffFailed() =>
      Show("Couldn't open the session", "Couldn't open the requested session from Desktop. You can still connect manually via Melratia → Launch.");

    private static Task Show(string title, string explainer)
    {
      var tcs = new TaskCompletionSource<bool>();
      // Construction and Show are queued rather than run inline, so this can be called from any
      // thread. The task is returned before the window even exists.
      Application.Instance.AsyncInvoke(() =>
      {
        var dialog = new OpenIntentNoticeDialog(tcs, title, explainer);
        dialog.Show();
      });
      return tcs.Task;
    }

    private OpenIntentNoticeDialog(TaskCompletionSource<bool> tcs, string title, string explainer)
    {
      _tcs = tcs;
      Title = "Melratia";
      Shown += (_, _) => CenterOnScreen();
      Closed += (_, _) =>
      {
        // TrySetResult is used rather than SetResult, so a second Closed event does not throw on
        // an already completed task.
        _tcs.TrySetResult(true);
      };
      BuildLayout(title, explainer);
    }

    private void BuildLayout(string title, string explainer)
    {
      // The content panel fills the window from the origin. The drag strip and close button are
      // added afterwards, at fixed positions along its top edge.
      _layout.Add(CreateContent(title, explainer), Point.Empty);
      AddDraggableAreaAndCloseButton();
    }

    private Panel CreateContent(string title, string explainer)
    {
      var logoView = new ImageView
      {
        Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Branding.MelratiaLogo.svg", LogoSize, LogoSize),
        Size = new Size(LogoSize, LogoSize)
      };

      var titleLabel = new Label
      {
        Text = title,
        Font = MelratiaTheme.GetFontMedium(24f),
        TextColor = MelratiaTheme.MelratiaFontDarkColor,
        TextAlignment = TextAlignment.Center
      };

      var doneButton = new SubmitButton
      {
        Text = "Done",
        Size = new Size(ButtonWidth, ButtonHeight),
        Font = MelratiaTheme.GetFontMedium(14f),
        Enabled = true,
        NormalColor = MelratiaTheme.MelratiaGreenColor,
        HoverColor = MelratiaTheme.MelratiaGreenDimColor,
        PressedColor = MelratiaTheme.MelratiaGreenDarkColor
      };
      doneButton.Click += (_, _) => Close();

      var explainerLabel = new Label
      {
        Text = explainer,
        Font = MelratiaTheme.GetFontRegular(10f),
        TextColor = MelratiaTheme.MelratiaFontDarkColor,
        TextAlignment = TextAlignment.Center,
        Wrap = WrapMode.Word,
        Width = ButtonWidth
      };

      var helpLabel = new Label
      {
        Text = "Need help? Email support@helpdesk.example",
        Font = MelratiaTheme.GetFontRegular(10f),
        TextColor = MelratiaTheme.MelratiaFontMediumColor,
        TextAlignment = TextAlignment.Center
      };

      var content = new DynamicLayout
      {
        Padding = new Padding(24, 24, 24, 16),
        Spacing = new Size(0, 0)
      };

      content.Add(new Panel { Height = 48 });
      content.AddCentered(logoView, horizontalCenter: true, verticalCenter: true);

      content.Add(new Panel { Height = 32 });
      content.AddCentered(titleLabel, horizontalCenter: true, verticalCenter: true);

      // These null rows have no set height, unlike the fixed spacer Panels. They separate the
      // title, the button, the explainer and the help text.
      content.Add(null);
      content.AddCentered(doneButton, horizontalCenter: true, verticalCenter: true);

      content.Add(null);
      content.AddCentered(explainerLabel, horizontalCenter: true, verticalCenter: true);

      content.Add(null);
      content.AddCentered(helpLabel, horizontalCenter: true, verticalCenter: true);

      content.Add(new Panel { Height = 12 });

      return new Panel
      {
        Size = new Size(DialogWidth, DialogHeight),
        Content = content
      };
    }

    private void AddDraggableAreaAndCloseButton()
    {
      // The close button sits 16 px in from the right and top edges. With a 455-wide client area,
      // that gives x = 455 - 15 - 16 = 424. The drag strip then ends at 424 - 16 = 408, leaving a
      // 16 px gap before the button.
      int buttonX = ClientSize.Width - CloseButtonSize - 16;
      int buttonY = 16;
      int dragWidth = buttonX - 16;

      var dragArea = new Drawable
      {
        Size = new Size(dragWidth, DragAreaHeight),
        BackgroundColor = Colors.Transparent
      };
      DraggableWindowHelper.EnableDragging(this, dragArea);
      _layout.Add(dragArea, Point.Empty);

      var closeButtonView = new ImageBasedButton(
        "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
        "Melratia.Assets.Images.AgentChat.Chat window-close.svg",
        CloseButtonSize
      );
      closeButtonView.Clicked += (_, _) => Close();
      _layout.Add(closeButtonView, new Point(buttonX, buttonY));
    }
  }
}
