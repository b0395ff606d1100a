/*
 * Holds the plug-in's user flags and connection preferences and stores them as indented JSON in a
 * shared settings.json under the application storage directory. The static Load reads that file
 * first. If the file is absent, it tries a one-time migration from the legacy per-scheme plug-in
 * settings, preferring the Default scheme XML found under the plug-ins folder over the active
 * scheme's value, and writes the result out. One static lock serializes Load and Save. A static
 * flag set by Load makes Save refuse to write while legacy state could not yet be read. The
 * instance Load copies a freshly loaded object's values into this instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using CyreTra.Core.Common.Storage;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Config
{
    /// <summary>
    /// 插件端的设置存储 helper。设置保存在共享状态文件（settings.json）中，
    /// 而不是 Rhino 插件自己的属性存储；首次运行时从旧版 per-scheme settings 迁移。
    /// </summary>
    public class MelratiaSettings
    {
        /// <summary>
        /// The same key is used in two places: the lookup in the active scheme via
        /// plugin.Settings.GetString, and the key attribute matched on entry elements in the legacy
        /// XML.
        /// </summary>
        private const string SETTINGS_KEY = "CyreTra_Settings";
        private const string SETTINGS_FILE = "settings.json";
        private const string LEGACY_DEFAULT_SCHEME_FILE = "settings-Scheme__Default.xml";
        /// <summary>
        /// Shared by the static Load and the instance Save. Load calls Save while it already holds
        /// this lock, which works because a C# lock is re-entrant on the same thread.
        /// </summary>
        private static readonly object lockObject = new object();

        // 为 false 时表示旧版状态尚未读到，确认之前不能写盘/迁移 —— 否则
        // 旧版的 per-scheme settings 会永远搁浅。
        private static bool legacyStateResolved = true;

        private static string GetSettingsFilePath()
        {
            return Path.Combine(global::CyreTra.Core.Common.Storage.StoragePathProvider.GetApplicationStorageDirectory(true), SETTINGS_FILE);
        }

        public bool EnableDebugLogging { get; set; } = false;
        public bool DevelopmentMode { get; set; } = false;

        // Melratia 账户是否已经验证。
        public bool IsOnboarded { get; set; } = false;

        // 自动迁移历史的通知是否已经显示过（只提示一次）。
        public bool HasShownAutoTransferNotice { get; set; } = false;

        // 账户切换后历史记录的提醒是否已经显示过。
        public bool HasShownAccountSwitchHistoryNotice { get; set; } = false;

        // 引导用户改用桌面客户端的通知是否已经显示过。
        public bool HasShownDesktopMigrationNotice { get; set; } = false;

        // 引导用户启动桌面客户端的通知是否已经显示过（一次）。
        public bool HasShownDesktopLaunchNotice { get; set; } = false;

        // 最近一次完成验证的用户 ID。
        public string LastAuthedUserId { get; set; } = string.Empty;

        // 打开新文件时不再弹出提示。
        public bool DontPromptOnNewFiles { get; set; } = false;

        // 已经为其显示过提交/同步提示的 RhinoDoc GUID，避免每次切文档都弹窗。
        public List<string> SyncHintShownDocumentGuids { get; set; } = new List<string>();

        /// <summary>
        /// Failures are logged, not thrown, so a caller cannot tell whether anything was written.
        /// </summary>
        public void Save()
        {
            lock (lockObject)
            {
                try
                {
                    // 别用陈旧的 defaults 覆盖一份还没读到的旧版 per-scheme state。
                    if (!legacyStateResolved)
                    {
                        Logger.Warning("Settings not saved: legacy per-scheme settings could not be read yet, writing now would strand them. Will retry once the plugin is ready.");
                        return;
                    }

                    // Newtonsoft serializes every public read/write property, including
                    // DefaultConnection and the GUID list. Load relies on that same shape when it
                    // deserializes.
                    var settingsJson = JsonConvert.SerializeObject(this, Formatting.Indented);
                    var filePath = GetSettingsFilePath();
                    var tempFilePath = filePath + ".tmp";
                    // The JSON goes to a .tmp file first. File.Move fails when the destination
                    // already exists, so the old file is deleted just before the move.
                    File.WriteAllText(tempFilePath, settingsJson);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    File.Move(tempFilePath, filePath);
                    Logger.Info("Melratia settings saved successfully.");
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to save Melratia settings: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Copies every property from the static Load's result. That result is never null, because
        /// each path there returns an object. A null LastAuthedUserId or GUID list from the JSON is
        /// normalized to an empty value.
        /// </summary>
        public void Load()
        {
            var loaded = Load(CyreTra.Instance);
            DefaultConnection = loaded.DefaultConnection;
            AutoStart = loaded.AutoStart;
            ShowStatusBar = loaded.ShowStatusBar;
            EnableDebugLogging = loaded.EnableDebugLogging;
            DevelopmentMode = loaded.DevelopmentMode;
            IsOnboarded = loaded.IsOnboarded;
            HasShownAutoTransferNotice = loaded.HasShownAutoTransferNotice;
            HasShownAccountSwitchHistoryNotice = loaded.HasShownAccountSwitchHistoryNotice;
            HasShownDesktopMigrationNotice = loaded.HasShownDesktopMigrationNotice;
            HasShownDesktopLaunchNotice = loaded.HasShownDesktopLaunchNotice;
            LastAuthedUserId = loaded.LastAuthedUserId ?? string.Empty;
            DontPromptOnNewFiles = loaded.DontPromptOnNewFiles;
            SyncHintShownDocumentGuids = loaded.SyncHintShownDocumentGuids ?? new List<string>();
            UseDesktopChannel = loaded.UseDesktopChannel;
        }

        /// <summary>
        /// Decides in this order: shared file present, then plug-in settings not yet assigned, then
        /// migration, then defaults. Every exception yields a default instance instead of
        /// propagating.
        /// </summary>
        public static MelratiaSettings Load(CyreTra plugin = null)
        {
            lock (lockObject)
            {
                try
                {
                    var filePath = GetSettingsFilePath();

                    // 优先共享状态文件。
                    if (File.Exists(filePath))
                    {
                        // The shared file exists, so no legacy state can be stranded any more.
                        legacyStateResolved = true;

                        var shared = JsonConvert.DeserializeObject<MelratiaSettings>(File.ReadAllText(filePath));

                        Logger.Info("Melratia settings loaded successfully.");
                        // When the file content deserializes to null, callers get defaults instead
                        // of null.
                        return shared ?? new MelratiaSettings();
                    }

                    // 首次运行迁移：共享状态文件尚不存在，但旧版 per-scheme settings 可能已经有
                    // 即存的账户标志。挑出含有旧状态的那一份，写出共享文件。
                    var migrationHost = plugin ?? CyreTra.Instance;
                    // When there is no plug-in instance at all, this check is skipped. The flag
                    // becomes true, MigrateFromPluginSettings returns null for a null host, and
                    // defaults are returned.
                    if (migrationHost != null && migrationHost.Settings == null)
                    {
                        // Plugin.Settings 尚未赋值，不能迁移也不能写盘。向调用方返回默认值；
                        // 在此之前任何 Save() 都会拒绝覆盖旧版 per-scheme state。
                        legacyStateResolved = false;
                        Logger.Warning("Plugin settings not yet initialized — deferring migration, using defaults.");
                        return new MelratiaSettings();
                    }
                    legacyStateResolved = true;

                    var migrated = MigrateFromPluginSettings(migrationHost);
                    if (migrated != null)
                    {
                        // Writes the shared file immediately, so the next Load takes the
                        // shared-file branch and migration never repeats.
                        migrated.Save();
                        Logger.Info("Melratia settings migrated to the shared store.");
                        return migrated;
                    }

                    Logger.Info("No saved Melratia settings found, using defaults.");
                    return new MelratiaSettings();
                }
                catch (Exception ex)
                {
                    // Any flag value already set before the exception stays as it was.
                    Logger.Error($"Failed to load Melratia settings: {ex.Message}");
                    return new MelratiaSettings();
                }
            }
        }

        /// <summary>
        /// 从旧版插件设置迁移：优先读 Default scheme 文件里的那份（无视当前活动的是哪一份），
        /// 只有它为空时才退回当前活动 scheme 的值。
        /// </summary>
        private static MelratiaSettings MigrateFromPluginSettings(CyreTra plugin)
        {
            // Without plug-in settings there is nothing to migrate, and the caller falls back to
            // defaults.
            if (plugin?.Settings == null)
            {
                return null;
            }

            string defaultSchemePath = null;
            try
            {
                // If the folder cannot be resolved, the error is logged and defaultSchemePath
                // stays null. SelectLegacySettings then uses only the active scheme's value.
                var pluginsRoot = ResolvePluginsRoot(plugin.SettingsDirectory);
                defaultSchemePath = FindLegacyDefaultSchemeFile(pluginsRoot);

                Logger.Debug($"Plug-ins root resolved to: {pluginsRoot ?? "<unresolved>"}");
                Logger.Debug($"Legacy Default-scheme file resolved to: {defaultSchemePath ?? "<none found>"}");
            }
            catch (Exception ex)
            {
                Logger.Warning($"Could not resolve the plug-in settings directory: {ex.Message}");
            }

            return SelectLegacySettings(plugin.Settings.GetString(SETTINGS_KEY, null), defaultSchemePath);
        }

        /// <summary>
        /// 由 plugin-settings 文件夹的上一级推出 plug-ins 根。
        /// </summary>
        internal static string ResolvePluginsRoot(string rhinoSettingsDirectory)
        {
            // Example: "C:\A\Settings\" is trimmed to "C:\A\Settings", its parent is "C:\A", and
            // the result is "C:\A\Plug-ins". The trim is needed because Directory.GetParent on a
            // path with a trailing separator returns that same folder.
            if (string.IsNullOrWhiteSpace(rhinoSettingsDirectory))
            {
                return null;
            }

            var trimmed = rhinoSettingsDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var rhinoVersionDir = Directory.GetParent(trimmed)?.FullName;
            return rhinoVersionDir == null ? null : Path.Combine(rhinoVersionDir, "Plug-ins");
        }

        /// <summary>
        /// 在 plug-ins 里挑出最近写过、且含旧版设置的那份 Default scheme。
        ///   plug-ins\&lt;插件&gt;\settings\settings-Scheme__Default.xml
        /// </summary>
        internal static string FindLegacyDefaultSchemeFile(string pluginsRoot)
        {
            if (string.IsNullOrWhiteSpace(pluginsRoot) || !Directory.Exists(pluginsRoot))
            {
                return null;
            }

            // Checks the settings subfolder of every immediate subfolder of the plug-ins root, not
            // just one plug-in. Only files whose key entry holds non-blank text qualify, the one
            // with the newest UTC write time wins, and null is returned when none qualify.
            return Directory.EnumerateDirectories(pluginsRoot)
                .Select(dir => Path.Combine(dir, "settings", LEGACY_DEFAULT_SCHEME_FILE))
                .Where(file => File.Exists(file) && !string.IsNullOrWhiteSpace(ReadLegacyBlob(file)))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// 优先用 Default scheme 那份。
        /// 只有 Default 文件是空的时候，才退回到活动 scheme 的值。
        /// </summary>
        internal static MelratiaSettings SelectLegacySettings(string activeSchemeJson, string defaultSchemePath)
        {
            // A null or missing path gives a null blob, so the active scheme's value is used.
            var defaultSchemeJson = ReadLegacyBlob(defaultSchemePath);
            var useDefaultScheme = !string.IsNullOrWhiteSpace(defaultSchemeJson);
            // Example: if the Default file holds a JSON blob and the active scheme also has one,
            // the Default blob wins. If the Default blob is blank, the active value is used. If
            // both are blank, null is returned.
            var candidateJson = useDefaultScheme ? defaultSchemeJson : activeSchemeJson;

            if (string.IsNullOrWhiteSpace(candidateJson))
            {
                return null;
            }

            Logger.Info($"Migrating legacy settings from the {(useDefaultScheme ? "Default" : "active")} scheme.");
            Logger.Debug($"Legacy Default-scheme candidate path: {defaultSchemePath ?? "<unresolved>"}");

            try
            {
                // Only JsonException is caught here. Any other exception reaches the catch in
                // Load, which returns defaults.
                return JsonConvert.DeserializeObject<MelratiaSettings>(candidateJson);
            }
            catch (JsonException jsonEx)
            {
                Logger.Warning($"Legacy settings could not be parsed, keeping defaults: {jsonEx.Message}");
                return null;
            }
        }

        /// <summary>
        /// Rhino 把设置序列化成一份 xml：`&lt;entry key="..."&gt;...&lt;/entry&gt;`。
        /// 返回老版本写进去的 JSON blob。
        /// </summary>
        internal static string ReadLegacyBlob(string schemeFilePath)
        {
            if (string.IsNullOrWhiteSpace(schemeFilePath) || !File.Exists(schemeFilePath))
            {
                return null;
            }

            try
            {
                // Matches the first entry element at any depth whose key attribute equals
                // SETTINGS_KEY, and returns its concatenated text content. If there is no such
                // entry, the result is null. An unreadable or malformed file is logged and also
                // yields null.
                return System.Xml.Linq.XDocument.Load(schemeFilePath)
                    .Descendants("entry")
                    .FirstOrDefault(e => (string)e.Attribute("key") == SETTINGS_KEY)
                    ?.Value;
            }
            catch (Exception ex)
            {
                Logger.Warning($"Could not read legacy scheme settings: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Restores the same values as the property initializers. Nothing is written until Save is
        /// called.
        /// </summary>
        public void Reset()
        {
            DefaultConnection = new ConnectionSettings();
            AutoStart = true;
            ShowStatusBar = true;
            EnableDebugLogging = false;
            DevelopmentMode = false;
            IsOnboarded = false;
            HasShownAutoTransferNotice = false;
            HasShownAccountSwitchHistoryNotice = false;
            HasShownDesktopMigrationNotice = false;
            HasShownDesktopLaunchNotice = false;
            LastAuthedUserId = string.Empty;
            DontPromptOnNewFiles = false;
            SyncHintShownDocumentGuids = new List<string>();
            UseDesktopChannel = true;
        }

        public bool HasShownSyncHintForDocument(string documentGuid)
        {
            if (string.IsNullOrWhiteSpace(documentGuid))
            {
                return false;
            }
            // The comparison ignores case, so one GUID written in upper case and in lower case
            // counts as the same document. A null list is treated as empty.
            return (SyncHintShownDocumentGuids ?? new List<string>())
                .Any(g => string.Equals(g, documentGuid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true only when the GUID was newly added, and false for blank input or a
        /// case-insensitive duplicate. The list is only changed in memory; the caller must call
        /// Save to persist it.
        /// </summary>
        public bool MarkSyncHintShownForDocument(string documentGuid)
        {
            if (string.IsNullOrWhiteSpace(documentGuid))
            {
                return false;
            }
            if (SyncHintShownDocumentGuids == null)
            {
                SyncHintShownDocumentGuids = new List<string>();
            }
            if (HasShownSyncHintForDocument(documentGuid))
            {
                return false;
            }
            SyncHintShownDocumentGuids.Add(documentGuid);
            return true;
        }

        public bool IsValid()
        {
            // The null check must come first, because GetDefaultConnectionSettings reads
            // DefaultConnection directly. Validity is judged on that derived copy, not on the
            // stored object.
            return DefaultConnection != null && GetDefaultConnectionSettings().IsValid();
        }

        public ConnectionSettings DefaultConnection { get; set; } = new ConnectionSettings();
        /// <summary>
        /// Returns a new object whose RemoteUrl always comes from
        /// ConnectionSettings.GetServerUrl(). Only the timeout and reconnect values are taken from
        /// the stored DefaultConnection, and its own RemoteUrl is ignored.
        /// </summary>
        public ConnectionSettings GetDefaultConnectionSettings()
        {
            return new ConnectionSettings
            {
                RemoteUrl = ConnectionSettings.GetServerUrl(),
                TimeoutMs = DefaultConnection.TimeoutMs,
                AutoReconnect = DefaultConnection.AutoReconnect
            };
        }
        public bool AutoStart { get; set; } = true;
        public bool ShowStatusBar { get; set; } = true;

        // 是否通过桌面通道发布。
        public bool UseDesktopChannel { get; set; } = true;
    }
}
