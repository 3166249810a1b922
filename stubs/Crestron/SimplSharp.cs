// Stand-in for the Crestron control system (Crestron.SimplSharp) that hosts the driver under
// Crestron Home. Only the members the driver calls, with plain behaviour: the console prints to
// standard output, and the control-system console answers "version" with the banner setting.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>Stand-in for the control system console</summary>
    public static class CrestronConsole
    {
        /// <summary>
        /// The banner the control-system console answers to "version"; empty (the default) means
        /// the console gives no banner. Read from CRESTRON_VERSION_BANNER at start.
        /// </summary>
        public static string VersionBanner = Environment.GetEnvironmentVariable("CRESTRON_VERSION_BANNER") ?? string.Empty;

        /// <summary>Hands each printed line to this instead of standard output when set</summary>
        public static Action<string> Output;

        /// <summary>Prints one line on the console</summary>
        public static void PrintLine(string message)
        {
            if (Output != null) Output(message);
            else Console.WriteLine(message);
        }

        /// <summary>Runs a control-system console command; only "version" is known</summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (command != null && command.Trim().Equals("version", StringComparison.OrdinalIgnoreCase) && VersionBanner != string.Empty)
            {
                response = VersionBanner;
                return true;
            }
            response = string.Empty;
            return false;
        }
    }

    /// <summary>Stand-in for the control system environment</summary>
    public static class CrestronEnvironment
    {
        /// <summary>Blocks the calling thread for the given milliseconds</summary>
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
