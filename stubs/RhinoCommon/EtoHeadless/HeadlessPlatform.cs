// Stand-in for the host's Eto platform: a headless platform that keeps every widget in memory and draws nothing.
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>
    /// Headless Eto platform. Create the application with <c>new Application(new HeadlessPlatform())</c>
    /// on the thread that is to be the UI thread, before anything touches an Eto widget or MelratiaTheme.
    /// </summary>
    public class HeadlessPlatform : Eto.Platform
    {
        private static TextWriter output;

        /// <summary>Where a shown window's title and texts are printed (standard output unless set).</summary>
        internal static TextWriter Output
        {
            get => output ?? Console.Out;
            set => output = value;
        }

        public override string ID => "Headless";

        public override bool IsDesktop => true;

        public HeadlessPlatform()
        {
            // Forms
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<Drawable.IHandler>(() => new DrawableHandler());
            Add<Scrollable.IHandler>(() => new ScrollableHandler());
            Add<PixelLayout.IHandler>(() => new PixelLayoutHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<TextArea.IHandler>(() => new TextAreaHandler());
            Add<CheckBox.IHandler>(() => new CheckBoxHandler());
            Add<LinkButton.IHandler>(() => new LinkButtonHandler());
            Add<ImageView.IHandler>(() => new ImageViewHandler());
            Add<WebView.IHandler>(() => new WebViewHandler());
            Add<UITimer.IHandler>(() => new UITimerHandler());
            Add<OpenFileDialog.IHandler>(() => new OpenFileDialogHandler());
            Add<Clipboard.IHandler>(() => new ClipboardHandler());
            Add<Screen.IScreensHandler>(() => new ScreensHandler());
            Add<Screen.IHandler>(() => new ScreenHandler());
            Add<Mouse.IHandler>(() => new MouseHandler());
            Add<Cursor.IHandler>(() => new CursorHandler());

            // Drawing (GraphicsPath is looked up with the typed Find<T>, so every registration is typed)
            Add<Graphics.IHandler>(() => new GraphicsHandler());
            Add<GraphicsPath.IHandler>(() => new GraphicsPathHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<FontFamily.IHandler>(() => new FontFamilyHandler());
            Add<FontTypeface.IHandler>(() => new FontTypefaceHandler());
            Add<Fonts.IHandler>(() => new FontsHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
            Add<Icon.IHandler>(() => new IconHandler());
            Add<IconFrame.IHandler>(() => new IconFrameHandler());
            Add<Pen.IHandler>(() => new PenHandler());
            Add<SolidBrush.IHandler>(() => new SolidBrushHandler());
        }
    }
}
