// Stand-in for the host's Eto platform: the headless desktop (shown windows, focus, the printed block) and the command line's mouse and keyboard.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// The shown windows and what a user can do to them from the host's command line. Call on the UI thread.
    /// </summary>
    internal static class HeadlessDesktop
    {
        private static readonly List<Window> windows = new List<Window>();

        /// <summary>The shown windows that are not closed or hidden, oldest first.</summary>
        internal static IReadOnlyList<Window> Windows
        {
            get { lock (windows) return windows.ToArray(); }
        }

        internal static Control FocusedControl { get; private set; }

        internal static Window ActiveWindow { get; private set; }

        /// <summary>
        /// Clicks the first visible, enabled control (most recent window first) whose text is <paramref name="text"/>,
        /// else the middle of the window with that title; <paramref name="buttons"/> Alternate is a right-click.
        /// </summary>
        internal static bool Click(string text, MouseButtons buttons = MouseButtons.Primary)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            foreach (var window in MostRecentFirst())
            {
                var item = Items(window).FirstOrDefault(i => i.Clickable && Same(i.Text, text) && IsEnabled(i.Control));
                if (item == null) continue;
                ClickItem(window, item, buttons);
                return true;
            }
            var titled = Find(text);
            if (titled?.Content == null || !IsEnabled(titled.Content)) return false;
            ActivateByUser(titled);
            Press(titled.Content, new PointF(titled.Content.Width / 2f, titled.Content.Height / 2f), buttons);
            return true;
        }

        /// <summary>Sets the text of the focused text box, else of the first visible one in the most recent window, as keystrokes would: KeyDown of its first character, then TextChanged with the caret at the end.</summary>
        internal static bool Type(string text)
        {
            var target = IsTypable(FocusedControl) && IsShowing(FocusedControl) ? (TextControl)FocusedControl : null;
            if (target == null)
            {
                target = MostRecentFirst()
                    .Select(w => Items(w).Select(i => i.Control).FirstOrDefault(IsTypable))
                    .FirstOrDefault(c => c != null) as TextControl;
            }
            if (target == null) return false;
            ActivateByUser(WindowOf(target));
            SetFocus(target);
            if (!string.IsNullOrEmpty(text)) Events(target).OnKeyDown(target, new KeyEventArgs(Keys.None, KeyEventType.KeyDown, text[0]));
            target.Text = text ?? string.Empty;
            return true;
        }

        /// <summary>Presses keys (e.g. "Enter", "Shift+Enter", "Escape") on the focused control, else the active window: KeyDown (passed on to the window unless handled), then KeyUp.</summary>
        internal static bool Key(string keys)
        {
            Keys data = Keys.None;
            foreach (var part in (keys ?? string.Empty).Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!Enum.TryParse(part, true, out Keys key)) return false;
                data |= key;
            }
            if (data == Keys.None) return false;
            Control target = FocusedControl != null && IsShowing(FocusedControl) ? FocusedControl : null;
            target ??= ActiveWindow != null && IsShowing(ActiveWindow) ? ActiveWindow : MostRecentFirst().FirstOrDefault();
            if (target == null) return false;
            var down = new KeyEventArgs(data, KeyEventType.KeyDown);
            Events(target).OnKeyDown(target, down);
            var window = WindowOf(target);
            if (!down.Handled && window != null && window != target && !window.IsDisposed) Events(window).OnKeyDown(window, down);
            if (!target.IsDisposed) Events(target).OnKeyUp(target, new KeyEventArgs(data, KeyEventType.KeyUp));
            return true;
        }

        /// <summary>Prints the window with that title (or type name), or the most recent one, as it is now.</summary>
        internal static bool Show(string title)
        {
            var window = Find(title);
            if (window == null) return false;
            PaintAll(window);
            Print(window);
            return true;
        }

        /// <summary>Closes the window with that title (or type name), or the most recent one when the title is empty: Closing, then Closed unless cancelled.</summary>
        internal static bool Close(string title)
        {
            var window = Find(title);
            if (window == null) return false;
            window.Close();
            return (window.Handler as FormHandler)?.IsClosed ?? !Windows.Contains(window);
        }

        /// <summary>The block printed when the window is shown: its title, then its labels, painted texts, links, check boxes and text boxes in layout order.</summary>
        internal static string Describe(Window window)
        {
            var text = new StringBuilder();
            text.Append("[window] ").Append(TitleOf(window)).Append('\n');
            foreach (var item in Items(window))
                text.Append("  ").Append(item.Kind).Append(": ").Append(item.Display).Append('\n');
            return text.ToString();
        }

        /// <summary>Runs the queued UI work (on the UI thread) until none is left; returns how many items ran.</summary>
        internal static int RunPending() => UiQueue.RunPending();

        /// <summary>Raises Elapsed once on every started UITimer, now.</summary>
        internal static void FireTimers()
        {
            foreach (var timer in UITimerHandler.Started) timer.Tick();
        }

        // ---- called by the handlers ----

        internal static void Opened(Window window)
        {
            lock (windows)
            {
                windows.Remove(window);
                windows.Add(window);
            }
        }

        internal static void Hidden(Window window)
        {
            lock (windows) windows.Remove(window);
            if (ActiveWindow == window) ActiveWindow = null;
            if (FocusedControl != null && WindowOf(FocusedControl) == window) FocusedControl = null;
        }

        internal static void BringToFront(Window window)
        {
            lock (windows)
            {
                if (windows.Remove(window)) windows.Add(window);
            }
        }

        internal static void SendToBack(Window window)
        {
            lock (windows)
            {
                if (windows.Remove(window)) windows.Insert(0, window);
            }
        }

        /// <summary>Makes the window the active one: the previous one gets LostFocus, this one GotFocus.</summary>
        internal static void Activate(Window window)
        {
            if (window == null || ActiveWindow == window) return;
            var previous = ActiveWindow;
            ActiveWindow = window;
            if (previous != null && !previous.IsDisposed) Guard(() => Events(previous).OnLostFocus(previous, EventArgs.Empty));
            Guard(() => Events(window).OnGotFocus(window, EventArgs.Empty));
        }

        internal static void SetFocus(Control control)
        {
            if (control is Window window)
            {
                Activate(window);
                return;
            }
            if (control == null || FocusedControl == control) return;
            var previous = FocusedControl;
            FocusedControl = control;
            if (previous != null && !previous.IsDisposed) Events(previous).OnLostFocus(previous, EventArgs.Empty);
            Events(control).OnGotFocus(control, EventArgs.Empty);
        }

        /// <summary>True when the control and every parent up to a shown window are visible.</summary>
        internal static bool IsShowing(Control control)
        {
            for (var c = control; c != null; c = Up(c))
            {
                if (!c.Visible) return false;
                if (c is Window) return true;
            }
            return false;
        }

        internal static PointF ScreenOrigin(Control control)
        {
            var origin = PointF.Empty;
            for (var c = control; c != null; c = Up(c))
            {
                if (c is Window window) return origin + window.Location;
                origin += c.Location;
            }
            return origin;
        }

        /// <summary>Raises Shown on the control and its visible children.</summary>
        internal static void RaiseShown(Control control)
        {
            Guard(() => Events(control).OnShown(control, EventArgs.Empty));
            foreach (var child in Children(control).ToList())
                if (child.Visible) RaiseShown(child);
        }

        /// <summary>Paints every visible Drawable under the control, now.</summary>
        internal static void PaintAll(Control control)
        {
            if (!control.Visible) return;
            if (control.Handler is DrawableHandler drawable) Guard(drawable.Paint);
            foreach (var child in Children(control).ToList()) PaintAll(child);
        }

        internal static void Print(Window window)
        {
            var output = HeadlessPlatform.Output;
            output.Write(Describe(window));
            output.Flush();
        }

        /// <summary>Runs a callback the way the event loop would: an exception is reported, not thrown.</summary>
        internal static void Guard(Action action) => UiQueue.Execute(action);

        // ---- helpers ----

        private sealed class Item
        {
            internal string Kind;
            internal string Text;
            internal string Display;
            internal Control Control;
            internal PointF? Point;
            internal bool Clickable = true;
        }

        private static IEnumerable<Item> Items(Control control)
        {
            var items = new List<Item>();
            Collect(control, items);
            return items;
        }

        private static void Collect(Control control, List<Item> items)
        {
            if (!control.Visible) return;
            switch (control)
            {
                case LinkButton link:
                    Add(items, "link", link.Text, link);
                    break;
                case CheckBox check:
                    var caption = string.IsNullOrWhiteSpace(check.Text) ? NameOf(check) : check.Text;
                    items.Add(new Item { Kind = "checkbox", Text = caption, Display = (check.Checked == true ? "[x] " : "[ ] ") + OneLine(caption), Control = check });
                    break;
                case Label label:
                    Add(items, "label", label.Text, label);
                    break;
                case TextBox _:
                case TextArea _:
                    var text = ((TextControl)control).Text;
                    items.Add(new Item { Kind = "textbox", Text = text, Display = string.IsNullOrEmpty(text) ? "(empty)" : OneLine(text), Control = control, Clickable = false });
                    break;
            }
            // A clickable surface that shows no text is listed by name.
            if ((control.Handler is ImageViewHandler image && image.HandlesMouse)
                || (control.Handler is DrawableHandler surface && surface.HandlesMouse && !surface.Texts.Any(t => !string.IsNullOrWhiteSpace(t.Text))))
            {
                var name = NameOf(control);
                items.Add(new Item { Kind = "icon", Text = name, Display = name, Control = control });
            }
            if (control.Handler is DrawableHandler drawable)
            {
                var kind = drawable.HandlesMouse ? "button" : "text";
                string last = null;
                foreach (var painted in drawable.Texts)
                {
                    if (string.IsNullOrWhiteSpace(painted.Text) || painted.Text == last) continue;
                    last = painted.Text;
                    var b = painted.Bounds;
                    items.Add(new Item { Kind = kind, Text = painted.Text, Display = OneLine(painted.Text), Control = control, Point = new PointF(b.X + b.Width / 2, b.Y + b.Height / 2) });
                }
            }
            foreach (var child in Children(control).ToList()) Collect(child, items);
        }

        private static void Add(List<Item> items, string kind, string text, Control control)
        {
            if (!string.IsNullOrWhiteSpace(text))
                items.Add(new Item { Kind = kind, Text = text, Display = OneLine(text), Control = control });
        }

        private static void ClickItem(Window window, Item item, MouseButtons buttons)
        {
            ActivateByUser(window);
            switch (buttons == MouseButtons.Primary ? item.Control : null)
            {
                case LinkButton link:
                    ((LinkButton.ICallback)((ICallbackSource)link).Callback).OnClick(link, EventArgs.Empty);
                    break;
                case CheckBox check:
                    check.Checked = !(check.Checked ?? false);
                    break;
                default:
                    var control = item.Control;
                    Press(control, item.Point ?? new PointF(control.Width / 2f, control.Height / 2f), buttons);
                    break;
            }
        }

        /// <summary>MouseEnter, MouseMove, then a MouseDown and MouseUp of the buttons at the point; Mouse reports the press meanwhile.</summary>
        private static void Press(Control control, PointF point, MouseButtons buttons)
        {
            var events = Events(control);
            MouseHandler.CurrentPosition = control.PointToScreen(point);
            try
            {
                events.OnMouseEnter(control, Mouse(MouseButtons.None, point));
                if (control.IsDisposed) return;
                events.OnMouseMove(control, Mouse(MouseButtons.None, point));
                if (control.IsDisposed) return;
                MouseHandler.CurrentButtons = buttons;
                events.OnMouseDown(control, Mouse(buttons, point));
                MouseHandler.CurrentButtons = MouseButtons.None;
                if (control.IsDisposed) return;
                events.OnMouseUp(control, Mouse(buttons, point));
            }
            finally
            {
                MouseHandler.CurrentButtons = MouseButtons.None;
                MouseHandler.CurrentPosition = PointF.Empty;
            }
        }

        private static MouseEventArgs Mouse(MouseButtons buttons, PointF point) =>
            new MouseEventArgs(buttons, Keys.None, point, null, buttons == MouseButtons.None ? 0f : 1f);

        private static void ActivateByUser(Window window)
        {
            if (window is Form form && !form.CanFocus) return;
            Activate(window);
        }

        private static bool IsTypable(Control control) =>
            control is TextBox box ? !box.ReadOnly && IsEnabled(box)
            : control is TextArea area && !area.ReadOnly && IsEnabled(area);

        private static bool IsEnabled(Control control)
        {
            for (var c = control; c != null; c = Up(c))
                if (!c.Enabled) return false;
            return true;
        }

        /// <summary>
        /// What a user calls a control that shows no text: the field that holds it in its window or
        /// one of its containers (without a leading underscore), else its type's name.
        /// </summary>
        private static string NameOf(Control control)
        {
            for (var owner = Up(control); owner != null; owner = Up(owner))
            {
                var field = ControlFields(owner.GetType()).FirstOrDefault(f => ReferenceEquals(f.GetValue(owner), control));
                if (field != null) return field.Name.TrimStart('_');
            }
            return control.GetType().Name;
        }

        private static readonly Dictionary<Type, FieldInfo[]> controlFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The instance fields of a type and its bases that can hold a control.</summary>
        private static FieldInfo[] ControlFields(Type type)
        {
            lock (controlFields)
            {
                if (!controlFields.TryGetValue(type, out var fields))
                {
                    fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Concat(type.BaseType == null ? Array.Empty<FieldInfo>() : ControlFields(type.BaseType))
                        .Where(f => typeof(Control).IsAssignableFrom(f.FieldType))
                        .ToArray();
                    controlFields[type] = fields;
                }
                return fields;
            }
        }

        private static Window Find(string title) => string.IsNullOrWhiteSpace(title)
            ? MostRecentFirst().FirstOrDefault()
            : MostRecentFirst().FirstOrDefault(w => Same(w.Title, title) || Same(w.GetType().Name, title) || Same(TitleOf(w), title));

        private static Window[] MostRecentFirst()
        {
            var list = Windows.ToArray();
            Array.Reverse(list);
            return list;
        }

        private static Control Up(Control control) => control is Window ? null : (Control)control.VisualParent ?? control.Parent;

        private static Window WindowOf(Control control)
        {
            for (var c = control; c != null; c = Up(c))
                if (c is Window window) return window;
            return null;
        }

        private static IEnumerable<Control> Children(Control control) =>
            (control.Handler as IHeadlessControl)?.Children ?? Enumerable.Empty<Control>();

        private static Control.ICallback Events(Control control) => (Control.ICallback)((ICallbackSource)control).Callback;

        private static string TitleOf(Window window) =>
            string.IsNullOrWhiteSpace(window.Title) ? "(" + window.GetType().Name + ")" : window.Title.Trim();

        private static bool Same(string a, string b) =>
            a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        private static string OneLine(string text)
        {
            var line = string.Join(" / ", text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
            return line.Length <= 120 ? line : line.Substring(0, 119) + "…";
        }
    }
}
