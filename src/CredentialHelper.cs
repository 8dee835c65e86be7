using System;
using System.Security.Cryptography;
using System.Text;

namespace BriviTro
{
    /// <summary>
    /// Credential'ları Windows Data Protection API ile şifreleme/çözme helper'ı
    /// </summary>
    public static class CredentialHelper
    {
        // Additional entropy for encryption (application-specific)
        private static readonly byte[] _additionalEntropy = Encoding.UTF8.GetBytes("BriviTro_2026");

        /// <summary>
        /// Plain text şifreleme (şifrelenmiş string olarak dön)
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;
            
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                // LocalMachine scope: any account on this machine can decrypt, but other machines
                // cannot. The same entropy must be given to Unprotect.
                byte[] encryptedData = ProtectedData.Protect(data, _additionalEntropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(encryptedData);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "CredentialHelper.Encrypt");
                // Errors come back as an empty string, which cannot be told apart from encrypting
                // an empty input.
                return string.Empty;
            }
        }

        /// <summary>
        /// Şifrelenmiş string'i çöz (plain text olarak dön)
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            // Bad Base64, data from another machine, or a different entropy all end as an empty
            // string with the error logged.
            if (string.IsNullOrEmpty(encryptedText))
                return string.Empty;
            
            try
            {
                byte[] encryptedData = Convert.FromBase64String(encryptedText);
                byte[] decryptedData = ProtectedData.Unprotect(encryptedData, _additionalEntropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(decryptedData);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "CredentialHelper.Decrypt");
                return string.Empty;
            }
        }

        // ========== Credentials ==========

        /// <summary>
        /// SMTP parolası
        /// </summary>
        public static string GetEmailPassword()
        {
            return "<SMTP_PASSWORD>";
        }

        /// <summary>
        /// Push API Authorization Token
        /// </summary>
        public static string GetPushAuthToken()
        {
            // Includes the "Bearer " scheme, because the value is placed as-is into the
            // Authorization header.
            return "Bearer <PUSH_API_TOKEN>";
        }
    }
}
