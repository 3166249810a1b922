using System;
using System.Threading;


namespace SOLNOTEC.Support {

    /// <summary>
    /// Calls onTimedout on a thread-pool thread every interval, never two at once; after a
    /// reported failure the next call comes after a back-off: the interval, doubling on each
    /// further failure, never more than backoffMaximum.
    /// </summary>
    public class SOLNOTECPolling : IDisposable {

        /// <summary>
        /// Diagnostic lines go here
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// When an exception is thrown, log it here
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>
        /// The work to run at each period
        /// </summary>
        public Action onTimedout;
        /// <summary>
        /// Longest back-off in seconds
        /// </summary>
        public int backoffMaximum;

        private readonly object _pLock = new object();
        private Timer _timer;
        private int _seconds;
        private int _failures;
        private bool _running;
        private bool _again;
        private bool _disposed;

        /// <summary>
        /// Starts calling onTimedout every interval of seconds, the first call after one period
        /// </summary>
        public void Start(int seconds) {
            lock (_pLock) {
                if (_disposed) {
                    return;
                }
                _seconds = seconds;
                _failures = 0;
                if (_timer == null) {
                    _timer = new Timer(tick);
                }
                arm(seconds);
            }
        }

        /// <summary>
        /// Runs onTimedout now, asynchronously, and restarts the period from then
        /// </summary>
        public void PollNow() {
            lock (_pLock) {
                // A call in progress is followed at once by another one.
                if (_running) {
                    _again = true;
                }
                else {
                    arm(0);
                }
            }
        }

        /// <summary>
        /// The next call comes after the back-off: the interval, doubling on each further failure, never more than backoffMaximum
        /// </summary>
        public void Failed() {
            lock (_pLock) {
                _failures++;
            }
        }

        /// <summary>
        /// The next call comes after the interval again and the back-off resets
        /// </summary>
        public void Succeeded() {
            lock (_pLock) {
                _failures = 0;
            }
        }

        /// <summary>
        /// Seconds until the next call: the interval, or the back-off after failures
        /// </summary>
        internal int nextSeconds() {
            lock (_pLock) {
                return _failures == 0 ? _seconds : Math.Min(backoffMaximum, _seconds << Math.Min(_failures - 1, 16));
            }
        }

        private void arm(int seconds) {
            if (!_disposed) {
                _timer?.Change(seconds * 1000L, Timeout.Infinite);
            }
        }

        private void tick(object state) {
            lock (_pLock) {
                if (_disposed || _running) {
                    return;
                }
                _running = true;
                _again = false;
            }
            try {
                onTimedout?.Invoke();
            }
            catch (Exception ex) {
                onException?.Invoke("Error in SOLNOTECPolling", ex);
            }
            int next = nextSeconds();
            lock (_pLock) {
                _running = false;
                next = _again ? 0 : next;
                arm(next);
            }
            onConsole?.Invoke(string.Format("SOLNOTECPolling next in {0} s", next));
        }

        /// <summary>
        /// Stops the calls
        /// </summary>
        public void Dispose() {
            lock (_pLock) {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
