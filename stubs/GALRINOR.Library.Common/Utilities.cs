// Stand-in for the maker's GALRINOR.Library.Common, which no registry serves. It holds only the
// member that the client calls.
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace GALRINOR.Library.Common.Config
{
    public static class Utilities
    {
        /// <summary>
        /// Reads an appSettings value that was protected with ProtectedData (CurrentUser scope, no entropy) and
        /// stored as Base64 text of its UTF-8 bytes. A missing or blank value comes back as it is.
        /// </summary>
        public static string GetEncryptedConfigValue(string key)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(value))
                return value;

            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
    }
}
