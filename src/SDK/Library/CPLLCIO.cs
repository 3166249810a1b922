using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Library
{
    /// <summary>How a device is reached (control ports, IP) and the finishing of its configuration items</summary>
    public class CPLLCIO
    {
        /// <summary>Initializes the IO description</summary>
        public CPLLCIO(bool hasPorts, bool hasIP)
        {
            this.hasPorts = hasPorts;
            this.hasIP = hasIP;
        }

        /// <summary>Device uses control ports</summary>
        public bool hasPorts { get; }

        /// <summary>Device is reached over IP</summary>
        public bool hasIP { get; }

        /// <summary>Gives each item what it lacks: its order (position in the list, from 1) and a label (its id)</summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].Order == 0) items[i].Order = i + 1;
                if (string.IsNullOrEmpty(items[i].Label)) items[i].Label = items[i].Id;
            }
        }
    }
}
