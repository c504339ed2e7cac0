/*
 * Hash and encode text: MD5 and HMAC-SHA256 come out as lowercase hex, SHA-256 as uppercase hex,
 * and Base64 wraps UTF-8 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LanleRex.Utils
{
    public class Hasher
    {
        public static string GetMD5HexString(string input)
        {
            // Input that is empty or already 32 hex digits is returned as is, so hashing twice
            // gives the same value as hashing once, and any 32-hex-digit input passes through
            // unhashed.
            if (string.IsNullOrEmpty(input) || IsMd5Hash(input))
            {
                return input;
            }

            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                return Convert.ToHexString(hashBytes).ToLower();
            }
        }

        private static bool IsMd5Hash(string input)
        {
            return Regex.IsMatch(input, "^[a-fA-F0-9]{32}$");
        }

        public static string GetSHA256HexString(string input)
        {
            return GetSHA256HexString(Encoding.UTF8.GetBytes(input));
        }

        public static string GetSHA256HexString(byte[] inputBytes)
        {

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(inputBytes);
                // Convert.ToHexString gives uppercase, so these 64 characters differ in case from
                // the lowercased MD5 and HMAC results.
                return Convert.ToHexString(hashBytes);
            }
        }

        public static string GetHmacSha256(string message, string secret)
        {
            // The secret's UTF-8 bytes are the HMAC key; the result is 64 lowercase hex
            // characters.
            byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);

            using (var hmac = new HMACSHA256(secretBytes))
            {
                byte[] hashBytes = hmac.ComputeHash(messageBytes);

                return Convert.ToHexString(hashBytes).ToLowerInvariant();
            }
        }

        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string base64EncodedData)
        {
            // Throws FormatException when the text is not valid base64.
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
