/*
 * Hosts the workspace sign-in page in an embedded WebView2 window and captures the resulting
 * access token. The constructor validates the URL, decides whether the workspace must be saved,
 * builds the control and starts the browser asynchronously. On the default site, a successful
 * workspace lookup switches the form to that workspace's URL. After that, a successful session or
 * refresh response makes the handler read the token cookie, store it encrypted, save the workspace
 * when needed and close the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Cytenia.SDK.Helpers;
using Cytenia.SDK.Properties;
using Cytenia.SDK.Utils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cytenia.SDK
{
    /// <summary>
    /// Represents the CyteniaClient authentication form
    /// </summary>
    internal class LoginForm : Form
    {
        private WebView2 webView;
        private IContainer components;
        private string baseUrl;
        /// <summary>
        /// Set when the registry holds no workspace or a different one, so the URL in use is
        /// written once a token is captured.
        /// </summary>
        private readonly bool saveWorkspace;
        private bool clearCache;

        /// <summary>
        /// Create a new Cytenia login form
        /// </summary>
        /// <param name="baseUrl">The Url of the workspace</param>
        /// <param name="clearCache">Indicates if the client will remember access after authenticated</param>
        public LoginForm(string baseUrl, bool clearCache = false)
        {
            try
            {
                // On a rejected URL the form is left unbuilt and the error box from the catch
                // below appears. Hooking Load to Close then makes a following ShowDialog end as
                // soon as the window loads.
                if (!isValidSiteURL(baseUrl))
                {
                    this.Load += new System.EventHandler(this.LoginForm_Load);
                    throw new CyteniaException("Invalid Site URL");
                }

                this.baseUrl = baseUrl;
                this.clearCache = clearCache;

                object url = RegistryHelper.GetRegistryKeyValue(Constants.RegWorkspaceKey);
                if (url == null)
                {
                    this.saveWorkspace = true;
                }
                else if (baseUrl == Constants.DefaultWorkspaceUrl)
                {
                    this.baseUrl = (string)url;
                }
                else if ((string)url != baseUrl)
                {
                    this.saveWorkspace = true;
                }

                // InitializeComponent creates webView, which InitializeAsync needs, so these two
                // must run in this order.
                InitializeComponent();
                InitializeAsync();
                
                // Runs while the browser is still starting, so the entropy exists before the
                // response handler can store a token.
                Security.InitializeEntropy();
                CenterToScreen();
            }
            catch (CyteniaException ex)
            {
                MessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error ocurred when loading the login form.","Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Instance.SaveLog(ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private bool isValidSiteURL(string siteURL)
        {
            // Accepts only absolute HTTPS URLs whose host is a single run of letters followed by
            // the cytenia.com domain. For example, team.cytenia.com passes, while an http URL,
            // team-1.cytenia.com or a.b.cytenia.com fails.
            return Uri.TryCreate(siteURL, UriKind.Absolute, out Uri uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && Regex.IsMatch(uri.Host, @"^[a-zA-Z]+\.cytenia\.com$");
        }

        private void InitializeComponent()
        {
            this.webView = new WebView2();

            this.SuspendLayout();

            this.components = new System.ComponentModel.Container();
            Text = "Authentication";

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1280, 720);
            Icon = Resources.favicon;
            MaximizeBox = false;

            this.Resize += LoginForm_Resize;
            this.Shown += LoginForm_Shown;

            this.webView.AccessibleName = "webView";
            this.webView.Dock = DockStyle.Fill;
            this.webView.Location = new Point(0, 0);
            this.webView.Name = "webView";
            this.webView.Source = new Uri(baseUrl, UriKind.Absolute);
            this.webView.TabIndex = 3;
            this.webView.Size = this.ClientSize;
            this.webView.ZoomFactor = 1D;

            this.Controls.Add(this.webView);
            this.ResumeLayout(false);
        }

        private void LoginForm_Shown(object sender, EventArgs e)
        {
            CenterToScreen();
        }

        private async void InitializeAsync()
        {
            // An async void method throws past the constructor's catch, so a browser that fails
            // to start (no runtime, for example) is reported here.
            try
            {
                await webView.EnsureCoreWebView2Async();
                webView.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                webView.CoreWebView2.Settings.IsWebMessageEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                // CoreWebView2 exists only after the await, which is why the handlers are attached
                // here and not in InitializeComponent.
                webView.CoreWebView2.WebResourceResponseReceived += CoreWebView2_WebResourceResponseReceived;
                webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
                webView.CoreWebView2.FrameNavigationStarting += CoreWebView2_FrameNavigationStarting;
                webView.CoreWebView2.ServerCertificateErrorDetected += CoreWebView2_ServerCertificateErrorDetected;
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error ocurred when loading the login form.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Instance.SaveLog(ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        private void LoginForm_Resize(object sender, EventArgs e)
        {
            this.webView.Size = this.ClientSize;
        }

        private void LoginForm_Load(object sender, EventArgs e)
        {        
            Close();
        }

        private async void CoreWebView2_WebResourceResponseReceived(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            // While the default site is shown, only workspace lookups matter. A successful GET to
            // the API's workspaces/name/ path sets baseUrl from the rest of that path, so a lookup
            // of team gives the team.cytenia.com workspace, and every later response takes the
            // other branch.
            if (baseUrl == Constants.DefaultWorkspaceUrl)
            {
                string workspaceEndPoint = Constants.CyteniaAPIUrl + Constants.WorkspacesEndpoint;
                if (e.Request.Uri.StartsWith(workspaceEndPoint) &&
                    e.Request.Method == HttpMethod.Get.ToString() &&
                    e.Response.StatusCode == 200)
                {
                    string workspace = e.Request.Uri.Replace(workspaceEndPoint, "");
                    baseUrl = $"https://{workspace}.cytenia.com";                    
                }
            }
            else if (e.Request.Uri.StartsWith(baseUrl + Constants.TokenRequestEndpoint) ||
                e.Request.Uri.StartsWith(baseUrl + Constants.RefreshEndpoint))
            {
                if (e.Response.StatusCode == 200)
                {
                    try
                    {
                        var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(e.Request.Uri);
                        // SingleOrDefault throws if more than one cookie has the token name, and
                        // the catch reports that as a failed retrieval.
                        var cookie = cookies.SingleOrDefault(c => c.Name == Constants.CookieTokenName);

                        if (cookie != null)
                        {
                            TokenHelper.StoreToken(cookie.Value);
                            // baseUrl may have been found by the workspace lookup, so the saved
                            // workspace is the one actually signed into.
                            if (saveWorkspace)
                            {
                                RegistryHelper.SaveRegistryKeyValue(Constants.RegWorkspaceKey, baseUrl);
                            }
                            // Closing ends ShowDialog in the caller, which then reads the token
                            // just stored.
                            Close();
                        }
                        else
                        {
                            MessageBox.Show("Failed to retrieve token", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to retrieve token", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Logger.Instance.SaveLog(ex.Message, System.Diagnostics.EventLogEntryType.Error);
                    }
                }
            }
        }

        private void CoreWebView2_FrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {

        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {

        }

        private void CoreWebView2_ServerCertificateErrorDetected(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            // Any certificate error ends the sign-in by closing the window, and no token is
            // captured on that page.
            MessageBox.Show("Certificate is not valid", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }
}
