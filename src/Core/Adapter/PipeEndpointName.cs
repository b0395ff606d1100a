/*
 * Turns a pipe endpoint string into the bare name that .NET named pipe classes take. It trims
 * whitespace, rejects null characters, removes one leading \\.\pipe\ or \\?\pipe\ prefix
 * regardless of case, and rejects a result that is empty or still contains either prefix.
 * TryNormalize reports the reason in error, and Normalize throws the same reason in an
 * ArgumentException.
 */
using System;

namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// Normalizes pipe endpoint values before passing them to .NET named pipe APIs.
    /// </summary>
    public static class PipeEndpointName
    {
        private const string DotPipePrefix = @"\\.\pipe\";
        private const string QuestionPipePrefix = @"\\?\pipe\";

        /// <summary>
        /// Attempts to normalize a pipe endpoint into a .NET pipe name.
        /// </summary>
        public static bool TryNormalize(string endpoint, out string pipeName, out string error)
        {
            pipeName = null;
            error = null;

            // Null, empty and whitespace-only endpoints all fail here.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                error = "the endpoint name is empty";
                return false;
            }

            string trimmed = endpoint.Trim();
            // A null character anywhere after trimming fails.
            if (trimmed.IndexOf('\0') >= 0)
            {
                error = "the endpoint name contains a null character";
                return false;
            }

            // Only one prefix is removed; "\\.\pipe\\\.\pipe\x" becomes "\\.\pipe\x" and is
            // rejected by the next check.
            string normalized = StripPipePrefix(trimmed);
            if (normalized.Length == 0)
            {
                // Example: "\\?\pipe\" alone leaves an empty string.
                error = "the endpoint name is only a pipe prefix, with no name after it";
                return false;
            }
            // Also catches a prefix in the middle, such as "name\\.\pipe\x".
            if (ContainsPipePrefix(normalized))
            {
                error = "the endpoint name still contains a \\\\.\\pipe\\ prefix after normalization";
                return false;
            }

            pipeName = normalized;
            return true;
        }

        /// <summary>
        /// Returns the normalized .NET pipe name, throwing for invalid endpoint values.
        /// </summary>
        public static string Normalize(string endpoint)
        {
            if (!TryNormalize(endpoint, out var pipeName, out var error))
            {
                throw new ArgumentException("Invalid pipe endpoint: " + error, nameof(endpoint));
            }

            return pipeName;
        }

        private static string StripPipePrefix(string value)
        {
            // The dot form is tested first; the two prefixes differ in their third character, so
            // at most one can match.
            if (StartsWithPrefix(value, DotPipePrefix))
            {
                return value.Substring(DotPipePrefix.Length);
            }
            if (StartsWithPrefix(value, QuestionPipePrefix))
            {
                return value.Substring(QuestionPipePrefix.Length);
            }
            return value;
        }

        private static bool ContainsPipePrefix(string value)
        {
            return value.IndexOf(DotPipePrefix, StringComparison.OrdinalIgnoreCase) >= 0
                   || value.IndexOf(QuestionPipePrefix, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Case-insensitive, so "\\.\PIPE\name" is stripped as well.
        /// </summary>
        private static bool StartsWithPrefix(string value, string prefix)
        {
            return value.Length >= prefix.Length
                   && string.Equals(value.Substring(0, prefix.Length), prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
