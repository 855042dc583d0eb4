/*
 * Parses the --saml-auth-* arguments into static fields that FormAuth reads, rejects a missing
 * URL, then runs the sign-in form. The process ends through Environment.Exit with one of the
 * status codes below.
 */
using System;
using System.Windows.Forms;
using SamlAuthWB.Properties;

namespace SamlAuthWB
{
    static class Program
    {
        /// <summary>
        /// Static initializers run in textual order, so UNKNOWN is set before the derived codes:
        /// NOTREADY 2, INVALIDPARAMETER 3, CANCELLED 4, TIMEOUT 5, REPEATAUTH 6 and
        /// PROVIDER_UNAVAILABLE 7.
        /// </summary>
        public static int SAML_AUTH_GET_RESPONSE_SUCCEED = 0;
        public static int SAML_AUTH_GET_RESPONSE_UNKNOWN = 1;
        public static int SAML_AUTH_GET_RESPONSE_NOTREADY = SAML_AUTH_GET_RESPONSE_UNKNOWN + 1;
        public static int SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER = SAML_AUTH_GET_RESPONSE_UNKNOWN + 2;
        public static int SAML_AUTH_GET_RESPONSE_CANCELLED = SAML_AUTH_GET_RESPONSE_UNKNOWN + 3;
        public static int SAML_AUTH_GET_RESPONSE_TIMEOUT = SAML_AUTH_GET_RESPONSE_UNKNOWN + 4;
        public static int SAML_AUTH_GET_RESPONSE_REPEATAUTH = SAML_AUTH_GET_RESPONSE_UNKNOWN + 5;
        public static int SAML_AUTH_GET_RESPONSE_PROVIDER_UNAVAILABLE = SAML_AUTH_GET_RESPONSE_UNKNOWN + 6;

        public static string Url = string.Empty;
        public static string Title = string.Empty;
        public static string Description = string.Empty;
        /// <summary>
        /// Seconds left before FormAuth exits with TIMEOUT; the form's countdown decrements it and
        /// shows it in the title.
        /// </summary>
        public static int Timeout = 60;
        /// <summary>
        /// When true, certificate errors are accepted without a warning; when false, FormAuth
        /// records them and shows the warning page first.
        /// </summary>
        public static bool TrustServerCert = true;

        public static bool DeleteCookies = false;
        /// <summary>
        /// Name of the memory-mapped file that the caller creates to receive the result.
        /// </summary>
        public static string Receiver = string.Empty;

        [STAThread]
        static void Main(string[] args)
        {
            Log.Write("[{0}s] Auth start", Windows.Api.GetTickCount64() / 1000);
            try
            {
                // Unrecognized arguments are ignored, and a repeated option overrides earlier
                // ones. A non-numeric value such as "--saml-auth-timeout=abc" makes int.Parse
                // throw, which leads to the INVALIDPARAMETER exit.
                for (int i = 0; i < args.Length; i++)
                {
                    var argument = args[i];
                    if (argument.StartsWith("--saml-auth-url="))
                    {
                        Url = argument.Substring("--saml-auth-url=".Length);
                    }
                    else if (argument.StartsWith("--saml-auth-description="))
                    {
                        Description = argument.Substring("--saml-auth-description=".Length);
                    }
                    else if (argument.StartsWith("--saml-auth-ignore-certificate="))
                    {
                        // Only the value 1 sets true; for example "=0" sets false and enables the
                        // warning page.
                        TrustServerCert = int.Parse(argument.Substring("--saml-auth-ignore-certificate=".Length)) == 1;
                    }
                    else if (argument.StartsWith("--saml-auth-timeout="))
                    {
                        Timeout = int.Parse(argument.Substring("--saml-auth-timeout=".Length));
                    }
                    else if (argument.Equals("--saml-auth-delete-cookies"))
                    {
                        DeleteCookies = true;
                    }
                    else if (argument.StartsWith("--saml-auth-receiver="))
                    {
                        Receiver = argument.Substring("--saml-auth-receiver=".Length);
                    }
                }
            }
            catch (Exception)
            {
                Log.Write("Program.SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER");
                Environment.Exit(SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER);
            }

            if (Url.Length == 0)
            {
                Log.Write("Program.SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER");
                Environment.Exit(SAML_AUTH_GET_RESPONSE_INVALIDPARAMETER);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The args array is passed along, but the form reads its settings from the static
            // fields above.
            Application.Run(new FormAuth(args));
        }
    }
}
