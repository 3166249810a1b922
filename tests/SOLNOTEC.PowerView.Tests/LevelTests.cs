/*
 * Tests the analog level helper, the weather sensor's text dump and an interlocked list of modes.
 * The analog tests shorten the start and increment timers, so held raise, lower and ramps finish
 * within waitFor's five seconds. They read results from uShortValue or the onAnalog callback. The
 * interlock test gives the list a small owner that records the latest value published under each
 * key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.PowerView.Tests
{
    /// <summary>Analog level, weather sensor, interlock list</summary>
    public class LevelTests
    {
        [Fact]
        public void HeldRaiseStepsUntilReleased()
        {
            // Raise(true) steps at once, so the value is at least 1 right after, then keeps
            // stepping while held. Raise(false) stops it, and the value holds over the next 100
            // ms.
            using var analog = new SOLNOTECAnalog { startTimer = 20, incrementTimer = 10 };
            analog.Raise(true);
            Assert.True(analog.uShortValue >= 1);
            Assert.True(DebugTests.waitFor(() => analog.uShortValue >= 5));
            analog.Raise(false);
            var stopped = analog.uShortValue;
            Thread.Sleep(100);
            Assert.Equal(stopped, analog.uShortValue);
        }

        [Theory]
        [InlineData(true, 6)]
        [InlineData(false, 0)]
        public void HeldChangeStopsAtLimit(bool up, int limit)
        {
            // Held from 3, the value clamps at Max 6 going up or 0 going down, and is still there
            // 50 ms later.
            using var analog = new SOLNOTECAnalog { Max = 6, startTimer = 10, incrementTimer = 10, uShortValue = 3 };
            if (up) analog.Raise(true); else analog.Lower(true);
            Assert.True(DebugTests.waitFor(() => analog.uShortValue == limit));
            Thread.Sleep(50);
            Assert.Equal(limit, analog.uShortValue);
        }

        [Theory]
        [InlineData(0, 1000)]
        [InlineData(1000, 0)]
        [InlineData(5, 5)]
        public void RampReachesTarget(int from, int target)
        {
            var seen = new List<ushort>();
            using var analog = new SOLNOTECAnalog { uShortValue = (ushort)from };
            analog.onAnalog += value => { lock (seen) seen.Add(value); };
            // Each ramp step is reported through onAnalog, and the values must move only toward
            // the target and end on it.
            analog.Ramp((ushort)target);
            Assert.True(DebugTests.waitFor(() => { lock (seen) return seen.Count > 0 && seen.Last() == target; }));
            lock (seen)
            {
                // From equal to target there is exactly one report. Otherwise more than two shows
                // the ramp passes through in-between values rather than jumping.
                Assert.True(from == target ? seen.Count == 1 : seen.Count > 2);
                var ordered = from < target ? seen.OrderBy(v => v) : seen.OrderByDescending(v => v);
                Assert.Equal(ordered, seen);
            }
        }

        [Theory]
        [InlineData(-5, 0)]
        [InlineData(50, 32900)]
        [InlineData(100, 65535)]
        public void ToCrestron(int percent, int analog)
        {
            // Percent below 0 clamps to 0. The cases expect 50 to give 32900 and 100 to give full
            // scale 65535.
            Assert.Equal(analog, SOLNOTECAnalog.ToCrestron(percent));
        }

        [Theory]
        [InlineData(65535, 100)]
        [InlineData(329, 1)]
        public void FromCrestron(int analog, int percent)
        {
            // Expected: 65535 reads as 100 and 329 as 1.
            Assert.Equal(percent, SOLNOTECAnalog.FromCrestron((ushort)analog));
        }

        [Theory]
        [InlineData(5, 0, 10, 0, 100, 50)]
        [InlineData(20, 0, 10, 0, 100, 200)]
        public void Scale(short value, short inLow, short inHigh, short outLow, short outHigh, short result)
        {
            // Scale is linear and does not clamp: 20 in 0..10 mapped to 0..100 gives 200.
            Assert.Equal(result, SOLNOTECAnalog.Scale(value, inLow, inHigh, outLow, outHigh));
        }

        [Theory]
        [InlineData(false, "rain Expired")]
        [InlineData(true, "rain ")]
        public void WeatherSensorDump(bool present, string kindLine)
        {
            var sensor = new SOLNOTECWeatherSensor { id = "w1", name = "Roof", kind = SOLNOTECWeatherSensorKind.rain, isPresent = present, temperature = 21.26, value = 3.5, isWet = true };
            // Expected dump: the temperature rounded to one decimal (21.26 to 21.3), humidity −1
            // when unset, and Expired after the kind when the sensor is not present.
            Assert.Equal($"\nWeatherSensor\nw1\nRoof\n{kindLine}\n21.3° C.\n-1% RH\n3.5\nWetted True", sensor.ToString());
        }

        /// <summary>Records what the list shows</summary>
        private class Owner : ICPLLCOwner
        {
            public readonly Dictionary<string, string> shown = new Dictionary<string, string>();
            /// <summary>
            /// Overwrites by key, so the asserts see what is currently shown, not the history.
            /// </summary>
            public void publish(string key, string value) { shown[key] = value; }
        }

        [Fact]
        public void InterlockSelectsOneMode()
        {
            var owner = new Owner();
            var device = new SOLNOTECListButtonsDevice { Name = "Modes", Category = SOLNOTECCoverCat.curtain };
            device.Buttons.AddRange(new[] { "A", "B", "C" });
            // With 4 slots and three buttons, keys 100 to 103 show A, B, C and an empty fourth,
            // and type shows the device's category. No mode is selected at first.
            var list = new CPLLCSDKDeviceListInterlock(owner, device, "mode", 4);
            Assert.Equal("", list.Current);
            Assert.Equal(new[] { "curtain", "A", "B", "C", "" }, new[] { "type", "100", "101", "102", "103" }.Select(k => owner.shown["mode." + k]));

            list.setMode("B");
            Assert.Equal("B", list.Current);
            Assert.Equal("B", owner.shown["mode.selected"]);
            // A mode not in the list is ignored, and the current one stays.
            list.setMode("Z");
            Assert.Equal("B", list.Current);
        }
    }
}
