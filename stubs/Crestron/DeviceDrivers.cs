// Stand-in for the Crestron Home driver SDK (Crestron.DeviceDrivers.*) that hands a platform driver its
// creation arguments, its resources and its configuration. Only the types and members the driver and the
// example host use, with plain behaviour: values are stored as given, the controller calls the driver's
// apply callback, and the resources raise events for the system start and for each paired device.
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>What the host hands a driver it creates</summary>
    public class DriverControllerCreationArgs
    {
        /// <summary>Creates the arguments for one driver instance</summary>
        public DriverControllerCreationArgs(string containerId, string driverId)
        {
            ContainerId = containerId;
            DriverId = driverId;
        }

        /// <summary>The container (room/system) the driver lives in</summary>
        public string ContainerId { get; }

        /// <summary>The driver instance</summary>
        public string DriverId { get; }
    }

    /// <summary>How the host shows a paired device</summary>
    public enum DeviceUxCategory
    {
        Shade,
        OpenCloseShade,
        Button,
        Custom
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One configuration value (string, number or boolean)</summary>
    public struct DriverEntityValue
    {
        /// <summary>Wraps a value</summary>
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        /// <summary>The wrapped value</summary>
        public object Value { get; }

        /// <summary>The value as invariant text</summary>
        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>A device the driver pairs with the host</summary>
    public class PairedDeviceEventArgs : EventArgs
    {
        /// <summary>Device identifier</summary>
        public string Id { get; set; }

        /// <summary>Device name</summary>
        public string Name { get; set; }

        /// <summary>The object the driver pairs (its extension)</summary>
        public object Device { get; set; }

        /// <summary>How the host shows it</summary>
        public DeviceUxCategory UxCategory { get; set; }
    }

    /// <summary>What the host lends a driver: the system start signal and the pairing of devices</summary>
    public class DriverImplementationResources
    {
        /// <summary>The control system has finished starting</summary>
        public bool IsSystemStarted { get; private set; }

        /// <summary>Raised once when the control system has started</summary>
        public event EventHandler SystemStarted;

        /// <summary>Raised for each device the driver pairs</summary>
        public event EventHandler<PairedDeviceEventArgs> PairedDeviceAdded;

        /// <summary>Host side: the system has started</summary>
        public void StartSystem()
        {
            IsSystemStarted = true;
            SystemStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Driver side: hands a paired device to the host</summary>
        public void AddPairedDevice(string id, string name, object device, DeviceUxCategory category)
        {
            PairedDeviceAdded?.Invoke(this, new PairedDeviceEventArgs { Id = id, Name = name, Device = device, UxCategory = category });
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.Extensions
{
    /// <summary>The driver's callback that applies the values of one configuration step</summary>
    public delegate ConfigurationItemErrors ApplyConfigurationItemsHandler(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.SDK.Extensions;

    /// <summary>Kind of configuration value</summary>
    public enum ConfigurationItemType
    {
        String,
        Number,
        Boolean
    }

    /// <summary>One configuration step (a page the host shows)</summary>
    public class ConfigurationStep
    {
        /// <summary>Step identifier</summary>
        public string Id { get; set; }

        /// <summary>"Learn more" link shown on the step</summary>
        public string LearnMoreUrl { get; set; }
    }

    /// <summary>One configuration item</summary>
    public class ConfigurationItem
    {
        /// <summary>Item identifier</summary>
        public string Id { get; set; }
        /// <summary>Step the item is shown on</summary>
        public string StepId { get; set; }
        /// <summary>Kind of value</summary>
        public ConfigurationItemType Type { get; set; }
        /// <summary>Text shown beside the value</summary>
        public string Label { get; set; }
        /// <summary>Hint shown in the empty field</summary>
        public string Hint { get; set; }
        /// <summary>Value before the user sets one</summary>
        public DriverEntityValue? DefaultValue { get; set; }
        /// <summary>Lowest number allowed</summary>
        public long? Minimum { get; set; }
        /// <summary>Highest number allowed</summary>
        public long? Maximum { get; set; }
        /// <summary>A value must be given</summary>
        public bool Required { get; set; }
        /// <summary>Shown but not changed</summary>
        public bool ReadOnly { get; set; }
        /// <summary>Place in the list, from 1</summary>
        public int Order { get; set; }
    }

    /// <summary>The steps and items a driver asks the host to fill in</summary>
    public class ConfigurationDefinition
    {
        /// <summary>The steps, in order</summary>
        public List<ConfigurationStep> Steps { get; } = new List<ConfigurationStep>();
        /// <summary>The items of every step, in order</summary>
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    /// <summary>The configuration a data-driven controller works from</summary>
    public class DataDrivenConfiguration
    {
        /// <summary>The steps and items</summary>
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    /// <summary>Errors the driver reports per configuration item</summary>
    public class ConfigurationItemErrors
    {
        /// <summary>Message per item identifier</summary>
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();

        /// <summary>Adds (or replaces) the error of one item</summary>
        public void Add(string itemId, string message)
        {
            Errors[itemId] = message;
        }
    }

    /// <summary>Host side of a driver's configuration</summary>
    public abstract class DataDrivenConfigurationController
    {
        /// <summary>What an apply does</summary>
        public enum ApplyConfigurationAction
        {
            ApplyDefaults,
            ApplyAllValues,
            ApplyChangedValues
        }

        /// <summary>Creates the controller for a configuration</summary>
        protected DataDrivenConfigurationController(DataDrivenConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>The steps and items</summary>
        public DataDrivenConfiguration Configuration { get; }

        /// <summary>Host side: applies the values of one step; null when the driver reports no errors</summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    /// <summary>A controller that hands each apply to a driver callback</summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly ApplyConfigurationItemsHandler _apply;
        private readonly Action<string> _applied;
        private readonly Action<string, ConfigurationItemErrors> _rejected;

        /// <summary>Creates the controller; applied/rejected (may be null) hear each step's outcome</summary>
        public DelegateDataDrivenConfigurationController(DataDrivenConfiguration configuration, ApplyConfigurationItemsHandler apply, Action<string> applied, Action<string, ConfigurationItemErrors> rejected)
            : base(configuration)
        {
            _apply = apply;
            _applied = applied;
            _rejected = rejected;
        }

        /// <summary>Calls the driver callback and tells the outcome listeners</summary>
        public override ConfigurationItemErrors ApplyConfigurationItems(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            var errors = _apply(action, stepId, values ?? new Dictionary<string, DriverEntityValue?>());
            if (errors == null || errors.Errors.Count == 0) _applied?.Invoke(stepId);
            else _rejected?.Invoke(stepId, errors);
            return errors;
        }
    }
}
