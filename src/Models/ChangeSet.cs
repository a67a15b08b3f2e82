/*
 * Maps the secrets response of the account API: a list of change sets, each with a bundle name and
 * a changesJwe whose ciphertext field is read. A set counts as holding a password when its bundle
 * is password in any letter case and its ciphertext is non-empty. Password turns that ciphertext
 * into the plain value.
 */
using Cytenia.SDK.Helpers;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cytenia.SDK.Models
{
    internal class ChangeSet
    {
        [JsonPropertyName("id")]
        public string AccountId { get; set; }

        [JsonPropertyName("bundle")]
        public string Bundle { get; set; }

        [JsonPropertyName("changesJweId")]
        public string ChangesJweId { get; set; }

        [JsonPropertyName("createdAt")]
        public string CreatedAt { get; set; }

        [JsonPropertyName("createdById")]
        public string CreatedById { get; set; }

        [JsonPropertyName("createdByType")]
        public string CreatedByType { get; set; }

        [JsonPropertyName("deleted")]
        public bool Deleted { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; }
        
        [JsonPropertyName("vaultId")]
        public string VaultId { get; set; }

        [JsonPropertyName("changesJwe")]
        public ChangesJwe ChangesJwe { get; set; }

        public bool HasPassword
        {
            get
            {
                if (Bundle.ToLower() == "password")
                {
                    return !string.IsNullOrEmpty(ChangesJwe?.CipherText);
                }
                return false;
            }
        }

        /// <summary>
        /// The ciphertext is read as Base64 of UTF-8 JSON, and its password property is returned,
        /// so Base64 of {"password":"abc"} gives abc. A JSON null gives null, while a missing
        /// property or a non-string value throws.
        /// </summary>
        public string Password
        {
            get
            {
                if (HasPassword)
                {
                    var cipherText = Convert.FromBase64String(ChangesJwe.CipherText);
                    var jsonString = Encoding.UTF8.GetString(cipherText);

                    using (JsonDocument document = JsonDocument.Parse(jsonString))
                    {
                        JsonElement root = document.RootElement.GetProperty("password");
                        return root.GetString();
                    }
                }
                return null;
            }
        }
    }

    internal class ChangesJwe
    {
        [JsonPropertyName("ciphertext")]
        public string CipherText { get; set; }
    }

    internal class ChangeSetResponse
    {
        [JsonPropertyName("changeSets")]
        public List<ChangeSet> ChangeSets { get; set; }
    }
}
