namespace SOLNOTEC.Support {

    /// <summary>
    /// Raised with the new analog level
    /// </summary>
    public delegate void SOLNOTECAnalogChanged(ushort value);
}
