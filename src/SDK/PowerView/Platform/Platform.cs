namespace SOLNOTEC.SDK.PowerView.Platform {

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;
    using SOLNOTEC.SDK.Library;
    using SOLNOTEC.Devices;
    using global::SOLNOTEC.SDK.Platform;
    using global::SOLNOTEC.SDK.Platform.Interfaces;
    using global::Crestron.DeviceDrivers.SDK.EntityModel;
    using global::Crestron.SimplSharp;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Threading;

    /// <summary>
    /// This is the PowerView Platform and acts as a top-level device that can manage multiple extensions
    /// </summary>
    public class Platform : CPLLCSDKPlatform {

        #region Local Variables

        /// <summary>
        /// The last group and interval that were started
        /// </summary>
        private string previous;

        /// <summary>
        /// Serialises pv.Link calls, since several queued start requests can run on thread-pool
        /// threads at once.
        /// </summary>
        private readonly object _lock = new object();

        #endregion

        /// <summary>
        /// Static and shared by every Platform instance; it is passed to the base constructor and
        /// its URL is added as a step link.
        /// </summary>
        private static SOLNOTECBaseDevice category = new SOLNOTECBaseDevice { Name = "PowerView Gen 3 Protocol", URL = "http://api.example" };
        private readonly SOLNOTECPowerView pv = new SOLNOTECPowerView();

        #region ShellWithDebug
        public Platform(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources) : base(args, resources, category, "Platform", "EthernetDevice") {
            try {
                // IO and configuration are built before the PowerView callbacks are wired; a
                // failure in either is logged and the platform still constructs.
                constructIO();
                constructHostPlatform();
            }
            catch (Exception ex) { onException("Exception in Platform()", ex); }
        }
        #endregion

        #region Dispose
        public override void Dispose() {
            if (onConsole != null)
                onConsole("DISPOSING PLATFORM");
            // The PowerView handler is disposed before the base so it stops raising callbacks into
            // a platform being torn down.
            pv.Dispose();
            base.Dispose();
        }
        #endregion

        #region handleDebug
        protected override void handleDebug() {
            if (onConsole != null)
                onConsole("APPLY DEBUG");

            base.handleDebug();
            // Re-passes the console after base.handleDebug, so the handler uses the delegate that
            // is current after the debug change.
            pv.setConsole(onConsole);
        }
        #endregion

        /// <summary>
        /// Consruct the IO Class handler
        /// </summary>
        private void constructIO() {
            if (onConsole != null)
                onConsole("CONSTRUCT IO");

            createIO(new CPLLCIO(hasPorts, hasIP));

            if (hasDebug) {
                // Configuration console output is wired only when debugging is available;
                // exceptions are always wired.
                __Args.onConsole = toConsole;
            }

            __Args.onException = onException;
            __Args.addStep("Platform");
            __Args.addLM(category.URL);

            __Args.addString("GroupId", "e82b", "PowerView server Group ID", string.Empty, false, false);

            // Reports validation errors on GroupId under the "Validation" key.
            __Args.errorsOn("Validation", new string[] { "GroupId" });

            // Poll interval in seconds: default 60, range 30 to 3600.
            __Args.addNumber("Interval", "Opateration", "Poll Interval in Seconds", 60, 30, 3600, true, false);
            __Args.addNativeShades();

            // GENERATE THE PORTS INFORMATION FOR YOUR DEVICES HERE.  THE CLASS HAS SOME HELPER FUNCTIONS TO HELP WITH THAT
            CPLLCIO.fillIn(__Args.Args.Definition.Items);
            // The controller calls back into this class's ApplyConfigurationItems override for
            // every step.
            ConfigurationController = new DelegateDataDrivenConfigurationController(__Args.Args, ApplyConfigurationItems, null, null);
            __Args.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// Wire the PowerView handler to the platform
        /// </summary>
        private void constructHostPlatform() {
            if (onConsole != null)
                onConsole("CONSTRUCT HOSTPLATFORM");

            // Both invalid-IP and invalid-connection failures go to the same invalidIPAddress
            // handler.
            pv.onException = onException;
            pv.onError = onError;
            pv.onInvalidIP = invalidIPAddress;
            pv.onInvalidConnection = invalidIPAddress;
            pv.onAdd = pvAdd;
            pv.onUpdate = pvUpdate;
            pv.onEnd = pvEnd;
            pv.setConsole(onConsole);
        }


        /// <summary>
        /// Convert the Parameters to Driver entity values (as required) then store on the extensions list
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values) {

            if (onConsole != null)
                onConsole(string.Format("{0} : APPLYING CONFIGURATION |   Action={1}, stepId={2}", "Platform", action, stepId));

            try {
                // Steps named "Operation" return null right away without calling the base apply.
                if (stepId == "Operation") {
                    return null;
                }

                base.ApplyConfigurationItems(action, stepId, values);

                // The hub is started only on defaults, or on a full apply of the Platform step,
                // and only while no extensions exist yet.
                if ((action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.ApplyDefaults || (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.ApplyAllValues && stepId == "Platform")) && extensions.Count == 0) {
                    string groupId = (__Args.getString("GroupId") ?? string.Empty).Trim();
                    // Clamps the interval to at least 30 seconds, whatever was stored.
                    int updateInterval = System.Math.Max(30, (int)__Args.getLong("Interval"));

                    // Key for the last started settings, e.g. group "e82b" with 60 s gives
                    // "e82b^60"; the same key again does not restart.
                    string check = string.Format("{0}^{1}", groupId, updateInterval);

                    if (check != previous) {
                        // Recorded before the start succeeds; pvStart clears it on failure so the
                        // same values can be retried.
                        previous = check;
                        ThreadPool.QueueUserWorkItem(delegate {
                            // START THE PLATFORM AFTER THE SYSTEM TO ENSURE THAT THE ENVIRONMENT IS FULLY POPULATED BEFORE
                            // ALLOWING ANY DEVICE TO CONNECT
                            ushort i = 0;
                            // Waits at most 180 one-second sleeps (about three minutes) for the
                            // system to start, then starts anyway.
                            while (!hasStartedSystem) {
                                if (++i > 180) {
                                    break;
                                }
                                CrestronEnvironment.Sleep(1000);
                            }
                            pvStart(groupId, updateInterval);
                        });
                    }
                }

            } catch (Exception ex) { onException("Exception in ApplyConfigurationItems()", ex); }

            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Link to the PowerView server with the given group and poll interval
        /// </summary>
        /// <param name="id"></param>
        /// <param name="poll"></param>
        private void pvStart(string id, int poll) {

            if (onConsole != null)
                onConsole(string.Format("{0} : ESTABLISH CONNECTION | groupId={1}, poolInterval={2}", "Platform", id, poll));

            try {
                bool success;

                lock (_lock) {
                    // Link gets the group, poll interval, true and 3; the locked call blocks
                    // concurrent starts until it returns.
                    success = pv.Link(id, poll, true, 3);
                }

                // FORGET WHAT WAS ENTERED SO THAT WE CAN RETRY THE NEXT TIME IF IT FAILS
                if (!success) {
                    // Clearing previous makes the next apply with the same group and interval try
                    // again.
                    previous = null;
                }
            }
            catch (Exception ex) { onException("Exception in pvStart()", ex); }
        }

        /// <summary>
        /// Once the process is over (after the time allocated) then let them know it's end process
        /// </summary>
        private void pvEnd() {

            // IF NECESSARY, DISCONNECT THE CONNECTIONLESS SYSTEM.  REST API DOES NO REQUIRE DISCONNECT SO WE LET THE CALLER KNOW THAT THIS HAS ENDED, BUT.DONT NEED TO DISCOONECT
            if (onConsole != null)
                onConsole("Platform : ESTABLISH END PROCESS");

            try {
                // Only forwards the end notice; this REST client has nothing to disconnect.
                onEnd();
            } catch (Exception ex) { onException("Platform : ESTABLISH END PROCESS", ex); }
        }

        /// <summary>
        /// Fires off for every device that we find -- this is where we get to decide whether or not we have a match for one of our devices.
        /// If we do, we grab its information (such as port number, device ID, etc.) and re-instantiate that object inside the Extension Device, which is tied to the port number we set.  From there
        /// all the IO information (including port, channel, and data) will be sent to the Extension device, which then makes the final verification to update the device state and correct ports
        /// (if IP Control is not specified)
        /// </summary>
        /// <param name="item"></param>
        private void pvAdd(SOLNOTECBaseDevice item) {

            if (onConsole != null)
                onConsole("Platform : ADD DEVICE | device=" + item.ID + ":" + item.Name);

            try {

                // A device already paired is skipped, so repeated discovery does not make
                // duplicates.
                if (filterPairedDevice(item)) {
                    return;
                }

                IPlatformExtension extension = null;

                // Shades are checked before scenes; a device of neither type gets no extension and
                // is ignored.
                if (item is PowerViewShade shade) {
                    // Native-shade use and the shade's hasPosition flag are passed to the paired
                    // shade.
                    extension = new CPLLCSDKPairedShade(this, shade, hasDebug, useNativeShades, shade.hasPosition);
                }

                if (item is PowerViewScene scene) {
                    extension = new CPLLCSDKPairedButton(this, scene, hasDebug);
                }

                if (extension == null) {
                    return;
                }

                // The UX category comes from the extension that was just built.
                establishPairedDevice(extension, item, extension.UxCategory);
            }
            catch (Exception ex) { onException("Exception in pvAdd()", ex); }
        }

        /// <summary>
        /// Fires off after evert device that we find -- this is only fired off when the update interval is hit (which is by default 60 seconds)
        /// </summary>
        /// <param name="device"></param>
        private void pvUpdate(SOLNOTECBaseDevice device) {

            if (onConsole != null)
                onConsole(string.Format("{0} : UPDATE DEVICE | device={1}", "Platform", device.ID));

            try {
                // Hands the polled device to the base onUpdate for matching extensions to refresh.
                onUpdate(device);
            } catch (Exception ex) { onException("Exception in pvUpdate()", ex); }
        }

    }

}
