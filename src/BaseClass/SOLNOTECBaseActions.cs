using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The events a device driver raises to its host.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onInvalidIP;
        public Action<string> onError;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECLightDevice> onAdd;
        public Action<SOLNOTECLightDevice> onUpdate;

        private string _address = string.Empty;

        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }

        /// <summary>
        /// Holds nothing to release; a driver releases its own in its override.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
