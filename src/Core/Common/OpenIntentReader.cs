/*
 * Reads a one-shot JSON open intent from a fixed file under the local application data folder,
 * deletes it and returns it only when it names the document being opened. TryConsumeMatchingAsync
 * calls TryReadAndConsumeAsync, which retries the read, parses the JSON with dates left as strings
 * and passes the object to Validate. The file is deleted in a finally block whatever the outcome.
 * Validate checks the version, the required fields and a time window measured against the supplied
 * clock. The match then compares document_guid case-insensitively and only logs a differing path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Common
{
    public static class OpenIntentReader
    {
        private const string IntentFileName = "rhino-open-intent.json";
        private const int SupportedVersion = 1;
        /// <summary>
        /// With three attempts there are at most two waits, so about 300 ms of delay before giving
        /// up.
        /// </summary>
        private static readonly TimeSpan ReadRetryDelay = TimeSpan.FromMilliseconds(150);
        /// <summary>
        /// An intent is accepted from 30 s in the future to 2 minutes old. With now at 12:00:00, a
        /// created_at of 11:58:30 (age 90 s) passes, 11:57:50 (130 s) fails, and 12:00:40 (-40 s)
        /// fails.
        /// </summary>
        private static readonly TimeSpan IntentTtl = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan FutureSkewTolerance = TimeSpan.FromSeconds(30);
        private const int MaxReadAttempts = 3;

        // %LOCALAPPDATA%\melratia\rhino-open-intent.json
        private static string DefaultIntentPath() =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "melratia",
                IntentFileName);

        /// <summary>
        /// Uses the default path and the current UTC time. The internal overload takes both
        /// explicitly, so callers can supply their own path and clock.
        /// </summary>
        public static Task<OpenIntent?> TryConsumeMatchingAsync(
            string? documentGuid,
            string? filePath,
            CancellationToken cancellationToken = default)
            => TryConsumeMatchingAsync(documentGuid, filePath, DefaultIntentPath(), DateTimeOffset.UtcNow, cancellationToken);

        internal static async Task<OpenIntent?> TryConsumeMatchingAsync(
            string? documentGuid,
            string? filePath,
            string intentPath,
            DateTimeOffset now,
            CancellationToken cancellationToken = default)
        {
            // The file is consumed before any matching, so an intent for another document is
            // deleted too.
            var intent = await TryReadAndConsumeAsync(intentPath, now, cancellationToken).ConfigureAwait(false);
            if (intent == null) return null;

            // The intent is only used for the document it names.
            if (string.IsNullOrEmpty(documentGuid) || !string.Equals(intent.DocumentGuid, documentGuid, StringComparison.OrdinalIgnoreCase))
            {
                // A null or empty documentGuid always ends up here, even if the intent is valid.
                Logger.Debug(
                    $"Open-intent found but its document_guid does not match the opening document — discarding. " +
                    $"intent={Logger.MaskId(intent.DocumentGuid)}, document={Logger.MaskId(documentGuid)}");
                return null;
            }

            // Both paths go through the same FileIntegrityManager normalization before the
            // case-insensitive comparison.
            var expectedPath = FileIntegrityManager.NormalizeFilePath(intent.FilePath);
            var actualPath = FileIntegrityManager.NormalizeFilePath(filePath);
            if (!string.Equals(expectedPath, actualPath, StringComparison.OrdinalIgnoreCase))
            {
                // document_guid already matched; a differing path is only logged.
                Logger.Debug("Open-intent file_path differs from the opened document's path — document_guid still matched, proceeding.");
            }

            return intent;
        }

        /// <summary>
        /// Read the intent file with up to <see cref="MaxReadAttempts"/> attempts, validate it, then delete it before
        /// returning — success or failure.
        /// </summary>
        internal static async Task<OpenIntent?> TryReadAndConsumeAsync(
            string intentPath,
            DateTimeOffset now,
            CancellationToken cancellationToken = default)
        {
            // With no file there is nothing to consume, so it returns early and skips the delete.
            if (!File.Exists(intentPath))
            {
                return null;
            }

            OpenIntent? result = null;
            try
            {
                // Only exceptions are retried. A Validate rejection returns null without throwing
                // and breaks out on the first attempt.
                for (var attempt = 0; attempt < MaxReadAttempts; attempt++)
                {
                    // Cancellation escapes the catch filter and propagates, but the finally block
                    // still deletes the file.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var raw = File.ReadAllText(intentPath);
                        var root = ParseKeepingDatesAsStrings(raw);
                        result = Validate(root, now);
                        break;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Tolerate a partially-visible write (or a transient lock) with short retries.
                        if (attempt == MaxReadAttempts - 1)
                        {
                            Logger.Debug($"Open-intent read failed after {MaxReadAttempts} attempts: {ex.Message}");
                            break;
                        }
                        // Cancelling during this delay also throws out of the loop, and the file
                        // is still deleted.
                        await Task.Delay(ReadRetryDelay, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Consume: delete whatever the outcome, so a valid intent is never usable twice.
                TryDelete(intentPath);
            }

            return result;
        }

        private static OpenIntent? Validate(JObject json, DateTimeOffset now)
        {
            // A missing or different `version` is rejected with a log, never parsed further.
            var version = json["version"];
            // A missing version or any value other than 1 is rejected without retrying.
            if (version == null || (int?)version != SupportedVersion)
            {
                Logger.Debug($"Open-intent rejected: unsupported version '{json["version"]}'.");
                return null;
            }

            // Any exception thrown by these casts is caught by the read loop in
            // TryReadAndConsumeAsync and counts as a failed attempt, so it is retried rather than
            // rejected.
            var documentGuid = (string?)json["document_guid"];
            var filePath = (string?)json["file_path"];
            var sessionId = (string?)json["session_id"];
            var accountId = (string?)json["account_id"];
            var userId = (string?)json["user_id"];
            var createdAtRaw = (string?)json["created_at"];

            // Required fields.
            if (string.IsNullOrEmpty(documentGuid) || string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(sessionId)
                || string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(createdAtRaw))
            {
                Logger.Debug("Open-intent rejected: missing a required field.");
                return null;
            }

            // Unparseable created_at is rejected.
            if (!DateTimeOffset.TryParse(createdAtRaw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var createdAt))
            {
                Logger.Debug($"Open-intent rejected: unparseable created_at '{createdAtRaw}'.");
                return null;
            }

            // The age is negative when created_at lies ahead of now, which the lower bound below
            // limits.
            var age = now - createdAt;
            if (age > IntentTtl || age < -FutureSkewTolerance)
            {
                Logger.Debug($"Open-intent rejected: age {age.TotalSeconds:0}s outside the allowed window (TTL {IntentTtl.TotalSeconds:0}s, future skew {FutureSkewTolerance.TotalSeconds:0}s).");
                return null;
            }

            // The earlier checks make the null-forgiving operators hold. Version is already known
            // to equal the constant.
            return new OpenIntent
            {
                Version = SupportedVersion,
                DocumentGuid = documentGuid!,
                FilePath = filePath!,
                SessionId = sessionId!,
                AccountId = accountId!,
                UserId = userId!,
                CreatedAt = createdAt
            };
        }

        // Parse with DateParseHandling.None so created_at stays a raw string for our own parsing —
        // otherwise Newtonsoft could reinterpret an offset timestamp into a local-time DateTime before Validate sees it.
        private static JObject ParseKeepingDatesAsStrings(string json)
        {
            using var textReader = new StringReader(json);
            using var reader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None };
            // Load throws if the root is not a JSON object, and the read loop treats that as a
            // failed attempt.
            return JObject.Load(reader);
        }

        private static void TryDelete(string path)
        {
            try
            {
                // A failure here is only logged, so the caller still gets the result read above.
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Debug("Could not delete open-intent file: " + ex.Message);
            }
        }
    }
}
