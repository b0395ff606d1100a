// Stand-in for the host's Eto platform: headless handlers for the base control, containers, layouts and windows.
using System;
using System.Collections.Generic;
using CancelEventArgs = System.ComponentModel.CancelEventArgs;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>What the headless desktop asks of every control handler.</summary>
    internal interface IHeadlessControl
    {
        /// <summary>The size the control takes when none was set.</summary>
        Size PreferredSize { get; }

        /// <summary>The children in layout order.</summary>
        IEnumerable<Control> Children { get; }

        /// <summary>Where a child sits inside this container.</summary>
        Point ChildLocation(Control child);
    }

    /// <summary>Control.IHandler kept in memory. A size of -1 means "automatic" (the preferred size).</summary>
    internal abstract class HeadlessControl<TWidget> : WidgetHandler<TWidget>, Control.IHandler, IHeadlessControl
        where TWidget : Control
    {
        /// <summary>True when something listens to MouseDown or MouseUp (an event or an override): a button-like surface.</summary>
        internal bool HandlesMouse => IsEventHandled(Eto.Forms.Control.MouseDownEvent) || IsEventHandled(Eto.Forms.Control.MouseUpEvent);

        private int width = -1;
        private int height = -1;
        private bool visible = true;
        private bool enabled = true;

        protected Control.ICallback ControlEvents => (Control.ICallback)Callback;

        public virtual Size PreferredSize => Size.Empty;

        public IEnumerable<Control> Children => VisualControls;

        public virtual Point ChildLocation(Control child) => Point.Empty;

        public virtual void Invalidate(bool invalidateChildren)
        {
            if (!invalidateChildren) return;
            foreach (var child in VisualControls.ToList())
                (child.Handler as Control.IHandler)?.Invalidate(true);
        }

        /// <summary>
        /// The rectangle is ignored and the whole control is invalidated. On the desktop platforms,
        /// only that region is marked for repainting.
        /// </summary>
        public void Invalidate(Rectangle rect, bool invalidateChildren) => Invalidate(invalidateChildren);

        public void SuspendLayout() { }

        public void ResumeLayout() { }

        public void Focus() => HeadlessDesktop.SetFocus(Widget);

        public bool HasFocus => HeadlessDesktop.FocusedControl == Widget;

        public void OnPreLoad(EventArgs e) { }

        public void OnLoad(EventArgs e) { }

        public void OnLoadComplete(EventArgs e) { }

        public void OnUnLoad(EventArgs e) { }

        public void SetParent(Container oldParent, Container newParent) { }

        public void MapPlatformCommand(string systemCommand, Command command) { }

        public PointF PointFromScreen(PointF point) => point - HeadlessDesktop.ScreenOrigin(Widget);

        public PointF PointToScreen(PointF point) => point + HeadlessDesktop.ScreenOrigin(Widget);

        /// <summary>
        /// No drag starts and no drop events follow. In Eto on a desktop platform, this begins a
        /// drag-and-drop operation with the given data and effects.
        /// </summary>
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }

        public Window GetNativeParentWindow() => null;

        /// <summary>
        /// The available size is ignored and the fixed preferred size is returned. A desktop
        /// platform measures against the space offered, so content such as wrapping text can change
        /// height.
        /// </summary>
        public SizeF GetPreferredSize(SizeF availableSize) => PreferredSize;

        public void UpdateLayout() { }

        /// <summary>
        /// This reports success without capturing anything, so IsMouseCaptured below stays false
        /// even after a successful call. On a desktop platform, a successful capture makes
        /// IsMouseCaptured true until it is released.
        /// </summary>
        public bool CaptureMouse() => true;

        public void ReleaseMouseCapture() { }

        public void AddGesture(Gesture item) { }

        public void ClearGestures() { }

        public void RemoveGesture(Gesture item) { }

        public Color BackgroundColor { get; set; }

        public Size Size
        {
            get => new Size(Width, Height);
            set => SetSize(value.Width, value.Height);
        }

        public int Width
        {
            get => width >= 0 ? width : PreferredSize.Width;
            set => SetSize(value, height);
        }

        public int Height
        {
            get => height >= 0 ? height : PreferredSize.Height;
            set => SetSize(width, value);
        }

        private void SetSize(int newWidth, int newHeight)
        {
            var old = Size;
            width = newWidth;
            height = newHeight;
            if (Size != old) ControlEvents.OnSizeChanged(Widget, EventArgs.Empty);
        }

        public bool Enabled
        {
            get => enabled;
            set
            {
                if (enabled == value) return;
                enabled = value;
                ControlEvents.OnEnabledChanged(Widget, EventArgs.Empty);
            }
        }

        public virtual bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                if (value && HeadlessDesktop.IsShowing(Widget)) HeadlessDesktop.RaiseShown(Widget);
            }
        }

        public IEnumerable<string> SupportedPlatformCommands => Array.Empty<string>();

        public Point Location => LocationInParent();

        protected virtual Point LocationInParent()
        {
            var parent = Widget.VisualParent?.Handler as IHeadlessControl;
            return parent?.ChildLocation(Widget) ?? Point.Empty;
        }

        public string ToolTip { get; set; }

        public Cursor Cursor { get; set; }

        public int TabIndex { get; set; }

        public bool TabStop { get; set; } = true;

        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();

        public bool AllowDrop { get; set; }

        public bool IsMouseCaptured => false;

        public ContextMenu ContextMenu { get; set; }
    }

    internal abstract class HeadlessContainer<TWidget> : HeadlessControl<TWidget>, Container.IHandler
        where TWidget : Container
    {
        public Size ClientSize
        {
            get => Size;
            set => Size = value;
        }

        public bool RecurseToChildren => true;
    }

    internal abstract class HeadlessPanel<TWidget> : HeadlessContainer<TWidget>, Panel.IHandler
        where TWidget : Panel
    {
        public Control Content { get; set; }

        public Padding Padding { get; set; }

        public Size MinimumSize { get; set; }

        public override IEnumerable<Control> VisualControls =>
            Content == null ? Enumerable.Empty<Control>() : new[] { Content };

        public override Size PreferredSize
        {
            get
            {
                var content = Content == null ? Size.Empty : Content.Size;
                var size = new Size(content.Width + Padding.Horizontal, content.Height + Padding.Vertical);
                return new Size(Math.Max(size.Width, MinimumSize.Width), Math.Max(size.Height, MinimumSize.Height));
            }
        }

        public override Point ChildLocation(Control child) => new Point(Padding.Left, Padding.Top);
    }

    internal sealed class PanelHandler : HeadlessPanel<Panel>, Panel.IHandler
    {
    }

    /// <summary>Paint runs from the UI queue after Invalidate, and once when the window is shown; it records the texts drawn.</summary>
    internal sealed class DrawableHandler : HeadlessPanel<Drawable>, Drawable.IHandler
    {
        private bool paintPending;
        private bool painting;

        internal IReadOnlyList<PaintedText> Texts { get; private set; } = Array.Empty<PaintedText>();

        public void Create() { }

        public void Create(bool largeCanvas) { }

        /// <summary>
        /// The paint is only queued and runs when the UI queue is pumped. Eto's Drawable.Update
        /// repaints the region immediately, before returning.
        /// </summary>
        public void Update(Rectangle region) => SchedulePaint();

        public Graphics CreateGraphics() => new Graphics(new GraphicsHandler());

        public void CancelTextComposition() { }

        public void CommitTextComposition() { }

        public bool SupportsCreateGraphics => false;

        public bool CanFocus { get; set; } = true;

        public override void Invalidate(bool invalidateChildren)
        {
            SchedulePaint();
            base.Invalidate(invalidateChildren);
        }

        public override bool Visible
        {
            get => base.Visible;
            set
            {
                base.Visible = value;
                if (value) SchedulePaint();
            }
        }

        private void SchedulePaint()
        {
            if (paintPending) return;
            paintPending = true;
            UiQueue.Post(() =>
            {
                paintPending = false;
                if (!Widget.IsDisposed && HeadlessDesktop.IsShowing(Widget)) Paint();
            });
        }

        /// <summary>Raises Paint now with a Graphics that records the texts drawn.</summary>
        internal void Paint()
        {
            if (painting) return;
            painting = true;
            try
            {
                var recorder = new GraphicsHandler();
                using (var graphics = new Graphics(recorder))
                {
                    var args = new PaintEventArgs(graphics, new RectangleF(0, 0, Width, Height));
                    ((Drawable.ICallback)Callback).OnPaint(Widget, args);
                }
                Texts = recorder.Texts.ToArray();
            }
            finally
            {
                painting = false;
            }
        }
    }

    internal sealed class ScrollableHandler : HeadlessPanel<Scrollable>, Scrollable.IHandler
    {
        private Point scrollPosition;
        private Size? scrollSize;

        public void UpdateScrollSizes() { }

        public Point ScrollPosition
        {
            get => scrollPosition;
            set
            {
                if (scrollPosition == value) return;
                scrollPosition = value;
                ((Scrollable.ICallback)Callback).OnScroll(Widget, new ScrollEventArgs(value));
            }
        }

        public Size ScrollSize
        {
            get => scrollSize ?? (Content == null ? Size.Empty : Content.Size);
            set => scrollSize = value;
        }

        public BorderType Border { get; set; } = BorderType.Bezel;

        public Rectangle VisibleRect => new Rectangle(ScrollPosition, Size);

        public bool ExpandContentWidth { get; set; } = true;

        public bool ExpandContentHeight { get; set; } = true;

        public float MinimumZoom { get; set; } = 1f;

        public float MaximumZoom { get; set; } = 1f;

        public float Zoom { get; set; } = 1f;

        public override Point ChildLocation(Control child) =>
            new Point(Padding.Left - scrollPosition.X, Padding.Top - scrollPosition.Y);
    }

    internal sealed class PixelLayoutHandler : HeadlessContainer<PixelLayout>, PixelLayout.IHandler
    {
        private readonly List<Control> children = new List<Control>();
        private readonly Dictionary<Control, Point> positions = new Dictionary<Control, Point>();

        public void Add(Control control, int x, int y)
        {
            if (!children.Contains(control)) children.Add(control);
            positions[control] = new Point(x, y);
        }

        public void Move(Control control, int x, int y) => Add(control, x, y);

        public void Remove(Control control)
        {
            children.Remove(control);
            positions.Remove(control);
        }

        public void Update() { }

        public override IEnumerable<Control> VisualControls => children;

        public override Point ChildLocation(Control child) =>
            positions.TryGetValue(child, out var p) ? p : Point.Empty;

        public override Size PreferredSize
        {
            get
            {
                int w = 0, h = 0;
                foreach (var c in children)
                {
                    var p = positions[c];
                    var s = c.Size;
                    w = Math.Max(w, p.X + s.Width);
                    h = Math.Max(h, p.Y + s.Height);
                }
                return new Size(w, h);
            }
        }
    }

    /// <summary>A grid of cells; columns and rows take their widest/tallest visible child.</summary>
    internal sealed class TableLayoutHandler : HeadlessContainer<TableLayout>, TableLayout.IHandler
    {
        private Control[,] cells = new Control[0, 0];
        private bool[] columnScale = Array.Empty<bool>();
        private bool[] rowScale = Array.Empty<bool>();

        public void CreateControl(int columns, int rows)
        {
            cells = new Control[columns, rows];
            columnScale = new bool[columns];
            rowScale = new bool[rows];
        }

        public bool GetColumnScale(int column) => column < columnScale.Length && columnScale[column];

        public void SetColumnScale(int column, bool scale)
        {
            if (column < columnScale.Length) columnScale[column] = scale;
        }

        public bool GetRowScale(int row) => row < rowScale.Length && rowScale[row];

        public void SetRowScale(int row, bool scale)
        {
            if (row < rowScale.Length) rowScale[row] = scale;
        }

        public Size Spacing { get; set; }

        public Padding Padding { get; set; }

        public void Add(Control control, int x, int y)
        {
            Remove(control);
            if (x < cells.GetLength(0) && y < cells.GetLength(1)) cells[x, y] = control;
        }

        public void Move(Control control, int x, int y) => Add(control, x, y);

        public void Remove(Control control)
        {
            for (int x = 0; x < cells.GetLength(0); x++)
                for (int y = 0; y < cells.GetLength(1); y++)
                    if (cells[x, y] == control) cells[x, y] = null;
        }

        public void Update() { }

        public override IEnumerable<Control> VisualControls
        {
            get
            {
                var list = new List<Control>();
                for (int y = 0; y < cells.GetLength(1); y++)
                    for (int x = 0; x < cells.GetLength(0); x++)
                        if (cells[x, y] != null) list.Add(cells[x, y]);
                return list;
            }
        }

        /// <summary>
        /// Only the widest and tallest visible child counts. The scale flags set through
        /// SetColumnScale and SetRowScale play no part here. In Eto, scaled columns and rows share
        /// the space left over in the layout.
        /// </summary>
        private void Measure(out int[] widths, out int[] heights)
        {
            widths = new int[cells.GetLength(0)];
            heights = new int[cells.GetLength(1)];
            for (int x = 0; x < widths.Length; x++)
                for (int y = 0; y < heights.Length; y++)
                {
                    var c = cells[x, y];
                    if (c == null || !c.Visible) continue;
                    var s = c.Size;
                    widths[x] = Math.Max(widths[x], s.Width);
                    heights[y] = Math.Max(heights[y], s.Height);
                }
        }

        public override Size PreferredSize
        {
            get
            {
                Measure(out var widths, out var heights);
                int w = widths.Sum() + Spacing.Width * Math.Max(0, widths.Length - 1) + Padding.Horizontal;
                int h = heights.Sum() + Spacing.Height * Math.Max(0, heights.Length - 1) + Padding.Vertical;
                return new Size(w, h);
            }
        }

        public override Point ChildLocation(Control child)
        {
            Measure(out var widths, out var heights);
            for (int x = 0; x < widths.Length; x++)
                for (int y = 0; y < heights.Length; y++)
                    if (cells[x, y] == child)
                        return new Point(
                            Padding.Left + widths.Take(x).Sum() + Spacing.Width * x,
                            Padding.Top + heights.Take(y).Sum() + Spacing.Height * y);
            return Point.Empty;
        }
    }

    /// <summary>
    /// A window: shown with Show (LoadComplete the first time, Shown, a paint, the printed block), closed with
    /// Close (Closing, then Closed unless cancelled).
    /// </summary>
    internal abstract class HeadlessWindow<TWidget> : HeadlessPanel<TWidget>, Window.IHandler
        where TWidget : Window
    {
        private bool shown;
        private bool everShown;
        private bool closed;
        private Point location;

        protected Window.ICallback WindowEvents => (Window.ICallback)Callback;

        /// <summary>Whether showing this window makes it the active one.</summary>
        protected virtual bool Activates => true;

        internal bool IsClosed => closed;

        internal void ShowWindow()
        {
            if (shown)
            {
                HeadlessDesktop.BringToFront(Widget);
                return;
            }
            shown = true;
            closed = false;
            HeadlessDesktop.Opened(Widget);
            if (!everShown)
            {
                everShown = true;
                HeadlessDesktop.Guard(() => WindowEvents.OnLoadComplete(Widget, EventArgs.Empty));
            }
            if (!shown) return;
            HeadlessDesktop.RaiseShown(Widget);
            if (!shown) return;
            HeadlessDesktop.PaintAll(Widget);
            HeadlessDesktop.Print(Widget);
            if (Activates) HeadlessDesktop.Activate(Widget);
        }

        private void Hide()
        {
            if (!shown) return;
            shown = false;
            HeadlessDesktop.Hidden(Widget);
        }

        public void Close()
        {
            if (closed) return;
            var args = new CancelEventArgs();
            WindowEvents.OnClosing(Widget, args);
            if (args.Cancel) return;
            closed = true;
            Hide();
            WindowEvents.OnClosed(Widget, EventArgs.Empty);
        }

        public override bool Visible
        {
            get => shown;
            set
            {
                if (value) ShowWindow();
                else Hide();
            }
        }

        public void BringToFront() => HeadlessDesktop.BringToFront(Widget);

        public void SendToBack() => HeadlessDesktop.SendToBack(Widget);

        public void SetOwner(Window owner) { }

        public ToolBar ToolBar { get; set; }

        public new Point Location
        {
            get => location;
            set
            {
                if (location == value) return;
                location = value;
                WindowEvents.OnLocationChanged(Widget, EventArgs.Empty);
            }
        }

        protected override Point LocationInParent() => location;

        public Rectangle Bounds
        {
            get => new Rectangle(location, Size);
            set
            {
                Location = value.Location;
                Size = value.Size;
            }
        }

        public double Opacity { get; set; } = 1.0;

        public string Title { get; set; }

        /// <summary>
        /// This is always the primary screen. In Eto, it is the screen that the window is currently
        /// on.
        /// </summary>
        public Screen Screen => ScreensHandler.Primary;

        public MenuBar Menu { get; set; }

        public Icon Icon { get; set; }

        public bool Resizable { get; set; } = true;

        public bool Maximizable { get; set; } = true;

        public bool Minimizable { get; set; } = true;

        public bool Closeable { get; set; } = true;

        public bool ShowInTaskbar { get; set; } = true;

        public bool Topmost { get; set; }

        /// <summary>
        /// The state is only stored. Setting Maximized or Minimized does not change Size or Bounds,
        /// as it would on a desktop platform.
        /// </summary>
        public WindowState WindowState { get; set; }

        /// <summary>
        /// This is always the current bounds. In Eto, it is the size and position the window
        /// returns to when restored from a maximized or minimized state.
        /// </summary>
        public Rectangle RestoreBounds => Bounds;

        public WindowStyle WindowStyle { get; set; }

        /// <summary>
        /// This is fixed at 1. A desktop platform gives the scale of the screen the window is on,
        /// for example 2 on a high-density display.
        /// </summary>
        public float LogicalPixelSize => 1f;

        public bool MovableByWindowBackground { get; set; }

        public bool AutoSize { get; set; }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Hide();
            base.Dispose(disposing);
        }
    }

    internal sealed class FormHandler : HeadlessWindow<Form>, Form.IHandler
    {
        public void Show() => ShowWindow();

        public bool ShowActivated { get; set; } = true;

        public bool CanFocus { get; set; } = true;

        protected override bool Activates => ShowActivated && CanFocus;
    }
}
