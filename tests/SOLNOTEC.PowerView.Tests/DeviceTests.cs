/*
 * Drives the handler against HubServer generations 1, 2 and 3 on local addresses, checking
 * linking, commands, polling, event streaming, offline handling and discovery. It then tests the
 * per-shade conversion rules directly. Linked wires every callback of one handler into lists
 * before calling Link, so the order of begin, add and end events can be checked afterwards. The
 * rule tests build shades and hubs through non-public constructors and call non-public methods by
 * reflection. They feed these methods JSON fragments shaped like hub reports and assert the
 * resulting position, tilt, battery and power values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using PowerViewHubStandIn;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.PowerView.Tests
{
    /// <summary>Both hub generations through SOLNOTECPowerView, against the hub stand-in</summary>
    public class DeviceTests
    {
        /// <summary>Polls until the condition holds or the seconds run out</summary>
        internal static bool wait(Func<bool> condition, int seconds = 10)
        {
            // Polls every 50 ms and returns false once the deadline passes with the condition
            // still false. Callers wrap it in Assert.True.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>A linked handler and what it reported</summary>
        private sealed class Linked : IDisposable
        {
            public readonly SOLNOTECPowerView pv = new SOLNOTECPowerView();
            public readonly List<string> events = new List<string>();
            public readonly List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();
            /// <summary>
            /// The handler may add updates while a test reads them, so both onUpdate and
            /// updatedSince lock this list.
            /// </summary>
            public readonly List<SOLNOTECBaseDevice> updated = new List<SOLNOTECBaseDevice>();
            public bool linked;

            /// <summary>
            /// discoverySeconds goes straight to Link. The discovery tests pass 2 or 1 and expect
            /// hubs beyond the given addresses.
            /// </summary>
            public Linked(string addresses, int discoverySeconds = 0)
            {
                pv.onBegin = () => events.Add("begin");
                pv.onEnd = () => events.Add("end");
                pv.onAdd = d => { added.Add(d); events.Add("add " + d.Name); };
                pv.onUpdate = d => { lock (updated) updated.Add(d); };
                pv.onError = e => events.Add("error " + e);
                pv.onInvalidIP = () => events.Add("invalid ip");
                pv.onInvalidConnection = () => events.Add("invalid connection");
                pv.onConsole = l => { lock (events) events.Add(l); };
                // Link runs in the constructor, so every test starts after it has returned. The
                // assertions on added and events read them right after, without waiting.
                linked = pv.Link(addresses, 30, true, discoverySeconds);
            }

            /// <summary>
            /// Single throws if the id is missing or repeated, so each lookup also checks that
            /// linking made exactly one shade per id.
            /// </summary>
            public PowerViewShade shade(int id) => pv.Shades.Single(s => s.ShadeID == id);

            /// <summary>
            /// Skips the first count entries, so an update recorded before a command does not count
            /// as its effect. Take count before acting.
            /// </summary>
            public bool updatedSince(int count, SOLNOTECBaseDevice device) { lock (updated) return updated.Skip(count).Contains(device); }

            public void Dispose() => pv.Dispose();
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void linkAnnouncesShadesAndScenesWithTheirCapabilities(int generation)
        {
            using (var hub = new HubServer(generation))
            {
                hub.Start();
                using (var l = new Linked(hub.Address))
                {
                    Assert.True(l.linked);
                    Assert.Equal(generation, l.pv.Hubs.Single().Generation);
                    // The first begin-or-add event must be begin, so no device is announced before
                    // begin. The next assertion puts end after the last add.
                    Assert.Equal("begin", l.events.First(e => e == "begin" || e.StartsWith("add ")));
                    // Six devices: shades with ids 1 to 4 and the scenes Morning and Night.
                    Assert.Equal(6, l.added.Count);
                    Assert.True(l.events.IndexOf("end") > l.events.FindLastIndex(e => e.StartsWith("add ")));
                    Assert.Equal(new[] { "Morning", "Night" }, l.added.OfType<PowerViewScene>().Select(s => s.Name).OrderBy(n => n));
                    Assert.Equal("Living Room", l.shade(1).Room);
                    Assert.False(l.shade(1).hasTilt || l.shade(1).isTopDown || l.shade(1).isTiltOnly);
                    Assert.True(l.shade(2).hasTilt);
                    Assert.True(l.shade(3).isTiltOnly);
                    Assert.True(l.shade(4).isTopDown);
                    Assert.All(l.pv.Shades, s => Assert.True(s.isAvailable));
                }
            }
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void shadeCommandsAndScenesChangeTheHub(int generation)
        {
            using (var hub = new HubServer(generation))
            {
                hub.Start();
                using (var l = new Linked(hub.Address))
                {
                    var roller = l.shade(1);
                    var count = l.updated.Count;
                    roller.setOpen();
                    // Commands reach the hub before returning: its position is already 1.0 with no
                    // wait, and the handler's state and onUpdate have followed.
                    Assert.Equal(1.0, hub.shade(1).Position, 3);
                    Assert.Equal(SOLNOTECMoveState.open, roller.state);
                    Assert.True(l.updatedSince(count, roller));
                    roller.setPosition(0.4);
                    Assert.Equal(0.4, hub.shade(1).Position, 3);
                    Assert.Equal(0.4, roller.position, 3);
                    roller.setClose();
                    Assert.Equal(0.0, hub.shade(1).Position, 3);
                    Assert.True(roller.isOn);
                    roller.setStop();
                    // setStop leaves the last position, 0 after the close.
                    Assert.Equal(0.0, roller.position, 3);

                    var blind = l.shade(2);
                    blind.setTiltPosition(0.5);
                    Assert.Equal(0.5, hub.shade(2).Tilt, 2);
                    Assert.Equal(0.5, blind.tilt, 2);
                    blind.setTiltOpen();
                    Assert.Equal(1.0, hub.shade(2).Tilt, 2);

                    var topDown = l.shade(4);
                    topDown.setPosition(0.25);
                    // For the top-down shade, driver position 0.25 reaches the hub as 0.75 (1 −
                    // 0.25) and is reported back as 0.25.
                    Assert.Equal(0.75, hub.shade(4).Position, 3);
                    Assert.Equal(0.25, topDown.position, 3);

                    count = l.updated.Count;
                    l.pv.Scenes.Single(s => s.Name == "Morning").setPress();
                    Assert.Equal(1, hub.scenesFired);
                    // A scene press moves no shade directly. The roller's new position arrives
                    // later through the hub, so this waits, up to ten seconds.
                    Assert.True(wait(() => l.updatedSince(count, roller) && roller.position > 0.99));
                }
            }
        }

        [Fact]
        public void legacyWallRemoteMoveReachesOnUpdateAtTheNextPoll()
        {
            using (var hub = new HubServer(2))
            {
                hub.Start();
                using (var l = new Linked(hub.Address))
                {
                    var roller = l.shade(1);
                    var count = l.updated.Count;
                    // Execute moves the shade on the hub side, as a wall remote would, without
                    // going through the handler.
                    hub.Execute("move 1 40");
                    // Gen 2 is seen at its next poll, run here at once
                    ((PowerViewLegacyHub)l.pv.Hubs.Single()).pollingUpdate();
                    Assert.True(wait(() => l.updatedSince(count, roller)));
                    Assert.Equal(0.4, roller.position, 2);
                }
            }
        }

        [Fact]
        public void legacyHubGoesOfflineAndComesBack()
        {
            using (var hub = new HubServer(2))
            {
                hub.Start();
                using (var l = new Linked(hub.Address))
                {
                    var legacy = (PowerViewLegacyHub)l.pv.Hubs.Single();
                    hub.Stop();
                    // With the hub stopped, one poll marks every shade and scene unavailable. One
                    // poll after restarting makes them all available again.
                    legacy.pollingUpdate();
                    Assert.All(l.pv.Shades, s => Assert.False(s.isAvailable));
                    Assert.All(l.pv.Scenes, s => Assert.False(s.isAvailable));
                    hub.Start();
                    legacy.pollingUpdate();
                    Assert.All(l.pv.Shades, s => Assert.True(s.isAvailable));
                    Assert.All(l.pv.Scenes, s => Assert.True(s.isAvailable));
                }
            }
        }

        [Fact]
        public void gen1HubLinksAndSendsNoStop()
        {
            using (var hub = new HubServer(1))
            {
                hub.Start();
                using (var l = new Linked(hub.Address))
                {
                    Assert.True(l.linked);
                    Assert.Equal(1, l.pv.Hubs.Single().Generation);
                    Assert.Equal(6, l.added.Count);
                    var roller = l.shade(1);
                    Assert.False(roller.hasStop);
                    // requests counts what the hub has received. The same count after setStop
                    // shows nothing was sent for a shade without stop.
                    var requests = hub.requests;
                    roller.setStop();
                    Assert.Equal(requests, hub.requests);
                }
            }
        }

        [Fact]
        public void gatewayGoesOfflineAndReopensItsStream()
        {
            using (var hub = new HubServer(3))
            {
                hub.Start();
                using (var l = new Linked(hub.Address))
                {
                    var gateway = (PowerViewGateway)l.pv.Hubs.Single();
                    // Waits for the event stream before stopping the hub, so the later check
                    // covers reopening a stream that had been open.
                    Assert.True(wait(() => gateway.isStreaming));
                    hub.Stop();
                    // a command to an unreachable gateway re-reads it at once
                    l.shade(1).setOpen();
                    Assert.True(wait(() => l.pv.Shades.All(s => !s.isAvailable) && l.pv.Scenes.All(s => !s.isAvailable)));
                    hub.Start();
                    // Reopening may take longer than the default ten seconds, hence 30. The move
                    // after it shows the reopened stream delivers changes again.
                    Assert.True(wait(() => gateway.isStreaming && l.pv.Shades.All(s => s.isAvailable), 30));
                    var count = l.updated.Count;
                    hub.Execute("move 1 70");
                    Assert.True(wait(() => l.updatedSince(count, l.shade(1))));
                }
            }
        }

        [Fact]
        public void discoveryLinksEachPrimaryHubOnce()
        {
            // All three hubs answer on the same mdns responder. The third is built with true and
            // is reported as a secondary.
            using (var gen2 = new HubServer(2, null, false, TestSetup.mdns))
            using (var gen3 = new HubServer(3, null, false, TestSetup.mdns))
            using (var secondary = new HubServer(3, null, true, TestSetup.mdns))
            {
                gen2.Start(); gen3.Start(); secondary.Start();
                using (var l = new Linked(gen2.Address, 2))
                {
                    Assert.True(l.linked);
                    // Starting from gen2 alone, discovery finds gen3 as well. gen2 is linked once
                    // although it is both given and discovered, and the secondary is not linked.
                    Assert.Equal(new[] { gen2.Address, gen3.Address }.OrderBy(a => a), l.pv.Hubs.Select(h => h.Address).OrderBy(a => a));
                    Assert.Contains("PowerView secondary hub at " + secondary.Address + " - seek the primary gateway", l.events);
                    // Twelve devices: six from each of the two linked hubs, none from the
                    // secondary.
                    Assert.Equal(12, l.added.Count);
                }
            }
        }

        [Fact]
        public void discoveryWithNoAnswerReportsNoGateway()
        {
            // An empty address and one second of discovery with nothing answering. Link returns
            // false, an error naming the missing gateway is reported, and invalid connection is
            // raised.
            using (var l = new Linked("", 1))
            {
                Assert.False(l.linked);
                Assert.Empty(l.pv.discover(1));
                Assert.Contains("error No PowerView gateway found - none configured and discovery found none", l.events);
                Assert.Contains("invalid connection", l.events);
            }
        }

        //  rules: capability table, conversions, battery and power

        private static PowerViewShade newShade(PowerViewHub hub) =>
            (PowerViewShade)typeof(PowerViewShade).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single().Invoke(new object[] { hub, 1, "s" });

        /// <summary>
        /// Built with an unreachable address and null arguments. These tests never start it and
        /// only call its parsing methods.
        /// </summary>
        private static PowerViewGateway newGateway() =>
            (PowerViewGateway)typeof(PowerViewGateway).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single().Invoke(new object[] { "127.0.0.1:1", null, null, null });

        /// <summary>
        /// Looks up a non-public instance method by name on the given type, so the declaring type
        /// must be passed, not a base or derived one.
        /// </summary>
        private static object call(object target, Type type, string name, params object[] args) =>
            type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        /// <summary>
        /// Runs the hub's capability rule for a shade type and the capability the hub reported,
        /// then returns the shade for its options to be checked.
        /// </summary>
        private static PowerViewShade capable(PowerViewHub hub, int type, int reported)
        {
            var shade = newShade(hub);
            call(hub, typeof(PowerViewHub), "capability", shade, type, reported);
            return shade;
        }

        /// <summary>
        /// Known types take their table entry whatever was reported: type 44 with 0 gives
        /// capability 1, with tilt, tilt-on-closed and 180. An unknown type takes the reported
        /// value, so 999 with 3 gives a curtain. A negative report for an unknown type falls back
        /// to 0.
        /// </summary>
        [Theory]
        [InlineData(6, 0, 0, "")]
        [InlineData(44, 0, 1, "tilt closed 180")]
        [InlineData(66, 0, 5, "only 180")]
        [InlineData(7, 0, 6, "top")]
        [InlineData(8, 0, 7, "secondary")]
        [InlineData(999, 3, 3, "curtain")]
        [InlineData(999, -4, 0, "")]
        public void capabilityTableSetsTheShadeOptions(int type, int reported, int capability, string options)
        {
            var shade = capable(new PowerViewLegacyHub("127.0.0.1:1", null, null, null), type, reported);
            Assert.Equal(capability, shade.Capability);
            Assert.Equal(options.Contains("tilt"), shade.hasTilt);
            Assert.Equal(options.Contains("closed"), shade.isTiltOnClosed);
            Assert.Equal(options.Contains("180"), shade.isTilt180);
            Assert.Equal(options.Contains("only"), shade.isTiltOnly);
            Assert.Equal(options.Contains("top"), shade.isTopDown);
            Assert.Equal(options.Contains("secondary"), shade.hasSecondary);
            Assert.Equal(options.Contains("curtain") ? SOLNOTECCoverCat.curtain : SOLNOTECCoverCat.shade, shade.Category);
        }

        /// <summary>
        /// Legacy positions run 0..65535. 32768 reads as 0.5, and 400 is expected as 0.0 to three
        /// places. Type 7 inverts, so 16384 becomes 0.75. On type 44, posKind 2 with 49151 is
        /// expected as tilt 0.5. On type 66, posKind 3 with 16384 gives position 0.5 and no tilt.
        /// </summary>
        [Theory]
        [InlineData(6, "{'posKind1':1,'position1':400}", 0.0, 0.0)]
        [InlineData(6, "{'posKind1':1,'position1':32768}", 0.5, 0.0)]
        [InlineData(7, "{'posKind1':1,'position1':16384}", 0.75, 0.0)]
        [InlineData(44, "{'posKind1':1,'position1':65535,'posKind2':3,'position2':49151}", 1.0, 0.5)]
        [InlineData(66, "{'posKind1':3,'position1':16384}", 0.5, 0.0)]
        public void legacyPositionsConvert(int type, string positions, double position, double tilt)
        {
            var hub = new PowerViewLegacyHub("127.0.0.1:1", null, null, null);
            var shade = capable(hub, type, 0);
            var report = JObject.Parse("{'online':true,'positions':" + positions + "}");
            // parseShade returns true when it takes the report, and with online true the shade is
            // available.
            Assert.True((bool)call(hub, typeof(PowerViewLegacyHub), "parseShade", shade, report));
            Assert.Equal(position, shade.position, 3);
            Assert.Equal(tilt, shade.tilt, 3);
            Assert.True(shade.isAvailable);
        }

        /// <summary>
        /// Gateway positions are already 0..1. 0.3 stays 0.3 on type 6 and becomes 0.7 on top-down
        /// type 7. Type 66 positionTilt of either 0.25 or 0.75 is expected as position 0.5 with
        /// tilt 0.
        /// </summary>
        [Theory]
        [InlineData(6, "{'primaryPosition':0.3}", 0.3, 0.0)]
        [InlineData(7, "{'primaryPosition':0.3}", 0.7, 0.0)]
        [InlineData(44, "{'primaryPosition':1,'positionTilt':0.4}", 1.0, 0.4)]
        [InlineData(66, "{'positionTilt':0.25}", 0.5, 0.0)]
        [InlineData(66, "{'positionTilt':0.75}", 0.5, 0.0)]
        public void gatewayPositionsConvert(int type, string position, double expected, double tilt)
        {
            var hub = newGateway();
            // A reported capability of −1 leaves these known types on their table entry.
            var shade = capable(hub, type, -1);
            Assert.True((bool)call(hub, typeof(PowerViewGateway), "synchronisePosition", shade, JToken.Parse(position)));
            Assert.Equal(expected, shade.position, 3);
            Assert.Equal(tilt, shade.tilt, 3);
        }

        [Fact]
        public void gatewayJogCompletedWithoutStoppedEndsTheJog()
        {
            var hub = newGateway();
            var shade = capable(hub, 6, -1);
            ((List<PowerViewShade>)typeof(PowerViewHub).GetField("_shades", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hub)).Add(shade);
            // The shade was put in the hub's private _shades list first so this event for id 1
            // finds it. jogStarted makes it unavailable while it jogs.
            call(hub, typeof(PowerViewGateway), "onEvent", "message", "{'type':'jogStarted','id':1}", null);
            Assert.False(shade.isAvailable);
            call(hub, typeof(PowerViewGateway), "onEvent", "message", "{'type':'jogCompleted','id':1,'data':{'primaryPosition':0.5}}", null);
            // the next re-read no longer holds the shade as jogging
            call(hub, typeof(PowerViewGateway), "synchroniseShade", shade, JObject.Parse("{'position':{'primaryPosition':0.5}}"));
            // After jogCompleted, a plain re-read makes the shade available again even though no
            // stopped event came.
            Assert.True(shade.isAvailable);
        }

        /// <summary>
        /// Expected mapping: strength 90 with kind 2 gives 50, not low. 200 with kind 1 gives 100
        /// but low. Strength 0 gives −1. A hardwired powerType gives −1 and mains whatever the
        /// strength.
        /// </summary>
        [Theory]
        [InlineData("{'batteryStrength':90,'batteryKind':2}", 50, false, false)]
        [InlineData("{'batteryStrength':200,'batteryKind':1}", 100, true, false)]
        [InlineData("{'batteryStrength':0}", -1, false, false)]
        [InlineData("{'batteryStrength':150,'powerType':'hardwired','batteryKind':1}", -1, false, true)]
        public void legacyBatteryAndPowerMap(string report, int battery, bool low, bool mains)
        {
            var hub = new PowerViewLegacyHub("127.0.0.1:1", null, null, null);
            var shade = capable(hub, 6, 0);
            call(hub, typeof(PowerViewLegacyHub), "parseShade", shade, JObject.Parse(report));
            Assert.Equal((battery, low, mains), (shade.Battery, shade.isBatteryLow, shade.isMains));
        }

        /// <summary>
        /// powerStatus sets the level: 3 gives 100, 2 gives 50, 1 gives 20 and low, 0 gives 0 and
        /// low. Without powerStatus the level is −1. batteryStrength 12 is expected as mains with
        /// −1. useCount is copied, and 0 when absent.
        /// </summary>
        [Theory]
        [InlineData("{'batteryStrength':2,'powerStatus':3,'useCount':7}", 100, false, false)]
        [InlineData("{'batteryStrength':2,'powerStatus':2}", 50, false, false)]
        [InlineData("{'batteryStrength':2,'powerStatus':1}", 20, true, false)]
        [InlineData("{'batteryStrength':2,'powerStatus':0}", 0, true, false)]
        [InlineData("{'batteryStrength':2}", -1, false, false)]
        [InlineData("{'batteryStrength':12,'powerStatus':0}", -1, false, true)]
        public void gatewayBatteryAndPowerMap(string report, int battery, bool low, bool mains)
        {
            var hub = newGateway();
            var shade = capable(hub, 6, -1);
            call(hub, typeof(PowerViewGateway), "synchroniseShade", shade, JObject.Parse(report));
            Assert.Equal((battery, low, mains), (shade.Battery, shade.isBatteryLow, shade.isMains));
            Assert.Equal(report.Contains("useCount") ? 7 : 0, shade.UseCount);
        }
    }
}
