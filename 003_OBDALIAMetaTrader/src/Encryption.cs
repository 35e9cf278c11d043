/*
 * Turns a string into a URL-safe token: its ASCII bytes are TripleDES-encrypted in ECB mode with a
 * fixed key, Base64-encoded, then percent-escaped.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace OBDALIA.MetaTrader
{
    public static class Encryption
    {
        private const string DefaultKey = "PLACEHOLDER_24_CHAR_KEY!";

        public static string Encrypt(string inputString)
        {
            // Encoding.ASCII turns any non-ASCII character into '?' before encryption.
            byte[] stringBytes = Encoding.ASCII.GetBytes(inputString);

            using (var tcsp = new TripleDESCryptoServiceProvider())
            {
                tcsp.Key = Encoding.ASCII.GetBytes(DefaultKey);
                tcsp.Mode = CipherMode.ECB;

                // Default PKCS7 padding rounds up to 8-byte blocks, so a 5-character input gives 8
                // bytes and 12 Base64 characters; escaping turns '+', '/' and '=' into %XX.
                return Uri.EscapeDataString(Convert.ToBase64String(tcsp.CreateEncryptor().TransformFinalBlock(stringBytes, 0, stringBytes.Length)));
            }
        }
    }
}
