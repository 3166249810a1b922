using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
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
                int code;

                // get room detail report
                if (isDiscovery)
                {
                    // Rooms are read only on discovery, so polls keep the room names already
                    // stored.
                    var rooms = get("rooms", out code, 2)?["roomData"] as JArray;
                    if (rooms != null)
                    {
                        // locked 
                        lock (_rooms)
                        {
                            // dictionary room key == room index
                            foreach (var r in rooms)
                            {
                                // A room without an id lands on key 0, and a later one overwrites
                                // it.
                                _rooms[whole(r, "id", 0)] = decode(text(r, "name"));
                            }
                        }
                    }
                }

                // get the shade list, loop response
                var resource = get("shades", out code, 2)?["shadeData"] as JArray;
                // A 423 reply still counts as reachable, but no shade data is parsed from it.
                if (code == 423)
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
                foreach (var entry in resource)
                {
                    // Entries without an id get -1 and are skipped.
                    var id = whole(entry, "id", -1);
                    if (id >= 0)
                    {
                        // find existing shade
                        var shade = find(id);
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
                            shade = new PowerViewShade(this, id, decode(text(entry, "name")));
                            shade.onConsole = onConsole;
                            shade.onException = onException;
                            // The room is assigned before capability, since capability may use the
                            // room.
                            shade.assignRoom(room(whole(entry, "roomId", -1))); // room assignment before capability
                            // Type is -1 when the key is absent, so a missing type is told apart
                            // from type 0.
                            capability(shade, has(entry, "type") ? whole(entry, "type", 0) : -1, whole(entry, "capabilities", 0));

                            // add to list
                            lock (_shades)
                            {
                                _shades.Add(shade);
                            }
                        }

                        // read - parse report
                        if (parseShade(shade, entry) && !isDiscovery)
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
                    var scenes = get("scenes", out code, 2)?["sceneData"] as JArray;
                    if (scenes != null)
                    {
                        foreach (var entry in scenes)
                        {
                            if (Scenes.Exists(s => s.SceneID == whole(entry, "id", 0)))
                            {
                                continue;
                            }

                            // A scene without an id gets 0, and pollingUpdate looks for that id.
                            var p = new PowerViewScene(this, whole(entry, "id", 0), decode(text(entry, "name")));
                            p.assignRoom(room(whole(entry, "roomId", -1)));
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
        /// <param name="json">Parse JSON</param>
        /// <returns>Whether a parsed value changed</returns>
        private bool parseShade(PowerViewShade shade, JToken json)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{shade.Name}???");
            // Availability follows the online flag, and its change counts as an update.
            var availableChanged = shade.assignAvailable(flag(json, "online"));
            int index, posValue;
            var strength = whole(json, "batteryStrength", -1);
            var power = text(json, "powerType");
            var kind = whole(json, "batteryKind", 0);
            shade.assignMains(power == "hardwired" || kind == 4);
            // Raw battery is scaled against 180 and capped at 100, so 90 gives 50 and 200 gives
            // 100. Mains or a raw value of zero or less gives -1.
            shade.assignBattery(shade.isMains || strength <= 0 ? -1 : Math.Min(100, (int)Math.Round(strength / 180.0 * 100.0)));
            // Only battery kind 1 marks low, and mains shades never report low.
            shade.assignBatteryLow(!shade.isMains && kind == 1);
            shade.assignSignal(whole(json, "signalStrength", 0));
            var pos = json["positions"];
            if (pos != null)
            {
                // position positions[]
                int posKind;
                int? primary = default(int?);
                int? tiltval = default(int?);
                // The hub reports at most two position slots, each with its own kind.
                for (index = 1; index <= 2; index++)
                {
                    if (has(pos, $"posKind{index}"))
                    {
                        posKind = whole(pos, $"posKind{index}", 0);
                        posValue = whole(pos, $"position{index}", 0);
                        switch (posKind)
                        {
                            case cPrimary:
                            primary = posValue;
                            break;
                            case cTilt:
                                tiltval = posValue;
                                break;
                            case cSecondary: // vane
                            // The vane position is only cached here, so moveShade can send it back
                            // with the next rail move.
                            lock (pVanes)
                            {
                                pVanes[shade.ShadeID] = posValue;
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
                        return availableChanged;
                    }

                    // Tilt-only values always go through the 180 degree folding.
                    return shade.assignPosition(toTilt(value.Value, true), default(double?)) || availableChanged;
                }

                // If only a vane slot came back, nothing is assigned and only the availability
                // change is returned.
                if (primary == null && tiltval == null)
                {
                    return availableChanged;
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

                return shade.assignPosition(pfloat, tfloat) || availableChanged;
            }

            return availableChanged;
        }

        /// <summary>Lowers hub shade report to device report</summary>
        /// <param name="value">Shade position (0..65535)</param>
        /// <param name="topDown">Top-down shade?</param>
        /// <returns>Device position value (0..1)</returns>
        private static double toPosition(int value, bool topDown)
        {
            // positions below the closed threshold report as closed
            var position = value < cClosed ? 0.0 : Math.Min(1.0, value / (double)cRail);
            // Bottom-up shades map directly, while top-down shades are inverted below.
            if (!topDown)
            {
                // For example 32768 gives about 0.5, and 400 gives 0 because it is under cClosed.
                return position;
            }

            return 1.0 - position;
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
                return Math.Max(0.0, (cRail - vane) / (double)cVanes);
            }

            // Values above cVanes on non-180 shades cap at 1.
            return Math.Min(1.0, vane / (double)cVanes);
        }

        /// <summary>Build the shade motion body</summary>
        /// <param name="type">Position kind</param>
        /// <param name="target">Target position</param>
        /// <param name="secondKind">Second position kind, 0 for none</param>
        /// <param name="secondValue">Second position value</param>
        /// <returns>Motion body text</returns>
        private string motion(int type, int target, int secondKind, int secondValue)
        {
            // second position string
            var second = secondKind == 0 ? string.Empty : $",\"posKind2\":{secondKind},\"position2\":{secondValue}";
            // The positions object, in the shape the hub reports, that sendShade places inside the
            // JSON body.
            return $",\"positions\":{{\"posKind1\":{type},\"position1\":{target}{second}}}";
        }

        /// <summary>Shade motion commands the controller over its REST interface</summary>
        /// <param name="shade">Shade to control</param>
        /// <param name="body">Command body JSON</param>
        /// <returns>Whether the controller accepted the command</returns>
        private bool sendShade(PowerViewShade shade, string body)
        {
            // Body shape is {"shade":{"id":N + body}}, so the body must begin with its own
            // separator.
            put($"shades/{shade.ShadeID}/", $"{{\"shade\":{{\"id\":{shade.ShadeID}{body}}}}}", out var code);
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{shade.Name}???{code}???");
            if (unreachable(code))
            {
                // Polling straight away after an unreachable reply marks the hub lost without
                // waiting a full interval.
                pPolling?.PollNow();
                return false;
            }

            // Only 200 and 204 count as accepted, and other codes skip the optimistic update.
            return code == 200 || code == 204;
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
                string body;
                if (shade.isTiltOnly)
                {
                    // Tilt-only shades take the 0..1 position as a vane value, with no top-down
                    // inversion.
                    body = motion(cTilt, (int)Math.Round(position * cVanes), 0, 0);
                }
                else
                {
                    // For example 0.25 on a top-down shade gives round(0.75 * 65535) = 49151.
                    var rail = (int)Math.Round((shade.isTopDown ? 1.0 - position : position) * cRail);
                    // keep the last reported vane position with the move
                    bool hasVane;
                    int vane;
                    lock (pVanes)
                    {
                        // The cache lock is held only for the lookup, never across the HTTP call.
                        hasVane = pVanes.TryGetValue(shade.ShadeID, out vane);
                    }

                    // Without a cached vane reading, only the rail is sent.
                    body = shade.hasSecondary & hasVane ? motion(cPrimary, rail, cSecondary, vane) : motion(cPrimary, rail, 0, 0);
                }

                if (!sendShade(shade, body))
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
                // isReadOnly=false asks the hub for a fresh read instead of its cached state.
                var result = get($"shades/{shade.ShadeID}/?isReadOnly=false", out _, 1)?["shade"];
                if (result != null)
                {
                    // extract current shade details and detect change
                    if (parseShade(shade, result))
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
        /// <param name="seconds">Polling interval in seconds</param>
        internal override void subscribe(int seconds)
        {
            onConsole?.Invoke($"PowerViewLegacyHub: {Address}???{seconds}???");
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
            pPolling.Start(Math.Max(30, seconds)); // at least 30 seconds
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
            if (populate(false))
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
