using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>A list of named buttons shown to the host: one key per slot, "{item}.{first + slot}"</summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        /// <summary>Host that shows the list</summary>
        protected readonly ICPLLCOwner owner;

        /// <summary>Key prefix of the list</summary>
        protected readonly string item;

        /// <summary>Key number of the first slot</summary>
        private readonly int first;

        /// <summary>Number of slots</summary>
        private readonly int number;

        /// <summary>Initializes the list and shows its covering kind as "{item}.type"</summary>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, SOLNOTECCoverCat coverType, int first, string item, int number)
        {
            this.owner = owner;
            this.first = first;
            this.item = item;
            this.number = number;
            owner.publish($"{item}.type", coverType.ToString());
        }

        /// <summary>Button names shown, at most the number of slots</summary>
        public List<string> Items { get; } = new List<string>();

        /// <summary>Shows the names; slots past the last name are cleared</summary>
        public void setItems(IEnumerable<string> names)
        {
            Items.Clear();
            Items.AddRange(names.Take(number));
            for (var slot = 0; slot < number; slot++)
            {
                owner.publish($"{item}.{first + slot}", slot < Items.Count ? Items[slot] : string.Empty);
            }
        }
    }
}
