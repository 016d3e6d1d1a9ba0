/*
 * Offers string encryption helpers that return Base64. The TripleDES pair makes a fresh random key
 * for each call and stores it after the ciphertext, so Decrypt(string) needs nothing but its
 * input. The AES pair derives a 32-byte key from a caller passphrase with PBKDF2, using a fixed
 * salt and IV, so the same passphrase must be given to both calls. Sha512Encrypt returns a Base64
 * hash, and GetPart returns a constant.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelriVik.NAV.Utils
{
    public class EncryptionUtil
    {
        #region TripleDES Encryption and Decryption

        /// <summary>
        /// Output is Base64 of the ciphertext followed by the 24-byte key. "abc" pads to one 8-byte
        /// block, giving 32 bytes and 44 characters. The output differs on every call.
        /// </summary>
        public static string Encrypt(string toEncrypt)
        {
            TripleDESCryptoServiceProvider tDes = new TripleDESCryptoServiceProvider();
            byte[] key = GenerateKey();
            tDes.Key = key;
            tDes.Mode = CipherMode.ECB;
            tDes.Padding = PaddingMode.PKCS7;
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);
            ICryptoTransform cTransform = tDes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            resultArray = resultArray.Concat(key).ToArray();

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        public static string Decrypt(string toDecrypt)
        {
            byte[] toDecryptArray = Convert.FromBase64String(toDecrypt);
            // Relies on Encrypt's layout: the last 24 bytes are the key, and everything before
            // them is the ciphertext.
            byte[] encryptedArray = toDecryptArray.Take(toDecryptArray.Length - 24).ToArray();
            byte[] key = toDecryptArray.Skip(toDecryptArray.Length - 24).ToArray();
            TripleDESCryptoServiceProvider tDes = new TripleDESCryptoServiceProvider();
            
            tDes.Key = key;
            tDes.Mode = CipherMode.ECB;
            tDes.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = tDes.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(encryptedArray, 0, encryptedArray.Length);
            return Encoding.UTF8.GetString(resultArray);
        }

        #endregion

        #region AES Encryption and Decryption

        static readonly string SaltKey = "SALT_KEY_PLACEHOLDER";
        static readonly string VIKey = "IV_PLACEHOLDER16";

        public static string Encrypt(string plainText, string key)
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            // Rfc2898DeriveBytes with the salt from SaltKey; 32 bytes selects a 256-bit key.
            var passwordBytes = new Rfc2898DeriveBytes(key, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            // Zero padding fills to a 16-byte multiple. Five bytes become one 16-byte block, which
            // is 24 Base64 characters, and an exact multiple gets no extra block.
            ICryptoTransform encryptor = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros }.CreateEncryptor(passwordBytes, Encoding.ASCII.GetBytes(VIKey));

            using (var memStrm = new MemoryStream())
            {
                using (var cryptoStrm = new CryptoStream(memStrm, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStrm.Write(plainBytes, 0, plainBytes.Length);
                    cryptoStrm.FlushFinalBlock();

                    // Read after FlushFinalBlock so the padded last block is included.
                    var encryptedBytes = memStrm.ToArray();
                    cryptoStrm.Close();
                    
                    return Convert.ToBase64String(encryptedBytes);
                }
            }
        }

        public static string Decrypt(string encryptedText, string key)
        {
            var encryptedBytes = Convert.FromBase64String(encryptedText);
            var passwordBytes = new Rfc2898DeriveBytes(key, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            // Padding is None here; the zero fill is removed by TrimEnd below, so a plaintext that
            // really ends in '\0' characters loses them too.
            ICryptoTransform decryptor = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.None }.CreateDecryptor(passwordBytes, Encoding.ASCII.GetBytes(VIKey));
            var memStrm = new MemoryStream(encryptedBytes);
            var cryptoStrm = new CryptoStream(memStrm, decryptor, CryptoStreamMode.Read);
            // Ciphertext length is never smaller than the plaintext it came from, so this buffer
            // is large enough.
            var plainTextBytes = new byte[encryptedBytes.Length];
            var readBytes = cryptoStrm.Read(plainTextBytes, 0, plainTextBytes.Length);
            memStrm.Close();
            cryptoStrm.Close();

            return Encoding.UTF8.GetString(plainTextBytes, 0, readBytes).TrimEnd("\0".ToCharArray());
        }
        #endregion

        #region SHA-512 Encryption
        /// <summary>
        /// Hashes the UTF-8 bytes with no salt, so equal inputs give equal results: 64 bytes, which
        /// is 88 Base64 characters.
        /// </summary>
        public static string Sha512Encrypt(string password)
        {
            UTF8Encoding Encoding = new UTF8Encoding();
            SHA512Managed sha512 = new SHA512Managed();

            byte[] hashData = sha512.ComputeHash(Encoding.GetBytes(password));
            return Convert.ToBase64String(hashData, 0, hashData.Length);
        }
        #endregion

        private static byte[] GenerateKey()
        {
            // 24 random bytes form a three-key TripleDES key.
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] token = new byte[24];
            rng.GetBytes(token);
            return token;
        }


        static readonly string KeyPart = "KEY_PART";

        public static string GetPart()
        {
            return KeyPart;
        }
    }
}
