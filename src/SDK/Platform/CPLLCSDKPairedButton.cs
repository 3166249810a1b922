namespace SOLNOTEC.SDK.Platform {

    using SOLNOTEC.BaseClass;
    using Crestron.DeviceDrivers.EntityModel;

    /// <summary>
    /// A button (scene) paired with the host: a press fires it; shows whether it is online
    /// </summary>
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension {

        private readonly SOLNOTECButtonDevice _button;

        /// <summary>
        /// Pairs a button
        /// </summary>
        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool debug)
            : base(owner, device.ID) {
            _button = device as SOLNOTECButtonDevice;
            UxCategory = DeviceUxCategory.Button;
            onDebuggingStateChange(debug);
        }

        /// <summary>
        /// Press the button; refused while the extension is not enabled (licensed)
        /// </summary>
        public void setPress() {
            if (isTesting && onConsole != null)
                onConsole(string.Format("{0} : PRESS", ID));
            if (!isEnabled || _button == null) {
                if (onConsole != null)
                    onConsole(string.Format("{0} : PRESS REFUSED, not enabled", ID));
                return;
            }
            _button.setPress();
        }

        /// <summary>
        /// A trigger from a user is a press
        /// </summary>
        public override void Trigger(string user) {
            setPress();
        }

        /// <summary>
        /// Shows the button's state once every device has been announced
        /// </summary>
        public override void Link() {
            onUpdate();
        }

        /// <summary>
        /// Shows whether the button is online; nothing after the platform has gone
        /// </summary>
        protected override void onUpdate() {
            if (!isPolling || _button == null)
                return;
            publish("online", _button.isAvailable ? "true" : "false");
        }
    }

}
