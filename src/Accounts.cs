/*
 * Wraps the account API calls behind one shared HttpClient whose base address is the API root.
 * Each call starts with a failed response that has an empty ReasonPhrase and checks the stored
 * token through IsValidToken. It then rewrites the default Origin and bearer headers from the
 * registry and the token, issues a GET, and turns the outcome into IsSuccess plus a ReasonPhrase.
 * Exceptions are logged and reported as a generic error, so callers get a response object rather
 * than an exception.
 */
using Cytenia.SDK.DTOs;
using Cytenia.SDK.Helpers;
using Cytenia.SDK.Models;
using Cytenia.SDK.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace Cytenia.SDK
{
    internal class Accounts : IDisposable
    {
        /// <summary>
        /// Shared by both request methods; its default headers are rewritten before every request.
        /// </summary>
        private readonly HttpClient _httpClient;

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        public Accounts()
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(Constants.CyteniaAPIUrl)
            };
        }

        internal async Task<SearchAccountsResponse> SearchAccounts(string searchCriteria)
        {
            // IsValidToken treats the empty ReasonPhrase as its success marker, so it must be
            // empty, not null, before that call.
            SearchAccountsResponse accountResponse = new SearchAccountsResponse()
            {
                IsSuccess = false,
                ReasonPhrase = string.Empty
            };
            try
            {
                if (IsValidToken(accountResponse, out string token))
                {
                    SetHttpClientHeaders(token);
                    // The search text is escaped and put into a fixed query. For "a b" the
                    // relative path becomes accounts?limit=30&search=a%20b&startIndex=1, which
                    // resolves under the versioned base path because neither part starts with a
                    // slash.
                    HttpResponseMessage httpResponse = await _httpClient.GetAsync(string.Format(Constants.SearchAccountsEndpoint + "?limit=30&search={0}&startIndex=1", Uri.EscapeDataString(searchCriteria)));

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        var jsonData = await httpResponse.Content.ReadAsStringAsync();
                        // Deserialize yields a new object that replaces the prepared one, so
                        // IsSuccess has to be set after it.
                        accountResponse = JsonSerializer.Deserialize<SearchAccountsResponse>(jsonData);
                        accountResponse.IsSuccess = true;
                    }
                    else
                    {
                        // Every non-success status code, whatever its value, gets this same
                        // phrase.
                        accountResponse.ReasonPhrase = "Forbidden access.";
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.SaveLog(e.Message, EventLogEntryType.Error);
                accountResponse.ReasonPhrase = "An error ocurred processing the request";
            }
            return accountResponse;
        }

        internal async Task<GetPasswordResponse> GetPassword(string accountID)
        {
            GetPasswordResponse passwordResponse = new GetPasswordResponse()
            {
                IsSuccess = false,
                ReasonPhrase = string.Empty
            };

            try
            {
                if (IsValidToken(passwordResponse, out string token))
                {
                    SetHttpClientHeaders(token);

                    // The :accountId placeholder is swapped by plain text replacement, and the id
                    // goes in unescaped.
                    HttpResponseMessage httpResponse = await _httpClient.GetAsync(Constants.GetPasswordEndpoint.Replace(":accountId", accountID));

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        var jsonData = await httpResponse.Content.ReadAsStringAsync();
                        ChangeSetResponse changeSetResponse = JsonSerializer.Deserialize<ChangeSetResponse>(jsonData);

                        if (changeSetResponse.ChangeSets.Count > 0)
                        {
                            if (changeSetResponse.ChangeSets.Any(c => c.HasPassword))
                            {
                                // Only the first change set whose bundle is password and whose
                                // ciphertext is present is used; any later ones are ignored.
                                ChangeSet changeSet = changeSetResponse.ChangeSets.Where(c => c.HasPassword).FirstOrDefault();
                                // HasPassword is already true here, so a null Password means the
                                // decoded JSON held a null password value.
                                if (changeSet.Password != null)
                                {
                                    passwordResponse.Password = changeSet.Password;
                                    passwordResponse.IsSuccess = true;
                                }
                                else
                                {
                                    passwordResponse.ReasonPhrase = "Empty password.";
                                }
                            }
                            else
                            {
                                passwordResponse.ReasonPhrase = "Password not found.";
                            }
                        }
                        else
                        {
                            passwordResponse.ReasonPhrase = "Password not found.";
                        }
                    }
                    else
                    {
                        passwordResponse.ReasonPhrase = "Forbidden access.";
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.SaveLog(e.Message, EventLogEntryType.Error);
                passwordResponse.ReasonPhrase = "An error ocurred processing the request.";
            }
            return passwordResponse;
        }

        private void SetHttpClientHeaders(string token)
        {
            // Add appends to existing values, so the old Origin is removed first; without this,
            // repeated calls would stack Origin values on the shared client.
            _httpClient.DefaultRequestHeaders.Remove("Origin");
            _httpClient.DefaultRequestHeaders.Add("Origin", (string)RegistryHelper.GetRegistryKeyValue(Constants.RegWorkspaceKey));
            // Authorization is a single property, so assigning it replaces the previous bearer
            // token.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Writes the failure reason into response and returns true only when no reason was set.
        /// This relies on the caller passing a response whose ReasonPhrase is still empty.
        /// </summary>
        private bool IsValidToken(Response response, out string token)
        {
            token = TokenHelper.GetToken();
            if (token == null)
            {
                response.ReasonPhrase = "Missing token.";
            }
            else
            {
                // A malformed token throws while being parsed here, and the calling method's catch
                // turns that into its generic error.
                Models.Token t = new Models.Token(token);
                if (!t.IsValid)
                {
                    response.ReasonPhrase = "Token is not longer valid.";
                }
            }
            return response.ReasonPhrase == string.Empty;
        }

    }
}
