using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    /// <summary>
    /// Reversible encoding of passwords and connection strings kept in the product's own files
    /// (profile INI, DataSource.xml, Web.Config). Text is UTF-8, encrypted and written as Base64.
    /// EncryptStr/DecryptStr: TripleDES-CBC with the class key and a fixed IV, so equal text gives
    /// equal output. NewEncryptStr/NewDecryptStr: AES-256-CBC with the class key and a random IV
    /// written in front of the cipher text. An empty or null text encodes to "" and "" decodes to "".
    /// </summary>
    public class EncryptDecrypt
    {
        private static readonly byte[] s_oldKey = Encoding.ASCII.GetBytes("CALLEDOR-ED-3DES-KEY-v1!");
        private static readonly byte[] s_oldIV = Encoding.ASCII.GetBytes("CmEdIv01");
        private static readonly byte[] s_newKey = Encoding.ASCII.GetBytes("CALLEDOR-EncryptDecrypt-AES256!!");

        public string EncryptStr(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            using (TripleDES des = TripleDES.Create())
            {
                byte[] data = Transform(des.CreateEncryptor(s_oldKey, s_oldIV), Encoding.UTF8.GetBytes(str));
                return Convert.ToBase64String(data);
            }
        }

        public string DecryptStr(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            using (TripleDES des = TripleDES.Create())
            {
                byte[] data = Transform(des.CreateDecryptor(s_oldKey, s_oldIV), Convert.FromBase64String(str));
                return Encoding.UTF8.GetString(data);
            }
        }

        public string NewEncryptStr(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            using (Aes aes = Aes.Create())
            {
                aes.GenerateIV();
                byte[] cipher = Transform(aes.CreateEncryptor(s_newKey, aes.IV), Encoding.UTF8.GetBytes(str));
                byte[] data = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, data, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, data, aes.IV.Length, cipher.Length);
                return Convert.ToBase64String(data);
            }
        }

        public string NewDecryptStr(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            byte[] data = Convert.FromBase64String(str);
            using (Aes aes = Aes.Create())
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                byte[] cipher = new byte[data.Length - iv.Length];
                Buffer.BlockCopy(data, iv.Length, cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(Transform(aes.CreateDecryptor(s_newKey, iv), cipher));
            }
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] input)
        {
            using (transform)
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                {
                    cs.Write(input, 0, input.Length);
                }
                return ms.ToArray();
            }
        }
    }
}
