namespace SOLNOTEC.SDK.Platform.Interfaces {

    using SOLNOTEC.BaseClass;

    /// <summary>
    /// The device side of a paired extension: what it shows and what the host asks of it
    /// </summary>
    public interface IPlatformDevice {

        /// <summary>Identifier of the device the extension is paired with</summary>
        string ID { get; }

        /// <summary>Refreshes what the host shows from the device</summary>
        void Update();

        /// <summary>Links the extension to its device once the platform has announced every device</summary>
        void Link();

        /// <summary>Triggers the device on behalf of a user</summary>
        void Trigger(string user);

        /// <summary>Hands the extension a new device to stand for</summary>
        void updateDevice(SOLNOTECBaseDevice device);
    }

}
