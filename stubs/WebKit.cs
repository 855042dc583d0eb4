// Stand-in for the browser engine inside Mono's WebBrowser control (Gecko through gluezilla, which
// Debian does not ship). Mono.WebBrowser.Manager loads it as the assembly mono-webkit when
// MONO_BROWSER_ENGINE=webkit. It fetches pages with HttpWebRequest, posts a page's first form when the
// body's onload submits it (SAML's HTTP-POST binding) and paints the page's text on the control. It
// runs no script and keeps no cookie; the members that nothing here needs do nothing or throw
// NotSupportedException.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    // Answers the calls of one DOM interface from a table of members; any other member throws.
    class Dom : RealProxy
    {
        readonly Dictionary<string, Func<object[], object>> members;

        Dom(Type type, Dictionary<string, Func<object[], object>> members) : base(type)
        {
            this.members = members;
        }

        public static T Of<T>(Dictionary<string, Func<object[], object>> members)
        {
            return (T)new Dom(typeof(T), members).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            Func<object[], object> member;
            if (!members.TryGetValue(call.MethodName, out member))
                return new ReturnMessage(new NotSupportedException(call.MethodName), call);
            return new ReturnMessage(member(call.Args), null, 0, call.LogicalCallContext, call);
        }
    }

    public class WebBrowser : IWebBrowser
    {
        const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        Control control;
        string url = "about:blank";
        string html = string.Empty;

        public bool Load(IntPtr handle, int width, int height)
        {
            control = Control.FromHandle(handle);
            control.Paint += (sender, e) =>
            {
                e.Graphics.Clear(Color.White);
                e.Graphics.DrawString(Title + "\n\n" + BodyText, control.Font, Brushes.Black, new RectangleF(8, 8, control.Width - 16, control.Height - 16));
            };
            return true;
        }

        string Title
        {
            get { return WebUtility.HtmlDecode(Regex.Match(html, "<title[^>]*>(.*?)</title>", Html).Groups[1].Value.Trim()); }
        }

        string BodyText
        {
            get
            {
                var body = Regex.Match(html, "<body[^>]*>(.*?)(</body>|$)", Html).Groups[1].Value;
                body = Regex.Replace(body, @"<(script|style)\b.*?</\1>", "", Html);
                return WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", ""));
            }
        }

        static string Attribute(string tag, string name)
        {
            var value = Regex.Match(tag, @"\b" + name + @"\s*=\s*(""([^""]*)""|'([^']*)')", Html);
            return WebUtility.HtmlDecode(value.Groups[2].Value + value.Groups[3].Value);
        }

        void Navigate(string target, string postData, string content)
        {
            if (LoadStarted != null)
                LoadStarted(this, new LoadStartedEventArgs(target, null));
            if (content == null)
            {
                try
                {
                    // HttpWebRequest follows redirects itself, but url is set to the requested
                    // target, not the address the response came from, so Document.Url and relative
                    // form actions use the first address rather than the final one as a browser's
                    // would.
                    var request = (HttpWebRequest)WebRequest.Create(target);
                    if (postData != null)
                    {
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";
                        using (var writer = new StreamWriter(request.GetRequestStream()))
                            writer.Write(postData);
                    }
                    // The body is decoded with StreamReader's default UTF-8 whatever charset the
                    // response declares, unlike a browser engine.
                    using (var response = request.GetResponse())
                        content = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
                catch (WebException e)
                {
                    // GetResponse throws WebException for 4xx and 5xx statuses too, so the
                    // server's own error page is replaced by the exception message, where a
                    // browser would show the page the server sent.
                    content = "<html><body>" + WebUtility.HtmlEncode(e.Message) + "</body></html>";
                }
            }
            url = target;
            html = content;
            if (LoadCommited != null)
                LoadCommited(this, new LoadCommitedEventArgs(target));
            if (LoadFinished != null)
                LoadFinished(this, new LoadFinishedEventArgs(target));
            control.Invalidate();
            if (Regex.IsMatch(html, @"<body[^>]*\bonload\s*=[^>]*submit\(", Html))
                control.BeginInvoke((Action)SubmitForm);
        }

        void SubmitForm()
        {
            var form = Regex.Match(html, "<form([^>]*)>(.*?)</form>", Html);
            var fields = Regex.Matches(form.Groups[2].Value, "<input[^>]*>", Html).Cast<Match>()
                .Where(input => Attribute(input.Value, "name").Length > 0)
                .Select(input => WebUtility.UrlEncode(Attribute(input.Value, "name")) + "=" + WebUtility.UrlEncode(Attribute(input.Value, "value")));
            Navigate(new Uri(new Uri(url), Attribute(form.Groups[1].Value, "action")).ToString(), string.Join("&", fields), null);
        }

        public IDocument Document
        {
            get
            {
                return Dom.Of<IDocument>(new Dictionary<string, Func<object[], object>>
                {
                    { "get_Title", args => Title },
                    { "get_Url", args => url },
                    { "get_Body", args => Dom.Of<IElement>(new Dictionary<string, Func<object[], object>> { { "get_InnerText", a => BodyText } }) },
                    { "get_DocumentElement", args => Dom.Of<IElement>(new Dictionary<string, Func<object[], object>>
                        {
                            { "get_OuterHTML", a => html },
                            { "set_OuterHTML", a => { control.BeginInvoke((Action)(() => Navigate("about:blank", null, (string)a[0]))); return null; } },
                        }) },
                });
            }
        }

        public INavigation Navigation
        {
            get
            {
                return Dom.Of<INavigation>(new Dictionary<string, Func<object[], object>>
                {
                    { "Go", args => { Navigate((string)args[0], null, null); return null; } },
                });
            }
        }

        public bool Initialized { get { return control != null; } }
        public bool Offline { get; set; }
        public IWindow Window { get { return null; } }
        public void Activate() { }
        public void Deactivate() { }
        public void ExecuteScript(string script) { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Render(byte[] data) { throw new NotSupportedException(); }
        public void Render(string html) { throw new NotSupportedException(); }
        public void Render(string html, string uri, string contentType) { throw new NotSupportedException(); }
        public void Resize(int width, int height) { }
        public void Shutdown() { }

#pragma warning disable 67
        public event AlertEventHandler Alert;
        public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event LoadStartedEventHandler LoadStarted;
        public event NodeEventHandler MouseClick;
        public event NodeEventHandler MouseDoubleClick;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseUp;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event Mono.WebBrowser.ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event StatusChangedEventHandler StatusChanged;
#pragma warning restore 67
    }
}
