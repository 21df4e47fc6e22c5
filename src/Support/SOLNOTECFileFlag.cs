/*
 * Tracks whether a file exists. Start checks once at once, then every second on a SOLNOTECPolling
 * thread. onChanged is raised only when the answer differs from the last one. onException must be
 * set before Start, because it is copied to the poller there.
 */
using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while its file exists. The file is looked at every second once started.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool>			onChanged;
        public Action<string, Exception>	onException;

        private readonly string		_folder;
        private readonly string		_name;
        private readonly SOLNOTECPolling	_polling = new SOLNOTECPolling();

        private bool		_isSet;
        public bool isSet
        {
            get { return _isSet; }
            private set { _isSet = value; }
        }

        public SOLNOTECFileFlag(string folder, string name)
        {
            _folder = folder;
            _name = name;
        }

        public void Start()
        {
            _polling.onException = onException;
            _polling.onTimedout = check;
            // The first check runs on the caller's thread. isSet starts false, so a file already
            // present raises onChanged(true) here, while an absent one raises nothing.
            check();
            _polling.Start(1);
        }

        private void check()
        {
            bool	Value = false;
            try
            {
                Value = SOLNOTECFile.Exists(_folder, _name);
            }
            catch (Exception exception)
            {
                onException?.Invoke("SOLNOTECFileFlag/" + _name, exception);
                // A failed check keeps the previous value and raises no change.
                return;
            }
            if (Value == isSet)
                return;
            isSet = Value;
            onChanged?.Invoke(Value);
        }

        public void Dispose()
        {
            _polling.Dispose();
        }
    }
}
