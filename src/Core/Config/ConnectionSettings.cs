using System;

namespace CyreTra.Core.Config
{
    /// <summary>
    /// Where and how the plug-in connects. Persisted as part of settings.json
    /// (<see cref="MelratiaSettings.DefaultConnection"/>). The server addresses come from the static
    /// getters: the production addresses, or this machine's while
    /// <see cref="MelratiaSettings.DevelopmentMode"/> is on.
    /// </summary>
    public class ConnectionSettings
    {
        private const string ProductionServerUrl = "wss://api.product.example";
        private const string ProductionHttpServerUrl = "https://api.product.example";
        private const string ProductionWebAppUrl = "https://app.product.example";
        private const string DevelopmentServerUrl = "ws://localhost:8000";
        private const string DevelopmentHttpServerUrl = "http://localhost:8000";
        private const string DevelopmentWebAppUrl = "http://localhost:3000";

        /// <summary>The backend's WebSocket base address.</summary>
        public string RemoteUrl { get; set; }

        /// <summary>The REST base address of the same server as <see cref="RemoteUrl"/> (ws → http, wss → https).</summary>
        public string RemoteHttpUrl
        {
            get
            {
                if (string.IsNullOrEmpty(RemoteUrl))
                    return RemoteUrl;
                if (RemoteUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                    return "https://" + RemoteUrl.Substring(6).TrimEnd('/');
                if (RemoteUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
                    return "http://" + RemoteUrl.Substring(5).TrimEnd('/');
                return RemoteUrl.TrimEnd('/');
            }
        }

        public int TimeoutMs { get; set; } = 30000;
        public bool AutoReconnect { get; set; } = true;
        public string PipeName { get; set; }
        public string UserGuid { get; set; }
        public string LicenseId { get; set; }

        public bool IsValid()
        {
            return Uri.TryCreate(RemoteUrl, UriKind.Absolute, out var uri)
                && (uri.Scheme == "ws" || uri.Scheme == "wss")
                && TimeoutMs > 0;
        }

        private static bool DevelopmentMode => CyreTra.Instance?.AppSettings?.DevelopmentMode ?? false;

        public static string GetServerUrl() => DevelopmentMode ? DevelopmentServerUrl : ProductionServerUrl;

        public static string GetHttpServerUrl() => DevelopmentMode ? DevelopmentHttpServerUrl : ProductionHttpServerUrl;

        public static string GetWebAppUrl() => DevelopmentMode ? DevelopmentWebAppUrl : ProductionWebAppUrl;

        public static string GetManageAccountUrl() => GetWebAppUrl().TrimEnd('/') + "/account";
    }
}
