/*
 * Parses launcher command-line arguments into an installation Uri and an optional login token.
 * Only args[1] is read. It is URL-decoded, checked for a "seldavex:" prefix, cut down to its
 * "url-" segment, split at '|' into URL and token, and the URL is normalized into an absolute Uri.
 * If no Uri comes out, the same argument is parsed again with the legacy decoder, which skips the
 * "url-" trimming. NoArguments ends up true whenever no Uri was found.
 */
using Data.Standard.Services;
using System;
using System.Web;

namespace Data.Standard.Models
{
    public class SeldavexLauncherArguments
    {
        public bool NoArguments { get; set; } = false;

        public Uri SeldavexInstallationUri { get; set; } = null;

        public string SeldavexInstallationLoginToken { get; set; } = null;

        public SeldavexLauncherArguments() { }

        public SeldavexLauncherArguments(string[] args)
        {
            ParseArgs(args);
        }

        public void ParseArgs(string[] args)
        {
            Logger.LogInfo("SeldavexLauncherArguments - Reading arguments.");

            // With fewer than two elements, or an empty second element, parsing stops at once and
            // NoArguments is set.
            if(args == null || args.Length <= 1 || string.IsNullOrEmpty(args[1]))
            {
                NoArguments = true;
                Logger.LogInfo("SeldavexLauncherArguments - No arguments found");
                return;
            }

            var startupArg = DecodeUrl(args[1]);

            if (IsValidStartupArgument(startupArg))
            {
                // An argument without "url-" trims to "". That yields no valid Uri, so the legacy
                // path below runs.
                ApplySeldavexWebStartupArg(GetFixedArgument(startupArg));
            }

            // The fallback runs only when the first pass left the Uri null. It first clears any
            // token that pass may have stored, so the token and the URL always come from the same
            // pass.
            if (!string.IsNullOrEmpty(args[1]) && SeldavexInstallationUri == null)
            {
                SeldavexInstallationLoginToken = null;
                // The legacy text is passed on untrimmed, so ApplySeldavexWebStartupArg splits it
                // at its first '-'.
                startupArg = DecodeUrl_Old(args[1]);
                if (IsValidStartupArgument(startupArg))
                {
                    ApplySeldavexWebStartupArg(startupArg);
                }
            }


            // NoArguments is also true when an argument was present but yielded no valid Uri.
            if (SeldavexInstallationUri == null)
            {
                NoArguments = true;
            }
        }

        private bool IsValidStartupArgument(string arg)
        {
            // Case-insensitive, so "SELDAVEX:" also matches; the check runs on the decoded text.
            return arg.StartsWith("seldavex:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes one trailing slash or backslash, then keeps everything from the first "url-"
        /// (any case) to the end, which drops the scheme and any earlier parameters.
        /// </summary>
        private string GetFixedArgument(string arg)
        {
            Logger.LogInfo("SeldavexLauncherArguments - Fixing argument");

            //Remove ending slash if exists
            if (arg.EndsWith("/") || arg.EndsWith("\\"))
            {
                arg = arg.Remove(arg.Length - 1);
            }

            //Seldavex kan hava flere startupparametre, hent den som starter med url-
            var index = arg.IndexOf("url-", StringComparison.OrdinalIgnoreCase);

            if (index > -1)
            {
                var fixedStartupArg = arg.Substring(index);
                Logger.LogInfo("SeldavexLauncherArguments - Fixed argument string");

                return fixedStartupArg;
            }
            else
            {
                Logger.LogInfo("SeldavexLauncherArguments - Did not find start of expected string. Return empty.");
                return "";
            }
            
        }

        /// <summary>
        /// Trims the argument and fully URL-decodes it. Null or empty input gives "".
        /// </summary>
        private static string DecodeUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                Logger.LogInfo("SeldavexLauncherArguments - Argument string is empty.");
                return "";
            }

            Logger.LogInfo("SeldavexLauncherArguments - Decoding");

            //Ensure prefix spaces are removed
            url = url.Trim();

            // Decoding turns "%7C" back into the '|' that ApplySeldavexWebStartupArg splits the
            // token on, and also turns '+' into a space.
            url = HttpUtility.UrlDecode(url);

            // Only the part before the token separator is logged, so the login token stays out of
            // the log.
            Logger.LogInfo("SeldavexLauncherArguments - Decoded - " + url.Split('|')[0]);
            return url;
        }

        //Legacy startup arg parser.
        private static string DecodeUrl_Old(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }

            Logger.LogInfo("SeldavexLauncherArguments - Fallback to old decoder.");

            // The text keeps its case, so the token after '|' stays as it was; only "%7c" (in
            // either case) is decoded here, other escapes stay as they are.
            url = url.Trim();
            if (url.IndexOf("%7c", StringComparison.OrdinalIgnoreCase) != -1)
            {
                url = url.Replace("%7c", "|").Replace("%7C", "|");
            }

            return url;
        }

        /// <summary>
        /// The text after the first '-' is the URL. Without a '-', IndexOf returns -1 and
        /// Substring(0) keeps the whole string. A token found after '|' is stored even if the URL
        /// later proves invalid.
        /// </summary>
        private void ApplySeldavexWebStartupArg(string startupArg)
        {
            var index = startupArg.IndexOf('-');
            var url = startupArg.Substring(index + 1);

            var tokenSplit = url.IndexOf('|');
            if(tokenSplit != -1)
            {
                var tokenString = url.Substring(tokenSplit + 1);
                url = url.Substring(0, tokenSplit);

                Logger.LogInfo("SeldavexLauncherArguments - Found valid login token reference (not the actual token value)");
                this.SeldavexInstallationLoginToken = tokenString;
            }


            // The Uri is assigned only when it parses as absolute; otherwise it keeps its earlier
            // value.
            var uriValid = Uri.TryCreate(GetFixedInstallationUrl(url), UriKind.Absolute, out Uri uri);

            if (uriValid)
            {
                this.SeldavexInstallationUri = uri;
                Logger.LogInfo("SeldavexLauncherArguments - Url is a valid absolute url.");
            }
            else
            {
                Logger.LogInfo($"SeldavexLauncherArguments - Url is not a valid absolute url. {uri}");
            }
        }

        private string GetFixedInstallationUrl(string url)
        {
            url = url.ToLower();
            
            //Check that it's starts with http, else add https.
            if (!url.StartsWith("http"))
            {
                Logger.LogInfo("SeldavexLauncherArguments - Missing protocol in URI, add https://");
                url = "https://" + url;
            }

            //Remove trailing slash
            if (url.EndsWith("/") || url.EndsWith("\\"))
            {
                url = url.Remove(url.Length - 1);
            }

            var validUrl = Uri.TryCreate(url, UriKind.Absolute, out Uri uri);
            if (validUrl)
            {
                return url;
            }

            Logger.LogInfo("SeldavexLauncherArguments - Need to fix url more " + url);

            var validUrl2 = false;

            if(url.StartsWith("http"))
            {
                //Check if service is https
                var protocol = "http";
                // This is checked separately because "https" also starts with "http".
                if (url.StartsWith("https"))
                {
                    protocol = "https";
                }

                var fixedUrl = url.Substring(protocol.Length);

                if (!fixedUrl.StartsWith(":"))
                {
                    Logger.LogInfo($"SeldavexLauncherArguments - Missing colon (:) after protocol {fixedUrl}. Add missing colon.");
                    fixedUrl = ":" + fixedUrl;
                }

                validUrl2 = Uri.TryCreate(protocol + fixedUrl, UriKind.Absolute, out uri);

                if (validUrl2)
                {
                    return protocol + fixedUrl;
                }

                //Add ://
                if (!fixedUrl.Substring(1).StartsWith("//"))
                {
                    Logger.LogInfo($"SeldavexLauncherArguments - Missing slashes after colon {fixedUrl}. Add missing slashes.");
                    fixedUrl = "://" + fixedUrl.Substring(1);
                }

                validUrl2 = Uri.TryCreate(protocol + fixedUrl, UriKind.Absolute, out uri);

                if (validUrl2)
                {
                    return protocol + fixedUrl;
                }
            }

            // If no repair worked, the lowercased, slash-trimmed text is returned, and the
            // caller's TryCreate then rejects it.
            return url;
        }
    }
}
