using System;
using System.Security.Cryptography;
using System.Text;

namespace IxmeZo.Utility.SANConfig.SecurityLib
{
    /// <summary>
    /// Encrypts and decrypts the credentials the configuration tool sends, with the machine's key.
    /// </summary>
    public class Crypto
    {
        private const string MachineKeyContainer = "StratusMachineKey";

        /// <summary>
        /// RSA PKCS#1 v1.5.
        /// </summary>
        public static byte[] Encrypt(RSACryptoServiceProvider rsa, byte[] data)
        {
            return rsa.Encrypt(data, false);
        }

        /// <summary>
        /// Base64 text, encrypted with the machine key, to a new Unicode string.
        /// </summary>
        public static string DecryptData(string text)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = MachineKeyContainer;
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams))
            {
                return Encoding.Unicode.GetString(rsa.Decrypt(Convert.FromBase64String(text), false));
            }
        }
    }
}
