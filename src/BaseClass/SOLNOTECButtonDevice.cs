namespace SOLNOTEC.BaseClass
{
    /// <summary>A device that is pressed, such as a scene</summary>
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        /// <summary>Press the button</summary>
        public virtual void setPress()
        {
            onConsole?.Invoke($"{Name}: setPress is not supported");
        }
    }
}
