// Stand-in for Microsoft's WebView2 browser control, whose Edge runtime no machine here has. It
// renders nothing: it plays the sign-in page against the real server, typing what the environment
// gives (SIGNIN_WORKSPACE, SIGNIN_EMAIL, SIGNIN_PASSWORD), and raises the events a browser would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// The browser control. It opens Source once it is initialized and its handle exists.
    /// </summary>
    public class WebView2 : Control
    {
        public Uri Source { get; set; }

        public double ZoomFactor { get; set; }

        /// <summary>
        /// Null until EnsureCoreWebView2Async has run.
        /// </summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                Open();
            }
            return Task.CompletedTask;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Open();
        }

        /// <summary>
        /// Posted to the UI thread, so the caller attaches its handlers before the first event.
        /// </summary>
        private void Open()
        {
            if (CoreWebView2 != null && IsHandleCreated && Source != null)
            {
                BeginInvoke(new Action(async () => await CoreWebView2.Navigate(Source.AbsoluteUri)));
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    public class CoreWebView2CookieManager
    {
        internal readonly CookieContainer Cookies = new CookieContainer();

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            return Task.FromResult(Cookies.GetCookies(new Uri(uri)).Cast<Cookie>()
                .Select(c => new CoreWebView2Cookie { Name = c.Name, Value = c.Value }).ToList());
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public class CoreWebView2WebResourceResponseView
    {
        public int StatusCode { get; internal set; }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponseView Response { get; internal set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The browser core: one HttpClient and one cookie jar for every request of the page.
    /// </summary>
    public class CoreWebView2
    {
        private readonly HttpClient http;

        internal CoreWebView2()
        {
            http = new HttpClient(new HttpClientHandler { CookieContainer = CookieManager.Cookies });
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();

        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
#pragma warning disable CS0067 // No page here has frames.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;

        /// <summary>
        /// Loads a page and does what its user would: on the app site, look the workspace up and
        /// go on at the site that the answer names; on a workspace site, sign in.
        /// </summary>
        internal async Task Navigate(string uri)
        {
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());
            if (await Send(HttpMethod.Get, uri, null) == null)
            {
                return;
            }

            string site = new Uri(uri).GetLeftPart(UriPartial.Authority);
            string workspace = Environment.GetEnvironmentVariable("SIGNIN_WORKSPACE");
            string email = Environment.GetEnvironmentVariable("SIGNIN_EMAIL");
            string password = Environment.GetEnvironmentVariable("SIGNIN_PASSWORD");
            if (site == "https://app.cytenia.com" && workspace != null)
            {
                HttpResponseMessage lookup = await Send(HttpMethod.Get, "https://api.cytenia.com/v1/workspaces/name/" + workspace, null);
                if (lookup != null && lookup.IsSuccessStatusCode)
                {
                    JsonDocument answer = JsonDocument.Parse(await lookup.Content.ReadAsStringAsync());
                    await Navigate(answer.RootElement.GetProperty("url").GetString());
                }
            }
            else if (site != "https://app.cytenia.com" && email != null && password != null)
            {
                string form = JsonSerializer.Serialize(new { email, password });
                await Send(HttpMethod.Post, site + "/auth/session", new StringContent(form, Encoding.UTF8, "application/json"));
            }
        }

        /// <summary>
        /// Returns null when the request failed; a refused certificate is reported by its event.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpMethod method, string uri, HttpContent content)
        {
            try
            {
                HttpResponseMessage response = await http.SendAsync(new HttpRequestMessage(method, uri) { Content = content });
                WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs
                {
                    Request = new CoreWebView2WebResourceRequest { Uri = uri, Method = method.Method },
                    Response = new CoreWebView2WebResourceResponseView { StatusCode = (int)response.StatusCode }
                });
                return response;
            }
            catch (HttpRequestException ex)
            {
                // The TLS handshake's refusal stands somewhere among the inner exceptions.
                for (Exception inner = ex; inner != null; inner = inner.InnerException)
                {
                    if (inner is AuthenticationException)
                    {
                        ServerCertificateErrorDetected?.Invoke(this, new CoreWebView2ServerCertificateErrorDetectedEventArgs());
                        break;
                    }
                }
                return null;
            }
        }
    }
}
