/*
 * Response shapes: a base with a success flag and reason phrase, extended by a password result and
 * an account-search result whose payloads bind to lowercase JSON names.
 */
using System.Collections.Generic;

#pragma warning disable CS8618

namespace Cytenia.SDK.DTOs
{
    public class Response
    {
        public string ReasonPhrase { get; set; }

        public bool IsSuccess { get; set; }
    }

    public class GetPasswordResponse : Response
    {
        [System.Text.Json.Serialization.JsonPropertyName("password")]
        public string Password { get; set; }
    }

    public class SearchAccountsResponse : Response
    {
        [System.Text.Json.Serialization.JsonPropertyName("accounts")]
        public List<Account> Accounts { get; set; }
    }
}
