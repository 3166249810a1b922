namespace SOLNOTEC.SDK.Extension
{
    /// <summary>Shows values to the host</summary>
    public interface ICPLLCOwner
    {
        /// <summary>Shows a value to the host under a key</summary>
        void publish(string key, string value);
    }
}
