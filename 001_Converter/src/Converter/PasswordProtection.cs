using System;
using System.Security.Cryptography;
using System.Text;

namespace Converter
{
    /// <summary>
    /// Encrypts and decrypts strings with Windows DPAPI, bound to the signed-in Windows user.
    /// </summary>
    class PasswordProtection
    {
        // Create byte array for additional entropy when using Protect method.
        static byte[] s_aditionalEntropy = { 0, 0, 0, 0, 0 };

        /// <summary>
        /// Returns raw cipher bytes, or null on any failure. Unprotect expects these bytes as a
        /// Base64 string, so callers must Base64-encode the result before storing it.
        /// </summary>
        public static byte[] Protect(string data)
        {
            try
            {
                // Encrypt the data using DataProtectionScope.CurrentUser. The result can be decrypted
                //  only by the same current user.
                return ProtectedData.Protect(Encoding.ASCII.GetBytes(data), s_aditionalEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("Data was not encrypted. An error occurred.");
                Console.WriteLine(e.ToString());
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a null or non-Base64 string, for bytes from another user or another
        /// entropy value, and for any other failure. Callers must check for null before use.
        /// </summary>
        public static string Unprotect(string str)
        {
            //Decrypt the data using DataProtectionScope.CurrentUser.
            try
            {
                byte[] bytes = Convert.FromBase64String(str);

                // The entropy passed here must be the same array Protect used, or decryption
                // fails.
                return Encoding.ASCII.GetString(ProtectedData.Unprotect(bytes, s_aditionalEntropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("Data was not decrypted. An error occurred.");
                Console.WriteLine(e.ToString());
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
