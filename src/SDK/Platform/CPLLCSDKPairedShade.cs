namespace SOLNOTEC.SDK.Platform {

    using SOLNOTEC.BaseClass;
    using Crestron.DeviceDrivers.EntityModel;
    using System;
    using System.Globalization;

    /// <summary>
    /// A shade paired with the host: hands the host's commands to the shade and shows the shade's state
    /// (position and tilt in percent, resting state, online)
    /// </summary>
    public class CPLLCSDKPairedShade : CPLLCSDKPlatformExtension {

        private readonly SOLNOTECCoverDevice _shade;

        /// <summary>
        /// Pairs a shade the way PlatformPair makes it: native shades from the platform, position from the shade
        /// </summary>
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool debug)
            : this(owner, device, debug, owner.useNativeShades, device is SOLNOTECCoverDevice && ((SOLNOTECCoverDevice)device).hasPosition) {
        }

        /// <summary>
        /// Pairs a shade; shown as a native shade (with or without position) or with the driver's own controls
        /// </summary>
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool debug, bool nativeShades, bool hasPosition)
            : base(owner, device.ID) {
            _shade = device as SOLNOTECCoverDevice;
            UxCategory = !nativeShades ? DeviceUxCategory.Custom : (hasPosition ? DeviceUxCategory.Shade : DeviceUxCategory.OpenCloseShade);
            onDebuggingStateChange(debug);
        }

        /// <summary>Open the shade</summary>
        public void setOpen() {
            if (allowed("OPEN"))
                _shade.setOpen();
        }

        /// <summary>Close the shade</summary>
        public void setClose() {
            if (allowed("CLOSE"))
                _shade.setClose();
        }

        /// <summary>Stop the shade</summary>
        public void setStop() {
            if (allowed("STOP"))
                _shade.setStop();
        }

        /// <summary>Move the shade to a percent (0 closed .. 100 open)</summary>
        public void setPosition(int percent) {
            if (allowed("POSITION " + percent))
                _shade.setPosition(percent / 100.0);
        }

        /// <summary>Open the vanes</summary>
        public void setTiltOpen() {
            if (allowed("TILT OPEN"))
                _shade.setTiltOpen();
        }

        /// <summary>Close the vanes</summary>
        public void setTiltClose() {
            if (allowed("TILT CLOSE"))
                _shade.setTiltClose();
        }

        /// <summary>Move the vanes to a percent (0 closed .. 100 open)</summary>
        public void setTiltPosition(int percent) {
            if (allowed("TILT POSITION " + percent))
                _shade.setTiltPosition(percent / 100.0);
        }

        /// <summary>
        /// Shows the shade's current state once every device has been announced
        /// </summary>
        public override void Link() {
            onUpdate();
        }

        /// <summary>
        /// Shows the shade's state; nothing after the platform has gone
        /// </summary>
        protected override void onUpdate() {
            if (!isPolling || _shade == null)
                return;
            publish("position", percent(_shade.position));
            if (_shade.hasTilt)
                publish("tilt", percent(_shade.tilt));
            publish("state", _shade.state.ToString());
            publish("online", _shade.isAvailable ? "true" : "false");
        }

        /// <summary>
        /// A command goes to the shade only while the extension is enabled (licensed)
        /// </summary>
        private bool allowed(string command) {
            if (isTesting && onConsole != null)
                onConsole(string.Format("{0} : {1}", ID, command));
            if (isEnabled && _shade != null)
                return true;
            if (onConsole != null)
                onConsole(string.Format("{0} : {1} REFUSED, not enabled", ID, command));
            return false;
        }

        private static string percent(double value) {
            return ((int)Math.Round(value * 100)).ToString(CultureInfo.InvariantCulture);
        }
    }

}
