using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Logging;
using CyreTra.Core.TaskManagement;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// Paints chat messages (or only measures them) for ConversationArea and the expanded
    /// TaskCard, and records the clickable regions it drew. User messages sit in a bubble on the
    /// right; agent replies run left-aligned across the width, with markdown styling.
    /// </summary>
    public static class MessageRenderer
    {
        private const float SidePadding = 12f;
        private const float MessageSpacing = 10f;
        private const float ItemGap = 6f;
        private const float BubblePaddingH = 10f;
        private const float BubblePaddingV = 6f;
        private const float BubbleMaxWidthRatio = 0.8f;
        private const float BulletIndent = 14f;
        private const float SpinnerSize = 10f;
        private const float ThumbnailSize = 48f;
        private const float InlineImageMaxHeight = 220f;
        private const float ChipHeight = 22f;
        private const float BodySize = MelratiaTheme.MelratiaLabelS;
        private const float TaskSize = MelratiaTheme.MelratiaLabelXS;

        /// <summary>Markdown links [text](url) first, then bare http(s) URLs.</summary>
        private static readonly Regex LinkRegex = new Regex(@"\[([^\]]+)\]\((https?://[^)\s]+)\)|https?://[^\s<>()\[\]]+", RegexOptions.Compiled);
        private static readonly Regex TokenRegex = new Regex(@"\s+|\S+", RegexOptions.Compiled);
        /// <summary>Images by URL or inline data. A null value records a failure, so it is not retried on every paint.</summary>
        private static readonly Dictionary<string, Bitmap> ImageCache = new Dictionary<string, Bitmap>();
        private static readonly HashSet<string> PendingDownloads = new HashSet<string>();
        /// <summary>
        /// A plain client rather than MelratiaHttpClient: that one attaches the user's bearer token,
        /// which must not go to whatever host serves an image.
        /// </summary>
        private static readonly HttpClient DownloadClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>Word widths are cached: the tool spinner repaints the whole conversation ten times a second.</summary>
        private static readonly Dictionary<(Font, string), float> WidthCache = new Dictionary<(Font, string), float>();
        private static readonly Dictionary<float, Font> ItalicFonts = new Dictionary<float, Font>();
        /// <summary>Width of the last paint; CalculateMessagesHeight has no width of its own.</summary>
        private static float _lastWidth = 360f;

        /// <summary>
        /// Raised on the UI thread when an image a message refers to by URL has finished
        /// downloading (or failed), so the controls showing it can repaint.
        /// </summary>
        public static event EventHandler ImageDownloaded;

        private sealed class Segment
        {
            public string Text, Url;
            public Font Font;
            public Color Color;
            public float Width;
        }

        private sealed class VisualLine
        {
            public readonly List<Segment> Segments = new List<Segment>();
            public float Indent, Width, Height;
            public bool IsBulletStart, IsSpacer;
        }

        /// <summary>State of one layout pass. G is null when only measuring; the same code then runs without drawing.</summary>
        private sealed class Pass
        {
            public Graphics G;
            public float Width;
            public int LinesLeft;
            public List<(RectangleF, Bitmap, string)> Images = new List<(RectangleF, Bitmap, string)>();
            public List<(RectangleF, ChatMessage)> Messages = new List<(RectangleF, ChatMessage)>();
            public List<(RectangleF, string, string)> Scripts = new List<(RectangleF, string, string)>();
            public List<(RectangleF, string)> Links = new List<(RectangleF, string)>();
        }

        /// <summary>
        /// Height DrawMessages would return for these messages drawn from y = 0, at the width of
        /// the last paint (360 before any).
        /// </summary>
        public static int CalculateMessagesHeight(IReadOnlyList<ChatMessage> messages, int maxDisplayLines)
        {
            if (messages == null || messages.Count == 0)
                return 0;
            var pass = new Pass { Width = _lastWidth, LinesLeft = maxDisplayLines > 0 ? maxDisplayLines : int.MaxValue };
            return (int)Math.Ceiling(Layout(pass, messages, 0));
        }

        /// <summary>
        /// Draws the messages from top down and refills the four hit lists with what was drawn.
        /// With maxDisplayLines above 0 at most that many text lines are shown in all, the last
        /// ending in an ellipsis; 0 means no limit. Returns the bottom y of the drawing.
        /// </summary>
        public static int DrawMessages(Graphics g, IReadOnlyList<ChatMessage> messages, float width, float top, int maxDisplayLines,
            List<(RectangleF, Bitmap, string)> imageHits, List<(RectangleF, ChatMessage)> messageHits,
            List<(RectangleF, string, string)> scriptHits, List<(RectangleF, string)> linkHits)
        {
            var pass = new Pass { G = g, Width = width, LinesLeft = maxDisplayLines > 0 ? maxDisplayLines : int.MaxValue };
            pass.Images = imageHits ?? pass.Images;
            pass.Messages = messageHits ?? pass.Messages;
            pass.Scripts = scriptHits ?? pass.Scripts;
            pass.Links = linkHits ?? pass.Links;
            pass.Images.Clear();
            pass.Messages.Clear();
            pass.Scripts.Clear();
            pass.Links.Clear();
            if (width > 0)
                _lastWidth = width;
            if (messages == null || messages.Count == 0)
                return (int)Math.Ceiling(top);
            return (int)Math.Ceiling(Layout(pass, messages, top));
        }

        private static float Layout(Pass pass, IReadOnlyList<ChatMessage> messages, float top)
        {
            float y = top;
            bool drewAny = false;
            foreach (var message in messages)
            {
                if (message == null) continue;
                if (pass.LinesLeft <= 0) break;
                float start = y + (drewAny ? MessageSpacing : 0f);
                float end = message.Role == MessageRole.User ? LayoutUserMessage(pass, message, start) : LayoutAgentMessage(pass, message, start);
                // A message that drew nothing (an empty streaming reply) adds no spacing either.
                if (end > start)
                {
                    y = end;
                    drewAny = true;
                }
            }
            return y;
        }

        /// <summary>Attached thumbnails, then the text in a rounded bubble, both right-aligned.</summary>
        private static float LayoutUserMessage(Pass pass, ChatMessage message, float y)
        {
            float top = y, right = pass.Width - SidePadding, left = right;
            float maxBubble = Math.Max(40f, (pass.Width - 2 * SidePadding) * BubbleMaxWidthRatio);

            var thumbnails = message.AttachedImageThumbnails?.Where(b => b != null).ToList();
            if (thumbnails != null && thumbnails.Count > 0)
            {
                // Thumbnails fill from right to left and wrap to a new row at the bubble's width.
                float x = right;
                foreach (var thumbnail in thumbnails)
                {
                    if (x < right && x - ThumbnailSize < right - maxBubble)
                    {
                        x = right;
                        y += ThumbnailSize + ItemGap;
                    }
                    DrawImage(pass, thumbnail, Fit(thumbnail.Size, ThumbnailSize, ThumbnailSize, x - ThumbnailSize, y), null);
                    left = Math.Min(left, x - ThumbnailSize);
                    x -= ThumbnailSize + ItemGap;
                }
                y += ThumbnailSize;
            }

            if (!string.IsNullOrWhiteSpace(message.Content) && pass.LinesLeft > 0)
            {
                if (y > top) y += ItemGap;
                float textMax = maxBubble - 2 * BubblePaddingH;
                // User text is shown as typed: a '*' in a prompt is not markdown.
                var lines = ApplyLineBudget(pass, LayoutText(message.Content.Trim(), textMax, BodySize, MelratiaTheme.MelratiaFontDarkColor, false), textMax);
                float textWidth = lines.Count == 0 ? 0f : lines.Max(l => l.Indent + l.Width);
                var bubble = new RectangleF(right - textWidth - 2 * BubblePaddingH, y, textWidth + 2 * BubblePaddingH, lines.Sum(l => l.Height) + 2 * BubblePaddingV);
                DrawBox(pass.G, bubble, MelratiaTheme.BorderRadiusL, MelratiaTheme.MelratiaWhiteColor);
                DrawLines(pass, lines, bubble.X + BubblePaddingH, bubble.Y + BubblePaddingV);
                left = Math.Min(left, bubble.X);
                y = bubble.Bottom;
            }

            if (y > top)
                pass.Messages.Add((new RectangleF(left, top, right - left, y - top), message));
            return y;
        }

        /// <summary>
        /// Agent replies (AgentDirect) in body text; tool and status rows (AgentTask, AgentCommand)
        /// smaller and greyer, with a spinner and elapsed seconds while the tool runs. Below the
        /// text come any secondary text, script preview, screenshot and inline image.
        /// </summary>
        private static float LayoutAgentMessage(Pass pass, ChatMessage message, float y)
        {
            bool isTaskRow = message.Role != MessageRole.AgentDirect;
            bool isError = message.InterruptionType != InterruptionType.None && message.InterruptionType != InterruptionType.ConnectionRecovered;
            Color color = isError ? MelratiaTheme.MelratiaErrorColor
                : message.IsToolBypassed ? MelratiaTheme.MelratiaFontLightColor
                : isTaskRow ? MelratiaTheme.MelratiaFontMediumBoldColor
                : MelratiaTheme.MelratiaFontDarkColor;
            float top = y, left = SidePadding;
            float x = message.IsToolInProgress ? left + SpinnerSize + ItemGap : left;
            float available = pass.Width - SidePadding - x;

            string text = message.Content?.TrimEnd() ?? string.Empty;
            if (message.IsToolInProgress && message.ToolStartTime.HasValue)
                text += $" ({Math.Max(0, (int)(DateTime.UtcNow - message.ToolStartTime.Value).TotalSeconds)}s)";
            if (message.InterruptionType == InterruptionType.DailyTokenLimitReached && message.NextResetAt.HasValue)
                text += $"\nResets {message.NextResetAt.Value.ToLocalTime():MMM d, HH:mm}.";

            if (text.Trim().Length > 0 && pass.LinesLeft > 0)
            {
                var lines = ApplyLineBudget(pass, LayoutText(text, available, isTaskRow ? TaskSize : BodySize, color, true), available);
                if (message.IsToolInProgress && pass.G != null && lines.Count > 0)
                {
                    // The arc's start follows the clock, so each repaint from the chat view's spinner timer turns it.
                    float angle = (float)(DateTime.UtcNow.TimeOfDay.TotalMilliseconds % 1000.0 * 0.36);
                    using (var pen = new Pen(MelratiaTheme.MelratiaFontMediumColor, 1.5f))
                        pass.G.DrawArc(pen, left, y + (lines[0].Height - SpinnerSize) / 2f, SpinnerSize, SpinnerSize, angle, 270f);
                }
                y = DrawLines(pass, lines, x, y);
            }

            if (!string.IsNullOrWhiteSpace(message.SecondaryContent) && pass.LinesLeft > 0)
            {
                var lines = ApplyLineBudget(pass, LayoutText(message.SecondaryContent.Trim(), available, TaskSize, MelratiaTheme.MelratiaFontMediumColor, true), available);
                y = DrawLines(pass, lines, x, y + (y > top ? 2f : 0f));
            }

            if (!string.IsNullOrWhiteSpace(message.ScriptCode))
            {
                // A one-line chip with the script's first line; clicking it opens the whole script.
                var font = MelratiaTheme.GetFontMedium(TaskSize);
                string firstLine = message.ScriptCode.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
                string label = FitText(font, "View script  " + firstLine, available - 16f);
                var chip = new RectangleF(x, y > top ? y + ItemGap : y, Math.Min(available, MeasureWidth(font, label) + 16f), ChipHeight);
                DrawBox(pass.G, chip, MelratiaTheme.BorderRadiusS, MelratiaTheme.MelratiaWhiteColor);
                pass.G?.DrawText(font, MelratiaTheme.MelratiaFontMediumBoldColor, chip.X + 8f, chip.Y + (ChipHeight - font.LineHeight) / 2f, label);
                pass.Scripts.Add((chip, string.IsNullOrWhiteSpace(message.Content) ? "script" : message.Content, message.ScriptCode));
                y = chip.Bottom;
            }

            // A live screenshot arrives decoded; one restored from history only as a URL or data.
            var screenshot = message.CachedScreenshot ?? GetImage(message.ScreenshotUrl, out _);
            if (screenshot != null)
                y = DrawImage(pass, screenshot, Fit(screenshot.Size, 120f, 64f, x, y > top ? y + ItemGap : y), AsUrl(message.ScreenshotUrl)).Bottom;

            var inline = GetImage(message.InlineImageUrl, out bool loading);
            float imageTop = y > top ? y + ItemGap : y;
            if (inline != null)
            {
                y = DrawImage(pass, inline, Fit(inline.Size, available, InlineImageMaxHeight, x, imageTop), AsUrl(message.InlineImageUrl)).Bottom;
            }
            else if (loading)
            {
                // A placeholder holds the space while the download runs; ImageDownloaded brings the repaint.
                var box = new RectangleF(x, imageTop, Math.Min(available, 240f), 96f);
                DrawBox(pass.G, box, MelratiaTheme.BorderRadiusM, MelratiaTheme.MelratiaAccentAreaColor);
                TextRenderingHelper.DrawCenteredText(pass.G, MelratiaTheme.GetFontRegular(TaskSize), MelratiaTheme.MelratiaFontMediumColor, box, "Loading image…");
                y = box.Bottom;
            }

            if (y > top)
                pass.Messages.Add((new RectangleF(left, top, pass.Width - 2 * SidePadding, y - top), message));
            return y;
        }

        private static void DrawBox(Graphics g, RectangleF box, float radius, Color fill)
        {
            if (g == null) return;
            var path = GraphicsPathHelper.CreateRoundedRect(box, radius);
            g.FillPath(fill, path);
            g.DrawPath(MelratiaTheme.MelratiaAccentLinesColor, path);
        }

        private static RectangleF DrawImage(Pass pass, Bitmap image, RectangleF box, string pathOrId)
        {
            if (pass.G != null)
            {
                pass.G.DrawImage(image, box);
                pass.G.DrawRectangle(MelratiaTheme.MelratiaAccentLinesColor, box);
            }
            pass.Images.Add((box, image, pathOrId));
            return box;
        }

        /// <summary>The image scaled down (never up) to fit maxWidth × maxHeight, keeping its aspect ratio.</summary>
        private static RectangleF Fit(Size size, float maxWidth, float maxHeight, float x, float y)
        {
            float w = Math.Max(1, size.Width), h = Math.Max(1, size.Height);
            float scale = Math.Max(0f, Math.Min(1f, Math.Min(maxWidth / w, maxHeight / h)));
            return new RectangleF(x, y, w * scale, h * scale);
        }

        /// <summary>
        /// Wraps text into lines no wider than maxWidth. With markdown, MarkdownParser supplies
        /// bold/italic runs, bullets and headings; links are found either way.
        /// </summary>
        private static List<VisualLine> LayoutText(string text, float maxWidth, float size, Color color, bool markdown)
        {
            var result = new List<VisualLine>();
            maxWidth = Math.Max(20f, maxWidth);
            var regular = MelratiaTheme.GetFontRegular(size);
            foreach (var source in markdown ? MarkdownParser.Parse(text) : PlainLines(text))
            {
                if (source.IsEmpty)
                {
                    // A blank line becomes half a line of space between paragraphs.
                    result.Add(new VisualLine { IsSpacer = true, Height = regular.LineHeight * 0.5f });
                    continue;
                }
                float lineSize = size + (source.HeadingLevel == 1 ? 4 : source.HeadingLevel == 2 ? 2 : 0);
                float limit = maxWidth - (source.IsBullet ? BulletIndent : 0f);
                var line = new VisualLine { Indent = maxWidth - limit, IsBulletStart = source.IsBullet };
                result.Add(line);
                Segment space = null;
                foreach (var run in source.Runs)
                {
                    var font = GetFont(lineSize, run.Bold || source.HeadingLevel > 0, run.Italic);
                    foreach (var (piece, url) in SplitLinks(run.Text ?? string.Empty))
                    {
                        foreach (Match token in TokenRegex.Matches(piece))
                        {
                            // A space waits for the next word, so no line starts or ends with one.
                            if (char.IsWhiteSpace(token.Value[0]))
                            {
                                if (line.Segments.Count > 0)
                                    space = new Segment { Text = " ", Font = font, Color = color, Url = url, Width = MeasureWidth(font, " ") };
                                continue;
                            }
                            string word = token.Value;
                            if (line.Segments.Count > 0 && line.Width + (space?.Width ?? 0f) + MeasureWidth(font, word) > limit)
                            {
                                result.Add(line = new VisualLine { Indent = line.Indent });
                                space = null;
                            }
                            if (space != null) Append(line, space);
                            space = null;
                            // A word wider than a whole line (a long path or URL) can only be broken between characters.
                            while (word.Length > 1 && MeasureWidth(font, word) > limit)
                            {
                                int count = word.Length - 1;
                                while (count > 1 && MeasureWidth(font, word.Substring(0, count)) > limit) count--;
                                Append(line, new Segment { Text = word.Substring(0, count), Font = font, Color = color, Url = url, Width = MeasureWidth(font, word.Substring(0, count)) });
                                word = word.Substring(count);
                                result.Add(line = new VisualLine { Indent = line.Indent });
                            }
                            Append(line, new Segment { Text = word, Font = font, Color = color, Url = url, Width = MeasureWidth(font, word) });
                        }
                    }
                }
            }
            foreach (var line in result.Where(l => !l.IsSpacer))
                line.Height = line.Segments.Count == 0 ? regular.LineHeight : line.Segments.Max(s => s.Font.LineHeight);
            return result;
        }

        /// <summary>Adds a segment, merging it into the previous one when font, colour and link match.</summary>
        private static void Append(VisualLine line, Segment segment)
        {
            var last = line.Segments.LastOrDefault();
            if (last != null && ReferenceEquals(last.Font, segment.Font) && last.Color == segment.Color && last.Url == segment.Url)
            {
                last.Text += segment.Text;
                last.Width += segment.Width;
            }
            else
            {
                line.Segments.Add(segment);
            }
            line.Width += segment.Width;
        }

        private static IEnumerable<MarkdownLine> PlainLines(string text)
        {
            foreach (var raw in text.Split('\n'))
            {
                var line = new MarkdownLine { IsEmpty = string.IsNullOrWhiteSpace(raw) };
                line.Runs.Add(new MarkdownRun(raw.TrimEnd('\r'), false, false));
                yield return line;
            }
        }

        private static IEnumerable<(string Text, string Url)> SplitLinks(string text)
        {
            int position = 0;
            foreach (Match match in LinkRegex.Matches(text))
            {
                if (match.Index > position)
                    yield return (text.Substring(position, match.Index - position), null);
                if (match.Groups[1].Success)
                {
                    yield return (match.Groups[1].Value, match.Groups[2].Value);
                }
                else
                {
                    // Sentence punctuation right after a bare URL belongs to the sentence, not the link.
                    string url = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', '\'', '"');
                    yield return (url, url);
                    if (url.Length < match.Value.Length)
                        yield return (match.Value.Substring(url.Length), null);
                }
                position = match.Index + match.Length;
            }
            if (position < text.Length)
                yield return (text.Substring(position), null);
        }

        /// <summary>
        /// Keeps as many text lines as the MaxDisplayLines budget has left (blank-line spacers are
        /// free) and ends a cut message with an ellipsis.
        /// </summary>
        private static List<VisualLine> ApplyLineBudget(Pass pass, List<VisualLine> lines, float maxWidth)
        {
            int used = 0, keep = lines.Count;
            for (int i = 0; i < lines.Count && keep == lines.Count; i++)
            {
                if (lines[i].IsSpacer) continue;
                if (used == pass.LinesLeft) keep = i;
                else used++;
            }
            pass.LinesLeft -= used;
            if (keep == lines.Count)
                return lines;
            var kept = lines.GetRange(0, keep);
            while (kept.Count > 0 && kept[kept.Count - 1].IsSpacer)
                kept.RemoveAt(kept.Count - 1);
            var line = kept.LastOrDefault();
            var last = line?.Segments.LastOrDefault();
            if (last != null)
            {
                float others = line.Width - last.Width;
                last.Text = FitText(last.Font, last.Text + "…", maxWidth - line.Indent - others);
                last.Width = MeasureWidth(last.Font, last.Text);
                line.Width = others + last.Width;
            }
            return kept;
        }

        /// <summary>Returns text unchanged if it fits and does not end in "…"; otherwise cut to fit, ending in "…".</summary>
        private static string FitText(Font font, string text, float maxWidth)
        {
            if (!text.EndsWith("…") && MeasureWidth(font, text) <= maxWidth)
                return text;
            string body = text.TrimEnd('…');
            while (body.Length > 0 && MeasureWidth(font, body.TrimEnd() + "…") > maxWidth)
                body = body.Substring(0, body.Length - 1);
            return body.TrimEnd() + "…";
        }

        private static float DrawLines(Pass pass, List<VisualLine> lines, float x, float y)
        {
            foreach (var line in lines)
            {
                if (line.IsBulletStart && line.Segments.Count > 0)
                    pass.G?.DrawText(line.Segments[0].Font, line.Segments[0].Color, x + 2f, y, "•");
                float segmentX = x + line.Indent;
                foreach (var segment in line.Segments)
                {
                    // All segments share the line's top, so mixed bold and regular runs line up.
                    pass.G?.DrawText(segment.Font, segment.Color, segmentX, y, segment.Text);
                    if (segment.Url != null)
                    {
                        float underline = y + segment.Font.Baseline + 2f;
                        pass.G?.DrawLine(segment.Color, segmentX, underline, segmentX + segment.Width, underline);
                        pass.Links.Add((new RectangleF(segmentX, y, segment.Width, line.Height), segment.Url));
                    }
                    segmentX += segment.Width;
                }
                y += line.Height;
            }
            return y;
        }

        private static Font GetFont(float size, bool bold, bool italic)
        {
            if (bold || !italic)
                return bold ? MelratiaTheme.GetFontBold(size) : MelratiaTheme.GetFontRegular(size);
            // The theme has no italic Roboto, so the platform is asked for the regular family in italic.
            lock (ItalicFonts)
            {
                if (!ItalicFonts.TryGetValue(size, out var font))
                {
                    var regular = MelratiaTheme.GetFontRegular(size);
                    try { font = new Font(regular.Family, regular.Size, FontStyle.Italic); }
                    catch (Exception ex)
                    {
                        Logger.Debug($"[MessageRenderer] Italic font unavailable: {ex.Message}");
                        font = regular;
                    }
                    ItalicFonts[size] = font;
                }
                return font;
            }
        }

        private static float MeasureWidth(Font font, string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;
            lock (WidthCache)
            {
                if (!WidthCache.TryGetValue((font, text), out float width))
                {
                    if (WidthCache.Count > 20000) WidthCache.Clear();
                    WidthCache[(font, text)] = width = font.MeasureString(text).Width;
                }
                return width;
            }
        }

        /// <summary>
        /// The image for a URL, data URI, bare base64 or file path, or null. An http(s) URL not yet
        /// cached starts a background download and reports loading meanwhile.
        /// </summary>
        private static Bitmap GetImage(string source, out bool loading)
        {
            loading = false;
            if (string.IsNullOrEmpty(source))
                return null;
            bool download;
            lock (ImageCache)
            {
                if (ImageCache.TryGetValue(source, out var cached))
                    return cached;
                loading = AsUrl(source) != null;
                download = loading && PendingDownloads.Add(source);
            }
            if (download)
                StartDownload(source);
            if (loading)
                return null;
            Bitmap bitmap = null;
            try
            {
                int comma = source.IndexOf(',');
                bitmap = IsExistingFile(source) ? new Bitmap(source)
                    : new Bitmap(Convert.FromBase64String((source.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0 ? source.Substring(comma + 1) : source).Trim()));
            }
            catch (Exception ex)
            {
                Logger.Debug($"[MessageRenderer] Could not decode inline image: {ex.Message}");
            }
            lock (ImageCache)
                ImageCache[source] = bitmap;
            return bitmap;
        }

        private static void StartDownload(string url)
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                byte[] data = null;
                try { data = await DownloadClient.GetByteArrayAsync(url).ConfigureAwait(false); }
                catch (Exception ex) { Logger.Warning($"[MessageRenderer] Image download from {new Uri(url).Host} failed: {ex.Message}"); }

                // The bitmap is built and the event raised on the UI thread, so handlers may call
                // Invalidate directly (ConversationArea does).
                void Complete()
                {
                    Bitmap bitmap = null;
                    try { bitmap = data == null ? null : new Bitmap(data); }
                    catch (Exception ex) { Logger.Warning($"[MessageRenderer] Downloaded image could not be decoded: {ex.Message}"); }
                    lock (ImageCache)
                    {
                        ImageCache[url] = bitmap;
                        PendingDownloads.Remove(url);
                    }
                    ImageDownloaded?.Invoke(null, EventArgs.Empty);
                }
                if (Application.Instance != null) Application.Instance.AsyncInvoke(Complete);
                else Complete();
            });
        }

        /// <summary>
        /// Opens the image in the system's default viewer: the file itself when pathOrId is an
        /// existing file, otherwise a PNG of the bitmap saved to the temp folder.
        /// </summary>
        public static void OpenImageInSystemViewer(Bitmap image, string pathOrId)
        {
            string path = IsExistingFile(pathOrId) ? pathOrId : null;
            if (path == null)
            {
                if (image == null)
                {
                    Logger.Warning("[MessageRenderer] No image to open");
                    return;
                }
                try
                {
                    // A fresh name each time: a viewer may still hold the previous file open.
                    path = Path.Combine(TempFolder("Images"), $"image-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
                    image.Save(path, ImageFormat.Png);
                }
                catch (Exception ex)
                {
                    Logger.Error($"[MessageRenderer] Could not save image for viewing: {ex.Message}");
                    return;
                }
            }
            if (StartProcess(new ProcessStartInfo { FileName = path, UseShellExecute = true }))
                Logger.Info($"[MessageRenderer] Opened image {Path.GetFileName(path)}");
        }

        /// <summary>
        /// Opens a script for editing: the file itself when scriptPathOrCode is an existing file,
        /// otherwise the code written to a temp file named after the title.
        /// </summary>
        public static void OpenScriptInEditor(string title, string scriptPathOrCode)
        {
            if (string.IsNullOrWhiteSpace(scriptPathOrCode))
            {
                Logger.Warning("[MessageRenderer] No script to open");
                return;
            }
            string path = IsExistingFile(scriptPathOrCode) ? scriptPathOrCode : null;
            if (path == null)
            {
                try
                {
                    var invalid = Path.GetInvalidFileNameChars();
                    string name = new string((title ?? string.Empty).Trim().Take(60).Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
                    // Rhino runs C# and Python; C# shows itself by using directives or lines ending in ';'.
                    bool isCSharp = Regex.IsMatch(scriptPathOrCode, @"^\s*using\s+[\w.]+\s*;|;\s*$", RegexOptions.Multiline);
                    path = Path.Combine(TempFolder("Scripts"), (name.Length > 0 ? name : "script") + (isCSharp ? ".cs" : ".py"));
                    File.WriteAllText(path, scriptPathOrCode);
                }
                catch (Exception ex)
                {
                    Logger.Error($"[MessageRenderer] Could not write script to a temp file: {ex.Message}");
                    return;
                }
            }
            // An editor is asked for explicitly: the default action for a .py file is often to run it.
            bool opened = OperatingSystem.IsMacOS() ? StartProcess(new ProcessStartInfo("open") { ArgumentList = { "-t", path } })
                : OperatingSystem.IsWindows() ? StartProcess(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "edit" })
                    || StartProcess(new ProcessStartInfo("notepad.exe") { ArgumentList = { path } })
                : StartProcess(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            if (opened)
                Logger.Info($"[MessageRenderer] Opened script {Path.GetFileName(path)}");
        }

        /// <summary>Opens an http or https URL in the default browser; any other scheme is refused.</summary>
        public static void OpenUrl(string url)
        {
            string target = AsUrl(url?.Trim());
            if (target == null)
            {
                Logger.Warning($"[MessageRenderer] Refused to open a link that is not http(s): {url}");
                return;
            }
            if (StartProcess(new ProcessStartInfo { FileName = target, UseShellExecute = true }))
                Logger.Info($"[MessageRenderer] Opened link to {new Uri(target).Host}");
        }

        private static bool StartProcess(ProcessStartInfo startInfo)
        {
            try
            {
                Process.Start(startInfo)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[MessageRenderer] Could not open '{startInfo.FileName}': {ex.Message}");
                return false;
            }
        }

        private static string TempFolder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "Melratia", name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The value as an absolute http(s) URL, or null when it is anything else.</summary>
        private static string AsUrl(string value)
        {
            // The prefix test runs first because this also sees base64 images megabytes long.
            bool http = value != null && (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            return http && Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : null;
        }

        /// <summary>Cheap checks first: these strings are often whole scripts or base64 images.</summary>
        private static bool IsExistingFile(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length < 1024 && value.IndexOf('\n') < 0 && File.Exists(value);
        }
    }
}
