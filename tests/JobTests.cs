/*
 * Exercises each job of CyteniaClient end to end against the service at *.cytenia.com: picking the
 * workspace, signing in through the window, searching accounts, reading a password, refreshing the
 * token in the background and logging a failure. Most tests first put HKCU\SOFTWARE\Cytenia into a
 * known state with Session.Reset or Session.Store. The sign-in test instead hands the window its
 * workspace and credentials through the SIGNIN_ environment variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cytenia.SDK.DTOs;
using Cytenia.SDK.Helpers;
using Xunit;

namespace Cytenia.SDK.Tests
{
    /// <summary>
    /// One test a job, through CyteniaClient as a caller uses it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void CreateClient_KeepsExplicitUrl_SwapsDefaultForStoredWorkspace()
        {
            Session.Reset();
            RegistryHelper.SaveRegistryKeyValue(Constants.RegWorkspaceKey, Session.Acme);

            Assert.Equal("https://globex.cytenia.com", new CyteniaClient("https://globex.cytenia.com").Workspace);
            // With no URL given, the workspace saved just above replaces the default.
            Assert.Equal(Session.Acme, new CyteniaClient().Workspace);
        }

        [Fact]
        public void Authenticate_SignsInThroughTheWindow_AndStoresTokenEncrypted()
        {
            Session.Reset();
            // The WebView2 control reads these three to look acme up and then sign ana in at its
            // site.
            Environment.SetEnvironmentVariable("SIGNIN_WORKSPACE", "acme");
            Environment.SetEnvironmentVariable("SIGNIN_EMAIL", "ana@acme.test");
            Environment.SetEnvironmentVariable("SIGNIN_PASSWORD", "ana-secret");
            var client = new CyteniaClient();

            // Authenticate shows a WinForms window, which needs an STA thread. A background thread
            // keeps a hung window from holding the test process open.
            var window = new Thread(client.Authenticate) { IsBackground = true };
            window.SetApartmentState(ApartmentState.STA);
            window.Start();

            // Join gives false after 60 seconds, so a window that never closes fails the test
            // instead of hanging it.
            Assert.True(window.Join(TimeSpan.FromSeconds(60)), "the sign-in window did not close");
            Assert.True(client.IsAuthenticated);
            Assert.Equal(Session.Acme, RegistryHelper.GetRegistryKeyValue(Constants.RegWorkspaceKey));
            byte[] stored = (byte[])RegistryHelper.GetRegistryKeyValue(Constants.RegTokenKey);
            // The stored bytes must not hold the token as plain UTF-8, which shows it was
            // encrypted before saving.
            Assert.DoesNotContain(TokenHelper.GetToken(), Encoding.UTF8.GetString(stored));
            // A fresh client reads the token back from the registry, so the sign-in outlasts the
            // client that made it.
            Assert.True(new CyteniaClient().IsAuthenticated);
        }

        [Fact]
        public async Task SearchAccounts_SendsTheCriteriaEscaped()
        {
            await Session.Store();

            // Unescaped, the & would end the search text and every account would match.
            SearchAccountsResponse response = await new CyteniaClient().SearchAccounts("& co");

            Assert.True(response.IsSuccess);
            // The search text has to reach the service whole, so only a2 matches in name, username
            // or provider.
            Assert.Equal(new[] { "a2" }, response.Accounts.Select(a => a.Id));
        }

        [Fact]
        public async Task GetAccountPassword_ReturnsThePassword()
        {
            await Session.Store();

            GetPasswordResponse response = await new CyteniaClient().GetAccountPassword("a1");

            Assert.True(response.IsSuccess);
            // The service sends the password as Base64 JSON ciphertext, and the client decodes it
            // to plain text.
            Assert.Equal("m41l-pass", response.Password);
        }

        /// <summary>
        /// The service's tokens last under ten minutes here (TokenMinutes), so the first tick refreshes.
        /// </summary>
        [Fact]
        public async Task RefreshTimer_StoresANewTokenInTheLastTenMinutes()
        {
            string token = await Session.Store();
            // Only creating the client starts its refresh timer; the instance itself is not
            // needed.
            new CyteniaClient();

            // Polls once a second and stops as soon as the stored token changes, giving up after
            // 75 seconds.
            for (int second = 0; second < 75 && TokenHelper.GetToken() == token; second++)
            {
                await Task.Delay(1000);
            }

            Assert.NotEqual(token, TokenHelper.GetToken());
            Assert.True(new Models.Token(TokenHelper.GetToken()).IsValid);
        }

        [Fact]
        public void Logger_WritesWhereMonoEventLogTypeSays()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            try
            {
                // Three bytes are not protected data, so Unprotect fails, gives null and writes
                // one log entry.
                Assert.Null(Security.Unprotect(new byte[] { 1, 2, 3 }));
            }
            finally
            {
                // Cleared in finally so that later tests log as usual even when the assertion
                // throws.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }

            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Application")));
        }
    }
}
