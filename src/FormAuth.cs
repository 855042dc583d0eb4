/*
 * Runs a sign-in window for a SAML login and hands the result back to the caller through a named
 * memory-mapped file. FormAuth_Load registers a certificate callback, fetches the start page and
 * loads it into webBrowserAuth. The Navigating handler then waits for the finish page, scrapes the
 * SAMLResponse and RelayState form fields, writes them out and ends the process. If certificate
 * errors were recorded, a generated warning page in webBrowserInvalidCert is shown first, and its
 * continue link either brings the login browser forward or finishes. A one-second countdown forces
 * a timeout exit, and every exit path calls WriteResult before Environment.Exit.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Net.Security;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.IO.MemoryMappedFiles;
using Microsoft.Win32;
using SamlAuthWB.Properties;
using System.Collections.Generic;
using System.Threading;
using Timer = System.Windows.Forms.Timer;

namespace SamlAuthWB
{
    public partial class FormAuth : Form
    {
        /// <summary>
        /// Marker address that the warning page's continue button navigates to; it is matched by
        /// substring in webBrowserInvalidCert_Navigating.
        /// </summary>
        const string SamlAuthContinueUrl = "www.saml-auth-using-webbrowser.example/continue";
        /// <summary>
        /// When this path appears in a navigation URL, the identity provider is posting back, and
        /// that triggers scraping of the current document.
        /// </summary>
        const string SamlAuthFinishPage = "/remote/saml/login";
        /// <summary>
        /// Marked volatile because the KillWarningDialog thread reads it while ShowForm writes it
        /// on the UI thread; the thread's loop ends once it becomes true.
        /// </summary>
        private volatile bool AuthWindowVisible = false;
        /// <summary>
        /// Created on the first navigation that has a host; because the field then stays non-null,
        /// it is started at most once.
        /// </summary>
        private Thread KillWarningDialogThread = null;
        /// <summary>
        /// Holds the encoded "SAMLResponse=...&amp;RelayState=..." body. When non-empty,
        /// authentication succeeded, and the close and timeout paths write an empty string instead
        /// of page text.
        /// </summary>
        private string SAMLResponse = string.Empty;
        private string Title = string.Empty;
        private Timer CountdownTimer = null;
        private Timer InvalidCertTimer = null;
        /// <summary>
        /// Set by the certificate callback only when Program.TrustServerCert is false; a non-empty
        /// SslPolicyErrors is the flag that routes the flow through the warning page.
        /// </summary>
        private string CertificateString = string.Empty;
        private string SslPolicyErrors = string.Empty;
        /// <summary>
        /// Cookie cache names already deleted once. It stops a host's cookies being deleted again
        /// on each navigation, and it lists the names to purge after success.
        /// </summary>
        private HashSet<string> DeletedCookieNames = new HashSet<string>();

        /// <summary>
        /// Writes a per-user FEATURE_BROWSER_EMULATION value named after this executable, so the
        /// WebBrowser control renders in the matching engine mode. For example, major version 11
        /// with IgnoreIDocDirective true writes 11001, and any version other than 8, 9 or 10 takes
        /// the version 11 values.
        /// </summary>
        private void CreateWebBrowserKeyEmulation(int majorVersion, bool IgnoreIDocDirective = true)
        {
            int emulationMode = 0;
            string key = @"\SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION";

            switch (majorVersion)
            {
                case 8:
                    emulationMode = IgnoreIDocDirective ? 8888 : 8000;
                    break;

                case 9:
                    emulationMode = IgnoreIDocDirective ? 9999 : 9000;
                    break;

                case 10:
                    emulationMode = IgnoreIDocDirective ? 10001 : 10000;
                    break;

                case 11:
                default:
                    emulationMode = IgnoreIDocDirective ? 11001 : 11000;
                    break;
            }

            var process = Process.GetCurrentProcess();
            string exeName = process.ProcessName + ".exe";
            // Registry.SetValue expects a full path that begins with the hive name, so the name of
            // the CurrentUser key is prepended to a key path that starts with a backslash.
            Registry.SetValue(Registry.CurrentUser.ToString() + key, exeName, emulationMode);
        }

        public FormAuth(string[] args)
        {
            InitializeComponent();
            // Runs after InitializeComponent because the version is read from the created control.
            CreateWebBrowserKeyEmulation(webBrowserAuth.Version.Major);
            Log.Write("WebBrowserMajorVersion={0}", webBrowserAuth.Version.Major);

            StartPosition = FormStartPosition.Manual;
            Resize += FormAuth_Resize;
            FormClosing += FormAuth_FormClosing;
            ShowInTaskbar = false;
            // The form starts off-screen at Left -8192 and out of the taskbar, with the warning
            // browser in front, so nothing shows until a document completes.
            ShowForm(false);
            ShowWebBrowserAuth(false);

            webBrowserAuth.DocumentCompleted += this.webBrowserAuth_DocumentCompleted;
            webBrowserAuth.Navigating += this.webBrowserAuth_Navigating;
            webBrowserAuth.DocumentTitleChanged += this.webBrowserAuth_DocumentTitleChanged;
            webBrowserInvalidCert.Navigating += this.webBrowserInvalidCert_Navigating;

            CountdownTimer = new Timer();
            CountdownTimer.Interval = 1000;
            CountdownTimer.Tick += CountdownTimer_Tick;
            // The countdown starts at once, so the Program.Timeout budget also covers the
            // start-page fetch in FormAuth_Load.
            CountdownTimer.Start();

            InvalidCertTimer = new Timer();
            InvalidCertTimer.Interval = 500;
            // Not started here; DocumentCompleted starts it when a certificate warning is pending,
            // which gives the warning page 500 ms before the form appears.
            InvalidCertTimer.Tick += InvalidCertTimer_Tick;
        }

        private void FormAuth_Resize(object sender, EventArgs e)
        {
            // Keeps whichever browser is in front sized to the client area; a Left of 0 on
            // webBrowserAuth means it is the one shown.
            ShowWebBrowserAuth(webBrowserAuth.Left == 0);
        }

        /// <summary>
        /// Returns the page's visible text with each line trimmed and blank lines dropped; for
        /// example "  Error\r\n\r\n Retry " becomes "Error", a newline, then "Retry". Any
        /// exception, such as a missing document or body, yields an empty string.
        /// </summary>
        private string GetWebBrowserAuthText()
        {
            string result = string.Empty;
            try
            {
                result = webBrowserAuth.Document.Body.InnerText;
                result = string.Join(Environment.NewLine,
                    result.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(line => line.Trim())
                         .Where(line => !string.IsNullOrWhiteSpace(line))
                );
            }
            catch (Exception)
            {

            }
            return result;
        }

        private void FormAuth_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing always counts as a cancel, even after a response was captured; in that case
            // an empty string is written, otherwise the page text is sent so the caller sees what
            // the page said.
            WriteResult(SAMLResponse.Length > 0 ? "" : GetWebBrowserAuthText());
            Log.Write("Program.SAML_AUTH_GET_RESPONSE_CANCELLED");
            Environment.Exit(Program.SAML_AUTH_GET_RESPONSE_CANCELLED);
        }

        private void webBrowserAuth_DocumentTitleChanged(object sender, EventArgs e)
        {
            Log.Write("document title changed to -> '{0}'", webBrowserAuth.DocumentTitle);
            UpdateWindowText();
        }

        /// <summary>
        /// Builds "&lt;page title&gt; &lt;description&gt; (N seconds)". For example, title "Sign
        /// in", description "VPN" and Timeout 1 give "Sign in VPN (1 second)". The plural "s" is
        /// added only when Timeout is greater than 1.
        /// </summary>
        private void UpdateWindowText()
        {
            string title = webBrowserAuth.DocumentTitle;
            if (title.Length > 0)
            {
                title += " ";
            }

            if (Program.Description.Length > 0)
            {
                title += Program.Description + " ";
            }

            string additionalText = Program.Timeout > 1 ? "s" : "";
            title += "(" + Convert.ToString(Program.Timeout) + " second" + additionalText + ")";
            this.Text = title;
        }

        /// <summary>
        /// Replaces "\r\n" before "\n" so a Windows line ending becomes one &lt;br&gt;, not two.
        /// </summary>
        private string TextLineBreak2HtmlLineBreak(string text)
        {
            text = text.Replace("\r\n", "<br>");
            text = text.Replace("\n", "<br>");
            return text;
        }

        /// <summary>
        /// Fills the InvalidCertHtml template: {0} is the system warning icon as base64 PNG for a
        /// data URI, {1} the HTML-encoded host, {2} the continue marker, {3} the policy errors and
        /// {4} the HTML-encoded certificate text. string.Replace is used instead of string.Format
        /// because the template's CSS braces would break Format.
        /// </summary>
        private void PrepareWebBrowserInvalidCert(string host)
        {
            Image image = SystemIcons.Warning.ToBitmap();
            byte[] iconBytes;
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                iconBytes = ms.ToArray();
            }
            string iconBase64 = Convert.ToBase64String(iconBytes);
            string html = Settings.Default.InvalidCertHtml;
            html = html.Replace("{0}", iconBase64);
            html = html.Replace("{1}", WebUtility.HtmlEncode(host));
            html = html.Replace("{2}", SamlAuthContinueUrl);
            html = html.Replace("{3}", TextLineBreak2HtmlLineBreak(SslPolicyErrors));
            html = html.Replace("{4}", TextLineBreak2HtmlLineBreak(WebUtility.HtmlEncode(CertificateString)));
            webBrowserInvalidCert.DocumentText = html;
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            // The exit check tests equality, so a timeout argument of 0 or below is decremented
            // past zero and never triggers this exit.
            Program.Timeout--;
            UpdateWindowText();
            if (Program.Timeout == 0)
            {
                // If a response is waiting behind the warning page, an empty string is written;
                // otherwise the page text is written, then the process exits with the timeout
                // code.
                WriteResult(SAMLResponse.Length > 0 ? "" : GetWebBrowserAuthText());
                Log.Write("Program.SAML_AUTH_GET_RESPONSE_TIMEOUT");
                Environment.Exit(Program.SAML_AUTH_GET_RESPONSE_TIMEOUT);
            }
        }

        private void InvalidCertTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: the timer stops itself, then shows the form with the warning browser in
            // front.
            InvalidCertTimer.Stop();
            ShowForm(true);
            ShowWebBrowserAuth(false);
        }

        /// <summary>
        /// Brings one browser forward by placing it at the origin, sized to the client area, and
        /// moves the other to twice the client width so both stay loaded. For example, a client
        /// width of 1024 moves the hidden one to Left 2048.
        /// </summary>
        private void ShowWebBrowserAuth(bool show)
        {
            if (show)
            {
                webBrowserAuth.Left = 0;
                webBrowserAuth.Top = 0;
                webBrowserAuth.ClientSize = this.ClientSize;
                webBrowserInvalidCert.Left = ClientSize.Width * 2;
            }
            else
            {
                webBrowserInvalidCert.Left = 0;
                webBrowserInvalidCert.Top = 0;
                webBrowserInvalidCert.ClientSize = this.ClientSize;
                webBrowserAuth.Left = ClientSize.Width * 2;
            }
        }

        private void webBrowserInvalidCert_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string url = e.Url.ToString();
            Log.Write("WebBrowserInvalidCert Navigating->{0} SAMLResponse Length: {1}", url, SAMLResponse.Length);
            // The check is IndexOf > 0 because the scheme comes before the marker in the
            // navigation URL.
            if (url.IndexOf(SamlAuthContinueUrl) > 0)
            {
                // A response was already captured while the warning was pending, so continuing
                // completes the run with the success code.
                if (SAMLResponse.Length > 0)
                {
                    Log.Write("Finish auth");
                    WriteResult(SAMLResponse);
                    Log.Write("Program.SAML_AUTH_GET_RESPONSE_SUCCEED");
                    Environment.Exit(Program.SAML_AUTH_GET_RESPONSE_SUCCEED);
                }
                else
                {
                    // Clearing the error state makes later DocumentCompleted and Navigating calls
                    // take the no-warning branch, so the login browser stays in front.
                    CertificateString = SslPolicyErrors = string.Empty;
                    Log.Write("Show auth window");
                    ShowWebBrowserAuth(true);
                }
            }
        }

        private string GenerateCookieName(Uri url)
        {
            // Name format in the URL cache: Cookie:UserName@Address/
            string result = string.Empty;
            if (url != null)
            {
                var Address = url.Host;
                if (Address != null && Address.Length > 0)
                {
                    var UserName = Environment.UserName;
                    result = "Cookie:" + UserName + "@" + Address + "/";
                }
            }
            return result;
        }

        private void Document_ContextMenuShowing(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
        }

        private void webBrowserAuth_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Hooked again on every completed document, because each navigation produces a new
            // Document object.
            webBrowserAuth.Document.ContextMenuShowing += Document_ContextMenuShowing;

            Log.Write("DocumentCompleted->{0}", e.Url.ToString());
            // With certificate errors pending, the warning page is built for the host of
            // Program.Url, and the form is shown after the InvalidCertTimer delay.
            if (SslPolicyErrors.Length > 0)
            {
                Log.Write("Ready to show auth window");
                Uri url = new Uri(Program.Url);
                PrepareWebBrowserInvalidCert(url.Host);
                InvalidCertTimer.Start();
            }
            else
            {
                ShowForm(true);
                ShowWebBrowserAuth(true);
            }
        }

        /// <summary>
        /// Runs on a background thread and polls about every millisecond until ShowForm(true) sets
        /// AuthWindowVisible. It enumerates top-level windows of the standard dialog class, and for
        /// each one owned by this process it sends BM_CLICK to its OK button, dismissing dialogs
        /// raised while the window is still hidden.
        /// </summary>
        private void KillWarningDialog()
        {
            int pid = Process.GetCurrentProcess().Id;
            while (!AuthWindowVisible)
            {
                var windowHandle = Windows.Api.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "#32770" /*dialog */, null);
                while (windowHandle != IntPtr.Zero)
                {
                    int processId = 0;
                    Windows.Api.GetWindowThreadProcessId(windowHandle, out processId);
                    if (processId > 0 && processId == pid)
                    {
                        IntPtr button = Windows.Api.GetDlgItem(windowHandle, (int)Windows.Api.DialogBoxCommand.IDOK);
                        Windows.Api.SendMessage(button, (uint)Windows.Api.WindowMessage.BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                    }

                    // Passing the previous handle as the child-after argument continues the
                    // enumeration from that window.
                    windowHandle = Windows.Api.FindWindowEx(IntPtr.Zero, windowHandle, "#32770", null);
                }

                Thread.Sleep(1);
            }
        }

        private void webBrowserAuth_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string requestUrl = e.Url.ToString();
            // Skips navigations with no host, such as the about:blank load produced by setting
            // DocumentText.
            if (e.Url.Host.Length == 0)
            {
                return;
            }

            if (KillWarningDialogThread == null)
            {
                KillWarningDialogThread = new Thread(this.KillWarningDialog);
                KillWarningDialogThread.Start();
            }

            string cookieName = GenerateCookieName(e.Url);
            bool exist = UrlCookies.Exist(cookieName);
            Log.Write("WebBrowserAuth {0}={1} Navigating->{2}", cookieName, exist, requestUrl);

            // With DeleteCookies set, each host's cookie entry is deleted the first time that host
            // is seen, so the login starts without earlier cookies.
            if (Program.DeleteCookies)
            {
                if (!DeletedCookieNames.Contains(cookieName))
                {
                    UrlCookies.Delete(cookieName);
                }
                DeletedCookieNames.Add(cookieName);
            }

            // While certificate errors are pending, the warning page stays in front.
            if (SslPolicyErrors.Length == 0)
            {
                ShowWebBrowserAuth(true); // do not show webBrowserAuth if self-signed certificate occurred
            }

            // A URL carrying a SAMLRequest query is the outbound request to the identity provider,
            // so there is nothing to capture yet.
            if (requestUrl.IndexOf("?SAMLRequest=") > 0)
            {
                return;
            }
            else if (requestUrl.IndexOf(SamlAuthFinishPage) > 0)
            {
                // The current document is still the identity provider's page that posts to the
                // finish page, so its hidden form fields hold the response.
                string samlResponse = GetSamlResponse(webBrowserAuth.DocumentText);
                if (samlResponse.Length > 0)
                {
                    // Deletes every recorded cookie entry again, so cookies set during this login
                    // do not remain.
                    if (Program.DeleteCookies)
                    {
                        foreach (var name in DeletedCookieNames)
                        {
                            UrlCookies.Delete(name);
                        }
                    }

                    SAMLResponse = samlResponse;
                    // Cancels the post to the finish page; the response goes to the receiver
                    // instead.
                    e.Cancel = true;
                    if (SslPolicyErrors.Length > 0)
                    {
                        return; // finished when the user continues past the certificate warning
                    }
                    WriteResult(SAMLResponse);
                    Log.Write("Program.SAML_AUTH_GET_RESPONSE_SUCCEED SAMLResponse Length:{0}", SAMLResponse.Length);
                    Environment.Exit(Program.SAML_AUTH_GET_RESPONSE_SUCCEED);
                }
            }
        }

        /// <summary>
        /// Returns the text between the first occurrence of start and the next end after it; for
        /// example "a[b]c" with "[" and "]" gives "b". If either marker is missing, it logs and
        /// returns an empty string.
        /// </summary>
        private string GetMatchedString(string text, string start, string end)
        {
            int startPos = text.IndexOf(start);
            if (startPos == -1)
            {
                Log.Write("Can not find {0} in text.", start);
                return string.Empty;
            }
            startPos += start.Length;
            int endPos = text.IndexOf(end, startPos);
            if (endPos == -1)
            {
                Log.Write("Can not find {0} in text after start.", end);
                return string.Empty;
            }

            return text.Substring(startPos, endPos - startPos);
        }

        /// <summary>
        /// Finds the first occurrence of the name attribute text, then the next value="..." after
        /// it, and returns the raw contents; for example `name="RelayState" value="x&amp;amp;y"`
        /// gives "x&amp;amp;y". This depends on value coming after name and being double-quoted.
        /// </summary>
        private string GetValueOfName(string html, string name)
        {
            int start = html.IndexOf(name);
            int end = -1;

            if (start == -1)
            {
                Log.Write("[ERROR] can not find {0} in html.", name);
                return string.Empty;
            }

            start = start + name.Length;
            start = html.IndexOf("value=\"", start);
            if (start == -1)
            {
                Log.Write("[ERROR] can not find value for {0} in html.", name);
                return string.Empty;
            }
            start = start + "value=\"".Length;
            end = html.IndexOf("\"", start);
            if (end == -1)
            {
                Log.Write("[ERROR] can not find value {0} after {1} in html.", "\"", "value=\"");
                return string.Empty;
            }

            return html.Substring(start, end - start);
        }

        /// <summary>
        /// Entity-decodes both fields, then URL-encodes them into a form body. A missing RelayState
        /// still yields "RelayState=" at the end, a missing SAMLResponse yields an empty string,
        /// and any exception also yields an empty string.
        /// </summary>
        private string GetSamlResponse(string html)
        {
            try
            {
                Log.Write("html length: {0}", html.Length);
                string value = string.Empty;
                string relayState = GetValueOfName(html, "name=\"RelayState\"");
                string samlResponse = GetValueOfName(html, "name=\"SAMLResponse\"");
                if (samlResponse.Length == 0)
                {
                    return string.Empty;
                }

                relayState = WebUtility.HtmlDecode(relayState);
                samlResponse = WebUtility.HtmlDecode(samlResponse);

                value += "SAMLResponse=" + WebUtility.UrlEncode(samlResponse) + "&";
                value += "RelayState=" + WebUtility.UrlEncode(relayState);
                Log.Write("response data length: {0}", value.Length);
                return value;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Records visibility for the dialog thread. Showing centers the form on the primary screen
        /// and makes it topmost; for example, a 1920x1080 screen and a 1024x930 client give Left
        /// 448 and Top 75. Hiding parks the form at Left -8192.
        /// </summary>
        private void ShowForm(bool visible)
        {
            Log.Write("ShowForm={0}", visible);
            AuthWindowVisible = visible;
            if (visible)
            {
                // A positive Left means the form was already centered, so repeat calls do not
                // re-center or re-show it.
                if (this.Left > 0) // already show
                {
                    return;
                }

                Hide();
                var screenWidth = Screen.PrimaryScreen.Bounds.Width;
                var screenHeight = Screen.PrimaryScreen.Bounds.Height;
                this.Left = (screenWidth - this.ClientSize.Width) / 2;
                this.Top = (screenHeight - this.ClientSize.Height) / 2;

                Show();
                TopMost = true;
            }
            else
            {
                this.Left = -8192;
                TopMost = false;
            }
        }

        private void FormAuth_Load(object sender, EventArgs e)
        {
            UpdateWindowText();

            // Registered before the start-page request so that errors on that request are
            // recorded. The callback is process-wide and accepts every certificate; only when
            // TrustServerCert is false does it store the errors and certificate text that trigger
            // the warning page.
            ServicePointManager.ServerCertificateValidationCallback += (object senderObj,
                                                                        X509Certificate certificate,
                                                                        X509Chain chain,
                                                                        System.Net.Security.SslPolicyErrors sslPolicyErrors) =>
            {
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                {
                    Log.Write("RemoteCertificateValidation succeed");
                    return true; // Certificate is valid
                }
                else
                {
                    if (!Program.TrustServerCert)
                    {
                        this.SslPolicyErrors = sslPolicyErrors.ToString();
                        this.CertificateString = certificate.ToString();
                        Log.Write("RemoteCertificateValidation failed with error {0}", this.SslPolicyErrors);
                    }
                    return true; // Ignore all errors even certificate is invalid
                }
            };

            try
            {
                // Fetches the start page with a 10-second timeout and assigns the HTML to
                // DocumentText, so later navigations come from that page. Any failure writes the
                // exception message and exits with the unknown-error code.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Program.Url);
                request.Timeout = 10000;
                request.CookieContainer = new CookieContainer();
                var response = request.GetResponse();
                var str = new StreamReader(response.GetResponseStream()).ReadToEnd();
                response.Close();
                webBrowserAuth.DocumentText = str;
            }
            catch (Exception ex)
            {
                WriteResult(ex.Message);
                Log.Write("Program.SAML_AUTH_GET_RESPONSE_UNKNOWN->{0}", ex.Message);
                Environment.Exit(Program.SAML_AUTH_GET_RESPONSE_UNKNOWN);
            }
        }

        /// <summary>
        /// Opens the caller-created mapping named by Program.Receiver and writes the UTF-8 bytes at
        /// offset 0, with no length or terminator. An empty string writes nothing, and a missing
        /// mapping or an oversized write is silently ignored.
        /// </summary>
        private void WriteResult(string result)
        {
            try
            {
                Byte[] response = Encoding.UTF8.GetBytes(result);
                using (var f = MemoryMappedFile.OpenExisting(Program.Receiver))
                try
                {
                    using (var accessor = f.CreateViewAccessor())
                    {
                        accessor.WriteArray(0, response, 0, response.Length);
                    }
                }
                catch (Exception) { }
            }
            catch (Exception) { }
        }
    }
}
