using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.Devices
{
    /// <summary>Powerview Legacy (Gen 1/2) Shade and Scene Controller</summary>
    public class PowerViewLegacyHub : PowerViewHub
    {
        // PowerView Gen 1/2 shade position limits
        public const int cRail = 65535;         // full rail travel
        /// <summary>
        /// Half of the rail range, so a 180 degree vane reading above it is folded back in toTilt.
        /// </summary>
        public const int cVanes = 32767;        // full vane travel
        /// <summary>
        /// Readings under this count as closed, so a rail resting a few counts above zero still
        /// reports 0.
        /// </summary>
        public const int cClosed = 491;         // positions below this report as closed

        // PowerView Gen 1/2 position kinds
        public const int cPrimary = 1;          // primary rail position
        public const int cSecondary = 2;        // secondary (vane) position
        public const int cTilt = 3;             // tilt position

        private SOLNOTECPolling pPolling;                          // hub polling schedule
        private Dictionary<int, int> pVanes = new Dictionary<int, int>(); // last vane position per shade

        /// <summary>Initializes a new Gen 1/2 hub object</summary>
        internal PowerViewLegacyHub(string address, SOLNOTECHttp client, Action<string> console, Action<string, Exception> exception) : base(address, client, console, exception)
        {
            // Assumed Gen 2 until hub() reads the revision, so Gen 2 behaviour applies before the
            // first probe.
            Generation = 2;
        }

        public override void Dispose()
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???");
            // Stop the timer before base disposal, so a poll cannot run against a disposed hub.
            pPolling?.Dispose();
            pPolling = null;
            base.Dispose();
        }

        public override void setConsole(Action<string> console)
        {
            console?.Invoke($"PowerViewLegacyHub: {Address}???");
            base.setConsole(console);
            if (pPolling != null)
            {
                // The poller keeps its own callback copy, so it must be replaced here as well.
                pPolling.onConsole = console;
            }
        }

        #region  PowerView Gen 1/2 Rest Interface - HUB
        /// <summary>External for hub details</summary>
        internal void decodeLegacy(JToken root)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???");
            try
            {
                // fetch the hub details
                var details = get("shades", out _, 2)?["shadeDetails"];

                // fetch the hub reply
                var info = root?["roomData"] ?? details?["roomData"];
                // A reply with roomData but no hubRevision is what marks Gen 1 below.
                var revision = info?["hubRevision"];

                // work out generation
                var generation = whole(revision, "major", revision == null && details != null ? 1 : 2);
                // Any major of 1 or less maps to 1 and anything higher maps to 2, so only these
                // two generations exist.
                Generation = generation <= 1 ? 1 : 2;
                // Only Gen 2 hubs accept the refresh motion that stopShade sends.
                hasStop = Generation >= 2;

                // firmware display
                Firmware = revision == null ? string.Empty : $"{whole(revision, "major", 0)}.{whole(revision, "sub", 0)}.{whole(revision, "minor", 0)}";

                // hub identity
                Name = decode(text(details, "_hubDeviceName"));
                Serial = text(details, "_hubSerialNumber");
                MAC = text(details, "hubMacAddress");

                // seed name
                if (Name == string.Empty)
                {
                    // An empty hub name falls back to the address, so the hub is never shown
                    // without a name.
                    Name = $"PowerView {Address}";
                }
            }
            catch (Exception x)
            {
                onException?.Invoke($"PowerViewLegacyHub: {Address}???", x);
            }
        }

        /// <summary>Hub availability check and device parser</summary>
        /// <param name="isDiscovery">Is this a discovery probe?</param>
        /// <returns>Whether the hub is reachable</returns>
        internal override bool populate(bool isDiscovery)
        {
            onConsole?.Invoke($"{Address}: ???{isDiscovery}???");
            try
            {
                // temp variables
                int createrVoid;

                // get room detail report
                if (isDiscovery)
                {
                    // Rooms are read only on discovery, so polls keep the room names already
                    // stored.
                    var room = get("rooms", out createrVoid, 2)?["roomData"] as JArray;
                    if (room != null)
                    {
                        // locked 
                        lock (_rooms)
                        {
                            // dictionary room key == room index
                            foreach (var r in room)
                            {
                                // A room without an id lands on key 0, and a later one overwrites
                                // it.
                                _rooms[whole(r, "id", 0)] = decode(text(r, "name"));
                            }
                        }
                    }
                }

                // get the shade list, loop response
                var resource = get("shades", out createrVoid, 2)?["shadeData"] as JArray;
                // A 423 reply still counts as reachable, but no shade data is parsed from it.
                if (createrVoid == 423)
                {
                    return true;
                }

                // nothing returned
                if (resource == null)
                {
                    // A missing or non-array shade list counts as unreachable.
                    return false;
                }

                // loop the resourse
                foreach (var id in resource)
                {
                    // Entries without an id get -1 and are skipped.
                    var index = whole(id, "id", -1);
                    if (index >= 0)
                    {
                        // find existing shade
                        var shade = find(index);
                        if (shade == null)
                        {
                            // new shades are only added on discovery
                            if (!isDiscovery)
                            {
                                // Polls update known shades only, so shades added at the hub show
                                // up only after another discovery.
                                continue;
                            }

                            // build the object
                            shade = new PowerViewShade(this, index, decode(text(id, "name")));
                            shade.onConsole = onConsole;
                            shade.onException = onException;
                            // The room is assigned before capability, since capability may use the
                            // room.
                            shade.assignRoom(room(whole(id, "roomId", -1))); // room assignment before capability
                            // Type is -1 when the key is absent, so a missing type is told apart
                            // from type 0.
                            capability(shade, has(id, "type") ? whole(id, "type", 0) : -1, whole(id, "capabilities", 0));

                            // add to list
                            lock (_shades)
                            {
                                _shades.Add(shade);
                            }
                        }

                        // read - parse report
                        if (this.parseShade(shade, id) && !isDiscovery)
                        {
                            // Discovery reports nothing, so consumers get updates only from polls.
                            onUpdate?.Invoke(shade);
                        }
                    }
                }

                // scenes (only on discovery)
                if (isDiscovery)
                {
                    // Scenes are added on discovery; a scene already held is not added again.
                    var scene = get("scenes", out createrVoid, 2)?["sceneData"] as JArray;
                    if (scene != null)
                    {
                        foreach (var id in scene)
                        {
                            if (Scenes.Exists(s => s.SceneID == whole(id, "id", 0)))
                            {
                                continue;
                            }

                            // A scene without an id gets 0, and pollingUpdate looks for that id.
                            var p = new PowerViewScene(this, whole(id, "id", 0), decode(text(id, "name")));
                            p.assignRoom(room(whole(id, "roomId", -1)));
                            p.onConsole = onConsole;
                            p.onException = onException;

                            // add to list
                            lock (_scenes)
                            {
                                _scenes.Add(p);
                            }
                        }
                    }
                }

                // reply received
                isOnline = true;
                // Getting here needs a non-null shade array, even an empty one.
                return true;
            }
            catch (Exception x)
            {
                onException?.Invoke($"PowerViewLegacyHub: {Address}???", x);
            }

            // unknown
            return false;
        }

        /// <summary>Shade availability check and device parser</summary>
        /// <param name="shade">Shade to update</param>
        /// <param name="jon">Parse JSON</param>
        /// <returns>Whether a parsed value changed</returns>
        private bool parseShade(PowerViewShade shade, JToken jon)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{shade.Name}???");
            // Availability follows the online flag, and its change counts as an update.
            var createrfalse = shade.assignAvailable(flag(jon, "online"));
            int index, move;
            var elastic = whole(jon, "batteryStrength", -1);
            var power = text(jon, "powerType");
            var kind = whole(jon, "batteryKind", 0);
            shade.assignMains(power == "hardwired" || kind == 4);
            // Raw battery is scaled against 180 and capped at 100, so 90 gives 50 and 200 gives
            // 100. Mains or a raw value of zero or less gives -1.
            shade.assignBattery(shade.isMains || elastic <= 0 ? -1 : Math.Min(100, (int)Math.Round(elastic / 180.0 * 100.0)));
            // Only battery kind 1 marks low, and mains shades never report low.
            shade.assignBatteryLow(!shade.isMains && kind == 1);
            shade.assignSignal(whole(jon, "signalStrength", 0));
            var pos = jon["positions"];
            if (pos != null)
            {
                // position positions[]
                int code;
                int? primary = default(int?);
                int? tiltval = default(int?);
                // The hub reports at most two position slots, each with its own kind.
                for (index = 1; index <= 2; index++)
                {
                    if (has(pos, $"posKind{index}"))
                    {
                        code = whole(pos, $"posKind{index}", 0);
                        move = whole(pos, $"position{index}", 0);
                        switch (code)
                        {
                            case cPrimary:
                            primary = move;
                            break;
                            case cTilt:
                                tiltval = move;
                                break;
                            case cSecondary: // vane
                            // The vane position is only cached here, so moveShade can send it back
                            // with the next rail move.
                            lock (pVanes)
                            {
                                pVanes[shade.ShadeID] = move;
                            }

                            break;
                        }
                    }
                }

                // handle
                if (shade.isTiltOnly)
                {
                    // Tilt-only shades use the tilt slot and fall back to the primary slot.
                    var value = tiltval ?? primary;
                    if (value == null)
                    {
                        return createrfalse;
                    }

                    // Tilt-only values always go through the 180 degree folding.
                    return shade.assignPosition(toTilt(value.Value, true), default(double?)) || createrfalse;
                }

                // If only a vane slot came back, nothing is assigned and only the availability
                // change is returned.
                if (primary == null && tiltval == null)
                {
                    return createrfalse;
                }

                // A missing primary reads as 0, so a tilt-only report reads as closed, or open on
                // top-down.
                var pfloat = toPosition(primary.GetValueOrDefault(), shade.isTopDown);
                var tfloat = default(double?);
                if (shade.hasTilt)
                {
                    // With no tilt slot, tilt-on-closed shades report tilt 0, and the others keep
                    // their tilt.
                    tfloat = tiltval == null ? shade.isTiltOnClosed ? (double?)0 : default(double?) : toTilt(tiltval.Value, shade.isTilt180);
                }

                return shade.assignPosition(pfloat, tfloat) || createrfalse;
            }

            return createrfalse;
        }

        /// <summary>Lowers hub shade report to device report</summary>
        /// <param name="value">Shade position (0..65535)</param>
        /// <param name="topDown">Top-down shade?</param>
        /// <returns>Device position value (0..1)</returns>
        private static double toPosition(int value, bool topDown)
        {
            // positions below the closed threshold report as closed
            var isnull = value < cClosed ? 0.0 : Math.Min(1.0, value / 65535.0);
            // Bottom-up shades map directly, while top-down shades are inverted below.
            if (!topDown)
            {
                // For example 32768 gives about 0.5, and 400 gives 0 because it is under cClosed.
                return isnull;
            }

            return 1.0 - isnull;
        }

        /// <summary>Tilt value of vane report</summary>
        /// <param name="vane">As reported in the shade position</param>
        /// <param name="is180">Tilt 180?</param>
        /// <returns>Device tilt value (0..1)</returns>
        private static double toTilt(int vane, bool is180)
        {
            // 180 degree vanes report the upper half reversed
            if (is180 && vane > cVanes)
            {
                // For example 49151 folds back to about 0.5, and 65535 folds back to 0.
                return Math.Max(0.0, (cRail - vane) / 32767.0);
            }

            // Values above cVanes on non-180 shades cap at 1.
            return Math.Min(1.0, vane / 32767.0);
        }

        /// <summary>Build the shade motion body</summary>
        /// <param name="type">Position kind</param>
        /// <param name="targetx">Target position</param>
        /// <param name="tilt">Second position kind, 0 for none</param>
        /// <param name="value">Second position value</param>
        /// <returns>Motion body text</returns>
        private string motion(int type, int targetx, int tilt, int value)
        {
            // tile string
            var _tilt = tilt == 0 ? string.Empty : $",\"posKind2\":{tilt},\"position2\":{value}";
            // The positions object, in the shape the hub reports, that sendShade places inside the
            // JSON body.
            return $",\"positions\":{{\"posKind1\":{type},\"position1\":{targetx}{_tilt}}}";
        }

        /// <summary>Shade motion commands the controller over its REST interface</summary>
        /// <param name="shade">Shade to control</param>
        /// <param name="body">Command body JSON</param>
        /// <returns>Whether the controller accepted the command</returns>
        private bool sendShade(PowerViewShade shade, string body)
        {
            // Body shape is {"shade":{"id":N + body}}, so the body must begin with its own
            // separator.
            put($"shades/{shade.ShadeID}/", $"{{\"shade\":{{\"id\":{shade.ShadeID}{body}}}}}", out var createrVoid);
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{shade.Name}???{createrVoid}???");
            if (unreachable(createrVoid))
            {
                // Polling straight away after an unreachable reply marks the hub lost without
                // waiting a full interval.
                pPolling?.PollNow();
                return false;
            }

            // Only 200 and 204 count as accepted, and other codes skip the optimistic update.
            return createrVoid == 200 || createrVoid == 204;
        }

        /// <summary>Shade movement control</summary>
        /// <param name="shade">Shade to control</param>
        /// <param name="position">Shade position to move to (0..1)</param>
        internal override void moveShade(PowerViewShade shade, double position)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{shade?.Name}???{position}???");

            // nothing selected
            if (shade == null)
            {
                return;
            }

            try
            {
                // convert to controller notation
                string netedf;
                if (shade.isTiltOnly)
                {
                    // Tilt-only shades take the 0..1 position as a vane value, with no top-down
                    // inversion.
                    netedf = motion(cTilt, (int)Math.Round(position * cVanes), 0, 0);
                }
                else
                {
                    // For example 0.25 on a top-down shade gives round(0.75 * 65535) = 49151.
                    var hub = (int)Math.Round((shade.isTopDown ? 1.0 - position : position) * cRail);
                    // keep the last reported vane position with the move
                    bool ytx;
                    int xty;
                    lock (pVanes)
                    {
                        // The cache lock is held only for the lookup, never across the HTTP call.
                        ytx = pVanes.TryGetValue(shade.ShadeID, out xty);
                    }

                    // Without a cached vane reading, only the rail is sent.
                    netedf = shade.hasSecondary & ytx ? motion(cPrimary, hub, cSecondary, xty) : motion(cPrimary, hub, 0, 0);
                }

                if (!sendShade(shade, netedf))
                {
                    return;
                }

                // assume the target until the next report overrides
                shade.assignPosition(position, shade.isTiltOnClosed ? (double?)0 : default(double?));
                onUpdate?.Invoke(shade);
            }
            catch (Exception x)
            {
                onException?.Invoke($"PowerViewLegacyHub: {Address}???", x);
            }
        }

        /// <summary>Shade tilt control</summary>
        /// <param name="shade">Shade to control</param>
        /// <param name="position">Tilt to move to (0..1)</param>
        internal override void tiltShade(PowerViewShade shade, double position)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{shade?.Name}???{position}???");

            // nothing to do?
            if (shade == null || !shade.hasTilt)
            {
                return;
            }

            try
            {
                // send tilt command
                if (!sendShade(shade, motion(cTilt, (int)Math.Round(position * cVanes), 0, 0)))
                {
                    return;
                }

                // Report change and update the device
                shade.assignPosition(shade.isTiltOnClosed ? 0.0 : shade.position, position);
                onUpdate?.Invoke(shade);
            }
            catch (Exception x)
            {
                onException?.Invoke($"PowerViewLegacyHub: {Address}???", x);
            }
        }

        /// <summary>Stop the shade and re-read its position (Gen 2 only)</summary>
        /// <param name="shade">Shade to stop</param>
        internal override void stopShade(PowerViewShade shade)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{shade?.Name}???{hasStop}???");

            // nothing to do?
            if (shade == null || !hasStop)
            {
                return;
            }

            try
            {
                // send stop command
                if (!sendShade(shade, ",\"motion\":\"refresh\""))
                {
                    return;
                }

                // re-read the shade
                int temp;
                // isReadOnly=false asks the hub for a fresh read instead of its cached state.
                var result = get($"shades/{shade.ShadeID}/?isReadOnly=false", out temp, 1)?["shade"];
                if (result != null)
                {
                    // extract current shade details and detect change
                    if (this.parseShade(shade, result))
                    {
                        onUpdate?.Invoke(shade);
                    }
                }
            }
            catch (Exception x)
            {
                onException?.Invoke($"PowerViewLegacyHub: {Address}???", x);
            }
        }

        /// <summary>Fire controller scene command (Gen 2 only)
        /// Scenes update any linked shades back to this driver via hub polling
        /// </summary>
        /// <param name="scene">Scene to fire</param>
        internal override void fireScene(PowerViewScene scene)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{scene?.Name}???");

            // nothing to do?
            if (scene == null)
            {
                return;
            }

            try
            {
                // send scene command
                get($"scenes/{scene.SceneID}/?sceneCollectionId=0&ignoreSceneCollection=true", out _, 1);

                // scenes update any linked shades, so re-read the hub
                pPolling?.PollNow();
            }
            catch (Exception x)
            {
                onException?.Invoke($"PowerViewLegacyHub: {Address}???", x);
            }
        }

        /// <summary>Hub polling control</summary>
        /// <param name="hub">Polling interval in seconds</param>
        internal override void subscribe(int hub)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{hub}???");
            // Restarting replaces any earlier poller so two timers never run at once.
            pPolling?.Dispose();
            pPolling = new SOLNOTECPolling
            {
                onConsole = onConsole,
                onException = onException,
                onTimedout = pollingUpdate,
                backoffMaximum = 60
            };
            // Polling runs no more often than every 30 seconds, and failures back off up to 60.
            pPolling.Start(Math.Max(30, hub)); // at least 30 seconds
        }

        /// <summary>Hub polling update</summary>
        public void pollingUpdate()
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???");
            // The hub is closing, so polling stops without changing state or calling lost().
            if (_closing)
            {
                return;
            }

            // device scan (populate marks the hub online, so the state before it is kept)
            var wasOnline = isOnline;
            if (this.populate(false))
            {
                // hub polling success
                pPolling?.Succeeded();

                // availability - report recovery
                if (!wasOnline || Scenes.Exists(s => s.SceneID == 0))
                {
                    // Recovery is reported when the hub was offline, and also while any scene has
                    // id 0.
                    reached();
                }
            }
            else
            {
                // poll failure
                pPolling?.Failed();
                // lost() runs after Failed() so the next poll is already scheduled with backoff.
                lost(); // after the polling has set-up for next instance
            }
        }
        #endregion
    }
}
