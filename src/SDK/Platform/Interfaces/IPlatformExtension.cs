namespace SOLNOTEC.SDK.Platform.Interfaces {

    using Crestron.DeviceDrivers.EntityModel;

    /// <summary>
    /// The platform side of a paired extension: how it is shown and the platform events it follows
    /// </summary>
    public interface IPlatformExtension : IPlatformDevice {

        /// <summary>How the host shows the device</summary>
        DeviceUxCategory UxCategory { get; set; }

        /// <summary>The platform is going away</summary>
        void onPlatformDisconnect();

        /// <summary>The licence became valid (true) or expired (false)</summary>
        void onLicenseStateChanged(bool state);

        /// <summary>Debugging was turned on or off</summary>
        void onDebuggingStateChange(bool state);
    }

}
