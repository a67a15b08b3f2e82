/*
 * Ties together the login window, the token stored in the registry and the account calls. The
 * constructor loads any stored token and, if it is still valid, starts a one-minute timer.
 * Authenticate shows the login window only when there is no valid token, then reloads the token.
 * Each tick refreshes the token through TokenRefresher once fewer than ten minutes remain, either
 * directly or, when another refresh is running, by queueing a job that adopts its result. Searches
 * and password reads go to one Accounts instance created with the client.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Cytenia.SDK.DTOs;
using Cytenia.SDK.Helpers;
using Cytenia.SDK.Models;
using Cytenia.SDK.Token;
using Cytenia.SDK.Utils;

namespace Cytenia.SDK
{
    /// <summary>
    /// Represents the client to communicate with Cytenia
    /// </summary>
    public class CyteniaClient
    {
        /// <summary>
        /// The last token loaded from the registry or returned by a refresh; null until one is
        /// found.
        /// </summary>
        Models.Token token;

        System.Timers.Timer refreshTimer;

        /// <summary>
        /// Creates a new instance of the client
        /// </summary>
        /// <param name="cyteniaWorkspaceUrl">The Url of the workspace</param>
        public CyteniaClient(string cyteniaWorkspaceUrl = Constants.DefaultWorkspaceUrl)
        {
            Workspace = cyteniaWorkspaceUrl;
            // Only the default URL gives way to a workspace saved by an earlier login; an
            // explicitly passed URL is kept.
            if (cyteniaWorkspaceUrl == Constants.DefaultWorkspaceUrl)
            {
                object url = RegistryHelper.GetRegistryKeyValue(Constants.RegWorkspaceKey);
                if (url != null)
                {
                    Workspace = (string)url;
                }
            }
            
            SetToken();
            accounts = new Accounts();
        }

        Accounts accounts;

        event EventHandler<TokenReceivedEventArgs> TokenReceived;

        /// <summary>
        /// Boolean to determine if the login form successfully logged in
        /// </summary>
        public bool IsAuthenticated => token != null && token.IsValid;

        /// <summary>
        /// The Url of the workspace
        /// </summary>
        public string Workspace { get; private set; }
       
        /// <summary>
        /// Runs on the finalizer thread. It stops and releases the refresh timer, then releases the
        /// HttpClient held by Accounts.
        /// </summary>
        ~CyteniaClient()
        {
            if (refreshTimer != null)
            {
                refreshTimer.Stop();
                refreshTimer.Dispose();
            }
            accounts.Dispose();
        }

        /// <summary>
        /// Opens the authentication form
        /// </summary>
        public void Authenticate()
        {
            if (!IsAuthenticated)
            {
                using (LoginForm loginForm = new LoginForm(Workspace))
                {
                    loginForm.ShowDialog();
                    // The login window stores the token in the registry on success, so reading it
                    // again here is what makes IsAuthenticated true. A dialog closed without
                    // signing in leaves whatever was stored before.
                    SetToken();
                }
            }
        }

        /// <summary>
        /// Serach account in Cytenia
        /// </summary>
        /// <param name="searchCriteria">The given criteria of the search</param>
        /// <returns>The results</returns>
        public async Task<SearchAccountsResponse> SearchAccounts(string searchCriteria)
        {
            return await accounts.SearchAccounts(searchCriteria);
        }

        /// <summary>
        /// Retrieve the password of a given account Id
        /// </summary>
        /// <param name="accountID">Account Id</param>
        /// <returns>The password of the account</returns>
        public async Task<GetPasswordResponse> GetAccountPassword(string accountID)
        {
            return await accounts.GetPassword(accountID);
        }

        private void SetTimer()
        {
            if (refreshTimer == null)
            {
                // The Interval assignment replaces the constructor value, so ticks come every
                // 60000 ms, one minute. The null check keeps a later valid token from adding a
                // second timer.
                refreshTimer = new System.Timers.Timer(1800000);
                refreshTimer.Elapsed += RefreshTimer_Elapsed;
                refreshTimer.Interval = 60000;
                refreshTimer.Start();
            }
        }

        private void SetToken()
        {
            string t = TokenHelper.GetToken();
            // An empty or missing stored token leaves the token field as it was.
            if (!string.IsNullOrEmpty(t))
            {
                token = new Models.Token(t);
                if (token.IsValid)
                {
                    SetTimer();
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread at each tick. Nothing awaits an async void handler, so it
        /// catches and logs every exception itself.
        /// </summary>
        private async void RefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (token != null && token.IsValid)
                {
                    // For a token expiring at 10:30, a tick at 10:21 sees 9 minutes left and
                    // refreshes; ticks at or before 10:20 do nothing.
                    if (token.RemainingExpirationTime.TotalMinutes < 10)
                    {
                        // A cheap read of the shared flag. RefreshToken repeats the check
                        // atomically, and a refresh that loses that race returns unrefreshed.
                        if (TokenRefresher.IsRefreshing == 0)
                        {
                            RefreshedToken refreshedToken = await TokenRefresher.RefreshToken(Workspace, token.Value);
                            if (refreshedToken != null)
                            {
                                // A non-null result that is not refreshed changes nothing, so the
                                // next tick tries again. This happens on another status code, or
                                // when the flag was taken meanwhile.
                                if (refreshedToken.IsRefreshed)
                                {
                                    token = new Models.Token(refreshedToken.AccessToken);
                                    TokenHelper.StoreToken(refreshedToken.AccessToken);

                                    OnTokenReceived(new TokenReceivedEventArgs(refreshedToken.AccessToken) { Source = "RefreshTimer_Elapsed" });
                                }
                            }
                            else
                            {
                                // A null result means the server answered Unauthorized or the
                                // request failed, so the timer is discarded. A later SetToken with
                                // a valid token creates a new one.
                                refreshTimer.Stop();
                                refreshTimer.Dispose();
                                refreshTimer = null;
                            }
                        }
                        else
                        {
                            // Another refresh is in flight, so this job waits in the shared queue.
                            // It runs only if that refresh succeeds, a failure discards it, and
                            // each tick during the refresh adds another job.
                            TokenRefresher.Queue.Enqueue(() =>
                            {
                                token = new Models.Token(TokenRefresher.Token);
                                OnTokenReceived(new TokenReceivedEventArgs(TokenRefresher.Token) { Source = "RefreshTimer_Elapsed" });
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.SaveLog(ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }

        }

        private void OnTokenReceived(TokenReceivedEventArgs e)
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot leave a null to invoke.
            EventHandler<TokenReceivedEventArgs> handler = TokenReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
