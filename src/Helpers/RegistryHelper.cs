/*
 * Reads and writes named values under one fixed subkey of the current user's registry hive. That
 * subkey holds the encrypted token, the encrypted entropy and the workspace URL.
 */
using Cytenia.SDK.Utils;
using Microsoft.Win32;

namespace Cytenia.SDK.Helpers
{
    internal static class RegistryHelper
    {
        /// <summary>
        /// Reads from HKCU\SOFTWARE\Cytenia. Returns null when the subkey or the value is missing.
        /// </summary>
        internal static object GetRegistryKeyValue(string key)
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(Constants.RegSubKey))
            {
                if (registryKey != null)
                {
                    object value = registryKey.GetValue(key);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }
            return null;
        }

        internal static void SaveRegistryKeyValue(string key, object value)
        {
            // CreateSubKey opens the subkey writable or creates it first. SetValue picks the value
            // kind from the object, so byte arrays are stored as binary and strings as text.
            using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(Constants.RegSubKey))
            {
                registryKey.SetValue(key, value);
            }
        }
    }
}
