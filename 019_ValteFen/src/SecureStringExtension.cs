/*
 * Converts between SecureString, plain strings and Base64 text protected with DPAPI.
 * ConvertToEncryptedString and ConvertToEncryptedSecureString are inverses, encoding through
 * UTF-16 with the same entropy and LocalMachine scope.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ValteFen
{
    public static class SecureStringExtension
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; text protected with different bytes
        /// will not unprotect.
        /// </summary>
        private static byte[] entropy = new byte[] { 0x01, 0x02, 0x03, 0x04 }; //add some additional entropy

        /// <summary>
        /// Copies the secure contents into unmanaged memory to build a managed string, and the
        /// finally block zeroes and frees that memory even if the copy throws.
        /// </summary>
        public static string ConvertToUnsecureString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
        /// <summary>
        /// Pins the string so its characters can be passed by pointer. The result is made
        /// read-only, so callers cannot append to or clear it.
        /// </summary>
        public static unsafe SecureString ConvertToSecureString(this string password)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            fixed (char* passwordChars = password)
            {
                SecureString securePassword = new SecureString(passwordChars, password.Length);
                securePassword.MakeReadOnly();
                return securePassword;
            }
        }
        public static string ConvertToEncryptedString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException("securePassword");
            }

            var data = Encoding.Unicode.GetBytes(ConvertToUnsecureString(securePassword));
            // LocalMachine scope lets any account on the same machine unprotect the result, but
            // text protected on another machine will not unprotect here.
            return Convert.ToBase64String(ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine));
        }
        /// <summary>
        /// Fails with FormatException for text that is not Base64, and with CryptographicException
        /// when the data cannot be unprotected on this machine with this entropy.
        /// </summary>
        public static SecureString ConvertToEncryptedSecureString(this string password)
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(password), entropy, DataProtectionScope.LocalMachine);
            return ConvertToSecureString(Encoding.Unicode.GetString(data));
        }
    }
}
