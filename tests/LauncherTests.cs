using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SamlAuthWB.Tests
{
    public class LauncherTests
    {
        static readonly string Root = FindRoot();
        static readonly string LogPath = Path.Combine(Root, "src", "bin", "Debug", "net48", "logs", "trace", "SamlAuthWB.log");

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "samlauthwb")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
            public string Log;
        }

        public static Result Run(params string[] args)
        {
            long logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            var start = new ProcessStartInfo(Path.Combine(Root, "stubs", "samlauthwb"), string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "SamlAuthWB did not end");
                error.Wait();
                string log;
                using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(logStart, SeekOrigin.Begin);
                    log = new StreamReader(stream).ReadToEnd();
                }
                return new Result { ExitCode = process.ExitCode, Output = output.Trim(), Log = log };
            }
        }

        [Theory]
        [InlineData("--saml-auth-timeout=3")]
        [InlineData("--saml-auth-url=http://127.0.0.1:1/ --saml-auth-timeout=soon")]
        public void InvalidParameterEndsWithExitCode3(string args)
        {
            var result = Run(args.Split(' '));
            Assert.Equal(3, result.ExitCode);
            Assert.Contains("Program.SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER", result.Log);
        }
    }
}
