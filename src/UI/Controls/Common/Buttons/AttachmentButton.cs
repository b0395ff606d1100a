using System;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core;
using CyreTra.UI.Helpers;
using CyreTra.UI.Models;

namespace CyreTra.UI.Controls.Common.Buttons;

/// <summary>
/// Custom attachment button that displays only an icon (no text/border).
/// </summary>
public class AttachmentButton : Drawable
{
    private const int IconSize = 18;

    /// <summary>
    /// Any icon may be null if its resource fails to load; that state then draws nothing.
    /// </summary>
    private readonly Icon? _attachmentIcon;
    private readonly Icon? _attachmentIconHover;
    private readonly Icon? _attachmentIconDisabled;

    private bool _isEnabled;
    private bool _isHovering;

    /// <summary>
    /// Initializes a new instance of the <see cref="AttachmentButton"/> class.
    /// </summary>
    public AttachmentButton()
    {
        Size = new Size(IconSize, IconSize);
        CanFocus = false;

        IsEnabled = true;
        _isHovering = false;

        // Dropdown-style icons: 18×18px in 22×22 viewBox (from Figma)
        _attachmentIcon = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.image attachment-default.svg", IconSize);
        _attachmentIconHover = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.image attachment-hover.svg", IconSize);
        _attachmentIconDisabled = ImageHelper.LoadSvgIcon("Melratia.Assets.Images.AgentChat.image attachment-disabled.svg", IconSize);

        Cursor = Cursors.Pointer;

        MouseEnter += OnMouseEnter;
        MouseLeave += OnMouseLeave;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the button is enabled.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled != value)
            {
                _isEnabled = value;
                // The cursor follows the enabled state, so a disabled button does not look
                // clickable.
                Cursor = value ? Cursors.Pointer : Cursors.Default;
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Event fired when an image file is selected from the file dialog.
    /// </summary>
    public event EventHandler<string>? ImageSelected;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        // Select icon based on state
        var icon = !IsEnabled
            ? _attachmentIconDisabled
            : _isHovering
                ? _attachmentIconHover
                : _attachmentIcon;

        // Draw only the icon (no text, no border)
        if (icon != null)
        {
            e.Graphics.DrawImage(icon, 0, 0, IconSize, IconSize);
        }
    }

    private void OnMouseEnter(object? sender, MouseEventArgs e)
    {
        // Hover is not set while disabled, but leaving always clears it, so a stale hover cannot
        // remain after re-enabling.
        if (IsEnabled)
        {
            _isHovering = true;
            Invalidate();
        }
    }

    private void OnMouseLeave(object? sender, MouseEventArgs e)
    {
        _isHovering = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        // Only the primary button opens the dialog, and only while enabled.
        if (IsEnabled && e.Buttons == MouseButtons.Primary)
        {
            ShowFileDialog();
        }
    }

    private void ShowFileDialog()
    {
        var openFileDialog = new OpenFileDialog
        {
            Title = "Select Image",
            MultiSelect = false
        };

        openFileDialog.Filters.Add(new FileFilter("Image Files", ".png", ".jpg", ".jpeg", ".gif"));
        // The "All Files" filter lets any file through the dialog, so OnFileSelected validates the
        // path before raising ImageSelected.
        openFileDialog.Filters.Add(new FileFilter("All Files", "*"));

        // On macOS we must not pass a parent (null). Parenting the dialog to the Rhino main window
        // repositions that NSWindow each time the dialog runs (Eto macFormsPanel attachSheetWindow).
        var parentWindow = FindParentWindow();
        var parentForPanel = EtoEnvironment.Platform.IsMac ? null : parentWindow;
        var result = openFileDialog.ShowDialog(parentForPanel);
        if (result == DialogResult.Ok)
        {
            OnFileSelected(openFileDialog.FileName);
        }
    }

    /// <summary>
    /// Walks up the parents to the nearest hosting Window; returns null if the control is not yet
    /// in one.
    /// </summary>
    private Window? FindParentWindow()
    {
        Control? current = this;
        while (current != null)
        {
            if (current is Window window)
            {
                return window;
            }
            current = current.Parent;
        }
        return null;
    }

    private void OnFileSelected(string filePath)
    {
        // Invalid files are logged and dropped, so listeners only ever receive paths that pass
        // IsValidImageFile.
        if (!ImageAttachment.IsValidImageFile(filePath, out var errorMessage))
        {
            Core.Logging.Logger.Error(errorMessage);
            return;
        }

        ImageSelected?.Invoke(this, filePath);
    }
}
