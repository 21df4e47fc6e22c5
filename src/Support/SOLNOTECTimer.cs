using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs callback after dueMs, and every dueMs after that when repeat is set. A disposed timer
    /// never runs.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action<string>	_callback;
        private readonly Timer		_timer;
        private readonly object		_lock = new object();
        private bool			_disposed;

        public SOLNOTECTimer(Action<string> callback, int dueMs, bool repeat, bool start)
        {
            _callback = callback;
            _timer = new Timer(tick, null, start ? dueMs : Timeout.Infinite, repeat ? dueMs : Timeout.Infinite);
        }

        private void tick(object state)
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
            }
            try
            {
                _callback?.Invoke(string.Empty);
            }
            catch (Exception)
            {
                // A failed run does not end the process from the timer thread.
            }
        }

        public void Dispose()
        {
            lock (_lock)
                _disposed = true;
            _timer.Dispose();
        }
    }
}
