/*
 * Collects text chunks up to a character limit and a newline limit, 8000 and 200 by default. When
 * a chunk would cross either limit, a prefix of it is kept, storing stops for good, and later
 * chunks are only counted. Build returns the kept text, plus a footer with the full totals when
 * truncation happened.
 */
using System;
using System.Text;

namespace CyreTra.Core.Functions.Internal
{
    public class BoundedOutputBuffer
    {
        private const int MAX_OUTPUT_CHARS = 8000;
        private const int MAX_OUTPUT_LINES = 200;

        private readonly StringBuilder _output = new StringBuilder();
        private int _accumulatedChars;
        private int _accumulatedLines;
        /// <summary>
        /// Totals cover every non-empty chunk ever appended, including the parts dropped after
        /// truncation.
        /// </summary>
        private int _totalChars;
        private int _totalLines;
        private bool _truncated;
        private readonly int _maxChars;
        private readonly int _maxLines;

        public BoundedOutputBuffer(int maxChars = MAX_OUTPUT_CHARS, int maxLines = MAX_OUTPUT_LINES)
        {
            if (maxChars <= 0) throw new ArgumentException("maxChars must be > 0", nameof(maxChars));
            if (maxLines <= 0) throw new ArgumentException("maxLines must be > 0", nameof(maxLines));

            _maxChars = maxChars;
            _maxLines = maxLines;
        }

        public void Append(string chunk)
        {
            if (string.IsNullOrEmpty(chunk)) return;

            int chunkChars = chunk.Length;
            // Lines are counted as '\n' characters, so text after the last newline adds no line.
            int chunkLines = CountLines(chunk);

            _totalChars += chunkChars;
            _totalLines += chunkLines;

            if (!_truncated)
            {
                if (_accumulatedChars + chunkChars > _maxChars || _accumulatedLines + chunkLines > _maxLines)
                {
                    // When only the character limit is crossed, the cut can fall mid-line: with
                    // 7990 chars stored and a 20-char chunk, 10 chars are kept.
                    int allowedChars = _maxChars - _accumulatedChars;
                    int appendablePart = Math.Min(allowedChars, chunkChars);

                    // The line limit cuts after the last allowed newline within the character
                    // budget. With 199 of 200 lines stored and the chunk "x\ny\n", only "x\n" is
                    // kept; with no newline in range, nothing is kept.
                    if (_accumulatedLines + chunkLines > _maxLines)
                    {
                        int lastNewline = -1;
                        int allowedLines = _maxLines - _accumulatedLines;
                        for (int i = 0; i < appendablePart && allowedLines > 0; i++)
                        {
                            if (chunk[i] == '\n')
                            {
                                lastNewline = i;
                                allowedLines--;
                            }
                        }
                        if (lastNewline >= 0)
                        {
                            appendablePart = lastNewline + 1; // include the '\n'
                        }
                        else
                        {
                            appendablePart = 0;
                        }
                    }

                    if (appendablePart > 0)
                    {
                        _output.Append(chunk, 0, appendablePart);
                        _accumulatedChars += appendablePart;
                        _accumulatedLines += CountLines(chunk.Substring(0, appendablePart));
                    }

                    // Set even when nothing from this chunk was kept, so every later chunk skips
                    // storage.
                    _truncated = true;
                }
                else
                {
                    _output.Append(chunk);
                    _accumulatedChars += chunkChars;
                    _accumulatedLines += chunkLines;
                }
            }
        }

        public (string Stdout, bool Truncated, int TotalChars, int TotalLines) Build()
        {
            if (_truncated && _totalChars > 0)
            {
                // The footer is added after the limits were enforced, so the returned text can
                // exceed maxChars.
                _output.Append($"\n[... truncated, total {_totalLines} lines, {_totalChars} chars]");
            }

            return (_output.ToString(), _truncated, _totalChars, _totalLines);
        }

        private int CountLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int lines = 0;
            foreach (var c in text)
            {
                if (c == '\n') lines++;
            }
            return lines;
        }
    }
}
