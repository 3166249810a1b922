namespace SOLNOTEC.BaseClass
{
    /// <summary>Kind of window covering</summary>
    public enum SOLNOTECCoverCat
    {
        shade,
        curtain
    }

    /// <summary>Where a covering rests</summary>
    public enum SOLNOTECMoveState
    {
        closed,
        open,
        stopped
    }

    /// <summary>A window covering: position and tilt run 0 (closed) to 1 (open)</summary>
    public class SOLNOTECCoverDevice : SOLNOTECBaseDevice
    {
        /// <summary>Kind of covering</summary>
        public SOLNOTECCoverCat Category { get; set; }

        /// <summary>Covering can be stopped</summary>
        public bool hasStop { get; protected set; }

        /// <summary>Covering takes a position</summary>
        public bool hasPosition { get; protected set; }

        /// <summary>Covering reports its moves</summary>
        public bool hasTransition { get; protected set; }

        /// <summary>Covering has tilting vanes</summary>
        public bool hasTilt { get; protected set; }

        /// <summary>Vanes can be opened</summary>
        public bool hasOpenTilt { get; protected set; }

        /// <summary>Vanes can be closed</summary>
        public bool hasCloseTilt { get; protected set; }

        /// <summary>Position, 0 closed to 1 open</summary>
        public double position { get; protected set; }

        /// <summary>Tilt, 0 closed to 1 open</summary>
        public double tilt { get; protected set; }

        /// <summary>Resting state</summary>
        public SOLNOTECMoveState state { get; protected set; } = SOLNOTECMoveState.stopped;

        /// <summary>Covering is closed</summary>
        public bool isOn { get; protected set; }

        /// <summary>Open the covering</summary>
        public virtual void setOpen() { unsupported("setOpen"); }

        /// <summary>Close the covering</summary>
        public virtual void setClose() { unsupported("setClose"); }

        /// <summary>Stop the covering</summary>
        public virtual void setStop() { unsupported("setStop"); }

        /// <summary>Move the covering to a position (0..1)</summary>
        public virtual void setPosition(double value) { unsupported("setPosition"); }

        /// <summary>Open the vanes</summary>
        public virtual void setTiltOpen() { unsupported("setTiltOpen"); }

        /// <summary>Close the vanes</summary>
        public virtual void setTiltClose() { unsupported("setTiltClose"); }

        /// <summary>Move the vanes to a position (0..1)</summary>
        public virtual void setTiltPosition(double value) { unsupported("setTiltPosition"); }

        /// <summary>Reports a command the covering does not take</summary>
        private void unsupported(string command)
        {
            onConsole?.Invoke($"{Name}: {command} is not supported");
        }
    }
}
