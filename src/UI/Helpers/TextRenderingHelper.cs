using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Logging;

namespace CyreTra.UI.Helpers
{
    /// <summary>
    /// Helper class for text-related operations such as measuring and positioning text elements
    /// </summary>
    public static class TextRenderingHelper
    {
        /// <summary>
        /// Measures text dimensions rounded to 2 decimal places for precision
        /// </summary>
        /// <param name="graphics">Target graphics object</param>
        /// <param name="font">Font to measure with</param>
        /// <param name="text">Text to measure</param>
        /// <returns>Width and height of the text</returns>
        public static SizeF MeasureText(Graphics graphics, Font font, string text)
        {
            // Null graphics or font and null or empty text all yield SizeF.Empty, so callers
            // centre a zero-size box rather than throw.
            if (graphics == null || font == null || string.IsNullOrEmpty(text))
                return SizeF.Empty;

            try
            {
                // Rounding to two places turns a width of 37.4567 into 37.46, keeping positions
                // stable across repeated measures.
                var size = graphics.MeasureString(font, text);
                return new SizeF(
                    (float)Math.Round(size.Width, 2),
                    (float)Math.Round(size.Height, 2)
                );
            }
            catch (Exception ex)
            {
                Logger.Debug($"Error measuring text: {ex.Message}");
                // A failed measurement also returns SizeF.Empty, which centres the text's top-left
                // corner on the container's midpoint.
                return SizeF.Empty;
            }
        }

        /// <summary>
        /// Calculates the centered X position for text within a container
        /// </summary>
        /// <param name="containerWidth">Width of container</param>
        /// <param name="textWidth">Width of text</param>
        /// <param name="padding">Padding from container edges</param>
        /// <returns>X position for text start</returns>
        public static float CalculateCenteredX(float containerWidth, float textWidth, float padding = 0)
        {
            var availableWidth = containerWidth - (padding * 2);
            // With container 100, padding 10 and text 30, available width is 80 and the result is
            // 10 + 25 = 35. Text wider than the available space gives a value below padding,
            // possibly negative.
            return padding + (availableWidth - textWidth) / 2;
        }

        /// <summary>
        /// Calculates the centered Y position for text within a container
        /// </summary>
        /// <param name="containerHeight">Height of container</param>
        /// <param name="font">Font used for text</param>
        /// <param name="padding">Padding from container edges</param>
        /// <returns>Y position for text baseline</returns>
        public static float CalculateCenteredY(float containerHeight, Font font, float padding = 0)
        {
            // Without a font there is no line height, so the top padding edge is returned.
            if (font == null)
                return padding;

            // Calculate available height and center line height within it
            var availableHeight = containerHeight - (padding * 2);
            // Centring uses the font's full line height, not the measured text height, so lines in
            // different rows share one baseline regardless of glyphs. Height 40, padding 5, line
            // height 16 gives 5 + 7 = 12.
            return padding + (availableHeight - font.LineHeight) / 2;
        }

        /// <summary>
        /// Calculates the centered Y position for text within a container with specified height
        /// </summary>
        /// <param name="containerHeight">Height of container</param>
        /// <param name="textHeight">Height of text</param>
        /// <param name="padding">Padding from container edges</param>
        /// <returns>Y position for text start</returns>
        public static float CalculateCenteredY(float containerHeight, float textHeight, float padding = 0)
        {
            var availableHeight = containerHeight - (padding * 2);
            // Height 40, padding 5 and text height 14 gives 5 + 8 = 13, relative to the container
            // top.
            return padding + (availableHeight - textHeight) / 2;
        }

        /// <summary>
        /// Calculates the centered position for text within a rectangle
        /// </summary>
        /// <param name="containerRect">Container rectangle</param>
        /// <param name="textSize">Size of text</param>
        /// <param name="padding">Padding from container edges</param>
        /// <returns>Point representing top-left position of text</returns>
        public static PointF CalculateCenteredPosition(RectangleF containerRect, SizeF textSize, float padding = 0)
        {
            // The helpers return offsets within the container, so the rectangle origin is added
            // here.
            var x = containerRect.X + CalculateCenteredX(containerRect.Width, textSize.Width, padding);
            var y = containerRect.Y + CalculateCenteredY(containerRect.Height, textSize.Height, padding);
            
            return new PointF(x, y);
        }

        /// <summary>
        /// Calculates the centered position for text within a rectangle with specific font
        /// </summary>
        /// <param name="containerRect">Container rectangle</param>
        /// <param name="font">Font used for text</param>
        /// <param name="textWidth">Width of text</param>
        /// <param name="padding">Padding from container edges</param>
        /// <returns>Point representing top-left position of text</returns>
        public static PointF CalculateCenteredPosition(RectangleF containerRect, Font font, float textWidth, float padding = 0)
        {
            var x = containerRect.X + CalculateCenteredX(containerRect.Width, textWidth, padding);
            // The font overload drives Y, so vertical position ignores the measured text height.
            var y = containerRect.Y + CalculateCenteredY(containerRect.Height, font, padding);
            
            return new PointF(x, y);
        }

        /// <summary>
        /// Draws text centered within a container
        /// </summary>
        /// <param name="graphics">Target graphics object</param>
        /// <param name="font">Font to use</param>
        /// <param name="color">Text color</param>
        /// <param name="containerRect">Container rectangle</param>
        /// <param name="text">Text to draw</param>
        /// <param name="padding">Padding from container edges</param>
        public static void DrawCenteredText(Graphics graphics, Font font, Color color,
            RectangleF containerRect, string text, float padding = 0)
        {
            if (graphics == null || font == null || string.IsNullOrEmpty(text))
                return;

            var textSize = MeasureText(graphics, font, text);
            var position = CalculateCenteredPosition(containerRect, textSize, padding);
            
            graphics.DrawText(font, color, position.X, position.Y, text);
        }

        /// <summary>
        /// Draws text centered using font's line height for vertical positioning
        /// </summary>
        /// <param name="graphics">Target graphics object</param>
        /// <param name="font">Font to use</param>
        /// <param name="color">Text color</param>
        /// <param name="containerRect">Container rectangle</param>
        /// <param name="text">Text to draw</param>
        /// <param name="padding">Padding from container edges</param>
        public static void DrawCenteredTextWithLineHeight(Graphics graphics, Font font, Color color,
            RectangleF containerRect, string text, float padding = 0)
        {
            if (graphics == null || font == null || string.IsNullOrEmpty(text))
                return;

            var textSize = MeasureText(graphics, font, text);
            // Only the measured width is used; the height comes from the font's line height.
            var position = CalculateCenteredPosition(containerRect, font, textSize.Width, padding);
            
            graphics.DrawText(font, color, position.X, position.Y, text);
        }
    }
} 
