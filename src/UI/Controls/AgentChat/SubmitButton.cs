/*
 * Submit button whose enabled state and hover and press colors are switched together from a single
 * selection flag supplied by the caller. It starts disabled, with every state color set to the
 * accent-area color.
 */
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using CyreTra.UI.Controls.Common.Buttons;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Newtonsoft.Json;
using Image = Eto.Drawing.Image;
using CyreTra.UI.Controls.Common.Backgrounds;

namespace CyreTra.UI.Controls.AgentChat
{
    public class SubmitButton : RoundedButton
    {
        public SubmitButton()
        {
            Text = "Submit";
            Font = MelratiaTheme.GetFontRegular(14f, true);
            Size = new Size(80, 32);
            BorderRadius = 6;
            TextColor = MelratiaTheme.MelratiaFontDarkColor;
            // While disabled, RoundedButton's paint ignores the state colors and uses fixed theme
            // colors, so the button looks inert until UpdateStateColors(true) is called.
            Enabled = false;
            
            // 初始状态（禁用）
            NormalColor = MelratiaTheme.MelratiaAccentAreaColor;
            HoverColor = MelratiaTheme.MelratiaAccentAreaColor;
            PressedColor = MelratiaTheme.MelratiaAccentAreaColor;
        }

        /// <summary>
        /// 根据是否有选中消息更新按钮颜色
        /// </summary>
        public void UpdateStateColors(bool hasSelection)
        {
            // Enabled and all three colors change before the single Invalidate at the end, so the
            // next repaint shows a consistent state.
            Enabled = hasSelection;
            if (hasSelection)
            {
                // 启用状态
                NormalColor = MelratiaTheme.MelratiaGreenDimColor;
                HoverColor = MelratiaTheme.MelratiaGreenColor;
                PressedColor = MelratiaTheme.MelratiaGreenDarkColor;
            }
            else
            {
                // 禁用状态
                NormalColor = MelratiaTheme.MelratiaAccentAreaColor;
                HoverColor = MelratiaTheme.MelratiaAccentAreaColor;
                PressedColor = MelratiaTheme.MelratiaAccentAreaColor;
            }
            Invalidate();
        }
    }
}
