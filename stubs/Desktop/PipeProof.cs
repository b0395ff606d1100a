// Stand-in for the Melratia Desktop app: the HMAC-SHA256 proofs of the pipe handshake.
using System;
using System.Security.Cryptography;
using System.Text;

namespace MelratiaDesktop
{
    /// <summary>
    /// proof = lowercase hex(HMAC-SHA256(key = the token's 32 bytes, UTF-8(context + nonce))),
    /// the nonce hashed as its hex text.
    /// </summary>
    public static class PipeProof
    {
        public const string PluginContext = "melratia-pipe-auth-v1:plugin:";
        public const string DesktopContext = "melratia-pipe-auth-v1:desktop:";

        /// <summary>A fresh token: 32 random bytes as 64 lowercase hex characters.</summary>
        public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

        public static string Compute(string token, string context, string nonce)
        {
            byte[] key = Convert.FromHexString(token);
            return Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(context + nonce)));
        }

        public static string DesktopProof(string token, string nonce) => Compute(token, DesktopContext, nonce);

        public static string PluginProof(string token, string nonce) => Compute(token, PluginContext, nonce);

        /// <summary>Whether <paramref name="proof"/> is the plug-in's proof for <paramref name="nonce"/>.</summary>
        public static bool VerifyPlugin(string token, string nonce, string proof)
        {
            if (string.IsNullOrEmpty(nonce) || proof == null || proof.Length != 64)
                return false;
            foreach (char c in proof)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
            byte[] expected = Encoding.ASCII.GetBytes(PluginProof(token, nonce));
            return CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(proof));
        }
    }
}
