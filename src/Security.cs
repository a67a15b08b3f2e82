/*
 * Encrypts and decrypts byte arrays with Windows DPAPI for the current user, adding a 16-byte
 * secondary entropy. InitializeEntropy creates the entropy once, encrypts it with an RSA key kept
 * in a named key container and stores it in the registry. The Entropy property decrypts it on
 * first use and caches it. Protect and Unprotect log cryptographic failures and return null
 * instead of throwing.
 */
using Cytenia.SDK.Helpers;
using Cytenia.SDK.Utils;
using System;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Cytenia.SDK
{
    internal static class Security
    {
        internal static void InitializeEntropy()
        {
            try
            {
                // An already stored entropy is left alone, so repeated calls keep the first value
                // and tokens protected with it stay readable.
                if (RegistryHelper.GetRegistryKeyValue(Constants.RegEntropyKey) == null)
                {
                    _entropy = CreateRandomEntropy();
                    // Persisting the key keeps it in the named container, so later processes
                    // decrypt the stored entropy with the same key.
                    rsa.PersistKeyInCsp = true;

                    // The true argument selects OAEP padding, and the Decrypt call below uses the
                    // same setting.
                    byte[] cipheredEntropy = rsa.Encrypt(_entropy, true);
                    RegistryHelper.SaveRegistryKeyValue(Constants.RegEntropyKey, cipheredEntropy);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.SaveLog(ex.Message, EventLogEntryType.Error);
            }
        }

        private static byte[] _entropy;
        private static byte[] Entropy
        {
            get
            {
                // Stays null if nothing is stored or decryption fails; DPAPI is then called
                // without entropy, and the next access tries again.
                if (_entropy == null)
                {
                    try
                    {
                        object cipheredEntropy = RegistryHelper.GetRegistryKeyValue(Constants.RegEntropyKey);

                        if (cipheredEntropy != null)
                        {
                            _entropy = rsa.Decrypt((byte[])cipheredEntropy, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.SaveLog(ex.Message, EventLogEntryType.Error);
                    }
                }
                return _entropy;
            }
        }

        private static byte[] CreateRandomEntropy()
        {
            byte[] entropy = new byte[16];
            new RNGCryptoServiceProvider().GetBytes(entropy);
            return entropy;
        }

        /// <summary>
        /// Must stay declared above rsa: static initializers run in textual order, and rsa's
        /// initializer reads csp.
        /// </summary>
        private static CspParameters csp = new CspParameters()
        {
            KeyContainerName = Constants.KeyContainerName
        };

        private static RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp);

        internal static byte[] Protect(byte[] data)
        {
            try
            {
                return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                Logger.Instance.SaveLog(ex.Message, EventLogEntryType.Error);
                return null;
            }
        }

        internal static byte[] Unprotect(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                Logger.Instance.SaveLog(ex.Message, EventLogEntryType.Error);
                return null;
            }
        }
    }
}
