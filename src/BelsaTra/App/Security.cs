/*
 * Converts a string to and from base64 text encrypted with Windows DPAPI under the current user's
 * scope. Null or empty input yields an empty string in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelsaTra.App
{
    /// <summary>Keeps stored passwords protected for the current user (base64 text).</summary>
    public static class Security
    {
        public static string GetSecuredString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        public static string GetUnsecuredString(string secured)
        {
            if (string.IsNullOrEmpty(secured))
            {
                return string.Empty;
            }
            // Text that is not base64, or was not protected under this user, throws instead of
            // returning.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(secured), null, DataProtectionScope.CurrentUser));
        }
    }
}
