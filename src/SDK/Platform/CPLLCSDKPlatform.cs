namespace SOLNOTEC.SDK.Platform {

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.License;
    using SOLNOTEC.SDK.Library;
    using SOLNOTEC.SDK.Platform.Interfaces;
    using Crestron.DeviceDrivers.EntityModel;
    using Crestron.DeviceDrivers.EntityModel.Data;
    using Crestron.DeviceDrivers.SDK;
    using Crestron.DeviceDrivers.SDK.EntityModel;
    using Crestron.SimplSharp;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// THE PLATFORM IS THE TOP-LEVEL DEVICE: IT HOLDS THE CONFIGURATION, THE DEBUG SWITCH
    /// AND THE EXTENSIONS PAIRED WITH THE HOST
    /// </summary>
    public abstract class CPLLCSDKPlatform : IDisposable {

        /// <summary>
        /// Debug output; null while debugging is off
        /// </summary>
        public Action<string> onConsole;

        private readonly DriverControllerCreationArgs _args;
        private readonly DriverImplementationResources _resources;
        private readonly string _name;
        private readonly SOLNOTECDebugSwitch _debug;
        private CPLLCIO _io;

        /// <summary>
        /// Address error waiting to be reported by the next apply
        /// </summary>
        private string _error;

        /// <summary>
        /// Paired extensions by device ID
        /// </summary>
        protected readonly Dictionary<string, IPlatformExtension> extensions = new Dictionary<string, IPlatformExtension>();

        /// <summary>
        /// Creates the platform, starts its debug switch and follows the host's system start
        /// </summary>
        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice category, string name, string deviceType) {
            _args = args;
            _resources = resources;
            _name = name;
            hasIP = deviceType.IndexOf("Ethernet", StringComparison.OrdinalIgnoreCase) >= 0;
            hasPorts = deviceType.IndexOf("Serial", StringComparison.OrdinalIgnoreCase) >= 0;

            _debug = new SOLNOTECDebugSwitch(typeof(CPLLCSDKPlatform).Assembly, category.Name, false);
            _debug.onException = onException;
            _debug.onChanged = delegate { handleDebug(); };
            _debug.Start();
            CrestronConsole.PrintLine(string.Format("{0} {1} Version {2} starting", category.Name, name, _debug.driverVersion));

            hasStartedSystem = resources.IsSystemStarted;
            resources.SystemStarted += systemStarted;
        }

        /// <summary>Debugging is on</summary>
        public bool hasDebug { get { return _debug.isOn; } }

        /// <summary>The device uses control ports</summary>
        public bool hasPorts { get; private set; }

        /// <summary>The device is reached over IP</summary>
        public bool hasIP { get; private set; }

        /// <summary>The host has said the system has started</summary>
        public bool hasStartedSystem { get; private set; }

        /// <summary>The configuration helper; made by createIO</summary>
        protected CPLLCArgs __Args { get; private set; }

        /// <summary>The controller the host applies the configuration through</summary>
        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        /// <summary>Shades are shown with the host's own shade controls</summary>
        public bool useNativeShades { get { return __Args != null && __Args.getBool(CPLLCArgs.cNativeShades); } }

        /// <summary>The container the driver lives in</summary>
        public string containerId() {
            return _args.ContainerId;
        }

        /// <summary>The driver instance</summary>
        public string driverId() {
            return _args.DriverId;
        }

        /// <summary>
        /// Writes a debug line to the log file and the console
        /// </summary>
        protected void toConsole(string line) {
            _debug.Log(line);
        }

        /// <summary>
        /// Takes the IO description and makes the configuration helper
        /// </summary>
        protected void createIO(CPLLCIO io) {
            _io = io;
            __Args = new CPLLCArgs();
            if (onConsole != null)
                onConsole(string.Format("{0} : IO ports={1}, ip={2}", _name, _io.hasPorts, _io.hasIP));
        }

        /// <summary>
        /// True when a device with this ID is already paired
        /// </summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device) {
            lock (extensions)
                return extensions.ContainsKey(device.ID);
        }

        /// <summary>
        /// Records the extension against the device ID and hands it to the host
        /// </summary>
        protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory uxCategory) {
            lock (extensions) {
                if (extensions.ContainsKey(device.ID))
                    return;
                extensions[device.ID] = extension;
            }
            if (onConsole != null)
                onConsole(string.Format("{0} : PAIRED | device={1}:{2}, category={3}", _name, device.ID, device.Name, uxCategory));
            _resources.AddPairedDevice(device.ID, device.Name, extension, uxCategory);
        }

        /// <summary>
        /// Refreshes the extension paired with this device
        /// </summary>
        protected void onUpdate(SOLNOTECBaseDevice device) {
            IPlatformExtension extension;
            lock (extensions) {
                if (!extensions.TryGetValue(device.ID, out extension))
                    return;
            }
            extension.Update();
        }

        /// <summary>
        /// Every device has been announced: each paired extension links to its device
        /// </summary>
        protected void onEnd() {
            List<IPlatformExtension> all = snapshot();
            if (onConsole != null)
                onConsole(string.Format("{0} : ANNOUNCED | paired={1}", _name, all.Count));
            foreach (IPlatformExtension extension in all)
                extension.Link();
        }

        /// <summary>
        /// Shows an error on the console (and the log while debugging)
        /// </summary>
        protected void onError(string message) {
            string line = string.Format("{0} : ERROR {1}", _name, message);
            if (hasDebug)
                toConsole(line);
            else
                CrestronConsole.PrintLine(line);
        }

        /// <summary>
        /// Shows an exception on the console (with its stack while debugging)
        /// </summary>
        protected void onException(string area, Exception ex) {
            if (hasDebug)
                toConsole(string.Format("{0} : {1} {2}", _name, area, ex));
            else
                CrestronConsole.PrintLine(string.Format("{0} : {1} {2}", _name, area, ex.Message));
        }

        /// <summary>
        /// The configured address is wrong: the next apply reports it on the items errorsOn named
        /// </summary>
        protected void invalidIPAddress() {
            _error = "Invalid IP address";
            onError(_error);
        }

        /// <summary>
        /// Follows the debug switch: the console, the configuration helper and every extension
        /// </summary>
        protected virtual void handleDebug() {
            onConsole = hasDebug ? new Action<string>(toConsole) : null;
            if (__Args != null)
                __Args.onConsole = onConsole;
            foreach (IPlatformExtension extension in snapshot())
                extension.onDebuggingStateChange(hasDebug);
        }

        /// <summary>
        /// Stores the applied values (the defaults for ApplyDefaults); errors are left for handleApplyConfigurationItemsReturn
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.ApplyDefaults)
                __Args.setDefaults();
            else
                __Args.setValues(values);
            return null;
        }

        /// <summary>
        /// The recorded address error as item errors (then forgotten), or null
        /// </summary>
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
            string error = _error;
            _error = null;
            return error == null ? null : __Args.errors(error);
        }

        /// <summary>
        /// Stops the debug switch and tells every extension the platform is going
        /// </summary>
        public virtual void Dispose() {
            _resources.SystemStarted -= systemStarted;
            _debug.Dispose();
            foreach (IPlatformExtension extension in snapshot())
                extension.onPlatformDisconnect();
        }

        private void systemStarted(object sender, EventArgs e) {
            hasStartedSystem = true;
            if (onConsole != null)
                onConsole(string.Format("{0} : SYSTEM STARTED", _name));
        }

        private List<IPlatformExtension> snapshot() {
            lock (extensions)
                return extensions.Values.ToList();
        }
    }

}
