/*
 * Calls onTimedout on a background thread, waiting one period before each call. The wait on the
 * stop event doubles as the timer, so Dispose ends the loop at once rather than after the wait. A
 * call already running is allowed to finish.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Raises onTimedout every few seconds on a thread of its own until disposed.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public bool				lowPriority;
        public Action<string, Exception>	onException;
        public Action				onTimedout;

        private readonly ManualResetEvent	_stop = new ManualResetEvent(false);

        /// <summary>
        /// lowPriority is read here, so it must be set before Start.
        /// </summary>
        public void Start(int seconds)
        {
            Thread	Worker = new Thread(() => run(seconds))
            {
                Name = "SOLNOTECPolling",
                Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal,
                IsBackground = true
            };
            Worker.Start();
        }

        private void run(int seconds)
        {
            // Seconds below 1 count as 1, so Start(0) calls every second; the first call comes
            // after one period, not at once.
            while (!_stop.WaitOne(Math.Max(1, seconds) * 1000))
            {
                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception exception)
                {
                    // A failing callback is reported and the loop goes on.
                    onException?.Invoke("SOLNOTECPolling", exception);
                }
            }
        }

        public void Dispose()
        {
            _stop.Set();
        }
    }
}
