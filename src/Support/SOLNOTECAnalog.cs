using System;
using System.Threading;
using System.Timers;


namespace SOLNOTEC.Support {

    /// <summary>
    /// Analog level holder with press-and-hold stepping and timed ramping; every change raises
    /// onAnalog once per change, from only one thread at a time.
    /// </summary>
    public class SOLNOTECAnalog : IDisposable {

        /// <summary>
        /// When an exception is thrown, log it here
        /// </summary>
        public Action<string, Exception> onException;

        public event SOLNOTECAnalogChanged onAnalog;

        // This is the Crestron analog value for 0 Percent
        public const ushort Crestron0Percent = 0;                   //0x0
        // This is the Crestron analog value for 1 Percent
        public const ushort Crestron1Percent = 658;                 //0x292
        // This is the Crestron analog value for 99 Percent
        public const ushort Crestron99Percent = 65142;              //0xFE76
        // This is the Crestron analog value for 100 Percent
        public const ushort Crestron100Percent = 65535;             //0xFFFF

        /// <summary>
        /// Lower and upper limits of the value and the timings of the timed changes
        /// </summary>
        public ushort Min { get; set; }
        /// <summary>
        /// Defaults to 100, so stepping runs on a 0-100 scale unless set higher; Ramp is not
        /// bounded by Min or Max.
        /// </summary>
        public ushort Max { get; set; }
        public ushort incrementTimer { get; set; }
        public ushort startTimer { get; set; }
        //
        // Private properties
        //
        private ushort _uShortValue;
        private readonly object _aLock = new object();
        private System.Timers.Timer _aTimer;

        //
        // Private variables
        //
        private int _timerCounter;
        /// <summary>
        /// Bumped on every stored value; compared with _analogCounterRaised to tell if a callback
        /// is still owed.
        /// </summary>
        private int _analogCounter;
        private int _analogCounterRaised;
        /// <summary>
        /// 1 while some thread is raising onAnalog, 0 otherwise; changed only through Interlocked
        /// and Volatile.
        /// </summary>
        private int _raisingCallback;

        /// <summary>
        /// Constructor
        /// </summary>
        public SOLNOTECAnalog() {
            Min = Crestron0Percent;
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        /// <summary>
        /// Describes the current value
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            return string.Format("{0} : is currently {1}", base.ToString(), uShortValue);
        }

        /// <summary>
        /// Read/write property for encapsulating the Ushort value
        /// </summary>
        public ushort uShortValue {
            get {
                lock (_aLock) {
                    return _uShortValue;
                }
            }
            set {
                lock (_aLock) {
                    _uShortValue = value;
                }
            }
        }

        #region Timed Changes

        /// <summary>
        /// Starts raising the value on press and stops on release
        /// </summary>
        /// <param name="press"></param>
        public void Raise(bool press) {
            if (press)
                Change(true);
            else
                Stop();
        }


        /// <summary>
        /// Starts lowering the value on press and stops on release
        /// </summary>
        /// <param name="press"></param>
        public void Lower(bool press) {
            if (press)
                Change(false);
            else
                Stop();
        }

        /// <summary>
        /// Analog update from driver implementation
        /// </summary>
        /// <param name="analog">analog recieved from driver</param>
        /// 
        public void updateAnalog(ushort analog) {
            lock (_aLock) {
                setAnalog(analog);
            }
            // Raised outside the lock, so a handler that reads or sets the value cannot deadlock
            // on _aLock.
            analogChanged();
        }

        /// <summary>
        /// Stops any timed change
        /// </summary>
        public void Stop() {
            lock (_aLock) {
                stopTimer();
            }
        }


        /// <summary>
        /// Dispoes of the timer, if any.  Should always Dispose of objects that impliment IDisposable
        /// </summary>
        public void Dispose() {
            Stop();
        }

        public void Ramp(ushort target) {
            // Captured inside the lock so the matching callback can be raised after the lock is
            // released.
            bool unchanged;
            lock (_aLock) {
                stopTimer();
                ushort current = _uShortValue;
                unchanged = target == current;
                if (unchanged) {
                    setAnalog(target);
                }
                else {
                    // Spreads the whole ramp over about 2 s: 1000 steps away gives 2 ms per step
                    // of 1.
                    double time = 2000.0 / Math.Abs(target - current);
                    int skip = 1;
                    // Ticks are kept at least 150 ms apart with bigger steps: 1000 away gives
                    // 150/2 + 1 = 76 per tick.
                    if (time < 150) {
                        skip = (int)Math.Round(150 / time) + 1;
                        time = 150;
                    }
                    bool up = target > current;
                    // Each timer keeps the generation it was started in; stopTimer bumps the
                    // counter so a late tick from an old timer does nothing.
                    int timerId = _timerCounter;
                    _aTimer = new System.Timers.Timer(time) { AutoReset = true };
                    _aTimer.Elapsed += delegate {
                        lock (_aLock) {
                            if (timerId != _timerCounter) {
                                return;
                            }
                            ushort level = _uShortValue;
                            if (!up) {
                                // The final step lands exactly on target and stops, so the value
                                // never passes it; these compare as int, so level cannot wrap
                                // below zero.
                                if (level > target + skip) {
                                    level -= (ushort)skip;
                                }
                                else {
                                    level = target;
                                    stopTimer();
                                }
                            }
                            else {
                                if (level < target - skip) {
                                    level += (ushort)skip;
                                }
                                else {
                                    level = target;
                                    stopTimer();
                                }
                            }
                            setAnalog(level);
                        }
                        analogChanged();
                    };
                    _aTimer.Start();
                }
            }
            // An unchanged target still counts as a change and raises onAnalog once.
            if (unchanged) {
                analogChanged();
            }
        }

        #endregion


        #region Static helper/conversion functions
        //
        // Static Static helper/conversion functions
        //

        /// <summary>
        /// Convert 100% based range to a Crestron Ushort value
        /// </summary>
        /// <param name="percentage">percentage value to be converted</param>
        /// <returns> Crestron value for given percentage</returns>
        /// <remarks>
        /// 0% == 0x0
        /// 1% == 0x1, 658 == 0x292
        /// 99% == 0xfee, 65142 ==0xfe76
        /// 100% == 0xffff, 65535 == 0xfffe
        /// </remarks>
        public static ushort ToCrestron(int percentage) {
            // Values outside 0-100 are clamped to the end values instead of wrapping.
            if (percentage <= 0) {
                return Crestron0Percent;
            }
            else if (percentage >= 100) {
                return Crestron100Percent;
            }
            else {
                // Linear at 658 per percent: 50 gives 32900 and 99 gives 65142; only 100 maps to
                // 65535.
                return (ushort)(percentage * Crestron1Percent);
            }
        }

        /// <summary>
        /// Convert Crestron Ushort value to 100% based range
        /// </summary>
        /// <param name="value">Crestron Value to be converted</param>
        /// <returns>Percentage value for given Crestron value</returns>
        /// <remarks>
        /// Same ratios as ToCrestron (see above), but scaled down.
        /// Crestron values between 1-99 will be scaled to 0.
        /// Crestron values between 65,143-65,534 will be scaled to 99.
        /// </remarks>
        public static ushort FromCrestron(ushort value) {
            if (value == Crestron100Percent) {
                return 100;
            }
            else {
                // Rounds to the nearest percent: 32900 gives 50, 329 gives 1, 328 gives 0; values
                // below 65535 stop at 99, so 65535 alone maps to 100.
                return (ushort)Math.Min(99F, (float)value / Crestron1Percent + 0.5F);
            }
        }


        /// <summary>
        /// Scale/Map one value from one scale to another using rules of inversing integers
        /// </summary>
        /// <param name="value">value in original scale</param>
        /// <param name="inLow">Original Low value</param>
        /// <param name="inHigh">Original High value</param>
        /// <param name="outLow">Low Value of new Scale</param>
        /// <param name="outHigh">High Value of new scale</param>
        /// <returns></returns>
        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh) {
            // An empty input range would divide by zero, so it maps to outLow.
            if (inHigh == inLow) {
                return outLow;
            }
            else {
                // Linear map truncated to short: 5 on 0-10 to 0-100 gives 50. Values outside the
                // input range give results outside the output range.
                return (short)((float)(value - inLow) / (inHigh - inLow) * (outHigh - outLow) + outLow);
            }
        }

        /// <summary>
        /// Adjust a crestron value up by 1st bit only if it's below the max value 
        /// </summary>
        /// <param name="value">The current value to check</param>
        /// <returns>Incremented value</returns>
        public ushort IncrementCrestron(ushort value) {
            return value < Max ? ++value : value;
        }

        /// <summary>
        /// Adjust a crestron value down by 1st bit only if it's above the min value 
        /// </summary>
        /// <param name="value">The current value to check</param>
        /// <returns>Decremented Value</returns>
        public ushort DecrementCrestron(ushort value) {
            return value > Min ? --value : value;
        }
        #endregion

        /// <summary>
        /// Private implementation
        /// </summary>
        /// <param name="up"></param>
        private void Change(bool up) {
            lock (_aLock) {
                stopTimer();
                // The first step happens right on press; the timer is started only if the value
                // can still move.
                if (performIncrement(up)) {
                    int timerId = _timerCounter;
                    // The first repeat waits startTimer (250 ms by default); later repeats use
                    // incrementTimer (100 ms); both are at least 1 ms.
                    _aTimer = new System.Timers.Timer(Math.Max((int)startTimer, 1)) { AutoReset = false };
                    _aTimer.Elapsed += delegate {
                        lock (_aLock) {
                            if (timerId != _timerCounter) {
                                return;
                            }
                            if (performIncrement(up)) {
                                // After the first delay the same timer switches to repeating at
                                // the faster interval.
                                _aTimer.Interval = Math.Max((int)incrementTimer, 1);
                                _aTimer.AutoReset = true;
                                _aTimer.Start();
                            }
                            else {
                                stopTimer();
                            }
                        }
                        analogChanged();
                    };
                    _aTimer.Start();
                }
            }
            analogChanged();
        }

        /// <summary>
        /// Steps the value by one and tells whether it can go on
        /// </summary>
        /// <param name="up"></param>
        private bool performIncrement(bool up) {
            ushort value = _uShortValue;
            // Steps by one and clamps to Min or Max; a value already outside the range is pulled
            // back to that limit.
            ushort next = up ? (value < Max ? ++value : Max) : (value > Min ? --value : Min);

            setAnalog(next);

            // False once a limit is reached, which stops the hold timer.
            return up ? next < Max : next > Min;
        }

        /// <summary>
        /// Stores the value and marks it as changed
        /// </summary>
        /// <param name="analog"></param>
        private void setAnalog(ushort analog) {
            _uShortValue = analog;
            _analogCounter++;
        }

        /// <summary>
        /// Stops and releases the running timer, if any
        /// </summary>
        private void stopTimer() {
            // Bumped even when no timer exists, so any tick already queued is treated as stale.
            _timerCounter++;

            if (_aTimer != null) {
                _aTimer.Stop();
                _aTimer.Dispose();
                _aTimer = null;
            }
        }

        private void analogChanged() {
            while (true) {
                //
                // Currently: We never want to be called back more than once by more than one thread.
                // Therefore, exactly one thread is allowed to callback at a time.
                // After it calls back, it then checks to see if it should be doing the callback again.
                // When we know of nothing to narrow to, we return.
                //
                if (Interlocked.CompareExchange(ref _raisingCallback, 1, 0) != 0) {
                    return;
                }
                try {
                    while (true) {
                        ushort copyOfCrestron;
                        lock (_aLock) {
                            // Stops once every counted change has been raised; several quick
                            // changes can merge into one callback with the latest value.
                            if (_analogCounter == _analogCounterRaised) {
                                break;
                            }
                            _analogCounterRaised = _analogCounter;
                            copyOfCrestron = _uShortValue;
                        }
                        try {
                            if (onAnalog != null) {
                                // A throwing handler is reported and the loop goes on, so the flag
                                // is still cleared in finally.
                                onAnalog(copyOfCrestron);
                            }
                        } catch (Exception ex) {
                            if (onException != null) {
                                onException("Exception in SOLNOTECAnalog.analogChanged()", ex);
                            }
                        }
                    }
                } finally {
                    Volatile.Write(ref _raisingCallback, 0);
                }
                //
                // If this is true, the someone changed the analog value after we released _aLock and
                // might have released _raisingCallback (in which case someone else saw us as already holding _raisingCallback and wouldn't make the callback).
                // Repeat to refire the callback.
                //
                lock (_aLock) {
                    // Catches a change made after the inner check but before the flag was cleared,
                    // whose own call would have returned early.
                    if (_analogCounter == _analogCounterRaised) {
                        break;
                    }
                }
            }
        }
    }
}
