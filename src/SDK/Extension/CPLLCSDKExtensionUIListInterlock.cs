using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>A button list with exactly one item selected once a mode is set</summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        /// <summary>Initializes the list</summary>
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, SOLNOTECCoverCat coverType, int first, string item, int number)
            : base(owner, coverType, first, item, number)
        {
        }

        /// <summary>Selected item, "" before any mode is set</summary>
        public string Current { get; private set; } = string.Empty;

        /// <summary>Selects the named item and shows it as "{item}.selected"; an unknown name changes nothing</summary>
        public void setMode(string name)
        {
            if (!Items.Contains(name))
            {
                return;
            }
            Current = name;
            owner.publish($"{item}.selected", name);
        }
    }
}
