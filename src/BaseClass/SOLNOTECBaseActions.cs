using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>A handler that links to a controller and reports the devices it finds</summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        /// <summary>Informational callback</summary>
        public Action<string> onConsole;

        /// <summary>Exception callback</summary>
        public Action<string, Exception> onException;

        /// <summary>Error callback</summary>
        public Action<string> onError;

        /// <summary>A configured address is wrong</summary>
        public Action onInvalidIP;

        /// <summary>No connection could be made</summary>
        public Action onInvalidConnection;

        /// <summary>A device was found</summary>
        public Action<SOLNOTECBaseDevice> onAdd;

        /// <summary>A device changed</summary>
        public Action<SOLNOTECBaseDevice> onUpdate;

        /// <summary>Devices are about to be announced</summary>
        public Action onBegin;

        /// <summary>All devices have been announced</summary>
        public Action onEnd;

        /// <summary>Linked to the controller</summary>
        public bool isLinked { get; protected set; }

        /// <summary>Controller answers</summary>
        public bool isOnline { get; protected set; }

        /// <summary>Seconds between reads of the controller</summary>
        public int pollingSeconds { get; protected set; }

        /// <summary>Release</summary>
        public virtual void Dispose()
        {
            isLinked = false;
            isOnline = false;
        }
    }
}
