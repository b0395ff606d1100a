/*
 * Performs mutual proof of a shared 32-byte token: each side computes HMAC-SHA256, keyed by the
 * token, over a role-specific context string followed by the plugin's nonce, and sends the result
 * as lowercase hex. The constructor validates the token, draws a random nonce and computes the
 * plugin's proof; TryVerifyDesktopProof then checks the desktop's answer against that same nonce.
 * Token, nonce and proofs share one format, 64 lowercase hex characters for 32 bytes. The static
 * helpers compute either proof from a hex token and a nonce.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// Mutual challenge-response for the control channel, run inside each connection before any
    /// other frame: each side proves it holds the discovery token, without ever putting the
    /// token itself on the wire.
    /// </summary>
    public sealed class PipeAuthenticator
    {
        /// <summary>
        /// Distinct context prefixes per role mean a plugin proof never matches the desktop proof
        /// for the same nonce.
        /// </summary>
        private const string PluginProofContext = "melratia-pipe-auth-v1:plugin:";
        private const string DesktopProofContext = "melratia-pipe-auth-v1:desktop:";
        /// <summary>
        /// Tokens, nonces and proofs are all this many bytes; HMAC-SHA256 output is 32 bytes, so
        /// proofs pass the same decode check.
        /// </summary>
        private const int TokenLengthBytes = 32;

        private const string LowerHexDigits = "0123456789abcdef";

        /// <summary>
        /// Decoded token bytes, used as the HMAC key.
        /// </summary>
        private readonly byte[] _token;

        public PipeAuthenticator(string authenticationToken)
        {
            // A 64-character lowercase hex string decodes to 32 bytes; uppercase letters or any
            // other length throws.
            if (!TryDecodeAuthenticationValue(authenticationToken, out byte[] token))
            {
                throw new ArgumentException(
                    "Discovery authentication token must be 32-byte lowercase hex", nameof(authenticationToken));
            }

            _token = token;

            // 32 bytes from a cryptographic generator, fresh per authenticator and so per
            // connection attempt.
            var nonceBytes = new byte[TokenLengthBytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonceBytes);
            }

            Nonce = ToLowerHex(nonceBytes);
            PluginProof = CreateProof(_token, PluginProofContext, Nonce);
        }

        /// <summary>Fresh per authenticator; goes in host_register.auth_nonce.</summary>
        public string Nonce { get; private set; }

        /// <summary>HMAC-SHA256(token, "melratia-pipe-auth-v1:plugin:" + Nonce), lowercase hex.</summary>
        public string PluginProof { get; private set; }

        /// <summary>True after a desktop challenge (a host_register_ack echo) verified.</summary>
        public bool IsDesktopAuthenticated { get; private set; }

        /// <summary>
        /// Checks the desktop proof against this channel's own Nonce. Only the exact Nonce this
        /// authenticator was built with is accepted — never adopted from the proof itself — so a
        /// desktop process that cannot read the token can neither forge the response nor
        /// replay a recorded one for a different challenge.
        /// </summary>
        public bool TryVerifyDesktopProof(string nonce, string proof)
        {
            // The nonce must match character for character.
            if (!string.Equals(nonce, Nonce, StringComparison.Ordinal))
            {
                return false;
            }

            // The proof must also be 64 lowercase hex characters.
            if (!TryDecodeAuthenticationValue(proof, out byte[] receivedProof))
            {
                return false;
            }

            byte[] expected = ComputeProof(_token, DesktopProofContext, Nonce);
            // The result is stored; a later failed check sets it back to false.
            IsDesktopAuthenticated = FixedTimeEquals(receivedProof, expected);
            return IsDesktopAuthenticated;
        }

        /// <summary>
        /// Throws ArgumentException for a malformed token; the nonce is used as given, without
        /// validation.
        /// </summary>
        public static string CreatePluginProof(string token, string nonce)
        {
            return CreateProof(DecodeAuthenticationValue(token), PluginProofContext, nonce);
        }

        public static string CreateDesktopProof(string token, string nonce)
        {
            return CreateProof(DecodeAuthenticationValue(token), DesktopProofContext, nonce);
        }

        private static string CreateProof(byte[] token, string context, string nonce)
        {
            return ToLowerHex(ComputeProof(token, context, nonce));
        }

        /// <summary>
        /// Keys HMAC-SHA256 with the token over the UTF-8 bytes of the context followed by the
        /// nonce, giving 32 bytes.
        /// </summary>
        private static byte[] ComputeProof(byte[] token, string context, string nonce)
        {
            using (var hmac = new HMACSHA256(token))
            {
                byte[] contextBytes = Encoding.UTF8.GetBytes(context + nonce);
                return hmac.ComputeHash(contextBytes);
            }
        }

        private static byte[] DecodeAuthenticationValue(string value)
        {
            if (!TryDecodeAuthenticationValue(value, out byte[] decoded))
            {
                throw new ArgumentException("Authentication value must be 32-byte lowercase hex", nameof(value));
            }

            return decoded;
        }

        /// <summary>
        /// Checks the length of 64, then the lowercase hex character set, then decodes; decoded is
        /// empty on any failure. Uppercase is rejected here even though TryDecodeNibble would
        /// accept it.
        /// </summary>
        private static bool TryDecodeAuthenticationValue(string value, out byte[] decoded)
        {
            decoded = Array.Empty<byte>();
            if (value == null || value.Length != TokenLengthBytes * 2)
            {
                return false;
            }

            if (!value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
            {
                return false;
            }

            if (!TryFromHex(value, out decoded))
            {
                decoded = Array.Empty<byte>();
                return false;
            }

            // 64 valid characters always decode to 32 bytes, so this holds whenever decoding
            // succeeded.
            return decoded.Length == TokenLengthBytes;
        }

        /// <summary>
        /// Example: byte 0xA7 becomes "a7"; the high nibble 10 selects 'a' and the low nibble 7
        /// selects '7'.
        /// </summary>
        internal static string ToLowerHex(byte[] value)
        {
            var text = new char[value.Length * 2];
            for (int i = 0; i < value.Length; i++)
            {
                text[i * 2] = LowerHexDigits[value[i] >> 4];
                text[i * 2 + 1] = LowerHexDigits[value[i] & 0x0F];
            }

            return new string(text);
        }

        /// <summary>
        /// Rejects null and odd lengths; a bad digit returns false with decoded left empty.
        /// Uppercase digits are accepted here.
        /// </summary>
        internal static bool TryFromHex(string value, out byte[] decoded)
        {
            decoded = Array.Empty<byte>();
            if (value == null || value.Length % 2 != 0)
            {
                return false;
            }

            var result = new byte[value.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                if (!TryDecodeNibble(value[i * 2], out int high) || !TryDecodeNibble(value[i * 2 + 1], out int low))
                {
                    return false;
                }

                // Example: "3f" gives high 3 and low 15, so (3 << 4) | 15 = 0x3F, or 63.
                result[i] = (byte)((high << 4) | low);
            }

            decoded = result;
            return true;
        }

        private static bool TryDecodeNibble(char character, out int value)
        {
            if (character >= '0' && character <= '9')
            {
                value = character - '0';
                return true;
            }

            char lowered = char.ToLowerInvariant(character);
            if (lowered >= 'a' && lowered <= 'f')
            {
                value = lowered - 'a' + 10;
                return true;
            }

            value = 0;
            return false;
        }

        // Constant-time comparison: accumulates the XOR of every byte pair.
        internal static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            // Differing lengths return at once; only equal-length arrays go through the loop.
            if (left.Length != right.Length)
            {
                return false;
            }

            // The loop visits every byte with no early exit, so its running time does not depend
            // on where the first difference lies.
            int difference = 0;
            for (int i = 0; i < left.Length; i++)
            {
                difference |= left[i] ^ right[i];
            }

            return difference == 0;
        }
    }
}
