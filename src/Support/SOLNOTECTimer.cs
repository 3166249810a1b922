using System;
using System.Threading;
using Crestron.SimplSharp;


namespace SOLNOTEC.Support {

    /// <summary>
    /// Calls onTick on a thread-pool thread after a number of seconds, once or repeatedly.
    /// </summary>
    public class SOLNOTECTimer : IDisposable {

        private readonly Action _onTick;
        private readonly Timer _timer;
        private volatile bool _disposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="onTick">the work to run</param>
        /// <param name="seconds">delay before the call, and the period when repeating</param>
        /// <param name="repeat">call every period instead of once</param>
        /// <param name="immediate">also call once right away</param>
        public SOLNOTECTimer(Action onTick, int seconds, bool repeat, bool immediate) {
            _onTick = onTick;
            long period = seconds * 1000L;
            _timer = new Timer(tick, null, period, repeat ? period : Timeout.Infinite);
            if (immediate) {
                ThreadPool.QueueUserWorkItem(tick);
            }
        }

        private void tick(object state) {
            if (_disposed) {
                return;
            }
            try {
                _onTick?.Invoke();
            }
            catch (Exception ex) {
                // An exception left on a timer thread would end the whole program.
                CrestronConsole.PrintLine("SOLNOTECTimer: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the timer
        /// </summary>
        public void Dispose() {
            _disposed = true;
            _timer.Dispose();
        }
    }
}
