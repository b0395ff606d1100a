/*
 * Preset RoundedButton with a fixed 150x45 size, 6-pixel corners and a green fill that darkens on
 * hover and press. Click handling is inherited from RoundedButton.
 */
using CyreTra.UI.Styles;
using Eto.Drawing;

namespace CyreTra.UI.Controls.Common.Buttons
{
    public class GetMelratiaDesktopButton : RoundedButton
    {
        public GetMelratiaDesktopButton()
        {
            Text = "Get Melratia Desktop";
            Font = MelratiaTheme.GetFontMedium(14f, true);
            Size = new Size(150, 45);
            BorderRadius = 6;
            TextColor = MelratiaTheme.MelratiaFontDarkColor;
            NormalColor = MelratiaTheme.MelratiaGreenColor;
            HoverColor = MelratiaTheme.MelratiaGreenDarkColor;
            PressedColor = MelratiaTheme.MelratiaGreenDarkColor;
        }
    }
}
