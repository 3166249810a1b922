/*
 * Tests the platform as a host drives it, through one class fixture shared by all tests. The
 * fixture starts a generation 3 HubServer, creates the platform, applies GroupId and Interval,
 * starts the system, and waits for six pairings and the end of the link. Because the hub and
 * paired devices are shared, a test that adds handlers or flags removes them again. linked() waits
 * out any running link by taking and releasing the platform's private lock. The remaining tests
 * cover commands, scenes, moves made on the hub side, the debug flag, an address where nothing
 * listens, the paired-object factory, and one extension's licence, debugging, configuration,
 * exception and disconnect handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using PowerViewHubStandIn;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.PowerView.Platform;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.PowerView.Tests
{
    /// <summary>The platform as the host joins it: one Gen 3 stand-in linked once for the class</summary>
    public class PlatformTests : IClassFixture<PlatformTests.Home>
    {
        /// <summary>A host with a platform linked to a Gen 3 hub stand-in</summary>
        public sealed class Home : IDisposable
        {
            public readonly HubServer hub = new HubServer(3);
            public readonly DriverImplementationResources resources = new DriverImplementationResources();
            public readonly List<PairedDeviceEventArgs> paired = new List<PairedDeviceEventArgs>();
            public readonly Platform platform;

            public Home()
            {
                hub.Start();
                resources.PairedDeviceAdded += (s, e) => { lock (paired) paired.Add(e); };
                platform = new Platform(new DriverControllerCreationArgs("test", "powerview"), resources);
                apply(platform, hub.Address);
                resources.StartSystem();
                // Allows up to 30 seconds for all six pairings. The result is not asserted here;
                // startAndLinkPairsEveryShadeAndSceneOnce checks the count.
                DeviceTests.wait(() => count == 6, 30);
                // pairing ends inside the link, before the event stream opens
                linked();
            }

            /// <summary>Waits until a running link has ended: the link holds the platform's lock throughout</summary>
            public void linked()
            {
                // The empty lock body returns only once any link holding the lock has released it.
                lock (typeof(Platform).GetField("_lock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(platform)) { }
            }

            public int count { get { lock (paired) return paired.Count; } }

            /// <summary>
            /// Single throws unless exactly one paired device has this name. The result is null
            /// when that device is not a T.
            /// </summary>
            public T find<T>(string name) where T : class { lock (paired) return paired.Single(p => p.Name == name).Device as T; }

            public void Dispose()
            {
                platform.Dispose();
                hub.Dispose();
            }
        }

        /// <summary>A covering that counts the opens it is given</summary>
        private sealed class Cover : SOLNOTECCoverDevice
        {
            public int opens;
            public Cover() { ID = "cover/1"; Name = "Cover"; isAvailable = true; }
            /// <summary>
            /// Only setOpen is overridden, so opens counts exactly the open commands that reach
            /// this device.
            /// </summary>
            public override void setOpen() { opens++; }
        }

        private readonly Home home;

        public PlatformTests(Home home)
        {
            this.home = home;
        }

        private static ConfigurationItemErrors apply(Platform platform, string groupId, long interval = 30)
        {
            // The same items the console host sends: GroupId as text and Interval as a number,
            // applied under the Platform key.
            var values = new Dictionary<string, DriverEntityValue?> { { "GroupId", new DriverEntityValue(groupId) }, { "Interval", new DriverEntityValue(interval) } };
            return platform.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyAllValues, "Platform", values);
        }

        [Fact]
        public void startAndLinkPairsEveryShadeAndSceneOnce()
        {
            Assert.Equal(6, home.count);
            // Re-applying the same address returns no errors. Once the new link ends, each name is
            // still paired exactly once.
            Assert.Null(apply(home.platform, home.hub.Address));
            // a link the apply starts holds the platform's lock until it has ended (its discovery alone takes seconds)
            Thread.Sleep(1000);
            home.linked();
            lock (home.paired)
            {
                Assert.Equal(new[] { "Bed Top Down", "Hall Vanes", "Living Roller", "Morning", "Night", "Study Blind" }, home.paired.Select(p => p.Name).OrderBy(n => n));
                Assert.All(home.paired.Where(p => p.Name == "Morning" || p.Name == "Night"), p => Assert.Equal(DeviceUxCategory.Button, p.UxCategory));
                Assert.Equal(4, home.paired.Count(p => p.UxCategory == DeviceUxCategory.Shade && p.Device is CPLLCSDKPairedShade));
                // Every paired extension publishes online as true while the hub is reachable.
                Assert.All(home.paired, p => Assert.Equal("true", ((CPLLCSDKPlatformExtension)p.Device).published("online")));
            }
        }

        [Fact]
        public void shadeCommandMovesTheHubShadeAndThePublishedStateFollows()
        {
            var shade = home.find<CPLLCSDKPairedShade>("Living Roller");
            // Paired extensions take whole percents: 40 reaches the hub as 0.4 and is published
            // back as "40".
            shade.setPosition(40);
            Assert.True(DeviceTests.wait(() => Math.Abs(home.hub.shade(1).Position - 0.4) < 0.01));
            Assert.True(DeviceTests.wait(() => shade.published("position") == "40"));
        }

        [Fact]
        public void scenePressFiresTheSceneAndItsShadeFollows()
        {
            var roller = home.find<CPLLCSDKPairedShade>("Living Roller");
            // Starts from 0 so the scene's move to 100 is a visible change.
            home.hub.Execute("move 1 0");
            Assert.True(DeviceTests.wait(() => roller.published("position") == "0"));
            var fired = home.hub.scenesFired;
            home.find<CPLLCSDKPairedButton>("Morning").setPress();
            Assert.True(DeviceTests.wait(() => home.hub.scenesFired == fired + 1));
            Assert.True(DeviceTests.wait(() => roller.published("position") == "100"));
        }

        [Fact]
        public void wallRemoteMoveReachesThePairedShade()
        {
            var roller = home.find<CPLLCSDKPairedShade>("Living Roller");
            var changes = new List<string>();
            Action<string, string> heard = (k, v) => { lock (changes) changes.Add(k + "=" + v); };
            // The handler is removed in finally because the fixture's devices are shared with the
            // other tests.
            roller.onPublished += heard;
            try
            {
                home.hub.Execute("move 1 73");
                Assert.True(DeviceTests.wait(() => roller.published("position") == "73"));
                lock (changes) Assert.Contains("position=73", changes);
            }
            finally { roller.onPublished -= heard; }
        }

        [Fact]
        public void debugFlagTurnsDebugOnForThePlatformAndItsExtensions()
        {
            // Writing the PowerView flag into the shared flag folder turns debug on for the
            // platform and the paired extension. Deleting it in finally turns both off, which the
            // last wait checks.
            var flag = Path.Combine(SOLNOTECFileFlag.Folder, "debug.SOLNOTEC.PowerView.flag");
            var log = Path.Combine(SOLNOTECFileFlag.Folder, "SOLNOTEC.log");
            var blind = home.find<CPLLCSDKPairedShade>("Study Blind");
            try
            {
                File.WriteAllText(flag, string.Empty);
                Assert.True(DeviceTests.wait(() => home.platform.hasDebug && home.platform.onConsole != null && blind.isTesting && blind.Settings.isTesting));
                apply(home.platform, home.hub.Address);
                // With debug on, applying configuration writes its heading to the log file in the
                // same folder.
                Assert.Contains("APPLYING CONFIGURATION", File.ReadAllText(log));
            }
            finally { File.Delete(flag); }
            Assert.True(DeviceTests.wait(() => !home.platform.hasDebug && home.platform.onConsole == null && !blind.isTesting));
        }

        [Fact]
        public void addressWhereNothingListensIsReportedOnTheNextApplyAndRetried()
        {
            // A listener on port 0 is given a free port. Stopping it at once leaves an address
            // with nothing listening.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var lines = new List<string>();
            Func<int> reported = () => { lock (lines) return lines.Count(l => l.Contains("Invalid IP address")); };
            // CrestronConsole.Output is captured for every caller and reset in finally, since the
            // other tests share it.
            CrestronConsole.Output = l => { lock (lines) lines.Add(l); };
            var resources = new DriverImplementationResources();
            var platform = new Platform(new DriverControllerCreationArgs("test", "unreachable"), resources);
            try
            {
                // The first apply returns no errors. The unreachable address is reported only
                // after the system starts, once.
                Assert.Null(apply(platform, address));
                resources.StartSystem();
                Assert.True(DeviceTests.wait(() => reported() == 1, 30));
                lock (lines) Assert.Contains(lines, l => l.Contains("No PowerView hub at address " + address));
                Thread.Sleep(200);
                var errors = apply(platform, address);
                // The next apply reports the earlier failure as a GroupId validation error and
                // still retries the address, which logs a second report.
                Assert.Equal("Validation: Invalid IP address", errors.Errors["GroupId"]);
                Assert.True(DeviceTests.wait(() => reported() == 2, 30));
            }
            finally
            {
                CrestronConsole.Output = null;
                platform.Dispose();
            }
        }

        [Theory]
        [InlineData("Shade", typeof(CPLLCSDKPairedShade), DeviceUxCategory.OpenCloseShade)]
        [InlineData("Blind", null, DeviceUxCategory.Custom)]
        public void pairedObjectFactoryMakesTheNamedExtension(string domain, Type type, DeviceUxCategory category)
        {
            // The Button domain gets a button device and every other domain a Cover. Blind is
            // expected to yield no extension, so that case ends after the type check.
            SOLNOTECBaseDevice device = domain == "Button" ? new SOLNOTECButtonDevice { ID = "b/1" } : new Cover();
            var made = PlatformPair.CreatePairedObject(domain, home.platform, device, true) as CPLLCSDKPlatformExtension;
            Assert.Equal(type, made?.GetType());
            if (made == null) return;
            Assert.Equal(device.ID, made.ID);
            Assert.Equal(category, made.UxCategory);
            // The last factory argument, true, is expected to come back as isTesting on the made
            // extension.
            Assert.True(made.isTesting);
        }

        [Fact]
        public void extensionFollowsLicenceDebuggingConfigurationAndDisconnect()
        {
            var cover = new Cover();
            var shade = new CPLLCSDKPairedShade(home.platform, cover, false, true, true);
            var console = new List<string>();
            Exception caught = null;
            shade.onExtensionConsole += l => console.Add(l);
            shade.onExtensionException += (a, x) => caught = x;

            // With the licence off, open is refused and logged, the Cover is not called, and
            // enabled is published false. Turning the licence back on lets the next open through.
            shade.onLicenseStateChanged(false);
            shade.setOpen();
            Assert.Equal(0, cover.opens);
            Assert.Equal("false", shade.published("enabled"));
            Assert.Contains(console, l => l.Contains("REFUSED"));
            shade.onLicenseStateChanged(true);
            shade.setOpen();
            Assert.Equal(1, cover.opens);

            // Debugging on sets testing on the extension and its settings, and each command is
            // echoed to the console, ending ": OPEN".
            shade.onDebuggingStateChange(true);
            Assert.True(shade.isTesting && shade.Settings.isTesting);
            shade.setOpen();
            Assert.Contains(console, l => l.EndsWith(": OPEN"));

            var started = false;
            // starting is called during the apply. Applying with null values still returns no
            // errors and marks the extension applied.
            shade.starting = e => started = e.hasApplied;
            Assert.Null(shade.ConfigurationController.ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyAllValues, "Shade", null));
            Assert.True(started && shade.hasApplied);

            // onException hands the exception to onExtensionException subscribers.
            shade.onException("area", new InvalidOperationException("boom"));
            Assert.Equal("boom", caught?.Message);

            shade.Update();
            Assert.Equal("true", shade.published("online"));
            // After disconnect, online is published false, and a later Update leaves it false.
            shade.onPlatformDisconnect();
            Assert.Equal("false", shade.published("online"));
            shade.Update();
            Assert.Equal("false", shade.published("online"));
        }
    }
}
