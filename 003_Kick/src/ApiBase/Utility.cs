using System;
using System.Security.Cryptography;

namespace Kick.ApiBase
{
    /// <summary>
    /// Debug output and the PKCE helpers of the Kick add-in.
    /// </summary>
    public static class Utility
    {
        public static void WriteToDebugView(string message)
        {
            WriteToDebugView(message, null);
        }

        public static void WriteToDebugView(string message, string category)
        {
            BriviRa.Quamelix.AddinFramework.Utils.WriteToDebugView("Kick :: " + message, category);
        }

        /// <summary>
        /// A fresh PKCE code verifier: 32 random bytes, base64url-encoded (43 characters).
        /// </summary>
        public static string GenerateCodeVerifier()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Base64Url(bytes);
        }

        /// <summary>
        /// The S256 code challenge of a verifier: base64url of its SHA-256.
        /// </summary>
        public static string GenerateCodeChallenge(string codeVerifier)
        {
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(codeVerifier)));
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
