/*
 * Tests a debug switch driven by flag files in a folder, and the reading and caching of the
 * control-system version from the console banner. Each test instance points the static flag folder
 * at its own temporary directory. Dispose restores the old folder, clears the banner and the
 * console hook, wipes the cached version fields by reflection and deletes the directory. Together
 * these keep one case's flags or cached version from reaching another. waitFor is also used by the
 * other test classes as a five-second poll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.PowerView.Tests
{
    /// <summary>Debug switch and control-system version</summary>
    public class DebugTests : IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can restore the static folder that other test
        /// classes read.
        /// </summary>
        private readonly string oldFolder = SOLNOTECFileFlag.Folder;
        /// <summary>
        /// The Guid in N form makes the directory unique per instance. Only tests that write flags
        /// create it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "solnotec-debug-" + Guid.NewGuid().ToString("N"));

        public DebugTests()
        {
            SOLNOTECFileFlag.Folder = dir;
        }

        public void Dispose()
        {
            SOLNOTECFileFlag.Folder = oldFolder;
            // The banner, the console hook and the version cache are static, so without this reset
            // the next case would read this case's version.
            CrestronConsole.VersionBanner = string.Empty;
            SOLNOTECHomeVersion.onConsole = null;
            resetVersion();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        /// <summary>Polls a condition until it holds or 5 s pass</summary>
        internal static bool waitFor(Func<bool> condition)
        {
            // Polls every 10 ms and returns false if the condition still fails once the deadline
            // has passed.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        private static SOLNOTECDebugSwitch start(List<bool> changes, Action<string> console = null)
        {
            var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECDebugSwitch).Assembly, "PowerView", false);
            // The hooks are set before Start, so the state found at start is reported too.
            // RepeatedStateIsNotReported expects its first recorded change to be true.
            debug.onChanged = on => { lock (changes) changes.Add(on); };
            debug.onConsole = console;
            debug.Start();
            return debug;
        }

        [Fact]
        public void RepeatedStateIsNotReported()
        {
            // The common flag exists before Start, so the switch is on from its first evaluation.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "debug.common.flag"), "");
            var changes = new List<bool>();
            var evaluations = 0;
            using var debug = start(changes, m => { if (m.EndsWith(".evaluate")) Interlocked.Increment(ref evaluations); });
            Assert.True(debug.isOn);

            // each step is one flag event; only the last changes the combined state
            var steps = new Action[]
            {
                () => File.WriteAllText(Path.Combine(dir, "debug.SOLNOTEC.PowerView.flag"), ""),
                () => File.Delete(Path.Combine(dir, "debug.common.flag")),
                () => File.Delete(Path.Combine(dir, "debug.SOLNOTEC.PowerView.flag")),
            };
            // Each step waits for a new evaluation before the next runs, so every file event is
            // evaluated separately. Adding the PowerView flag and deleting the common one both
            // leave the switch on. Only the final delete turns it off.
            foreach (var step in steps)
            {
                // Volatile.Read pairs with Interlocked.Increment in the console hook, so the poll
                // sees the latest count.
                var before = Volatile.Read(ref evaluations);
                step();
                Assert.True(waitFor(() => Volatile.Read(ref evaluations) > before));
            }
            // the count tells an evaluation has begun; the change is reported after isOn is set
            Assert.True(waitFor(() => { lock (changes) return changes.Count == 2; }));
            Assert.False(debug.isOn);
            // Exactly one true, from start, and one false. The two steps that left the state on
            // reported nothing.
            Assert.Equal(new[] { true, false }, changes);
        }

        /// <summary>Clears the cached version between cases</summary>
        private static void resetVersion()
        {
            // Reflection reaches the private static cache fields. If one is renamed, GetField
            // returns null and SetValue throws.
            var type = typeof(SOLNOTECHomeVersion);
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            type.GetField("pMajor", flags).SetValue(null, 0);
            type.GetField("pMinor", flags).SetValue(null, 0);
            type.GetField("pTry", flags).SetValue(null, 0);
            type.GetField("pVersion", flags).SetValue(null, string.Empty);
        }

        /// <summary>
        /// The cases cover a bracketed OS version, a three-part version whose 001 reads as minor 1,
        /// a two-part version, and a two-line banner where the bracketed second-line version is
        /// chosen over the first line's.
        /// </summary>
        [Theory]
        [InlineData("MC4-R Operating System [V4.2.5]", "4.2.5", 4, 2)]
        [InlineData("Software Version 3.001.0137", "3.001.0137", 3, 1)]
        [InlineData("Version: 2.8", "2.8", 2, 8)]
        [InlineData("Software Version 1.5\r\nOperating System [2.7.1]", "2.7.1", 2, 7)]
        public void VersionFromBanner(string banner, string version, int major, int minor)
        {
            resetVersion();
            CrestronConsole.VersionBanner = banner;
            Assert.Equal(version, SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(major, minor));
            // atLeast compares major, then minor. For 4.2.5, (3, 9) passes because 4 > 3 even
            // though 9 > 2, while (4, 3) fails.
            Assert.True(SOLNOTECHomeVersion.atLeast(major - 1, 9));
            Assert.False(SOLNOTECHomeVersion.atLeast(major, minor + 1));
            // With the version known, passing true still gives false for a higher major. The
            // unknown-version test shows true is returned only when no version could be read.
            Assert.False(SOLNOTECHomeVersion.atLeast(major + 1, 0, true));
        }

        [Fact]
        public void UnknownVersionAsksThreeTimesAtMost()
        {
            resetVersion();
            var loads = 0;
            // Counts console messages ending in .load_ and digits, one per attempt to read the
            // version.
            SOLNOTECHomeVersion.onConsole = m => { if (System.Text.RegularExpressions.Regex.IsMatch(m, @"\.load_\d+$")) loads++; };
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            Assert.False(SOLNOTECHomeVersion.atLeast(1, 0));
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
            SOLNOTECHomeVersion.version();
            // A banner set after the attempts are used up is ignored: the version stays empty and
            // the load count stays at 3, however many more calls follow.
            CrestronConsole.VersionBanner = "Version: 2.8";
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            Assert.Equal(3, loads);
        }
    }
}
