using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>A device with a list of named buttons, such as the modes of a covering</summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        /// <summary>Kind of covering the buttons belong to</summary>
        public SOLNOTECCoverCat Category { get; set; }

        /// <summary>Button names, in display order</summary>
        public List<string> Buttons { get; } = new List<string>();
    }
}
