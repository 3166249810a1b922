using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>Settings the host reads from an extension</summary>
    public class CPLLCSDKExtensionSettings
    {
        /// <summary>Extension writes its debug lines</summary>
        public bool isTesting { get; set; }

        /// <summary>Extension extends another device rather than standing alone</summary>
        public bool isExtension { get; set; }
    }

    /// <summary>A device shown to the host: its identity, licence state, configuration and published values</summary>
    public class CPLLCSDKExtensionBase : ICPLLCOwner
    {
        /// <summary>Informational callback</summary>
        public Action<string> onConsole;

        /// <summary>Raised with key and value each time a published value changes</summary>
        public event Action<string, string> onPublished;

        /// <summary>Published value per key</summary>
        private readonly Dictionary<string, string> _published = new Dictionary<string, string>();

        /// <summary>Initializes the extension and its configuration controller</summary>
        protected CPLLCSDKExtensionBase(string containerId, string driverId, string id)
        {
            ContainerId = containerId;
            DriverId = driverId;
            ID = id;
            ConfigurationController = new DelegateDataDrivenConfigurationController(new DataDrivenConfiguration(), ApplyConfigurationItems, null, null);
        }

        /// <summary>Container the driver lives in</summary>
        public string ContainerId { get; }

        /// <summary>Driver instance</summary>
        public string DriverId { get; }

        /// <summary>Identifier of the device the extension shows</summary>
        public string ID { get; }

        /// <summary>The controller the host applies the extension's configuration through</summary>
        public DataDrivenConfigurationController ConfigurationController { get; }

        /// <summary>Settings the host reads</summary>
        public CPLLCSDKExtensionSettings Settings { get; } = new CPLLCSDKExtensionSettings();

        /// <summary>Debug lines are written</summary>
        public bool isTesting { get; set; }

        /// <summary>The licence is valid</summary>
        public bool isLicensed { get; protected set; }

        /// <summary>Commands are taken</summary>
        public bool isEnabled { get; protected set; }

        /// <summary>The extension takes updates from its platform</summary>
        public bool isPolling { get; private set; } = true;

        /// <summary>Shows a value to the host; the change event is raised only when the value differs</summary>
        public void publish(string key, string value)
        {
            lock (_published)
            {
                string old;
                if (_published.TryGetValue(key, out old) && old == value) return;
                _published[key] = value;
            }
            onPublished?.Invoke(key, value);
        }

        /// <summary>The value shown under a key, null when none</summary>
        public string published(string key)
        {
            lock (_published)
            {
                string value;
                return _published.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>Reports an exception on the console</summary>
        public virtual void onException(string area, Exception ex)
        {
            onConsole?.Invoke($"{area}: {ex.Message}");
        }

        /// <summary>Refreshes what the host shows; derived extensions publish their state here</summary>
        protected virtual void onUpdate()
        {
        }

        /// <summary>Stops taking updates and shows the device offline</summary>
        public void stopPolling()
        {
            isPolling = false;
            publish("online", "false");
        }

        /// <summary>Licence expired: commands are refused</summary>
        protected virtual void onLicenseExpired()
        {
            isEnabled = false;
            publish("enabled", "false");
        }

        /// <summary>Licensed: commands are taken</summary>
        protected virtual void onIsLicensed()
        {
            isEnabled = true;
            publish("enabled", "true");
        }

        /// <summary>Applies the extension's configuration; the base has no items and reports no errors</summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{ID} : APPLYING CONFIGURATION | Action={action}, stepId={stepId}");
            return null;
        }
    }
}
