// Stand-in for the host's Eto platform: headless drawing handlers (graphics, paths, fonts, images, pens, brushes) that draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Eto.Drawing;

namespace Eto.Headless
{
    /// <summary>Deterministic text metrics: a character is 0.55 × size wide, a line 1.2 × size high.</summary>
    internal static class TextMetrics
    {
        internal const float DefaultFontSize = 12f;

        internal static float SizeOf(Font font)
        {
            var size = font?.Size ?? DefaultFontSize;
            return size > 0 ? size : DefaultFontSize;
        }

        internal static float CharWidth(Font font) => 0.55f * SizeOf(font);

        internal static SizeF Measure(Font font, string text) => Measure(SizeOf(font), text);

        internal static SizeF Measure(float size, string text)
        {
            if (string.IsNullOrEmpty(text)) return new SizeF(0, 1.2f * size);
            var lines = text.Replace("\r\n", "\n").Split('\n');
            return new SizeF(0.55f * size * lines.Max(l => l.Length), 1.2f * size * lines.Length);
        }
    }

    /// <summary>A text a Drawable drew, and where (in the Drawable's coordinates).</summary>
    internal readonly struct PaintedText
    {
        internal PaintedText(string text, RectangleF bounds)
        {
            Text = text;
            Bounds = bounds;
        }

        internal string Text { get; }

        internal RectangleF Bounds { get; }
    }

    /// <summary>Draws nothing; records the texts drawn (with translations applied) and measures text.</summary>
    internal sealed class GraphicsHandler : WidgetHandler<Graphics>, Graphics.IHandler
    {
        private readonly Stack<PointF> savedOffsets = new Stack<PointF>();
        private PointF offset;
        private RectangleF? clip;
        private Bitmap target;

        internal List<PaintedText> Texts { get; } = new List<PaintedText>();

        public void CreateFromImage(Bitmap image) => target = image;

        public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) { }

        public void DrawLines(Pen pen, IEnumerable<PointF> points) { }

        public void DrawPolygon(Pen pen, IEnumerable<PointF> points) { }

        public void DrawRectangle(Pen pen, float x, float y, float width, float height) { }

        public void FillRectangle(Brush brush, float x, float y, float width, float height) { }

        public void FillEllipse(Brush brush, float x, float y, float width, float height) { }

        public void DrawEllipse(Pen pen, float x, float y, float width, float height) { }

        public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) { }

        public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) { }

        public void FillPath(Brush brush, IGraphicsPath path) { }

        public void DrawPath(Pen pen, IGraphicsPath path) { }

        public void DrawImage(Image image, float x, float y) { }

        public void DrawImage(Image image, float x, float y, float width, float height) { }

        public void DrawImage(Image image, RectangleF source, RectangleF destination) { }

        public void DrawText(Font font, Brush brush, float x, float y, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var size = TextMetrics.Measure(font, text);
            Texts.Add(new PaintedText(text, new RectangleF(x + offset.X, y + offset.Y, size.Width, size.Height)));
        }

        public void DrawText(FormattedText formattedText, PointF location)
        {
            var text = formattedText?.Text;
            if (string.IsNullOrEmpty(text)) return;
            var size = TextMetrics.Measure(formattedText.Font, text);
            Texts.Add(new PaintedText(text, new RectangleF(location + offset, size)));
        }

        public SizeF MeasureString(Font font, string text) => TextMetrics.Measure(font, text);

        public void Flush() { }

        public void TranslateTransform(float offsetX, float offsetY) => offset += new SizeF(offsetX, offsetY);

        /// <summary>
        /// Rotation is ignored here, as are scaling at 546 and matrix multiplication at 548, unlike
        /// Eto, where each changes where later drawing lands; only translations shift the recorded
        /// text bounds.
        /// </summary>
        public void RotateTransform(float angle) { }

        public void ScaleTransform(float scaleX, float scaleY) { }

        public void MultiplyTransform(IMatrix matrix) { }

        public void SaveTransform() => savedOffsets.Push(offset);

        public void RestoreTransform()
        {
            if (savedOffsets.Count > 0) offset = savedOffsets.Pop();
        }

        public void SetClip(RectangleF rectangle) => clip = rectangle;

        public void SetClip(IGraphicsPath path) => clip = path?.Bounds;

        public void ResetClip() => clip = null;

        public void Clear(SolidBrush brush) { }

        public float PointsPerPixel => 1f;

        public PixelOffsetMode PixelOffsetMode { get; set; }

        public bool AntiAlias { get; set; } = true;

        public ImageInterpolation ImageInterpolation { get; set; }

        public bool IsRetained => false;

        /// <summary>
        /// Always null here, whereas Eto's Graphics reports the transform currently in effect.
        /// </summary>
        public IMatrix CurrentTransform => null;

        /// <summary>
        /// With no clip set and no target bitmap, this gives a fixed 1920×1080 area rather than the
        /// area of the surface being painted.
        /// </summary>
        public RectangleF ClipBounds => clip ?? new RectangleF(0, 0, target?.Width ?? 1920, target?.Height ?? 1080);
    }

    /// <summary>Keeps only the bounds and current point of what was added.</summary>
    internal sealed class GraphicsPathHandler : GraphicsPath.IHandler
    {
        private bool any;
        private float minX, minY, maxX, maxY;
        private PointF current;

        private void Include(float x, float y)
        {
            if (!any)
            {
                minX = maxX = x;
                minY = maxY = y;
                any = true;
                return;
            }
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        private void IncludeRect(float x, float y, float width, float height)
        {
            Include(x, y);
            Include(x + width, y + height);
        }

        public void AddLine(float startX, float startY, float endX, float endY)
        {
            Include(startX, startY);
            Include(endX, endY);
            current = new PointF(endX, endY);
        }

        public void AddLines(IEnumerable<PointF> points)
        {
            foreach (var p in points ?? Enumerable.Empty<PointF>()) LineTo(p.X, p.Y);
        }

        public void LineTo(float x, float y)
        {
            Include(x, y);
            current = new PointF(x, y);
        }

        public void MoveTo(float x, float y)
        {
            Include(x, y);
            current = new PointF(x, y);
        }

        public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle)
        {
            IncludeRect(x, y, width, height);
            var end = (startAngle + sweepAngle) * Math.PI / 180.0;
            current = new PointF(x + width / 2f * (1f + (float)Math.Cos(end)), y + height / 2f * (1f + (float)Math.Sin(end)));
        }

        public void AddBezier(PointF start, PointF control1, PointF control2, PointF end)
        {
            Include(start.X, start.Y);
            Include(control1.X, control1.Y);
            Include(control2.X, control2.Y);
            LineTo(end.X, end.Y);
        }

        public void AddCurve(IEnumerable<PointF> points, float tension) => AddLines(points);

        public void AddEllipse(float x, float y, float width, float height) => IncludeRect(x, y, width, height);

        public void AddRectangle(float x, float y, float width, float height) => IncludeRect(x, y, width, height);

        public void AddPath(IGraphicsPath path, bool connect)
        {
            if (path == null || path.IsEmpty) return;
            var b = path.Bounds;
            IncludeRect(b.X, b.Y, b.Width, b.Height);
        }

        /// <summary>
        /// The matrix is ignored here; in Eto, transforming a path moves its points, so Bounds here
        /// stays as it was.
        /// </summary>
        public void Transform(IMatrix matrix) { }

        public void StartFigure() { }

        public void CloseFigure() { }

        public IGraphicsPath Clone() => (IGraphicsPath)MemberwiseClone();

        /// <summary>
        /// Tests only the bounding rectangle, while Eto tests the filled shape, so a point in the
        /// corner outside an added ellipse counts as inside here.
        /// </summary>
        public bool FillContains(PointF point) => any && Bounds.Contains(point);

        /// <summary>
        /// Always false here, unlike Eto, which tests whether the point lies on the outline drawn
        /// with that pen.
        /// </summary>
        public bool StrokeContains(Pen pen, PointF point) => false;

        public RectangleF Bounds => any ? new RectangleF(minX, minY, maxX - minX, maxY - minY) : RectangleF.Empty;

        public FillMode FillMode { get; set; }

        public bool IsEmpty => !any;

        public PointF CurrentPoint => current;

        public object ControlObject => null;

        public void Dispose() { }
    }

    internal sealed class FontHandler : WidgetHandler<Font>, Font.IHandler
    {
        private FontFamily family;
        private string familyName = "Headless";
        private float size = TextMetrics.DefaultFontSize;

        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
        {
            this.family = family;
            this.size = size;
            FontStyle = style;
            FontDecoration = decoration;
        }

        /// <summary>
        /// The system font's family is dropped and only Bold and TitleBar give a bold style,
        /// whereas Eto resolves the platform's system font.
        /// </summary>
        public void Create(SystemFont systemFont, float? size, FontDecoration decoration)
        {
            this.size = size ?? TextMetrics.DefaultFontSize;
            FontStyle = systemFont == SystemFont.Bold || systemFont == SystemFont.TitleBar ? FontStyle.Bold : FontStyle.None;
            FontDecoration = decoration;
        }

        public void Create(FontTypeface typeface, float size, FontDecoration decoration)
        {
            Typeface = typeface;
            family = typeface?.Family;
            this.size = size;
            FontStyle = typeface?.FontStyle ?? FontStyle.None;
            FontDecoration = decoration;
        }

        public SizeF MeasureString(string text) => TextMetrics.Measure(size, text);

        public float XHeight => 0.5f * size;

        public float Ascent => 0.95f * size;

        public float Descent => 0.25f * size;

        public float LineHeight => 1.2f * size;

        public float Leading => 0f;

        public float Baseline => Ascent;

        public float UnderlinePosition => 0.1f * size;

        public float UnderlineThickness => 0.05f * size;

        public float Size => size;

        public string FamilyName => family?.Name ?? familyName;

        public FontStyle FontStyle { get; private set; }

        public FontDecoration FontDecoration { get; private set; }

        public FontFamily Family => family ??= new FontFamily(familyName);

        public FontTypeface Typeface { get; private set; }
    }

    internal sealed class FontFamilyHandler : WidgetHandler<FontFamily>, FontFamily.IHandler
    {
        public void Create(string familyName) => Name = familyName;

        /// <summary>
        /// The files are not read here, nor the streams at 752; the family is named "Headless"
        /// either way, while Eto loads the family from them.
        /// </summary>
        public void CreateFromFiles(IEnumerable<string> fileNames) => Name = "Headless";

        public void CreateFromStreams(IEnumerable<Stream> streams) => Name = "Headless";

        public string Name { get; private set; } = "Headless";

        public string LocalizedName => Name;

        public IEnumerable<FontTypeface> Typefaces => Array.Empty<FontTypeface>();
    }

    /// <summary>A typeface read from a stream or file reads nothing: its family is "Headless".</summary>
    internal sealed class FontTypefaceHandler : WidgetHandler<FontTypeface>, FontTypeface.IHandler
    {
        public void Create(FontFamily family) => Family = family;

        public void Create(Stream stream) => Family = new FontFamily("Headless");

        public void Create(string fileName) => Family = new FontFamily("Headless");

        /// <summary>
        /// Reports every range as covered, whereas Eto checks the typeface's glyphs.
        /// </summary>
        public bool HasCharacterRanges(IEnumerable<Eto.Forms.Range<int>> ranges) => true;

        public string Name => "Regular";

        public string PostScriptName => (Family?.Name ?? "Headless") + "-Regular";

        public string LocalizedName => Name;

        public FontStyle FontStyle => FontStyle.None;

        public bool IsSymbol => false;

        public FontFamily Family { get; private set; }
    }

    internal sealed class FontsHandler : Fonts.IHandler
    {
        /// <summary>
        /// Any family name counts as available here; Eto checks the fonts installed on the system.
        /// </summary>
        public bool FontFamilyAvailable(string fontFamily) => true;

        public IEnumerable<FontFamily> AvailableFontFamilies => new[] { new FontFamily("Headless") };
    }

    /// <summary>Only a size: read from a PNG header (else 1×1); saving writes a blank PNG of that size.</summary>
    internal sealed class BitmapHandler : WidgetHandler<Bitmap>, Bitmap.IHandler
    {
        public Size Size { get; private set; } = new Size(1, 1);

        public void Create(string fileName)
        {
            if (!File.Exists(fileName)) return;
            using (var stream = File.OpenRead(fileName)) Create(stream);
        }

        public void Create(Stream stream) => Size = Png.ReadSize(stream) ?? new Size(1, 1);

        public void Create(int width, int height, PixelFormat pixelFormat) => Size = new Size(width, height);

        public void Create(int width, int height, Graphics graphics) => Size = new Size(width, height);

        public void Create(Image image, int width, int height, ImageInterpolation interpolation) => Size = new Size(width, height);

        /// <summary>
        /// The format argument is ignored, here and at 813, and the result is always a blank PNG of
        /// the bitmap's size, while Eto writes the bitmap's pixels in the requested format.
        /// </summary>
        public void Save(Stream stream, ImageFormat format) => Png.WriteBlank(stream, Size);

        public void Save(string fileName, ImageFormat format)
        {
            using (var stream = File.Create(fileName)) Png.WriteBlank(stream, Size);
        }

        /// <summary>
        /// The copy is a blank bitmap of the requested size, not the pixels of the source region as
        /// in Eto.
        /// </summary>
        public Bitmap Clone(Rectangle? rectangle)
        {
            var size = rectangle?.Size ?? Size;
            return new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppRgba);
        }

        /// <summary>
        /// Always transparent here, unlike Eto, which returns the colour stored at that pixel.
        /// </summary>
        public Color GetPixel(int x, int y) => Colors.Transparent;

        /// <summary>
        /// Null here, whereas Eto returns the locked pixel data for direct access.
        /// </summary>
        public BitmapData Lock() => null;

        public void Unlock(BitmapData bitmapData) { }
    }

    internal sealed class IconHandler : WidgetHandler<Icon>, Icon.IHandler
    {
        private List<IconFrame> frames = new List<IconFrame>();

        public void Create(Stream stream) => frames = new List<IconFrame> { new IconFrame(1f, new Bitmap(stream)) };

        public void Create(string fileName) => frames = new List<IconFrame> { new IconFrame(1f, new Bitmap(fileName)) };

        public void Create(IEnumerable<IconFrame> frames) => this.frames = frames?.ToList() ?? new List<IconFrame>();

        public IEnumerable<IconFrame> Frames => frames;

        public Size Size
        {
            get
            {
                var frame = frames.FirstOrDefault(f => f.Scale == 1f) ?? frames.FirstOrDefault();
                return frame?.Size ?? Size.Empty;
            }
        }
    }

    internal sealed class IconFrameHandler : IconFrame.IHandler
    {
        private sealed class Source
        {
            internal Bitmap Bitmap;
            internal Func<Stream> Load;
        }

        public object Create(IconFrame frame, Stream stream) => new Source { Bitmap = new Bitmap(stream) };

        public object Create(IconFrame frame, Func<Stream> load) => new Source { Load = load };

        public object Create(IconFrame frame, Bitmap bitmap) => new Source { Bitmap = bitmap };

        public Bitmap GetBitmap(IconFrame frame)
        {
            if (!(frame.ControlObject is Source source)) return frame.ControlObject as Bitmap;
            if (source.Bitmap == null && source.Load != null)
            {
                using (var stream = source.Load()) source.Bitmap = new Bitmap(stream);
            }
            return source.Bitmap;
        }

        public Size GetPixelSize(IconFrame frame) => GetBitmap(frame)?.Size ?? Size.Empty;
    }

    internal sealed class PenHandler : Pen.IHandler
    {
        private sealed class PenData
        {
            internal Brush Brush;
            internal float Thickness;
            internal PenLineJoin LineJoin;
            internal PenLineCap LineCap;
            internal float MiterLimit = 10f;
        }

        private static PenData Data(Pen pen) => (PenData)pen.ControlObject;

        public object Create(Brush brush, float thickness) => new PenData { Brush = brush, Thickness = thickness };

        public Brush GetBrush(Pen widget) => Data(widget).Brush;

        public float GetThickness(Pen widget) => Data(widget).Thickness;

        public void SetThickness(Pen widget, float thickness) => Data(widget).Thickness = thickness;

        public PenLineJoin GetLineJoin(Pen widget) => Data(widget).LineJoin;

        public void SetLineJoin(Pen widget, PenLineJoin lineJoin) => Data(widget).LineJoin = lineJoin;

        public PenLineCap GetLineCap(Pen widget) => Data(widget).LineCap;

        public void SetLineCap(Pen widget, PenLineCap lineCap) => Data(widget).LineCap = lineCap;

        public float GetMiterLimit(Pen widget) => Data(widget).MiterLimit;

        public void SetMiterLimit(Pen widget, float miterLimit) => Data(widget).MiterLimit = miterLimit;

        public void SetDashStyle(Pen widget, DashStyle dashStyle) { }
    }

    internal sealed class SolidBrushHandler : SolidBrush.IHandler
    {
        private sealed class BrushData
        {
            internal Color Color;
        }

        public Color GetColor(SolidBrush widget) => ((BrushData)widget.ControlObject).Color;

        public void SetColor(SolidBrush widget, Color color) => ((BrushData)widget.ControlObject).Color = color;

        public object Create(Color color) => new BrushData { Color = color };
    }

    /// <summary>Reads a PNG's size from its header; writes a blank (transparent) PNG of a given size.</summary>
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static Size? ReadSize(Stream stream)
        {
            if (stream == null) return null;
            var header = new byte[24];
            int read = 0;
            while (read < header.Length)
            {
                int n = stream.Read(header, read, header.Length - read);
                if (n <= 0) break;
                read += n;
            }
            if (read < header.Length || !header.Take(8).SequenceEqual(Signature)) return null;
            int width = ReadInt(header, 16), height = ReadInt(header, 20);
            return width > 0 && height > 0 ? new Size(width, height) : (Size?)null;
        }

        internal static void WriteBlank(Stream stream, Size size)
        {
            int width = Math.Max(1, size.Width), height = Math.Max(1, size.Height);
            stream.Write(Signature, 0, Signature.Length);
            var ihdr = new byte[13];
            WriteInt(ihdr, 0, width);
            WriteInt(ihdr, 4, height);
            ihdr[8] = 8; // bit depth
            ihdr[9] = 6; // RGBA
            WriteChunk(stream, "IHDR", ihdr);
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
            {
                var row = new byte[1 + width * 4]; // filter byte 0, then transparent pixels
                for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
            }
            WriteChunk(stream, "IDAT", pixels.ToArray());
            WriteChunk(stream, "IEND", Array.Empty<byte>());
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            WriteInt(length, 0, data.Length);
            stream.Write(length, 0, 4);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            stream.Write(body, 0, body.Length);
            var crc = new byte[4];
            WriteInt(crc, 0, (int)Crc32(body));
            stream.Write(crc, 0, 4);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc ^ 0xFFFFFFFF;
        }

        private static int ReadInt(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

        private static void WriteInt(byte[] b, int i, int value)
        {
            b[i] = (byte)(value >> 24);
            b[i + 1] = (byte)(value >> 16);
            b[i + 2] = (byte)(value >> 8);
            b[i + 3] = (byte)value;
        }
    }
}
