/*
 * Encrypts UTF-8 text with AES under one key fixed in the library and returns Base64. Encrypt
 * writes a fresh random IV in front of the ciphertext, and Decrypt reads the IV back from that
 * prefix, so Decrypt only accepts text laid out the way Encrypt produces it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalviNo.eShop.BaseLib.Security
{
    /// <summary>
    /// AES加解密:UTF-8文本以库的固定密钥加密为Base64文本(随机IV置于密文之前)
    /// </summary>
    public static class AESHelper
    {
        /// <summary>
        /// Every Encrypt and Decrypt call uses this same key, so text encrypted in one run can be
        /// decrypted in another.
        /// </summary>
        private static readonly byte[] _key = Encoding.UTF8.GetBytes("JalviNo.eShop.BaseLib#WorkTask!!");

        #region [ public operation ]

        /// <summary>
        /// 加密文本,返回Base64
        /// </summary>
        public static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV is written before the CryptoStream is opened, so it sits as plain
                    // bytes ahead of the ciphertext.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(text);
                        cs.Write(data, 0, data.Length);
                    }
                    // ToArray is read only after the CryptoStream is disposed, because disposal
                    // writes the final padded block.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// 解密Encrypt生成的Base64文本
        /// </summary>
        public static string Decrypt(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                // BlockSize is given in bits, so for AES this yields a 16-byte IV.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Everything after the IV prefix is decrypted in one call.
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        #endregion
    }
}
