using System;
using Eto.Drawing;
using Eto.Forms;
using CyreTra.UI.Styles;

namespace CyreTra.UI.Controls.AgentChat
{
    /// <summary>
    /// WebView-based Lottie animation player using the official lottie-web library.
    /// Renders lottie.js JSON animations with proper gradient and mask support.
    /// </summary>
    public class LottieLoader : WebView
    {
        private readonly int _size;
        private string _bgHex;
        private string _jsonContent;
        private bool _isLoaded;
        private bool _showRequested;

        /// <summary>
        /// Raised when the animation completes one loop (title changes to loopComplete_N).
        /// </summary>
        public event Action OnLoopCompleted;

        public LottieLoader(string jsonContent, int size)
        {
            _size = size;
            _jsonContent = jsonContent;

            var bg = MelratiaTheme.MelratiaBackgroundColor;
            // Built as #RRGGBB so the page body matches the panel background and no border shows
            // around the animation.
            _bgHex = $"#{bg.Rb:X2}{bg.Gb:X2}{bg.Bb:X2}";

            Size = new Size(size, size);
            BackgroundColor = bg;
            // Stays hidden until both a show request exists and the page has loaded, avoiding a
            // blank white frame.
            Visible = false;

            // With empty JSON no page is loaded and no handlers are attached, so the control never
            // becomes visible.
            if (string.IsNullOrEmpty(jsonContent))
                return;

            DocumentLoaded += (s, e) =>
            {
                _isLoaded = true;
                if (_showRequested)
                    Visible = true;
            };

            DocumentTitleChanged += (s, e) =>
            {
                // The title carries a counter so each loop produces a different value; setting the
                // same title twice might not raise a change.
                if (DocumentTitle != null && DocumentTitle.StartsWith("loopComplete_"))
                {
                    OnLoopCompleted?.Invoke();
                }
            };

            LoadHtml(BuildHtml(jsonContent));
        }

        /// <summary>
        /// Sets the background color of the WebView and re-renders the animation with the new bg.
        /// </summary>
        public void SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
            _bgHex = $"#{color.Rb:X2}{color.Gb:X2}{color.Bb:X2}";

            if (string.IsNullOrEmpty(_jsonContent))
                return;

            // Re-load with new bg color - mark not loaded so ShowAnimation waits for DocumentLoaded
            _isLoaded = false;
            LoadHtml(BuildHtml(_jsonContent));
        }

        /// <summary>
        /// Shows the animation. If the WebView hasn't loaded yet, waits for DocumentLoaded.
        /// </summary>
        public void ShowAnimation()
        {
            // Remembered so that a page still loading becomes visible once DocumentLoaded fires.
            _showRequested = true;
            if (_isLoaded)
                Visible = true;
        }

        /// <summary>
        /// Hides the animation.
        /// </summary>
        public void HideAnimation()
        {
            _showRequested = false;
            Visible = false;
        }

        /// <summary>
        /// Switches to a different Lottie animation without recreating the WebView.
        /// </summary>
        public void SwitchAnimation(string jsonContent)
        {
            if (string.IsNullOrEmpty(jsonContent))
                return;

            _jsonContent = jsonContent;
            _isLoaded = false;
            LoadHtml(BuildHtml(jsonContent));
        }

        /// <summary>
        /// Builds the HTML page that embeds the Lottie JSON and plays it with lottie-web.
        /// </summary>
        private string BuildHtml(string jsonContent)
        {
            // The JSON is inserted verbatim as a script literal, so it must be a valid JavaScript
            // object expression. Doubled braces are literal braces in the interpolated string.
            return $@"<!DOCTYPE html>
                  <html>
                  <head>
                  <meta charset='utf-8'>
                  <style>
                    * {{ margin: 0; padding: 0; box-sizing: border-box; }}
                    html, body {{
                      width: {_size}px;
                      height: {_size}px;
                      background: {_bgHex};
                      overflow: hidden;
                    }}
                    #lottie {{
                      width: {_size}px;
                      height: {_size}px;
                    }}
                  </style>
                  </head>
                  <body>
                  <div id='lottie'></div>
                  <script src='https://cdnjs.cloudflare.com/ajax/libs/lottie-web/5.12.2/lottie.min.js'></script>
                  <script>
                    var _loopCount = 0;
                    var anim = lottie.loadAnimation({{
                      container: document.getElementById('lottie'),
                      renderer: 'svg',
                      loop: true,
                      autoplay: true,
                      animationData: {jsonContent}
                    }});
                    anim.addEventListener('loopComplete', function() {{
                      _loopCount++;
                      document.title = 'loopComplete_' + _loopCount;
                    }});
                  </script>
                  </body>
                  </html>";
        }
    }
}
