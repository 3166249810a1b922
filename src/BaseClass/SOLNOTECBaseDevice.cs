using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>A device the driver finds and hands to the platform</summary>
    public class SOLNOTECBaseDevice
    {
        /// <summary>Informational callback</summary>
        public Action<string> onConsole;

        /// <summary>Exception callback</summary>
        public Action<string, Exception> onException;

        /// <summary>Unique identifier</summary>
        public string ID { get; set; } = string.Empty;

        /// <summary>Display name</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Network address of the controller that owns the device</summary>
        public string Address { get; set; } = string.Empty;

        /// <summary>Maker</summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>Model</summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>Information link</summary>
        public string URL { get; set; } = string.Empty;

        /// <summary>Device can be reached</summary>
        public bool isAvailable { get; set; }

        /// <summary>Device has reported its state at least once</summary>
        public bool isInitialized { get; set; }
    }
}
