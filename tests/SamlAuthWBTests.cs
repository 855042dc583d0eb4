/*
 * Runs SamlAuthWB end to end on an X display and checks its exit code, its standard output and the
 * part of its trace log written during the run. The Desktop fixture starts, once for the test
 * class, two Python gateways (HTTP and HTTPS) and a window manager. Each test starts the program
 * through the stubs/samlauthwb launcher; some act on its window through wmctrl while it runs. Each
 * sign-in makes a gateway print a request ID line, which AssertSignedIn reads to tie the SAML
 * response to its request. Parallel runs are turned off; the tests share the gateways' output
 * streams, the log file and the cache file named by WININET_URL_CACHE.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SamlAuthWB.Tests
{
    // The stand-in gateways (HTTP and HTTPS) and a window manager on the test's X display.
    public class Desktop : IDisposable
    {
        /// <summary>
        /// First ancestor of the test binary folder that holds stubs/samlauthwb; the gateway,
        /// launcher and log paths are all built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly Process Http, Https, WindowManager;
        public readonly string HttpUrl, HttpsUrl;

        public Desktop()
        {
            Http = StartGateway("", out HttpUrl);
            Https = StartGateway(" --https", out HttpsUrl);
            WindowManager = Process.Start("matchbox-window-manager", "-use_titlebar no");
            // Set in this process's environment, so every SamlAuthWB started later inherits the
            // path of this fresh temp file; the cookie test writes cache entries into it and reads
            // it back.
            Environment.SetEnvironmentVariable("WININET_URL_CACHE", Path.GetTempFileName());
        }

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "samlauthwb")))
            {
                // TrimEnd removes the trailing slash first, otherwise GetDirectoryName would only
                // strip it: "/a/b/" gives "/a/b", but "/a/b" gives "/a".
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped before the
            // port is returned, so the port is only known to be free at that moment.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process StartGateway(string options, out string url)
        {
            var start = new ProcessStartInfo("python3", Path.Combine(Root, "stubs", "gateway.py") + " " + FreePort() + options)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            var process = Process.Start(start);
            // Blocks until the gateway prints its first line; the rest after "Listening on " is
            // its base URL. If the gateway ends without printing, ReadLine gives null and this
            // throws.
            url = process.StandardOutput.ReadLine().Substring("Listening on ".Length);
            return process;
        }

        public void Dispose()
        {
            foreach (var process in new[] { Http, Https, WindowManager })
            {
                process.Kill();
            }
        }
    }

    public class SamlAuthWBTests : IClassFixture<Desktop>
    {
        static readonly string LogPath = Path.Combine(Desktop.Root, "src", "bin", "Debug", "net48", "logs", "trace", "SamlAuthWB.log");
        static readonly string User = Environment.UserName;
        readonly Desktop desktop;

        public SamlAuthWBTests(Desktop desktop)
        {
            this.desktop = desktop;
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
            public string Log;
        }

        // Runs SamlAuthWB through the launcher as a user would; whileRunning acts on its window.
        static Result Run(string[] args, Action whileRunning = null)
        {
            // Log length before the run, so Result.Log holds only what this run appended; 0 when
            // the log does not exist yet.
            long logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            // Each argument is wrapped in double quotes so it stays one argument, and an empty
            // string reaches the program as an empty argument.
            var start = new ProcessStartInfo(Path.Combine(Desktop.Root, "stubs", "samlauthwb"), string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                // Both pipes are drained asynchronously before waiting, so the child cannot stall
                // on a full pipe while whileRunning and WaitForExit block.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                whileRunning?.Invoke();
                Assert.True(process.WaitForExit(60000), "SamlAuthWB did not end");
                // FileShare.ReadWrite lets the log be opened even if another handle still has it
                // open for writing.
                using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(logStart, SeekOrigin.Begin);
                    return new Result { ExitCode = process.ExitCode, Output = output.Result.Trim(), Log = new StreamReader(stream).ReadToEnd() };
                }
            }
        }

        static string Tool(string name, string args)
        {
            var start = new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }

        static string WaitForTitle(string pattern)
        {
            // Polls wmctrl -l every 100 ms up to 100 times (about 10 s plus tool time) and returns
            // only the matched text, or null if nothing matched.
            for (int i = 0; i < 100; i++)
            {
                var title = Regex.Match(Tool("wmctrl", "-l"), pattern);
                if (title.Success)
                {
                    return title.Value;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        static void AssertSignedIn(Result result, Process gateway)
        {
            Assert.Equal(0, result.ExitCode);
            // Consumes the next line of that gateway's output, so every test that reaches a
            // gateway must read exactly one line to keep later tests aligned.
            string requestId = gateway.StandardOutput.ReadLine().Substring("AuthnRequest ID=".Length);
            // Output must be exactly one SAMLResponse field (URL-encoded base64) then RelayState
            // of the form state- plus hex digits, with nothing else on the line.
            var fields = Regex.Match(result.Output, "^SAMLResponse=([^&]+)&RelayState=(state-[0-9a-f]+)$");
            Assert.True(fields.Success, result.Output);
            string response = Encoding.UTF8.GetString(Convert.FromBase64String(WebUtility.UrlDecode(fields.Groups[1].Value)));
            Assert.Contains("InResponseTo=\"" + requestId + "\"", response);
            Assert.Contains("<saml:NameID>alice@example.test</saml:NameID>", response);
        }

        /// <summary>
        /// One case gives a timeout without a URL; the other gives a timeout that is not a number.
        /// </summary>
        [Theory]
        [InlineData("--saml-auth-timeout=3")]
        [InlineData("--saml-auth-url=http://127.0.0.1:1/ --saml-auth-timeout=soon")]
        public void InvalidParameterEndsWithExitCode3(string args)
        {
            var result = Run(args.Split(' '));
            Assert.Equal(3, result.ExitCode);
            Assert.Contains("Program.SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER", result.Log);
        }

        [Fact]
        public void SignInHandsBackSamlResponseAndRelayState()
        {
            AssertSignedIn(Run(new[] { "--saml-auth-url=" + desktop.HttpUrl + "/remote/saml/start" }), desktop.Http);
        }

        [Fact]
        public void SignInOverHttpsPassesUntrustedCertificateByDefault()
        {
            AssertSignedIn(Run(new[] { "--saml-auth-url=" + desktop.HttpsUrl + "/remote/saml/start" }), desktop.Https);
        }

        [Fact]
        public void UrlThatNothingAnswersEndsWithExitCode1AndTheError()
        {
            // A port just found free has no listener, so the connection is refused and the error
            // text becomes both the output and the logged UNKNOWN result.
            var result = Run(new[] { "--saml-auth-url=http://127.0.0.1:" + Desktop.FreePort() + "/" });
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Connection refused", result.Output);
            Assert.Contains("Program.SAML_AUTH_GET_RESPONSE_UNKNOWN->" + result.Output, result.Log);
        }

        [Fact]
        public void TimeoutCountsDownInTitleAndEndsWithExitCode5AndPageText()
        {
            string title = null;
            var result = Run(new[] { "--saml-auth-url=" + desktop.HttpUrl + "/idp/login", "--saml-auth-timeout=3", "--saml-auth-description=Corp VPN" },
                () => title = WaitForTitle(@"Sign in Corp VPN \([12] seconds?\)"));
            Assert.NotNull(title);
            Assert.Equal(5, result.ExitCode);
            Assert.StartsWith("Sign in to the VPN", result.Output);
        }

        [Fact]
        public void ClosingTheWindowEndsWithExitCode4AndPageText()
        {
            var result = Run(new[] { "--saml-auth-url=" + desktop.HttpUrl + "/idp/login", "--saml-auth-timeout=30" },
                () => Tool("wmctrl", "-c \"" + WaitForTitle(@"Sign in \(\d+ seconds\)") + "\""));
            Assert.Equal(4, result.ExitCode);
            Assert.StartsWith("Sign in to the VPN", result.Output);
        }

        [Fact]
        public void UntrustedCertificateShowsWarningPageWhenNotIgnored()
        {
            var result = Run(new[] { "--saml-auth-url=" + desktop.HttpsUrl + "/idp/login", "--saml-auth-ignore-certificate=0", "--saml-auth-timeout=3" });
            Assert.Equal(5, result.ExitCode);
            Assert.Contains("RemoteCertificateValidation failed", result.Log);
            Assert.Contains("Ready to show auth window", result.Log);
        }

        [Fact]
        public void SignInBehindUntrustedCertificateWaitsForContinue()
        {
            var result = Run(new[] { "--saml-auth-url=" + desktop.HttpsUrl + "/remote/saml/start", "--saml-auth-ignore-certificate=0", "--saml-auth-timeout=3" });
            // Consumes the request ID line this run made the HTTPS gateway print, so a later
            // AssertSignedIn on desktop.Https reads its own request.
            desktop.Https.StandardOutput.ReadLine();
            Assert.Equal(5, result.ExitCode);
            Assert.Equal("", result.Output);
            Assert.Contains("Ready to show auth window", result.Log);
        }

        [Fact]
        public void PostToFinishPageWithoutSamlResponseIsNoSignIn()
        {
            // Builds a throwaway site in a new temp folder: its page posts, on load, a form
            // holding RelayState but no SAMLResponse to /remote/saml/login on the same port.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), port = Desktop.FreePort().ToString();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "index.html"), "<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"http://127.0.0.1:"
                + port + "/remote/saml/login\"><input type=\"hidden\" name=\"RelayState\" value=\"state-1\"></form></body></html>");
            // -u makes Python unbuffered, so the server's startup line arrives at once; reading it
            // waits until the server is listening.
            var start = new ProcessStartInfo("python3", "-u -m http.server " + port + " --bind 127.0.0.1 --directory " + folder) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var server = Process.Start(start))
            {
                server.StandardOutput.ReadLine();
                var result = Run(new[] { "--saml-auth-url=http://127.0.0.1:" + port + "/", "--saml-auth-timeout=3" });
                // The server is killed before the asserts, so a failing assert does not leave it
                // running.
                server.Kill();
                Assert.Equal(5, result.ExitCode);
                Assert.DoesNotContain("SAMLResponse=", result.Output);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DeleteCookiesRemovesTheVisitedHostsCacheEntryOnly(bool deleteCookies)
        {
            string cache = Environment.GetEnvironmentVariable("WININET_URL_CACHE");
            string visited = "Cookie:" + User + "@127.0.0.1/", other = "Cookie:" + User + "@other.example/";
            File.WriteAllLines(cache, new[] { visited, other });
            // When deleteCookies is false, an empty argument takes the flag's place.
            var args = new[] { "--saml-auth-url=" + desktop.HttpUrl + "/remote/saml/start", deleteCookies ? "--saml-auth-delete-cookies" : "" };
            var result = Run(args);
            AssertSignedIn(result, desktop.Http);
            Assert.Contains(visited + "=True", result.Log);
            // With the flag, only the visited host's entry is removed; without it, the file is
            // unchanged.
            Assert.Equal(deleteCookies ? new[] { other } : new[] { visited, other }, File.ReadAllLines(cache));
        }
    }
}
