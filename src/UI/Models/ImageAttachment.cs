using Eto.Drawing;
using Eto.Forms;
using CyreTra.Core.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CyreTra.UI.Models
{
    /// <summary>
    /// Represents an image attachment with thumbnail and metadata
    /// for display in the chat interface.
    /// </summary>
    public class ImageAttachment : IDisposable
    {
        #region Constants

        /// <summary>
        /// Maximum file size in bytes (20MB).
        /// </summary>
        public const long MaxFileSizeBytes = 20971520; // 20MB

        /// <summary>
        /// Thumbnail size in pixels (crop square thumbnail with center crop).
        /// </summary>
        public const int ThumbnailSize = 60;

        /// <summary>
        /// Valid image extensions supported by the AI provider.
        /// </summary>
        public static readonly string[] ValidExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".gif"
        };

        #endregion

        #region Properties

        /// <summary>
        /// Full path to the image file.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// File name only (for tooltip/display).
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// File size in bytes.
        /// </summary>
        public long FileSize { get; private set; }

        /// <summary>
        /// Original image dimensions (width x height).
        /// </summary>
        public Size OriginalDimensions { get; private set; }

        /// <summary>
        /// Thumbnail image dimensions (ThumbnailSize x ThumbnailSize).
        /// </summary>
        public Size ThumbnailDimensions { get; private set; }

        /// <summary>
        /// The thumbnail bitmap used for UI display.
        /// </summary>
        public Bitmap ThumbnailBitmap { get; private set; }

        /// <summary>
        /// Returns true if the thumbnail is still being generated.
        /// </summary>
        public bool IsLoading { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised when the thumbnail has been generated and the UI should refresh.
        /// </summary>
        public event EventHandler ThumbnailLoaded;

        /// <summary>
        /// Raised when thumbnail generation fails.
        /// </summary>
        public event EventHandler<string> LoadingFailed;

        #endregion

        #region Constructor

        private ImageAttachment(string filePath)
        {
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);
            // Reads the file size straight away; a file removed after validation throws here,
            // before the try block.
            FileSize = new FileInfo(filePath).Length;
            IsLoading = true;
        }

        #endregion

        #region Validation

        /// <summary>
        /// Validates whether a file is a valid image with supported extension and size.
        /// </summary>
        /// <param name="filePath">Path to the file to validate.</param>
        /// <param name="errorMessage">User-friendly error message if validation fails.</param>
        /// <returns>True if the file is valid.</returns>
        public static bool IsValidImageFile(string filePath, out string errorMessage)
        {
            if (!File.Exists(filePath))
            {
                errorMessage = "File does not exist.";
                return false;
            }

            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            // The extension is lower-cased, so ".PNG" passes; a file with no extension gives ""
            // and fails.
            if (!Array.Exists(ValidExtensions, ext => ext == extension))
            {
                // This message names only PNG and JPG, though GIF is also accepted.
                errorMessage = "Only image files (PNG, JPG) are supported. Please select a valid image file";
                return false;
            }

            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Length > MaxFileSizeBytes)
            {
                errorMessage = $"Image file is too large. Maximum size is 20MB";
                return false;
            }

            errorMessage = null;
            return true;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Loads an image from the specified file path and generates a thumbnail.
        /// </summary>
        /// <param name="filePath">Absolute path to the image file.</param>
        /// <returns>An ImageAttachment instance, or null if loading failed.</returns>
        public static async Task<ImageAttachment> LoadFromFileAsync(string filePath)
        {
            if (!IsValidImageFile(filePath, out string errorMessage))
            {
                Logger.Error(errorMessage);
                return null;
            }

            var attachment = new ImageAttachment(filePath);

            try
            {
                // Read file bytes on background thread
                var fileBytes = await Task.Run(() =>
                {
                    try
                    {
                        return File.ReadAllBytes(filePath);
                    }
                    catch (Exception ex)
                    {
                        // Wraps read errors in a friendly message; the outer catch passes that
                        // message to LoadingFailed.
                        throw new InvalidOperationException(
                            $"Failed to load image. Please try a different file", ex);
                    }
                });

                // Create bitmap and calculate dimensions (synchronous - Eto.Drawing.Bitmap is not thread-safe)
                using (var imageStream = new MemoryStream(fileBytes))
                using (var bitmap = new Bitmap(imageStream))
                {
                    // Store original dimensions
                    attachment.OriginalDimensions = new Size(bitmap.Width, bitmap.Height);

                    // Generate crop square thumbnail (synchronously on UI thread - Eto bitmap ops must be on UI thread)
                    // First scale so smaller edge becomes ThumbnailSize, then center crop the larger edge
                    var scaleSize = CalculateScaledSize(bitmap.Width, bitmap.Height, ThumbnailSize);
                    using (var scaled = ScaleBitmap(bitmap, scaleSize.Width, scaleSize.Height))
                    {
                        attachment.ThumbnailBitmap = CropBitmap(scaled, ThumbnailSize, ThumbnailSize);
                        attachment.ThumbnailDimensions = new Size(ThumbnailSize, ThumbnailSize);
                    }
                }

                // Mark as loaded - UI thread will refresh
                attachment.IsLoading = false;
                // Raised right away, before the caller gets the object, so handlers added later
                // never see it; check IsLoading instead.
                attachment.ThumbnailLoaded?.Invoke(attachment, EventArgs.Empty);

                return attachment;
            }
            catch (Exception ex)
            {
                attachment.IsLoading = false;

                // Log the error
                Logger.Error($"Failed to load image: {ex.Message}");

                // Raise event on UI thread synchronously
                Application.Instance.Invoke(() =>
                {
                    attachment.LoadingFailed?.Invoke(attachment, ex.Message);
                });

                // Disposed before returning null, so a thumbnail made before the error is not
                // leaked.
                attachment.Dispose();
                return null;
            }
        }

        #endregion

        #region Image Processing Helpers

        /// <summary>
        /// Calculates a scaled size where the smaller edge equals targetSize, preserving aspect ratio.
        /// Used to prepare image for center crop operation.
        /// </summary>
        private static Size CalculateScaledSize(int originalWidth, int originalHeight, int targetSize)
        {
            var smallerEdge = Math.Min(originalWidth, originalHeight);
            // Scales so the shorter edge equals targetSize. A 200x100 image with target 60 becomes
            // 120x60, and the crop then cuts 30 px from each side.
            var scale = (double)targetSize / smallerEdge;
            // Truncating can round an edge down; 60.0000001 becomes 60, but 59.99 would become 59
            // and the crop would then read past the source.
            var newWidth = (int)(originalWidth * scale);
            var newHeight = (int)(originalHeight * scale);
            return new Size(newWidth, newHeight);
        }

        /// <summary>
        /// Crops the source bitmap to a center square of the specified size.
        /// </summary>
        private static Bitmap CropBitmap(Bitmap source, int targetWidth, int targetHeight)
        {
            var result = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppRgba);
            using (var graphics = new Graphics(result))
            {
                // Center the source to crop from center
                var srcX = (source.Width - targetWidth) / 2;
                var srcY = (source.Height - targetHeight) / 2;

                // Clamp to valid range
                srcX = Math.Max(0, srcX);
                // A source smaller than the target clamps the crop to 0, leaving the rest of the
                // square transparent.
                srcY = Math.Max(0, srcY);

                var srcRect = new RectangleF(srcX, srcY, targetWidth, targetHeight);
                var dstRect = new RectangleF(0, 0, targetWidth, targetHeight);

                graphics.ImageInterpolation = ImageInterpolation.Default;
                graphics.DrawImage(source, srcRect, dstRect);
            }
            return result;
        }

        /// <summary>
        /// Scales a bitmap to specified dimensions using the default interpolation.
        /// </summary>
        private static Bitmap ScaleBitmap(Bitmap original, int width, int height)
        {
            var result = new Bitmap(width, height, PixelFormat.Format32bppRgba);
            using (var graphics = new Graphics(result))
            {
                graphics.ImageInterpolation = ImageInterpolation.Default;
                graphics.DrawImage(original, 0, 0, width, height);
            }
            return result;
        }

        #endregion

        #region Cleanup

        private bool _disposed;

        /// <summary>
        /// Releases resources held by this attachment.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            ThumbnailBitmap?.Dispose();
            ThumbnailBitmap = null;

            // Later calls do nothing; only the thumbnail is owned here, and event handlers are not
            // cleared.
            _disposed = true;
        }

        #endregion
    }
}
