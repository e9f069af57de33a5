using System;
using System.Security.Cryptography;
using System.Text;

namespace TalveLia
{
    internal partial class PCLicenseKeyGen
    {
        /// <summary>
        /// Joins the five fields with '|', encrypts them under the hash key and IV, and returns the
        /// last cipher block as 32 upper-case hex digits.
        /// </summary>
        public static string GenerateSerialNumber(string diskSerialNumber, string diskModelNumber, string keyID,
            string testNumber, string number, byte[] HashKey, byte[] HashIV)
        {
            byte[] plain = Encoding.UTF8.GetBytes(String.Join("|", diskSerialNumber, diskModelNumber, keyID, testNumber, number));
            using (Rijndael rijndael = Rijndael.Create())
            {
                rijndael.Mode = CipherMode.CBC;
                rijndael.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform encryptor = rijndael.CreateEncryptor(HashKey, HashIV))
                {
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    return BitConverter.ToString(cipher, cipher.Length - 16, 16).Replace("-", "");
                }
            }
        }
    }
}
