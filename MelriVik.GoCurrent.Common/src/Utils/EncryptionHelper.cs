/*
 * Password-based string encryption using AES in CBC mode with PKCS7 padding. Encrypt draws a fresh
 * random salt and IV and derives the key from the passphrase with PBKDF2 (Rfc2898DeriveBytes). It
 * returns base64 of salt, IV and ciphertext joined together, and Decrypt splits that same layout
 * and reverses the steps. Both sides must agree on the iteration count and byte sizes below, so
 * changing any of them makes earlier ciphertexts unreadable.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelriVik.GoCurrent.Common.Utils
{

    public static class EncryptionHelper
    {
        #region Constants

        /// <summary>
        /// Work factor for key derivation; each call to Encrypt or Decrypt pays for all of these
        /// rounds.
        /// </summary>
        const int DerivationIterations = 100000;
        /// <summary>
        /// Salt length, and also the number of key bytes taken from the derivation, which gives a
        /// 256-bit AES key.
        /// </summary>
        const int SaltBytes = 32;
        /// <summary>
        /// Matches the 128-bit AES block size, which CBC requires for the IV.
        /// </summary>
        const int IvBytes = 16;

        #endregion

        #region Encryption

        /// <summary>
        /// Encrypt the given string using AES.  The string can be decrypted using
        /// Decrypt().  The passPhrase parameters must match.
        /// </summary>
        /// <param name="plainText">The text to encrypt.</param>     
        /// <param name="passPhrase">A password used to generate a key for encryption.</param>
        public static string Encrypt(string plainText, string passPhrase)
        {
            var salt = GenerateBitsOfRandomEntropy(SaltBytes);
            var iv = GenerateBitsOfRandomEntropy(IvBytes);
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // This Rfc2898DeriveBytes constructor uses HMAC-SHA1 as its pseudo-random function.
            using (var key = new Rfc2898DeriveBytes(passPhrase, salt, DerivationIterations))
            {
                var keyBytes = key.GetBytes(SaltBytes);
                using (var aes = Aes.Create())
                {
                    aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (var encryptor = aes.CreateEncryptor(keyBytes, iv))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                var blockSizeBytes = aes.BlockSize / 8;
                                var data = new byte[blockSizeBytes];
                                int bytesRead = 0;
                                // Writes the plaintext in block-sized pieces, e.g. 40 bytes go in
                                // as 16, 16 and 8.
                                for (int offset = 0; offset < plainTextBytes.Length; offset += blockSizeBytes)
                                {
                                    bytesRead = Math.Min(blockSizeBytes, plainTextBytes.Length - offset);
                                    cryptoStream.Write(plainTextBytes, offset, bytesRead);
                                }

                                // Emits the last block with its PKCS7 padding; without this step
                                // the tail would be missing from memoryStream. The 40-byte example
                                // becomes 48 bytes of ciphertext.
                                cryptoStream.FlushFinalBlock();
                                // The layout is 32 salt bytes, then 16 IV bytes, then the
                                // ciphertext: the 40-byte example gives 96 bytes, or 128 base64
                                // characters.
                                var cipherTextBytes = salt.ToArray().Concat(iv.ToArray()).ToArray().Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();

                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypt the given string.  Assumes the string was encrypted using
        /// Encrypt(), using an identical passPhrase.
        /// </summary>
        /// <param name="cipherText">The text to decrypt.</param>
        /// <param name="passPhrase">A password used to create the key for encryption.</param>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            // Reads the Encrypt layout back: bytes 0-31 are the salt, bytes 32-47 the IV, and the
            // rest is ciphertext. Input that is not valid base64 throws FormatException.
            var combinedData = Convert.FromBase64String(cipherText);
            var salt = combinedData.Take(SaltBytes).ToArray();
            var iv = combinedData.Skip(SaltBytes).Take(IvBytes).ToArray();
            var cipherTextData = combinedData.Skip(SaltBytes + IvBytes).ToArray();

            using (var key = new Rfc2898DeriveBytes(passPhrase, salt, DerivationIterations))
            {
                // The passphrase and the stored salt reproduce the same 32-byte key that Encrypt
                // used.
                var keyBytes = key.GetBytes(SaltBytes);
                using (var aes = Aes.Create())
                {
                    aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (var decryptor = aes.CreateDecryptor(keyBytes, iv))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextData))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                var blockSizeBytes = aes.BlockSize / 8;
                                var data = new byte[blockSizeBytes];
                                int bytesRead = 0;
                                using (var outputStream = new MemoryStream())
                                {
                                    // Reads decrypted data until the stream reports its end; the
                                    // CryptoStream removes the padding.
                                    while ((bytesRead = cryptoStream.Read(data, 0, blockSizeBytes)) > 0)
                                    {
                                        outputStream.Write(data, 0, bytesRead);
                                    }

                                    return Encoding.UTF8.GetString(outputStream.ToArray());
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Utilities

        static byte[] GenerateBitsOfRandomEntropy(int byteCount)
        {
            // Each call produces fresh random bytes, so encrypting the same text twice gives
            // different output.
            var randomBytes = new byte[byteCount];
            // Fill the array with cryptographically secure random bytes.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(randomBytes);
                return randomBytes;
            }
        }
        #endregion
    }

}
