using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Cytenia.SDK.Helpers;
using Microsoft.Win32;
using Xunit;

// The tests share HKCU\SOFTWARE\Cytenia, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cytenia.SDK.Tests
{
    /// <summary>
    /// Sets the stored state up as the sign-in window leaves it, against the stand-in service.
    /// </summary>
    internal static class Session
    {
        internal const string Acme = "https://acme.cytenia.com";

        internal static void Reset()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Constants.RegSubKey, false);
        }

        /// <summary>
        /// Signs ana in at acme's site and stores her token and workspace; returns the token.
        /// </summary>
        internal static async Task<string> Store(string workspace = Acme)
        {
            Reset();
            var cookies = new CookieContainer();
            using (var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }))
            {
                string login = JsonSerializer.Serialize(new { email = "ana@acme.test", password = "ana-secret" });
                HttpResponseMessage response = await http.PostAsync(Acme + Constants.TokenRequestEndpoint, new StringContent(login, Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
            }
            string token = cookies.GetCookies(new Uri(Acme))[Constants.CookieTokenName].Value;
            Security.InitializeEntropy();
            TokenHelper.StoreToken(token);
            RegistryHelper.SaveRegistryKeyValue(Constants.RegWorkspaceKey, workspace);
            return token;
        }

        /// <summary>
        /// An unsigned token that expires after the given minutes (before now when negative).
        /// </summary>
        internal static string Jwt(double minutes)
        {
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                notBefore: DateTime.UtcNow.AddHours(-2), expires: DateTime.UtcNow.AddMinutes(minutes)));
        }
    }
}
