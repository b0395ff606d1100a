/*
 * Turns markdown text into a list of styled lines for display. Parse splits the input on newlines,
 * marks blank lines, strips a heading prefix (levels 1 to 3) and then a bullet prefix, and passes
 * the rest to ParseInline. ParseInline walks the characters, toggling bold on each "**" and italic
 * on each single "*", and starts a new MarkdownRun whenever a marker flips the style. Markers are
 * removed from the text, and bold and italic state never carries from one line to the next. Other
 * markdown, such as links or code, passes through as plain text.
 */
using System;
using System.Collections.Generic;

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// A single text run with style attributes.
    /// </summary>
    public struct MarkdownRun
    {
        public string Text;
        public bool Bold;
        public bool Italic;

        public MarkdownRun(string text, bool bold, bool italic)
        {
            Text = text;
            Bold = bold;
            Italic = italic;
        }
    }

    /// <summary>
    /// A parsed line of markdown with styling metadata.
    /// </summary>
    public class MarkdownLine
    {
        /// <summary>
        /// Runs stay empty on lines flagged IsEmpty; every other line gets at least one run from
        /// ParseInline.
        /// </summary>
        public List<MarkdownRun> Runs { get; } = new List<MarkdownRun>();
        public bool IsBullet { get; set; }
        public bool IsEmpty { get; set; }
        /// <summary>
        /// 0 means no heading; Parse only sets 1, 2 or 3, so a line like "#### x" stays plain text
        /// with its hashes.
        /// </summary>
        public int HeadingLevel { get; set; }
    }

    /// <summary>
    /// Lightweight markdown parser for streaming chat display.
    /// Supports: **bold**, *italic*, - bullet lists, # headings.
    /// </summary>
    public static class MarkdownParser
    {
        public static List<MarkdownLine> Parse(string markdown)
        {
            var lines = new List<MarkdownLine>();
            if (string.IsNullOrEmpty(markdown))
            {
                // Null or empty input still yields one blank line, so callers always get a
                // non-empty list.
                lines.Add(new MarkdownLine { IsEmpty = true });
                return lines;
            }
            var rawLines = markdown.Split('\n');
            foreach (var rawLine in rawLines)
            {
                // Splitting on '\n' and trimming '\r' handles both LF and CRLF text.
                var line = rawLine.TrimEnd('\r');
                var mLine = new MarkdownLine();
                // Empty line
                if (string.IsNullOrWhiteSpace(line))
                {
                    mLine.IsEmpty = true;
                    lines.Add(mLine);
                    continue;
                }
                // Heading detection
                if (line.StartsWith("### "))
                {
                    mLine.HeadingLevel = 3;
                    line = line.Substring(4);
                }
                else if (line.StartsWith("## "))
                {
                    mLine.HeadingLevel = 2;
                    line = line.Substring(3);
                }
                else if (line.StartsWith("# "))
                {
                    mLine.HeadingLevel = 1;
                    line = line.Substring(2);
                }
                // Bullet detection
                if (line.StartsWith("- ") || line.StartsWith("* "))
                {
                    // This is checked after the heading strip, so "# - x" is both a heading and a
                    // bullet. A leading "* " is consumed here and never reaches ParseInline as an
                    // italic marker.
                    mLine.IsBullet = true;
                    line = line.Substring(2);
                }
                ParseInline(line, mLine);
                lines.Add(mLine);
            }
            return lines;
        }

        private static void ParseInline(string text, MarkdownLine line)
        {
            int i = 0;
            bool bold = false;
            bool italic = false;
            var buffer = new System.Text.StringBuilder();

            void FlushBuffer()
            {
                if (buffer.Length > 0)
                {
                    line.Runs.Add(new MarkdownRun(buffer.ToString(), bold, italic));
                    buffer.Clear();
                }
            }

            while (i < text.Length)
            {
                // **bold** detection
                if (i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
                {
                    FlushBuffer();
                    // Markers toggle rather than pair, so an unclosed "**" makes the rest of the
                    // line bold, and "***" reads as bold then italic.
                    bold = !bold;
                    i += 2;
                    continue;
                }
                // *italic* detection (single *, not part of **)
                if (text[i] == '*')
                {
                    FlushBuffer();
                    italic = !italic;
                    i++;
                    continue;
                }
                // Regular character
                buffer.Append(text[i]);
                i++;
            }
            // For "a **b** c" this gives the runs "a " plain, "b" bold and " c" plain; this final
            // flush keeps the trailing text.
            FlushBuffer();
            // Ensure at least one run exists so DrawText processes the line
            if (line.Runs.Count == 0)
                line.Runs.Add(new MarkdownRun(string.Empty, false, false));
        }
    }
}
