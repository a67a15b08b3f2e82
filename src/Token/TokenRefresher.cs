/*
 * Exchanges a nearly expired token for a new one at the workspace's refresh endpoint, with one
 * exchange at a time across the process. Callers that find a refresh running queue an action.
 * After a success the action runs once the new token is in Token; after a rejection or error it is
 * discarded.
 */
using Cytenia.SDK.Utils;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Cytenia.SDK.Token
{
    internal static class TokenRefresher
    {
        /// <summary>
        /// 0 when idle and 1 while an exchange runs; it is claimed through Interlocked.Exchange, so
        /// two callers cannot both take it.
        /// </summary>
        internal static int IsRefreshing = 0;
        internal static string Token = "";
        internal static ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

        internal static async Task<RefreshedToken> RefreshToken(string workspaceUrl, string token)
        {
            RefreshedToken refreshedToken = new RefreshedToken() { AccessToken = token, IsRefreshed = false };

            try
            {
                // Exchange sets the flag and returns the old value. A caller that finds 1 leaves
                // the flag alone and gets its own token back with IsRefreshed false.
                if (Interlocked.Exchange(ref IsRefreshing, 1) == 1)
                {
                    return refreshedToken;
                }

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(workspaceUrl);
                    client.DefaultRequestHeaders.Add("Origin", workspaceUrl);
                    client.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");

                    // Sends the current token as a bearer header, with Origin set to the
                    // workspace, on a new client that is disposed when the using block ends.
                    HttpResponseMessage response = await client.GetAsync(Constants.RefreshEndpoint);

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var contentJson = await response.Content.ReadAsStringAsync();
                        refreshedToken = JsonSerializer.Deserialize<RefreshedToken>(contentJson);
                        refreshedToken.IsRefreshed = true;
                        Token = refreshedToken.AccessToken;

                        Dequeue();
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        refreshedToken = null;

                        Dequeue(true);
                    }

                    // Any status other than OK or Unauthorized leaves the queue untouched and
                    // returns the original token with IsRefreshed false.
                    Interlocked.Exchange(ref IsRefreshing, 0);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.SaveLog(ex.Message, EventLogEntryType.Error);
                Interlocked.Exchange(ref IsRefreshing, 0);
                refreshedToken = null;
                Dequeue(true);
            }

            return refreshedToken;
        }

        private static void Dequeue(bool clear = false)
        {
            while (Queue.TryDequeue(out Action job))
            {
                if (!clear)
                {
                    job.Invoke();
                }
            }
        }
    }

    internal class RefreshedToken
    {
        [JsonPropertyName("accessToken")]
        public string AccessToken { get; set; }
        public bool IsRefreshed { get; set; }
    }
}
