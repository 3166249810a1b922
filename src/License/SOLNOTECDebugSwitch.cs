using System;
using System.Diagnostics;
using System.Reflection;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /// <summary>Per-module debug switch
    /// Debug is active when requested at start, or when either the
    /// module's debug flag file or the common debug flag file is set.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        /// <summary>Debug state changed callback</summary>
        public Action<bool> onChanged;

        /// <summary>Exception callback</summary>
        public Action<string, Exception> onException;

        /// <summary>Informational callback</summary>
        public Action<string> onConsole;

        /// <summary>Current debug state</summary>
        private bool pDebug;

        /// <summary>Parent assembly</summary>
        private readonly Assembly pAssembly;

        /// <summary>Display module name</summary>
        private readonly string pModule;

        /// <summary>Debug to console at start?</summary>
        private readonly bool pStart;

        /// <summary>Write-to-file logger</summary>
        private SOLNOTECLogger pLogger = new SOLNOTECLogger();

        /// <summary>Driver version</summary>
        private string pVersion = "Unknown";

        /// <summary>Module debug flag file</summary>
        private SOLNOTECFileFlag pModuleFlag;

        /// <summary>Common debug flag file</summary>
        private SOLNOTECFileFlag pCommonFlag;

        /// <summary>Initializes a new switch object</summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            // Only fields are set here, and Start() must be called before flag files or the
            // version are read.
            pAssembly = assembly;
            pModule = module;
            pStart = atStart;

            // initial, so load debug at init if needed
            isOn = atStart;
            if (isOn)
            {
                startLogger();
            }
        }

        /// <summary>Logger class instance</summary>
        public SOLNOTECLogger Logger
        {
            get => pLogger;
            private set => pLogger = value;
        }

        /// <summary>Debug current state</summary>
        public bool isOn
        {
            get => pDebug;
            private set => pDebug = value;
        }

        /// <summary>Driver version</summary>
        public string driverVersion
        {
            get => pVersion;
            private set => pVersion = value;
        }

        /// <summary>Release</summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.Dispose");
            pModuleFlag?.Dispose();
            pCommonFlag?.Dispose();
            Logger?.Stop();
        }

        /// <summary>Device-specific switch start
        /// Logic for reading the .flag files
        /// </summary>
        public void Start()
        {
            // get assembly information
            var file = pAssembly.GetName().Name;
            driverVersion = SOLNOTECLicenseFiles.driverVersion(pAssembly);
            // An empty version string is replaced by "Unknown" so the messages never show a blank
            // version.
            if (driverVersion == string.Empty)
            {
                driverVersion = "Unknown";
            }

            // assembly block
            onConsole?.Invoke($"SOLNOTECDebugSwitch.Start: {file}");
            if (pStart)
            {
                CrestronConsole.PrintLine($"{pModule} Version {driverVersion} starting.\r\n");
            }

            // module and common flag files
            pModuleFlag = new SOLNOTECFileFlag("debug", file);
            // The module flag uses the assembly name, so it is set per module, while the common
            // flag covers every module.
            pCommonFlag = new SOLNOTECFileFlag("debug", "common");

            // setup both
            foreach (var flag in new[] { pModuleFlag, pCommonFlag })
            {
                flag.onException = exceptionCaught;
                flag.onChanged = flagChanged;
                // Both flags report to one handler, and evaluate() combines them, so either one
                // can turn debug on.
                flag.Start();
            }
        }

        /// <summary>Explicit logging for external classes</summary>
        public void Log(string message)
        {
            Logger.Log(message);
        }

        /// <summary>Determine debug state (flags and console)</summary>
        private void evaluate()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch.evaluate");

            // debug flags
            var debug = pStart || (pModuleFlag?.isSet ?? false) || (pCommonFlag?.isSet ?? false);

            // debug state change check
            if (debug == isOn)
            {
                // Unchanged state prints and raises nothing, so repeated flag events are quiet.
                return;
            }

            // transition state report
            CrestronConsole.PrintLine($"{pModule} Version {driverVersion} debug mode {(debug ? "ACTIVATED" : "DEACTIVATED")}");
            isOn = debug;
            // The logger is started on activation but never stopped on deactivation, only in
            // Dispose.
            if (debug)
            {
                // turn on logger if debug was started
                startLogger();
            }

            // subscription
            onChanged?.Invoke(debug);
        }

        /// <summary>Debug output</summary>
        private void startLogger()
        {
            // turn on logger if debug was started
            Logger.Start();
            // An existing display callback is kept instead of replaced.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = display;
            }
        }

        /// <summary>Exception catcher</summary>
        private void exceptionCaught(string m, Exception x)
        {
            onException?.Invoke(m, x);
        }

        /// <summary>Flag file changed</summary>
        private void flagChanged(bool value)
        {
            evaluate();
        }

        /// <summary>Log the message to the console</summary>
        private void display(string message)
        {
            CrestronConsole.PrintLine($"{pModule} Version {message}");
        }
    }
}
