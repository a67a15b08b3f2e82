/*
 * Checks the rules that the jobs rest on. It covers the client's reason phrases for a missing,
 * expired or wrong-origin token and for absent or empty passwords, Token's expiry arithmetic,
 * ChangeSet's password decoding, Security's entropy and TokenRefresher's one-at-a-time refresh. A
 * signed-in state comes from Session.Store. Any other expiry comes from Session.Jwt, whose
 * unsigned tokens the client can read but the service refuses.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Cytenia.SDK.Helpers;
using Cytenia.SDK.Models;
using Cytenia.SDK.Token;
using Xunit;

namespace Cytenia.SDK.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public async Task AccountCalls_ReportMissingExpiredAndRefusedTokens()
        {
            Session.Reset();
            var client = new CyteniaClient();
            Assert.Equal("Missing token.", (await client.SearchAccounts("a")).ReasonPhrase);

            // As in Session.Store, the entropy is set up before a token is stored.
            Security.InitializeEntropy();
            TokenHelper.StoreToken(Session.Jwt(-1));
            Assert.Equal("Token is not longer valid.", (await client.SearchAccounts("a")).ReasonPhrase);

            // The Origin comes from the stored workspace, which isn't the token's.
            await Session.Store("https://globex.cytenia.com");
            // The service answers 403 when the Origin is not the token's workspace site, and each
            // call reports it with this phrase.
            Assert.Equal("Forbidden access.", (await client.SearchAccounts("a")).ReasonPhrase);
            Assert.Equal("Forbidden access.", (await client.GetAccountPassword("a1")).ReasonPhrase);
        }

        [Fact]
        public async Task GetAccountPassword_ReportsMissingAndEmptyPasswords()
        {
            await Session.Store();
            var client = new CyteniaClient();

            // Account a3 yields no change set at all. Account a4 yields one whose password is
            // empty.
            Assert.Equal("Password not found.", (await client.GetAccountPassword("a3")).ReasonPhrase);
            Assert.Equal("Empty password.", (await client.GetAccountPassword("a4")).ReasonPhrase);
        }

        [Fact]
        public void Token_IsValidUntilItsExpiry()
        {
            var token = new Models.Token(Session.Jwt(30));
            Assert.True(token.IsValid);
            // Time passes between creating the token and reading it, so just under 30 minutes is
            // accepted.
            Assert.InRange(token.RemainingExpirationTime.TotalMinutes, 29, 30);

            var expired = new Models.Token(Session.Jwt(-1));
            Assert.False(expired.IsValid);
            Assert.True(expired.RemainingExpirationTime < TimeSpan.Zero);
        }

        [Fact]
        public void ChangeSet_ReadsThePasswordOfAPasswordBundleOnly()
        {
            string cipherText = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"password\": \"s3cret\"}"));

            // A capitalised bundle name still counts, so the bundle check ignores case.
            var password = new ChangeSet { Bundle = "Password", ChangesJwe = new ChangesJwe { CipherText = cipherText } };
            Assert.True(password.HasPassword);
            Assert.Equal("s3cret", password.Password);

            // The same ciphertext under another bundle yields no password.
            var note = new ChangeSet { Bundle = "note", ChangesJwe = new ChangesJwe { CipherText = cipherText } };
            Assert.False(note.HasPassword);
            Assert.Null(note.Password);

            Assert.False(new ChangeSet { Bundle = "password", ChangesJwe = new ChangesJwe { CipherText = "" } }.HasPassword);
        }

        [Fact]
        public void Security_UnprotectsWithTheStoredEntropyOnly()
        {
            Session.Reset();
            Security.InitializeEntropy();
            byte[] data = Encoding.UTF8.GetBytes("token");
            byte[] cipher = Security.Protect(data);

            // A new run has only the stored, RSA-encrypted entropy.
            typeof(Security).GetField("_entropy", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            // Unprotect recovers the entropy from its stored copy.
            Assert.Equal(data, Security.Unprotect(cipher));
            // Plain DPAPI without that entropy refuses the data, which proves Protect used it.
            Assert.Throws<CryptographicException>(() => ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser));
        }

        [Fact]
        public async Task TokenRefresher_RefreshesOnceAtATime_AndGivesNullForARefusedToken()
        {
            string token = await Session.Store();

            // Left unawaited, so the second call starts while the first refresh is still running.
            Task<RefreshedToken> first = TokenRefresher.RefreshToken(Session.Acme, token);
            RefreshedToken second = await TokenRefresher.RefreshToken(Session.Acme, token);

            // The overlapping call does not refresh; it hands back the token it was given.
            Assert.False(second.IsRefreshed);
            Assert.Equal(token, second.AccessToken);
            Assert.True((await first).IsRefreshed);
            // Jwt(30) is unsigned, so the service refuses it and RefreshToken gives null.
            Assert.Null(await TokenRefresher.RefreshToken(Session.Acme, Session.Jwt(30)));
        }
    }
}
