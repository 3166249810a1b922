using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>Shows the buttons of a list device to the host</summary>
    public class CPLLCSDKDeviceButtonList
    {
        /// <summary>Informational callback</summary>
        public Action<string> onConsole;

        /// <summary>Host that shows the list</summary>
        protected readonly ICPLLCOwner owner;

        /// <summary>List shown to the host</summary>
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        /// <summary>Initializes the list and shows the device's buttons</summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            Name = device.Name;
            coverType = device.Category;
            _list = newList(item, number);
            _list.setItems(device.Buttons);
        }

        /// <summary>Device name</summary>
        public string Name { get; }

        /// <summary>Kind of covering, passed on to the list</summary>
        public SOLNOTECCoverCat coverType { get; }

        /// <summary>Makes the list; slots are keyed from 0</summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{Name} new extensionButtonList {item}:{number}");
            return new CPLLCSDKExtensionUIButtonList(owner, coverType, 0, item, number);
        }
    }
}
