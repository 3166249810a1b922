using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>PowerView Shade</summary>
    public class PowerViewShade : SOLNOTECCoverDevice
    {
        /// <summary>Parent hub</summary>
        private readonly PowerViewHub pHub;

        /// <summary>Controller shade ID</summary>
        private int pShadeID;

        /// <summary>Manufacturer controller shade type</summary>
        private int pShadeType;

        /// <summary>Shade capability pattern</summary>
        private int pShadeCapability;

        /// <summary>Room name</summary>
        private string pRoom = string.Empty;

        /// <summary>Specific controller shade options</summary>
        private bool pPrimary = true;

        /// <summary>Specific controller shade options</summary>
        private bool pSecondary;

        /// <summary>Specific controller shade options</summary>
        private bool pTiltOnly;

        /// <summary>Specific controller shade options</summary>
        private bool pTiltOnClosed;

        /// <summary>Specific controller shade options</summary>
        private bool pTilt180;

        /// <summary>Specific controller shade options</summary>
        private bool pTopDown;

        /// <summary>Specific controller shade options</summary>
        private bool pMains;

        /// <summary>Battery percent</summary>
        private int pBattery = -1;

        /// <summary>Battery low state</summary>
        private bool pLowBattery;

        /// <summary>Signal strength</summary>
        private int pSignal;

        /// <summary>Shade use count</summary>
        private int pUseCount;

        /// <summary>Initializes a new shade associated with a hub</summary>
        internal PowerViewShade(PowerViewHub hub, int id, string name)
        {
            // parent association
            pHub = hub;
            assignShadeID(id);

            // unique identifier
            ID = $"{hub.Key}/{id}";
            Address = hub.Address;
            // A blank name falls back to "Shade N", and names are trimmed.
            Name = string.IsNullOrWhiteSpace(name) ? $"Shade {id}" : name.Trim();
            Manufacturer = "Hunter Douglas";
            Model = "Shade";
            Category = SOLNOTECCoverCat.shade;

            // shape
            hasStop = hub.hasStop;
            hasPosition = true;
            hasTransition = true;

            // working
            isAvailable = true;
        }

        #region  To be defined on a per-device basis as appropriate
        /// <summary>Controller shade identifier</summary>
        public int ShadeID => pShadeID;

        /// <summary>Assign the shade identity (internal)</summary>
        private void assignShadeID(int value)
        {
            pShadeID = value;
        }

        /// <summary>Manufacturer's shade type</summary>
        public int ShadeType => pShadeType;

        /// <summary>Assign the shade type (internal)</summary>
        internal void assignShadeType(int value)
        {
            pShadeType = value;
        }

        /// <summary>Shade capability pattern</summary>
        public int Capability => pShadeCapability;

        /// <summary>Assign the shade capability (internal)</summary>
        internal void assignCapability(int value)
        {
            pShadeCapability = value;
        }

        /// <summary>Associated room name</summary>
        public string Room => pRoom;

        /// <summary>Assign the associated room name (internal)</summary>
        internal void assignRoom(string value)
        {
            pRoom = value;
        }

        /// <summary>Shade has primary channel?</summary>
        public bool hasPrimary => pPrimary;

        /// <summary>Assign the shade primary channel option (internal)</summary>
        internal void assignPrimary(bool value)
        {
            pPrimary = value;
        }

        /// <summary>Shade has a vane channel?</summary>
        public bool hasSecondary => pSecondary;

        /// <summary>Assign the shade vane channel option (internal)</summary>
        internal void assignSecondary(bool value)
        {
            pSecondary = value;
        }

        /// <summary>Shade is tilt-only?</summary>
        public bool isTiltOnly => pTiltOnly;

        /// <summary>Assign the tilt-only shade option (internal)</summary>
        internal void assignTiltOnly(bool value)
        {
            pTiltOnly = value;
        }

        /// <summary>Tilt only possible when closed?</summary>
        public bool isTiltOnClosed => pTiltOnClosed;

        /// <summary>Tilt-on-closed option (internal)</summary>
        internal void assignTiltOnClosed(bool value)
        {
            pTiltOnClosed = value;
        }

        /// <summary>Tilt travels 0 degrees to 180 degrees?</summary>
        public bool isTilt180 => pTilt180;

        /// <summary>Assign the 180 degree tilt option (internal)</summary>
        internal void assignTilt180(bool value)
        {
            pTilt180 = value;
        }

        /// <summary>Shade is top-down primary channel?</summary>
        public bool isTopDown => pTopDown;

        /// <summary>Assign the top-down option (internal)</summary>
        internal void assignTopDown(bool value)
        {
            pTopDown = value;
        }

        /// <summary>Shade uses mains power?</summary>
        public bool isMains => pMains;

        /// <summary>Assign the mains status option (internal)</summary>
        internal void assignMains(bool value)
        {
            pMains = value;
        }

        /// <summary>Battery percent, -1 if unknown</summary>
        public int Battery => pBattery;

        /// <summary>Assign the battery percent (internal)</summary>
        internal void assignBattery(int value)
        {
            pBattery = value;
        }

        /// <summary>Shade battery low?</summary>
        public bool isBatteryLow => pLowBattery;

        /// <summary>Assign low battery option (internal)</summary>
        internal void assignBatteryLow(bool value)
        {
            pLowBattery = value;
        }

        /// <summary>Shade signal strength</summary>
        public int Signal => pSignal;

        /// <summary>Assign the shade signal strength (internal)</summary>
        internal void assignSignal(int value)
        {
            pSignal = value;
        }

        /// <summary>Shade use count</summary>
        public int UseCount => pUseCount;

        /// <summary>Assign the shade use count (internal)</summary>
        internal void assignUseCount(int value)
        {
            pUseCount = value;
        }
        #endregion

        /// <summary>Display override</summary>
        /// <returns>String version of this object</returns>
        public override string ToString()
        {
            return $"ID: <{ID}>, Name: <{Name}>, Type: <{ShadeType}>, Capability: <{Capability}>, State: <{state}>, Position: <{position}>{(hasTilt ? $", Tilt: <{tilt}>" : string.Empty)}, Battery: <{Battery}%>, Available: <{(isAvailable ? "Yes" : "No")}>";
        }

        /// <summary>Assign shade controller assigned properties
        /// Assigned after shade initialization block parsed
        /// </summary>
        internal void assignOptions(int capability, bool hasPrimary, bool hasSecondary, bool hasVanes, bool isTiltOnClosed, bool isTilt180, bool isTopDown)
        {
            onConsole?.Invoke($"{Name}: ???{capability}???{hasPrimary}???{hasSecondary}???{hasVanes}???{isTiltOnClosed}???{isTilt180}???{isTopDown}???");
            assignCapability(capability);
            assignPrimary(hasPrimary);
            assignSecondary(hasSecondary);
            // Vanes without a primary rail makes the shade tilt-only, which then has no separate
            // tilt channel.
            assignTiltOnly(hasVanes && !hasPrimary);
            assignTiltOnClosed(isTiltOnClosed);
            assignTilt180(isTilt180);
            assignTopDown(isTopDown);
            // Tilt is exposed only when vanes and a rail both exist, and tilt-only shades use
            // position instead.
            hasTilt = hasVanes & hasPrimary;
            hasOpenTilt = hasTilt;
            hasCloseTilt = hasTilt;
        }

        /// <summary>Assign shade value</summary>
        /// <param name="value">Shade position value</param>
        /// <param name="tiltValue">Tilt position value, null for no change</param>
        /// <returns>Whether the reported position changed</returns>
        internal bool assignPosition(double value, double? tiltValue)
        {
            onConsole?.Invoke($"{Name}: ???{value}???{tiltValue}???");

            var clamped = clamp(value);
            // The first assignment always reports a change, and after that a move under 0.005 is
            // ignored.
            var moved = !isInitialized || Math.Abs(clamped - position) >= 0.005;

            // primary
            position = clamped;

            // simple percent logic
            state = position <= 0.005 ? SOLNOTECMoveState.closed : position >= 0.995 ? SOLNOTECMoveState.open : SOLNOTECMoveState.stopped;
            // isOn means closed here, not open.
            isOn = state == SOLNOTECMoveState.closed;
            isInitialized = true;

            // tilt, does the shade have a tilt and a tilt value
            if (hasTilt && tiltValue != null)
            {
                var tval = clamp(tiltValue.Value);
                // Tilt changes use the same 0.005 threshold as position.
                if (Math.Abs(tval - tilt) >= 0.005)
                {
                    moved = true;
                }

                tilt = tval;
            }

            return moved;
        }

        /// <summary>Assign the shade availability</summary>
        /// <param name="value">Whether the shade is available</param>
        /// <returns>Whether availability changed</returns>
        internal bool assignAvailable(bool value)
        {
            onConsole?.Invoke($"{Name}: ???{value}???");
            var changed = value != isAvailable;
            isAvailable = value;
            return changed;
        }

        /// <summary>Clamp to 0..1 range</summary>
        /// <param name="value">Value to test (0..1)</param>
        /// <returns>Adjusted value</returns>
        internal static double clamp(double value)
        {
            // NaN passes through unchanged, since both comparisons are false.
            return value < 0 ? 0.0 : (value > 1 ? 1.0 : value);
        }

        /// <summary>Open the shade</summary>
        public override void setOpen()
        {
            onConsole?.Invoke($"PowerViewShade-{Name}???");
            pHub.moveShade(this, 1.0);
        }

        /// <summary>Close the shade</summary>
        public override void setClose()
        {
            onConsole?.Invoke($"PowerViewShade-{Name}???");
            pHub.moveShade(this, 0);
        }

        /// <summary>Stop and position the shade (Gen 2 only)</summary>
        public override void setStop()
        {
            onConsole?.Invoke($"PowerViewShade-{Name}???");
            pHub.stopShade(this);
        }

        /// <summary>Move the shade to a specific position</summary>
        /// <param name="value">Position to move to (0, close, .. 1, open)</param>
        public override void setPosition(double value)
        {
            onConsole?.Invoke($"{Name}: ???{value}???");
            pHub.moveShade(this, clamp(value));
        }

        /// <summary>Open the shade's louvers</summary>
        public override void setTiltOpen()
        {
            onConsole?.Invoke($"{Name}: ???{hasTilt}???");
            if (hasTilt)
            {
                pHub.tiltShade(this, 1.0);
            }
        }

        /// <summary>Close the shade's louvers</summary>
        public override void setTiltClose()
        {
            onConsole?.Invoke($"{Name}: ???{hasTilt}???");
            if (hasTilt)
            {
                pHub.tiltShade(this, 0);
            }
        }

        /// <summary>Move the shade's louvers to a specific position</summary>
        /// <param name="value">Position to move to (0, close, .. 1, open)</param>
        public override void setTiltPosition(double value)
        {
            onConsole?.Invoke($"{Name}: ???{value}???{hasTilt}???");
            if (hasTilt)
            {
                pHub.tiltShade(this, clamp(value));
            }
        }
    }
}
