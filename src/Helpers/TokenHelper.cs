/*
 * Keeps the access token in the registry, encrypted through Security: UTF-8 bytes are protected
 * and written as a binary value. Reading runs the same steps in reverse.
 */
using Cytenia.SDK.Utils;
using System;
using System.Diagnostics;
using System.Text;

namespace Cytenia.SDK.Helpers
{
    internal class TokenHelper
    {
        internal static void StoreToken(string token)
        {
            try
            {
                byte[] cipheredToken = Security.Protect(Encoding.UTF8.GetBytes(token));
                RegistryHelper.SaveRegistryKeyValue(Constants.RegTokenKey, cipheredToken);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so a caller cannot tell whether the
                // token was saved.
                Logger.Instance.SaveLog(ex.Message, EventLogEntryType.Error);
            }
        }

        internal static string GetToken()
        {
            object cipheredToken = RegistryHelper.GetRegistryKeyValue(Constants.RegTokenKey);
            if (cipheredToken != null)
            {
                // The cast expects the value to have been written as binary by StoreToken.
                return Encoding.UTF8.GetString(Security.Unprotect((byte[])cipheredToken));
            }
            return null;
        }
    }
}
