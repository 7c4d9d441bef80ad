using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WDEncrypt
{
    /// <summary>
    /// Encrypts the secrets kept in the registry (NAS passwords, trial and activation values)
    /// with the machine's data protection key, as ValteFen's SecureStringExtension does: any
    /// account on this machine can decrypt them, no other machine can.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// These bytes join the machine-scope protection, so data protected under other bytes
        /// does not decrypt here.
        /// </summary>
        private static byte[] entropy = new byte[] { 0x57, 0x44, 0x45, 0x6E, 0x63 };

        public static byte[] Encrypt(byte[] data)
        {
            return ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Data from another machine, or changed data, makes Unprotect throw.
        /// </summary>
        public static byte[] Decrypt(byte[] data)
        {
            return ProtectedData.Unprotect(data, entropy, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Reads the binary value that EncryptAndStore wrote and returns its text; a missing key
        /// or value gives an empty string.
        /// </summary>
        public static string GetDecryptedValue(RegistryKey regKey, string name)
        {
            byte[] data = (null == regKey) ? null : regKey.GetValue(name) as byte[];
            if (null == data || 0 == data.Length)
            {
                return string.Empty;
            }
            return Encoding.Unicode.GetString(Decrypt(data));
        }

        /// <summary>
        /// Stores the text encrypted as a binary value; null is stored as an empty string.
        /// </summary>
        public static void EncryptAndStore(RegistryKey regKey, string name, string value)
        {
            byte[] encrypted = Encrypt(Encoding.Unicode.GetBytes(value ?? string.Empty));
            regKey.SetValue(name, encrypted, RegistryValueKind.Binary);
        }
    }
}
