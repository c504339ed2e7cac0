/*
 * Cryptography for exchanged messages: RSA-OAEP decryption with a private key, AES encryption and
 * decryption of base64 text, and HMAC-SHA256 signing and checking in base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LanleRex.Utils
{
    public class HttpSecurity
    {
        public static byte[] DecryptRSA(string encryptedText, string privateKey)
        {
            using (var rsa = RSA.Create())
            {
                // The key text must be base64 of a PKCS#1 RSAPrivateKey; decryption uses OAEP with
                // SHA-256, so the sender must encrypt with the same padding.
                rsa.ImportRSAPrivateKey(Convert.FromBase64String(privateKey), out _);

                return rsa.Decrypt(Convert.FromBase64String(encryptedText), RSAEncryptionPadding.OaepSHA256);
            }
        }

        public static string EncryptAES(string plainText, byte[] AesKey, byte[] AesIV)
        {
            // Aes.Create defaults to CBC mode with PKCS7 padding; the key must be 16, 24 or 32
            // bytes and the IV 16 bytes, or the setters throw.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = AesKey;
                aesAlg.IV = AesIV;

                using ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                return Convert.ToBase64String(encryptedBytes);
            }
        }

        public static string DecryptAES(string encryptedText, byte[] AesKey, byte[] AesIV)
        {
            // Must use the same key and IV as encryption; a wrong key usually fails the padding
            // check with CryptographicException.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = AesKey;
                aesAlg.IV = AesIV;

                // Create decryptor
                using ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Decrypt string
                byte[] decryptedBytes = decryptor.TransformFinalBlock(Convert.FromBase64String(encryptedText), 0, Convert.FromBase64String(encryptedText).Length);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
        }

        public static string ComputeHmac(string data, byte[] HmacKey)
        {
            using (HMACSHA256 hmac = new HMACSHA256(HmacKey))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                return Convert.ToBase64String(hash);
            }
        }

        public static bool VerifyHmac(string data, string receivedHmac, byte[] HmacKey)
        {
            string computedHmac = ComputeHmac(data, HmacKey);
            // Both HMACs are compared as base64 text in fixed time, and a length mismatch returns
            // false.
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(computedHmac), Encoding.UTF8.GetBytes(receivedHmac));
        }
    }
}
