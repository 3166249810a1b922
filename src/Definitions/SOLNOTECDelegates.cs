using System;

namespace SOLNOTEC.Definitions
{
    /// <summary>Hands on one line of text</summary>
    public delegate void sendString(string line);

    /// <summary>Hands on an exception and where it happened</summary>
    public delegate void sendException(string area, Exception ex);
}
