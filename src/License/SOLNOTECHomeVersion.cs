using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /// <summary>Control system version detection
    /// Queries the control system console once, then caches the parsed major.minor
    /// version answer.
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        /// <summary>Informational callback</summary>
        public static Action<string> onConsole;

        /// <summary>Exception callback</summary>
        public static Action<string, Exception> onException;

        /// <summary>Cached version (major)</summary>
        private static int pMajor;

        /// <summary>Cached version (minor)</summary>
        private static int pMinor;

        /// <summary>Console attempt count</summary>
        private static int pTry;

        /// <summary>Version lock</summary>
        private static readonly object pLock = new object();

        /// <summary>Cached version as it was reported</summary>
        private static string pVersion = string.Empty;

        /// <summary>Version as it was reported</summary>
        /// <returns>Version string, empty if unknown</returns>
        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version");

            lock (pLock)
            {
                // load once - parse the control system version banner
                load();
                // An empty string means no attempt has parsed the banner yet.
                return pVersion;
            }
        }

        /// <summary>Version check - requires console connection</summary>
        /// <param name="major">Major version</param>
        /// <param name="minor">Minor version</param>
        /// <param name="unknown">Answer when the version is unavailable</param>
        /// <returns>Whether the version is at least the one given</returns>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast_{major}_{minor}_");

            lock (pLock)
            {
                // load once - parse the control system version banner
                load();

                // version unavailable
                if (pVersion == string.Empty)
                {
                    // The caller decides the answer when the version is unknown, and by default
                    // that is false.
                    return unknown;
                }

                // For example with 2.8, atLeast(2,5) and atLeast(1,9) are true and atLeast(3,0) is
                // false.
                return pMajor > major || (pMajor == major && pMinor >= minor);
            }
        }

        /// <summary>Fetch and parse the version (once)</summary>
        private static void load()
        {
            // cache or try limit
            if (pVersion != string.Empty || pTry >= 3)
            {
                // After three failed attempts later calls stop asking the console and stay
                // unknown.
                return;
            }

            // The count goes up before the call, so attempts that throw also count toward the
            // limit of three.
            pTry++;
            onConsole?.Invoke($"SOLNOTECHomeVersion.load_{pTry}");

            // try catch on extraction
            try
            {
                var response = string.Empty;
                var result = CrestronConsole.SendControlSystemCommand("version", ref response);
                var match = parse(response);
                onConsole?.Invoke($"SOLNOTECHomeVersion.load_{result}_{match.Success}");
                if (!match.Success)
                {
                    // not ok
                    return;
                }

                // ok
                pMajor = int.Parse(match.Groups[2].Value);
                pMinor = int.Parse(match.Groups[3].Value);
                // pVersion is set last, so a parse that throws leaves the cache empty and the
                // attempt can be retried.
                pVersion = match.Groups[1].Value;
            }
            catch (Exception x)
            {
                onException?.Invoke("SOLNOTECHomeVersion.load", x);
            }
        }

        /// <summary>Extract the banner version from the version command answer</summary>
        /// <param name="answer">version console response</param>
        /// <returns>Banner match (first match wins)</returns>
        private static Match parse(string answer)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.parse");

            // ordered output
            string[] styles = { "Operating System [", "Software Version ", "Version: " };
            var match = Match.Empty;
            foreach (var style in styles)
            {
                // style-matched regex
                match = Regex.Match(answer ?? string.Empty, Regex.Escape(style) + @"[A-Z]*((\d+)\.(\d+)(?:\.\d+)*)");

                // return when found
                if (match.Success)
                {
                    break;
                }
            }

            // match answer or not
            return match;
        }
    }
}
