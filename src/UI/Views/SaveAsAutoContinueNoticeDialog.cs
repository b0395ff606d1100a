/*
 * After a Save As, tells the user that work continues on the newly saved file, and shows that
 * file's path shortened to fit. ShowAsync builds the window on the UI thread and returns a task
 * that completes with true when the window closes. A "Don't show this again" checkbox records the
 * choice in a field. The Closed handler reads that field and, only when it is set and application
 * settings exist, marks the notice as shown and saves the settings. The layout is a content panel
 * with a drag strip and close button added on top.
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
  public class SaveAsAutoContinueNoticeDialog : BaseFloatingDialog
  {
    private const int LogoSize = 60;
    private const int ButtonWidth = 300;
    private const int ButtonHeight = 44;
    private const int CloseButtonSize = 15;
    private const int DragAreaHeight = 40;
    private const int MaxPathDisplayLength = 45;

    private readonly TaskCompletionSource<bool> _tcs;
    /// <summary>
    /// Mirrors the checkbox and is read only once, when the window closes, so ticking it and then
    /// unticking it before closing leaves the settings untouched.
    /// </summary>
    private bool _dontShowAgain;

    protected override int DialogWidth => 455;
    protected override int DialogHeight => 520;
    protected override int BorderRadius => 8;

    /// <summary>
    /// Can be called from any thread, because the window is created through AsyncInvoke. The task
    /// is returned before the window exists.
    /// </summary>
    public static Task ShowAsync(string newFilePath)
    {
      var tcs = new TaskCompletionSource<bool>();

      Application.Instance.AsyncInvoke(() =>
      {
        var dialog = new SaveAsAutoContinueNoticeDialog(tcs, newFilePath);
        dialog.Show();
      });

      return tcs.Task;
    }

    private SaveAsAutoContinueNoticeDialog(TaskCompletionSource<bool> tcs, string newFilePath)
    {
      _tcs = tcs;
      Title = "Melratia";
      Shown += (_, _) => CenterOnScreen();
      Closed += (_, _) =>
      {
        // Only a checked box writes anything. Closing with it unchecked never resets an earlier
        // true flag, and a missing application instance or settings object silently skips the
        // save.
        if (_dontShowAgain)
        {
          var settings = CyreTra.Instance?.AppSettings;
          if (settings != null)
          {
            settings.HasShownAutoTransferNotice = true;
            settings.Save();
          }
        }
        // Completed after the settings save, so an awaiting caller resumes only once the choice
        // has been persisted.
        _tcs.TrySetResult(true);
      };
      BuildLayout(newFilePath);
    }

    private void BuildLayout(string newFilePath)
    {
      _layout.Add(CreateContent(newFilePath), Point.Empty);
      AddDraggableAreaAndCloseButton();
    }

    private Panel CreateContent(string newFilePath)
    {
      var logoView = new ImageView
      {
        Image = ImageHelper.LoadSvgImage("Melratia.Assets.Images.Branding.MelratiaLogo.svg", LogoSize, LogoSize),
        Size = new Size(LogoSize, LogoSize)
      };

      var titleLabel = new Label
      {
        Text = "Melratia will continue on",
        Font = MelratiaTheme.GetFontMedium(24f),
        TextColor = MelratiaTheme.MelratiaFontDarkColor,
        TextAlignment = TextAlignment.Center
      };

      var pathLabel = new Label
      {
        Text = TruncatePath(newFilePath, MaxPathDisplayLength),
        Font = MelratiaTheme.GetFontMedium(14f),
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

      var dontShowCheckBox = new CheckBox
      {
        Checked = false,
        ThreeState = false,
        Size = new Size(12, 12)
      };
      dontShowCheckBox.CheckedChanged += (_, _) =>
      {
        // Checked is nullable. With ThreeState off it is true or false, and GetValueOrDefault maps
        // a null to false.
        _dontShowAgain = dontShowCheckBox.Checked.GetValueOrDefault();
      };

      var dontShowLabel = new Label
      {
        Text = "Don't show this again",
        Font = MelratiaTheme.GetFontRegular(12f),
        TextColor = MelratiaTheme.MelratiaFontDarkColor,
        TextAlignment = TextAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center
      };

      var checkboxRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        Items = { dontShowCheckBox, dontShowLabel }
      };

      var explainerLabel = new Label
      {
        Text = "SaveAs automatically opens the newly saved file and close the original. "
               + "Melratia will automatically continue working with the currently open file.",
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

      content.Add(new Panel { Height = 12 });
      content.AddCentered(pathLabel, horizontalCenter: true, verticalCenter: true);

      content.Add(null);
      content.AddCentered(doneButton, horizontalCenter: true, verticalCenter: true);

      content.Add(new Panel { Height = 12 });
      content.AddCentered(checkboxRow, horizontalCenter: true, verticalCenter: true);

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
      // Same geometry as the other notice: 16 px right and top margins for the 15 px close button,
      // and a drag strip that ends 16 px before the button so the two don't overlap.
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

    /// <summary>
    /// Truncates a path for display, prioritizing the filename.
    /// Shows ".../{filename}" or ".../{parent}/{filename}" when path is too long.
    /// </summary>
    private static string TruncatePath(string path, int maxLength)
    {
      // Null paths, empty paths and paths of at most maxLength characters come back unchanged.
      if (string.IsNullOrEmpty(path) || path.Length <= maxLength)
        return path;

      // Backslashes become slashes only for splitting. The final fallback still slices the
      // untouched path.
      string normalized = path.Replace('\\', '/');
      string[] parts = normalized.Split('/');
      // A trailing separator yields an empty filename here, so the shortened result ends in "/".
      string filename = parts[parts.Length - 1];

      // Example with maxLength 45: C:\work\projects\alpha\drawings\site\plan_final.3dm is 51
      // characters long, so here it becomes .../site/plan_final.3dm, which is 23.
      if (parts.Length >= 2)
      {
        string parentAndFile = ".../" + parts[parts.Length - 2] + "/" + filename;
        if (parentAndFile.Length <= maxLength)
          return parentAndFile;
      }

      // A path with no separator at all reaches here with filename equal to the whole path. This
      // prefixed form is then always too long, so the last step applies.
      string filenameOnly = ".../" + filename;
      if (filenameOnly.Length <= maxLength)
        return filenameOnly;

      // Keeps the last maxLength - 3 characters, so the result is exactly maxLength long: 45 gives
      // "..." plus the final 42 characters.
      return "..." + path.Substring(path.Length - (maxLength - 3));
    }
  }
}
