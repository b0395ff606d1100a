using System;
using Newtonsoft.Json.Linq;
using CyreTra.Core.Logging;

namespace CyreTra.Core.Common
{
    /// <summary>
    /// Extracts a raw base64 image string from a tool's result payload.
    ///
    /// Why this class exists.
    ///   Tools return images either as:
    ///     (a) data-URI strings  — "data:image/png;base64,iVBORw0KGgo..."
    ///     (b) JSON image objects — { "type": "image", "source": { "data": "iVBORw0KGgo..." } }
    ///                             { "type": "image", "mime_type": "image/png", "data": "iVBORw0KGgo..." }
    ///   Callers need the raw base64 without any wrapper so they can rebuild
    ///   the data URI themselves or pass it on.
    /// </summary>
    public static class ImagePayloadParser
    {
        /// <summary>
        /// Tries to extract a raw (unprefixed) base64 image string from
        /// <paramref name="rawResult"/>.
        ///
        /// Returns <c>null</c> when the result is null/empty or contains no
        /// recognisable image payload, so callers can safely branch on the result.
        /// The function never throws on malformed or truncated input.
        /// </summary>
        public static string TryExtractBase64(string rawResult)
        {
            if (string.IsNullOrEmpty(rawResult)) return null;

            // ── Case 1: the result is already a bare data-URI ────────────────
            // Happens when a tool directly returns data:image/png;base64,<B64>
            if (rawResult.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug("ImagePayloadParser: detected top-level data URI");
                // Can still return null when the URI has no comma.
                return StripDataUriPrefix(rawResult);
            }

            // ── Cases 2–3: JSON structure ────────────────────────────────────
            // Attempt to parse the string as JSON.  An exception is thrown by
            // JToken.Parse for non-JSON inputs (e.g. a plain text result), which we
            // catch and treat as "no image found" rather than propagating.
            JObject obj;
            try
            {
                // Any exception during parsing is caught below and becomes null, so non-JSON text
                // never escapes as an error.
                var token = JToken.Parse(rawResult);

                // Some tool results are wrapped in an array: [{ ...image obj }]
                // Navigate to the first element when the top-level token is an array.
                if (token is JArray arr)
                {
                    if (arr.Count == 0)
                    {
                        Logger.Debug("ImagePayloadParser: result is empty array");
                        return null;
                    }
                    // Fall through: treat the first element as the object to inspect.
                    obj = arr[0] as JObject;
                }
                else
                {
                    // Scalars such as a JSON string or number are not objects, so they end as null
                    // here.
                    obj = token as JObject;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"ImagePayloadParser: JSON parse failed — {ex.Message}");
                return null;
            }

            if (obj == null) { Logger.Debug("ImagePayloadParser: result token is not a JSON object"); return null; }

            // ── Format A: { "type": "image", "source": { "data": "..." } } ───
            if (obj["type"]?.ToString() == "image")
            {
                // Once "type" is exactly "image" (case-sensitive), only source.data is looked at,
                // and the mime_type branch below is never reached, even when it fails.
                string data = (obj["source"] as JObject)?["data"]?.ToString();
                if (string.IsNullOrEmpty(data))
                {
                    Logger.Debug("ImagePayloadParser: type=image but source.data is missing");
                    return null;
                }
                Logger.Debug($"ImagePayloadParser: extracted {data.Length} chars via source.data");
                // The value may itself be a data URI, so its prefix is removed as well.
                return StripDataUriPrefix(data);
            }

            // ── Format B: { "mime_type": "image/png", "data": "..." } ─────────
            string mimeType = obj["mime_type"]?.ToString();
            // The image/ prefix match ignores case.
            if (!string.IsNullOrEmpty(mimeType) &&
                mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                string data = obj["data"]?.ToString();
                if (string.IsNullOrEmpty(data))
                {
                    Logger.Debug("ImagePayloadParser: mime_type present but data is missing");
                    return null;
                }
                Logger.Debug($"ImagePayloadParser: extracted {data.Length} chars via mime_type format");
                return StripDataUriPrefix(data);
            }

            // ── Neither format matched ────────────────────────────────────────
            Logger.Debug("ImagePayloadParser: no recognised image format found in result");
            return null;
        }

        /// <summary>
        /// If <paramref name="value"/> is a data-URI ("data:image/png;base64,…") this
        /// returns only the raw base64 segment after the comma.  If the value looks
        /// like plain base64 it is returned unchanged.  Returns null when the data
        /// URI comma is missing (malformed URI).
        /// </summary>
        private static string StripDataUriPrefix(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;

            if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                int commaIdx = value.IndexOf(',');
                if (commaIdx < 0) return null;   // malformed URI — no comma found
                // Returns everything after the first comma, for example
                // "data:image/png;base64,AAAA" gives "AAAA" (the comma sits at index 21). A URI
                // ending at the comma gives an empty string, not null.
                return value.Substring(commaIdx + 1);
            }

            // The content is not checked as base64.
            return value; // already plain base64
        }
    }
}
