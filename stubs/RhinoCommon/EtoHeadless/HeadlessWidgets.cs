// Stand-in for the host's Eto platform: headless handlers for text controls, small widgets and services (timer, clipboard, screen, mouse).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Range = Eto.Forms.Range;

namespace Eto.Headless
{
    /// <summary>Text, font and colour in memory; setting a different text raises TextChanged.</summary>
    internal abstract class HeadlessTextControl<TWidget> : HeadlessControl<TWidget>, TextControl.IHandler
        where TWidget : TextControl
    {
        private string text = string.Empty;
        private Font font;

        public Font Font
        {
            get => font ??= new Font(SystemFont.Default);
            set => font = value;
        }

        public virtual string Text
        {
            get => text;
            set
            {
                var newText = value ?? string.Empty;
                if (newText == text) return;
                text = newText;
                OnTextSet();
                ((TextControl.ICallback)Callback).OnTextChanged(Widget, EventArgs.Empty);
            }
        }

        protected virtual void OnTextSet() { }

        public Color TextColor { get; set; } = Colors.Black;

        public override Size PreferredSize => Size.Ceiling(TextMetrics.Measure(font, text));
    }

    internal sealed class LabelHandler : HeadlessTextControl<Label>, Label.IHandler
    {
        public TextAlignment TextAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public WrapMode Wrap { get; set; } = WrapMode.Word;

        public TextTrimming Trimming { get; set; }

        public bool UseMnemonic { get; set; }

        public bool AlwaysShowMnemonic { get; set; }
    }

    internal sealed class LinkButtonHandler : HeadlessTextControl<LinkButton>, LinkButton.IHandler
    {
        public Color DisabledTextColor { get; set; } = Colors.Gray;

        public WrapMode Wrap { get; set; }

        public TextTrimming Trimming { get; set; }
    }

    internal sealed class CheckBoxHandler : HeadlessTextControl<CheckBox>, CheckBox.IHandler
    {
        private bool? isChecked = false;

        public bool? Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                ((CheckBox.ICallback)Callback).OnCheckedChanged(Widget, EventArgs.Empty);
            }
        }

        public bool ThreeState { get; set; }

        public bool UseMnemonic { get; set; }

        public bool AlwaysShowMnemonic { get; set; }

        public override Size PreferredSize => base.PreferredSize + new Size(20, 0);
    }

    internal sealed class TextBoxHandler : HeadlessTextControl<TextBox>, TextBox.IHandler
    {
        private int caretIndex;

        /// <summary>New text puts the caret at its end, as typing does.</summary>
        protected override void OnTextSet()
        {
            caretIndex = Text.Length;
            Selection = Range.FromLength(Text.Length, 0);
        }

        public void SelectAll() => Selection = Range.FromLength(0, Text.Length);

        public int GetCharacterIndex(PointF location) =>
            Math.Clamp((int)Math.Round(location.X / TextMetrics.CharWidth(Font)), 0, Text.Length);

        public bool ReadOnly { get; set; }

        public int MaxLength { get; set; }

        public string PlaceholderText { get; set; }

        public int CaretIndex
        {
            get => caretIndex;
            set => caretIndex = Math.Clamp(value, 0, Text.Length);
        }

        public Range<int> Selection { get; set; } = Range.FromLength(0, 0);

        public bool ShowBorder { get; set; } = true;

        public TextAlignment TextAlignment { get; set; }

        public AutoSelectMode AutoSelectMode { get; set; }

        public bool AlwaysShowSelection { get; set; }

        public override Size PreferredSize
        {
            get
            {
                var s = base.PreferredSize;
                return new Size(Math.Max(s.Width, 100), s.Height);
            }
        }
    }

    internal sealed class TextAreaHandler : HeadlessTextControl<TextArea>, TextArea.IHandler
    {
        private int caretIndex;
        private Range<int> selection = Range.FromLength(0, 0);

        private TextArea.ICallback Events => (TextArea.ICallback)Callback;

        /// <summary>New text puts the caret at its end, as typing does.</summary>
        protected override void OnTextSet()
        {
            caretIndex = Text.Length;
            selection = Range.FromLength(Text.Length, 0);
        }

        /// <summary>
        /// The scrollToCursor argument is ignored. Appending goes through the Text setter, so
        /// TextChanged fires and the caret and selection jump to the end of the new text.
        /// </summary>
        public void Append(string text, bool scrollToCursor) => Text += text;

        public void SelectAll() => Selection = Range.FromLength(0, Text.Length);

        /// <summary>
        /// ScrollTo, ScrollToStart and ScrollToEnd do nothing in this stub, since nothing is drawn,
        /// while a desktop Eto platform scrolls the text area's view.
        /// </summary>
        public void ScrollTo(Range<int> range) { }

        public void ScrollToStart() { }

        public void ScrollToEnd() { }

        public bool ReadOnly { get; set; }

        public bool Wrap { get; set; } = true;

        public string SelectedText
        {
            get
            {
                int start = Math.Clamp(selection.Start, 0, Text.Length);
                int length = Math.Clamp(selection.End - selection.Start + 1, 0, Text.Length - start);
                return Text.Substring(start, length);
            }
            set
            {
                int start = Math.Clamp(selection.Start, 0, Text.Length);
                int length = Math.Clamp(selection.End - selection.Start + 1, 0, Text.Length - start);
                var insert = value ?? string.Empty;
                Text = Text.Substring(0, start) + insert + Text.Substring(start + length);
                CaretIndex = start + insert.Length;
            }
        }

        public Range<int> Selection
        {
            get => selection;
            set
            {
                if (selection.Equals(value)) return;
                selection = value;
                Events.OnSelectionChanged(Widget, EventArgs.Empty);
            }
        }

        public int CaretIndex
        {
            get => caretIndex;
            set
            {
                var index = Math.Clamp(value, 0, Text.Length);
                if (index == caretIndex) return;
                caretIndex = index;
                Events.OnCaretIndexChanged(Widget, EventArgs.Empty);
            }
        }

        public bool AcceptsTab { get; set; } = true;

        public bool AcceptsReturn { get; set; } = true;

        public TextReplacements TextReplacements { get; set; }

        public TextReplacements SupportedTextReplacements => TextReplacements.None;

        public TextAlignment TextAlignment { get; set; }

        public bool SpellCheck { get; set; }

        public bool SpellCheckIsSupported => false;

        public BorderType Border { get; set; } = BorderType.Bezel;

        public int TextLength => Text.Length;

        public override Size PreferredSize
        {
            get
            {
                var s = base.PreferredSize;
                return new Size(Math.Max(s.Width, 200), Math.Max(s.Height, 60));
            }
        }
    }

    internal sealed class ImageViewHandler : HeadlessControl<ImageView>, ImageView.IHandler
    {
        public Image Image { get; set; }

        public override Size PreferredSize => Image?.Size ?? Size.Empty;
    }

    /// <summary>Holds its page; DocumentLoaded (and DocumentTitleChanged for a &lt;title&gt;) follow LoadHtml through the UI queue. No script runs.</summary>
    internal sealed class WebViewHandler : HeadlessControl<WebView>, WebView.IHandler
    {
        private Uri url;
        private string title = string.Empty;

        internal string Html { get; private set; }

        private WebView.ICallback Events => (WebView.ICallback)Callback;

        public void LoadHtml(string html, Uri baseUri)
        {
            Html = html ?? string.Empty;
            url = baseUri;
            var match = Regex.Match(Html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var newTitle = match.Success ? match.Groups[1].Value.Trim() : string.Empty;
            UiQueue.Post(() =>
            {
                if (Widget.IsDisposed) return;
                Events.OnNavigated(Widget, new WebViewLoadedEventArgs(baseUri));
                if (newTitle != title)
                {
                    title = newTitle;
                    Events.OnDocumentTitleChanged(Widget, new WebViewTitleEventArgs(newTitle));
                }
                Events.OnDocumentLoaded(Widget, new WebViewLoadedEventArgs(baseUri));
            });
        }

        /// <summary>
        /// GoBack, GoForward, Stop and Reload do nothing here, and CanGoBack and CanGoForward
        /// always report false. No navigation history is kept, unlike a real browser control.
        /// </summary>
        public void GoBack() { }

        public void GoForward() { }

        public void Stop() { }

        public void Reload() { }

        /// <summary>
        /// ExecuteScript gives null, and ExecuteScriptAsync a task completed with null, whatever
        /// the script. A real WebView returns the script's result.
        /// </summary>
        public string ExecuteScript(string script) => null;

        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult<string>(null);

        public void ShowPrintDialog() { }

        public Uri Url
        {
            get => url;
            // Setting Url fetches nothing. Navigated and DocumentLoaded are only posted for the
            // new address, and DocumentTitle keeps the title from the last LoadHtml, whereas a
            // real WebView loads the page at that address.
            set
            {
                url = value;
                UiQueue.Post(() =>
                {
                    if (Widget.IsDisposed) return;
                    Events.OnNavigated(Widget, new WebViewLoadedEventArgs(value));
                    Events.OnDocumentLoaded(Widget, new WebViewLoadedEventArgs(value));
                });
            }
        }

        public bool CanGoBack => false;

        public bool CanGoForward => false;

        public string DocumentTitle => title;

        public bool BrowserContextMenuEnabled { get; set; } = true;
    }

    /// <summary>While started, a background timer posts Elapsed to the UI queue every Interval seconds (one tick pending at a time).</summary>
    internal sealed class UITimerHandler : WidgetHandler<UITimer>, UITimer.IHandler
    {
        private static readonly List<UITimerHandler> started = new List<UITimerHandler>();
        private Timer timer;
        private int tickPending;
        private bool running;

        internal static UITimerHandler[] Started
        {
            get { lock (started) return started.ToArray(); }
        }

        public double Interval { get; set; } = 1.0;

        public void Start()
        {
            Stop();
            running = true;
            lock (started) started.Add(this);
            var period = TimeSpan.FromSeconds(Math.Max(Interval, 0.001));
            timer = new Timer(_ => PostTick(), null, period, period);
        }

        public void Stop()
        {
            running = false;
            lock (started) started.Remove(this);
            timer?.Dispose();
            timer = null;
        }

        private void PostTick()
        {
            if (Interlocked.Exchange(ref tickPending, 1) == 1) return;
            UiQueue.Post(() =>
            {
                Interlocked.Exchange(ref tickPending, 0);
                Tick();
            });
        }

        /// <summary>Raises Elapsed now if the timer is started.</summary>
        internal void Tick()
        {
            if (running && !Widget.IsDisposed) ((UITimer.ICallback)Callback).OnElapsed(Widget, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Stop();
            base.Dispose(disposing);
        }
    }

    /// <summary>ShowDialog asks on the host's command line: the next input line is the file's name; an empty one cancels.</summary>
    internal sealed class OpenFileDialogHandler : WidgetHandler<OpenFileDialog>, OpenFileDialog.IHandler
    {
        private readonly List<FileFilter> filters = new List<FileFilter>();

        /// <summary>
        /// The parent, the filters, Directory, MultiSelect and CheckFileExists play no part here.
        /// The typed name is only made absolute, so it may name a file that does not exist, unlike
        /// a platform dialog that picks from the file system.
        /// </summary>
        public DialogResult ShowDialog(Window parent)
        {
            var read = Rhino.Input.Custom.GetBaseClass.ReadLine;
            if (read == null) return DialogResult.Cancel;
            Rhino.RhinoApp.WriteLine((string.IsNullOrEmpty(Title) ? "Open" : Title) + ": name of the file (empty cancels):");
            var answer = read()?.Trim().Trim('"');
            if (string.IsNullOrEmpty(answer)) return DialogResult.Cancel;
            FileName = System.IO.Path.GetFullPath(answer);
            return DialogResult.Ok;
        }

        public void InsertFilter(int index, FileFilter filter) => filters.Insert(Math.Clamp(index, 0, filters.Count), filter);

        public void RemoveFilter(int index)
        {
            if (index >= 0 && index < filters.Count) filters.RemoveAt(index);
        }

        public void ClearFilters() => filters.Clear();

        public string FileName { get; set; }

        public int CurrentFilterIndex { get; set; }

        public bool CheckFileExists { get; set; }

        public string Title { get; set; }

        public Uri Directory { get; set; }

        public bool MultiSelect { get; set; }

        public IEnumerable<string> Filenames => string.IsNullOrEmpty(FileName) ? Array.Empty<string>() : new[] { FileName };
    }

    /// <summary>One in-memory clipboard shared by every Clipboard instance.</summary>
    internal sealed class ClipboardHandler : WidgetHandler<Clipboard>, Clipboard.IHandler
    {
        private const string TextType = "text/plain";
        private const string HtmlType = "text/html";
        private static readonly Dictionary<string, object> store = new Dictionary<string, object>();

        private static object Get(string type)
        {
            lock (store) return store.TryGetValue(type ?? string.Empty, out var value) ? value : null;
        }

        private static void Set(string type, object value)
        {
            lock (store)
            {
                if (value == null) store.Remove(type ?? string.Empty);
                else store[type ?? string.Empty] = value;
            }
        }

        public bool TrySetObject(object value, string type)
        {
            Set(type, value);
            return true;
        }

        public bool TryGetObject(string type, Type objectType, out object value)
        {
            value = Get(type);
            return value != null && (objectType == null || objectType.IsInstanceOfType(value));
        }

        public void SetString(string value, string type) => Set(type, value);

        public void SetData(byte[] value, string type) => Set(type, value);

        public string GetString(string type) => Get(type) as string;

        public bool Contains(string type) => Get(type) != null;

        public byte[] GetData(string type) => Get(type) as byte[];

        public void Clear()
        {
            lock (store) store.Clear();
        }

        public void SetObject(object value, string type) => Set(type, value);

        public T GetObject<T>(string type) => Get(type) is T value ? value : default;

        public object GetObject(string type) => Get(type);

        public object GetObject(string type, Type objectType)
        {
            var value = Get(type);
            return objectType == null || objectType.IsInstanceOfType(value) ? value : null;
        }

        public string[] Types
        {
            get { lock (store) return store.Keys.ToArray(); }
        }

        public bool ContainsText => Get(TextType) != null;

        public bool ContainsHtml => Get(HtmlType) != null;

        public bool ContainsImage => Get("image") != null;

        public bool ContainsUris => Get("uris") != null;

        public string Text
        {
            get => GetString(TextType);
            set => Set(TextType, value);
        }

        public string Html
        {
            get => GetString(HtmlType);
            set => Set(HtmlType, value);
        }

        public Image Image
        {
            get => Get("image") as Image;
            set => Set("image", value);
        }

        public Uri[] Uris
        {
            get => Get("uris") as Uri[];
            set => Set("uris", value);
        }
    }

    /// <summary>One primary screen, 1920×1080, scale 1.</summary>
    internal sealed class ScreensHandler : Screen.IScreensHandler
    {
        private static Screen primary;

        internal static Screen Primary => primary ??= new Screen(new ScreenHandler());

        public IEnumerable<Screen> Screens => new[] { Primary };

        public Screen PrimaryScreen => Primary;
    }

    internal sealed class ScreenHandler : WidgetHandler<Screen>, Screen.IHandler
    {
        /// <summary>
        /// GetImage gives null instead of a capture of the screen area.
        /// </summary>
        public Image GetImage(RectangleF rect) => null;

        public float Scale => 1f;

        public float RealScale => 1f;

        public int BitsPerPixel => 32;

        public RectangleF Bounds => new RectangleF(0, 0, 1920, 1080);

        public RectangleF WorkingArea => new RectangleF(0, 0, 1920, 1080);

        public bool IsPrimary => true;
    }

    /// <summary>The pointer rests at (0,0) with no button down, except while a simulated click runs.</summary>
    internal sealed class MouseHandler : Mouse.IHandler
    {
        internal static PointF CurrentPosition { get; set; }

        internal static MouseButtons CurrentButtons { get; set; }

        /// <summary>
        /// SetCursor ignores its argument. Setting Position only stores the point for later reads
        /// and moves no real pointer.
        /// </summary>
        public void SetCursor(Cursor cursor) { }

        public PointF Position
        {
            get => CurrentPosition;
            set => CurrentPosition = value;
        }

        public MouseButtons Buttons => CurrentButtons;
    }

    internal sealed class CursorHandler : WidgetHandler<Cursor>, Cursor.IHandler
    {
        internal CursorType Type { get; private set; }

        public void Create(CursorType type) => Type = type;

        /// <summary>
        /// Creating a cursor from an image, a file or a stream is ignored here, so Type keeps
        /// whatever it held before. A real platform builds a custom cursor from these.
        /// </summary>
        public void Create(Image image, PointF hotspot) { }

        public void Create(string fileName) { }

        public void Create(System.IO.Stream stream) { }
    }
}
