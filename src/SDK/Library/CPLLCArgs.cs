using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Library
{
    /// <summary>Builds a driver's configuration steps and items and keeps the values the host applies</summary>
    public class CPLLCArgs
    {
        /// <summary>Item id of the native-shades choice</summary>
        public const string cNativeShades = "NativeShades";

        /// <summary>Informational callback</summary>
        public Action<string> onConsole;

        /// <summary>Exception callback</summary>
        public Action<string, Exception> onException;

        /// <summary>Stored value per item id</summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>Item ids that errors are reported on, per error key</summary>
        private readonly Dictionary<string, string[]> _errorsOn = new Dictionary<string, string[]>();

        /// <summary>The definition handed to the host</summary>
        public DataDrivenConfiguration Args { get; } = new DataDrivenConfiguration();

        /// <summary>The controller the host applies through</summary>
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        /// <summary>Starts a step; items added next belong to it</summary>
        public void addStep(string id)
        {
            Args.Definition.Steps.Add(new ConfigurationStep { Id = id });
        }

        /// <summary>Puts a "learn more" link on the current step</summary>
        public void addLM(string url)
        {
            Args.Definition.Steps.Last().LearnMoreUrl = url;
        }

        /// <summary>Adds a text item</summary>
        public void addString(string id, string hint, string label, string value, bool required, bool readOnly)
        {
            add(id, ConfigurationItemType.String, hint, label, value, required, readOnly);
        }

        /// <summary>Adds a whole-number item; stored values are kept within minimum..maximum</summary>
        public void addNumber(string id, string hint, string label, long value, long minimum, long maximum, bool required, bool readOnly)
        {
            var item = add(id, ConfigurationItemType.Number, hint, label, value, required, readOnly);
            item.Minimum = minimum;
            item.Maximum = maximum;
        }

        /// <summary>Adds the choice to show shades with the host's own shade controls (on by default)</summary>
        public void addNativeShades()
        {
            add(cNativeShades, ConfigurationItemType.Boolean, "Shades", "Use native shade controls", true, false, false);
        }

        /// <summary>Reports errors under this key on these items</summary>
        public void errorsOn(string key, string[] itemIds)
        {
            _errorsOn[key] = itemIds;
        }

        /// <summary>Stored text, else the default</summary>
        public string getString(string id)
        {
            return Convert.ToString(value(id), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>Stored number, else the default</summary>
        public long getLong(string id)
        {
            return Convert.ToInt64(value(id) ?? 0L, CultureInfo.InvariantCulture);
        }

        /// <summary>Stored choice, else the default</summary>
        public bool getBool(string id)
        {
            return Convert.ToBoolean(value(id) ?? false, CultureInfo.InvariantCulture);
        }

        /// <summary>Stores the applied values; numbers are clamped to their item's range, a value that does not convert is dropped</summary>
        public void setValues(IDictionary<string, DriverEntityValue?> values)
        {
            foreach (var pair in values)
            {
                var item = Args.Definition.Items.Find(x => x.Id == pair.Key);
                try
                {
                    object stored = pair.Value?.Value;
                    if (item != null && stored != null && item.Type == ConfigurationItemType.Number)
                        stored = Math.Min(item.Maximum ?? long.MaxValue, Math.Max(item.Minimum ?? long.MinValue, Convert.ToInt64(stored, CultureInfo.InvariantCulture)));
                    else if (item != null && stored != null && item.Type == ConfigurationItemType.Boolean)
                        stored = Convert.ToBoolean(stored, CultureInfo.InvariantCulture);
                    lock (_values) _values[pair.Key] = stored;
                    onConsole?.Invoke($"CONFIGURATION {pair.Key}={stored}");
                }
                catch (Exception ex) { onException?.Invoke($"CONFIGURATION {pair.Key}", ex); }
            }
        }

        /// <summary>Stores every item's default</summary>
        public void setDefaults()
        {
            lock (_values)
            {
                _values.Clear();
                foreach (var item in Args.Definition.Items)
                    _values[item.Id] = item.DefaultValue?.Value;
            }
        }

        /// <summary>The message on every item that errorsOn named, prefixed by its key; null when none are named</summary>
        public ConfigurationItemErrors errors(string message)
        {
            if (_errorsOn.Count == 0) return null;
            var errors = new ConfigurationItemErrors();
            foreach (var pair in _errorsOn)
                foreach (var id in pair.Value)
                    errors.Add(id, $"{pair.Key}: {message}");
            return errors;
        }

        /// <summary>Adds an item to the current step</summary>
        private ConfigurationItem add(string id, ConfigurationItemType type, string hint, string label, object value, bool required, bool readOnly)
        {
            var item = new ConfigurationItem { Id = id, StepId = Args.Definition.Steps.LastOrDefault()?.Id, Type = type, Hint = hint, Label = label, DefaultValue = new DriverEntityValue(value), Required = required, ReadOnly = readOnly };
            Args.Definition.Items.Add(item);
            return item;
        }

        /// <summary>Stored value, else the item's default</summary>
        private object value(string id)
        {
            lock (_values)
            {
                object stored;
                if (_values.TryGetValue(id, out stored) && stored != null) return stored;
            }
            return Args.Definition.Items.Find(x => x.Id == id)?.DefaultValue?.Value;
        }
    }
}
