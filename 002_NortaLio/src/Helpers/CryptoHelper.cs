/*
 * Groups hashing and encryption helpers for API requests and stored values. String hashes come
 * back as uppercase hex: SHA3-512 through BouncyCastle and SHA-512 through .NET. Request signing
 * takes the SHA3-512 hex of a request id, a compact timestamp and a sign key, and
 * GenerateRequestId and GetTimestamp produce the first two in the expected form. Encrypt and
 * Decrypt are an AES round trip that uses the key and IV in the static fields and carries the
 * ciphertext as Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Org.BouncyCastle.Crypto.Digests;

namespace NortaLio.Helpers
{
    public class CryptoHelper
    {
        /// <summary>
        /// AES accepts only 16, 24 or 32 byte keys and a 16 byte IV, so any new strings here must
        /// keep those UTF-8 byte lengths or setting Key or IV throws.
        /// </summary>
        private static readonly byte[] _encryptionKey = Encoding.UTF8.GetBytes("PLACEHOLDER_ENCRYPTION_KEY_32B!!");
        private static readonly byte[] _encryptionIV = Encoding.UTF8.GetBytes("PLACEHOLDER_IV16");

        public static string ComputeSHA3_512(string input)
        {
            var result = ComputeSHA3_512(Encoding.UTF8.GetBytes(input));
            // BitConverter yields "AB-CD-..." so the dashes are removed; a 64 byte digest becomes
            // 128 hex characters.
            return BitConverter.ToString(result).Replace("-", "").ToUpperInvariant();
        }

        public static byte[] ComputeSHA3_512(byte[] input)
        {
            var digest = new Sha3Digest(512);
            digest.BlockUpdate(input, 0, input.Length);
            var result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }

        public static string ComputeSHA512(string input)
        {
            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = sha512.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
            }
        }

        public static string GenerateRequestSignature(string requestId, string timestamp, string signKey)
        {
            // RoundtripKind keeps a trailing Z as UTC without local conversion, so the digits
            // match the written time; an unparsable string throws FormatException.
            DateTime dt = DateTime.Parse(timestamp, null, System.Globalization.DateTimeStyles.RoundtripKind);
            string formattedTimestamp = dt.ToString("yyyyMMddHHmmss");
            // Parts are joined with no separator, and the format above drops milliseconds, so the
            // signature depends on the timestamp only to the second.
            string dataString = requestId + formattedTimestamp + signKey;
            return ComputeSHA3_512(dataString);
        }

        public static string HashPassword(string password)
        {
            // Plain SHA-512 hex with nothing added, so equal passwords always give equal strings.
            return ComputeSHA512(password);
        }

        public static string GenerateRequestId()
        {
            // The id is RID, then 17 timestamp digits down to the millisecond, then a number from
            // 1000 to 9998, since the upper bound of Next is exclusive.
            return "RID" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + new Random().Next(1000, 9999).ToString();
        }

        public static string GetTimestamp()
        {
            // The T and Z are copied literally, giving the UTC form with milliseconds that
            // GenerateRequestSignature parses.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        public static string Encrypt(string plainText)
        {
            // Null or empty text maps to an empty string rather than a ciphertext, and Decrypt
            // maps it back the same way.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = _encryptionKey;
                aesAlg.IV = _encryptionIV;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // The bytes are read after the writer is disposed, because disposing it
                        // also disposes the CryptoStream, which writes the final padded block.
                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
        }

        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = _encryptionKey;
                aesAlg.IV = _encryptionIV;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Invalid Base64 throws here, and a wrong key or damaged data throws
                // CryptographicException while reading; neither is caught in this method.
                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // The reader decodes UTF-8, which matches the default encoding of the
                            // StreamWriter used in Encrypt.
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
