/*
 * An ImageView that behaves as a button. It swaps between two SVG icons on mouse enter and leave,
 * and raises Clicked on mouse down. Both icons are loaded at construction at the given size.
 * UpdateIcons later reloads a new pair at the stored dimensions.
 */
using System;
using CyreTra.UI.Helpers;
using CyreTra.UI.Styles;
using Eto.Drawing;
using Eto.Forms;

namespace CyreTra.UI.Controls.Common.Buttons
{
    public class ImageBasedButton : ImageView
    {
        private Icon _defaultIcon;
        private Icon _hoverIcon;
        /// <summary>
        /// The dimensions are kept so that UpdateIcons loads replacement icons at the same size as
        /// the originals.
        /// </summary>
        private readonly int _iconWidth;
        private readonly int _iconHeight;

        public event EventHandler Clicked;

        public ImageBasedButton(string defaultIconPath, string hoverIconPath, int size = 18)
        {
            _iconWidth = size;
            _iconHeight = size;
            _defaultIcon = ImageHelper.LoadSvgIcon(defaultIconPath, size);
            _hoverIcon = ImageHelper.LoadSvgIcon(hoverIconPath, size);

            Size = new Size(size, size);
            Image = _defaultIcon;

            // These handlers read the fields when the event fires, so icons swapped by UpdateIcons
            // take effect on the next enter or leave.
            MouseEnter += (s, e) => Image = _hoverIcon;
            MouseLeave += (s, e) => Image = _defaultIcon;
            // Clicked fires on the press of any mouse button, without waiting for a release inside
            // the control.
            MouseDown += (s, e) => Clicked?.Invoke(this, EventArgs.Empty);
        }

        public ImageBasedButton(string defaultIconPath, string hoverIconPath, int width, int height)
        {
            _iconWidth = width;
            _iconHeight = height;
            _defaultIcon = ImageHelper.LoadSvgIcon(defaultIconPath, width, height);
            _hoverIcon = ImageHelper.LoadSvgIcon(hoverIconPath, width, height);

            Size = new Size(width, height);
            Image = _defaultIcon;

            MouseEnter += (s, e) => Image = _hoverIcon;
            MouseLeave += (s, e) => Image = _defaultIcon;
            MouseDown += (s, e) => Clicked?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateIcons(string defaultIconPath, string hoverIconPath)
        {
            var defIcon = ImageHelper.LoadSvgIcon(defaultIconPath, _iconWidth, _iconHeight);
            var hovIcon = ImageHelper.LoadSvgIcon(hoverIconPath, _iconWidth, _iconHeight);

            // If either new icon fails to load, both current icons are kept, so a loaded icon is
            // never paired with a missing one.
            if (defIcon == null || hovIcon == null) return;

            _defaultIcon = defIcon;
            _hoverIcon = hovIcon;
            Image = _defaultIcon; // 这里顺手把现在的样子也换掉
        }
    }
}
