/*
 * Makes the button-list device build an interlock list as its inner list, then passes reads of the
 * current value and mode changes through to that list, logging each creation and mode change to
 * the console callback.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{Name} new extensionButtonListInterlock {item}:{number}");
            return new CPLLCSDKExtensionUIListInterlock(owner, coverType, 100, item, number);
        }

        /// <summary>
        /// Yields an empty string, never null, when _list is null or holds another list type.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        public void setMode(string mode)
        {
            onConsole?.Invoke($"{Name} ListInterlock MODE {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
