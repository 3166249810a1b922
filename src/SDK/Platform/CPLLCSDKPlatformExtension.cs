namespace SOLNOTEC.SDK.Platform {
    #region Using isn't necessary in Simpl# Pro

    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Definitions;
    using SOLNOTEC.SDK.Library;
    using SOLNOTEC.SDK.Platform.Interfaces;
    using Crestron.DeviceDrivers.EntityModel;
    using Crestron.DeviceDrivers.EntityModel.Data;
    using Crestron.DeviceDrivers.SDK;
    using Crestron.DeviceDrivers.SDK.EntityModel;
    using Crestron.DeviceDrivers.SDK.Extensions;
    using System;
    using System.Collections.Generic;
    using SOLNOTEC.SDK.Extension;

    #endregion

    /// <summary>
    /// THE EXTENSION IS A BASE CLASS THAT MANAGES THE INDIVIDUAL DEVICE
    /// AND CONSOLIDATES ALL THE COMMUNICATION RULES
    /// </summary>
    public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, IPlatformDevice, IPlatformExtension {

        /// <summary>
        /// When assigned, fires off the extension console; null until the first handler is added,
        /// so every raise checks it first.
        /// </summary>
        public event sendString onExtensionConsole;

        /// <summary>
        /// When assigned, receives the exceptions of the extension
        /// </summary>
        public event sendException onExtensionException;


        private CPLLCSDKPlatform _platform;
        private DeviceUxCategory _uxCategory;

        /// <summary>
        /// Fires off when the configuration is applied to the extension
        /// </summary>
        internal Action<CPLLCSDKPlatformExtension> starting;

        /// <summary>
        /// The Owner Platform Device that is instantiating the extension
        /// </summary>
        internal CPLLCSDKPlatform owner { get { return _platform; } set { _platform = value; } }

        /// <summary>
        /// The device UXCategory used when pairing the extension
        /// </summary>
        public DeviceUxCategory UxCategory { get { return _uxCategory; } set { _uxCategory = value; } }

        /// <summary>
        /// True once the configuration has been applied to the extension; ApplyConfigurationItems
        /// sets it before the starting callback and the base apply run.
        /// </summary>
        public bool hasApplied { get; private set; }


        /// <summary>
        /// When an exception is thrown, log it here
        /// </summary>
        /// <param name="area"></param>
        /// <param name="ex"></param>
        public override void onException(string area, Exception ex) {

            // With no handler attached the exception is silently dropped; nothing is rethrown to
            // the caller.
            if (onExtensionException != null) {
                onExtensionException(area, ex);
            }
        }



        //
        //-------------------------------------------------
        //           IPlatformDevice Implementation
        //-------------------------------------------------
        //
        public virtual void Update() {
            // Update only forwards to onUpdate, so derived classes extend behaviour there rather
            // than by overriding Update.
            onUpdate();
        }

        public virtual void Link() {
            // INSERT YOUR CODE RESPONSIBLE FOR ESTABLISHING A NEW CONNECTION HERE
        }

        public virtual void Trigger(string user) {
            // INSERT YOUR CODE FOR TRIGGERING A REMOTE DEVICE HERE
        }

        public virtual void updateDevice(SOLNOTECBaseDevice device) {
            // THIS KICK OFF PROCESS IS INTENDED TO ALLOW YOUR NEW DEVICE TO STAND ALONE AS AN OPERATIONAL PIECE.
            // NO OTHER EXTENSION SHOULD OVERRIDE THIS EVENT, BECAUSE THEY SHOULD BE AN EXTENSION TO THIS ONE
        }

        public virtual void onDebuggingStateChange(bool state) {
            // Both the extension's own flag and its Settings copy are set so either one can be
            // read for the debugging state.
            isTesting = state;
            Settings.isTesting = state;
        }


        #region IPlatformExtension Implementation

        // THESE OVERRIDES PROVIDE A SET OF EVENT DRIVEN EVENTS WHEN IMPLEMENTED.  THIS ENSURES THAT THE EXTENSION STAYS IN-SYNC WITH THE MAIN PLATFORM

        public virtual void onPlatformDisconnect() {
            // A platform disconnect stops this extension's polling, so it does not keep polling
            // while the platform is down.
            stopPolling();
        }
        #endregion

        /// <summary>
        /// Creates the extension for the owning platform
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="id"></param>
        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
            : base(owner.containerId(), owner.driverId(), id) {
            // Failures here are reported through onException instead of thrown, so a half-built
            // extension can still exist; owner may be unset if an assignment fails.
            try {
                this.owner = owner;
                // Routes the base console output into this extension's onExtensionConsole event.
                onConsole = toConsole;
                Settings.isExtension = false;
                // Starts licensed and enabled; onLicenseStateChanged later changes the licence
                // state.
                isLicensed = true;
                isEnabled = true;
            } catch (Exception ex) {
                onException("Exception in CPLLCSDKPlatformExtension()", ex);
            }
        }

        /// <summary>
        /// Always updates isLicensed first, then runs exactly one of onLicenseExpired or
        /// onIsLicensed for the new state.
        /// </summary>
        public void onLicenseStateChanged(bool state) {
            if (onConsole != null) {
                onConsole(string.Format("LICENSE CHANGED: {0}", state));
            }
            isLicensed = state;
            if (!isLicensed) {
                onLicenseExpired();
            } else {
                onIsLicensed();
            }
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            // The flag is set and starting is raised before the base apply, so the handler runs
            // before the values are applied by the base class.
            hasApplied = true;
            if (starting != null) {
                starting(this);
            }
            return base.ApplyConfigurationItems(action, stepId, values);
        }

        private void toConsole(string line) {
            if (onExtensionConsole != null) {
                onExtensionConsole(line);
            }
        }



    }

}
