/*
 * Drives a Gen 3 PowerView gateway over HTTP. populate reads rooms, shades and scenes into the
 * hub's lists and turns shade JSON into mains, battery, availability and position. The move, tilt,
 * stop and scene methods send PUTs whose answers synchroniseCommand judges. subscribe opens a
 * server-sent event stream handled by onEvent and starts a polling re-read that runs
 * populate(false) to catch missed changes; a failed stream goes through retry, whose timer
 * re-reads before redialling. The _closing flag set by Dispose halts every reconnect and re-read
 * path, and _jogging carries jog state from events into re-reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A Gen 3 PowerView gateway. It pushes changes on an event stream and is re-read
    /// periodically to resynchronise; this overrides the reads, the writes and the change feed.
    /// </summary>
    public class PowerViewGateway : PowerViewHub
    {
        /// <summary>
        /// Path of the registration PUT made when shades are first added; it is also passed to the
        /// event stream's Link.
        /// </summary>
        public const string  cIntegration   = "solnotec";
        public const string  cEvents        = "home/events?sse=true";
        public const int     cIdleSeconds   = 360;
        public const int     cRereadSeconds = 600;                      //  full resynchronisation against missed events
        
        /// <summary>
        /// _stream is the open event stream and _reconnect the pending retry timer, null when none
        /// is armed. _reread is the periodic full re-read, and _backoff counts failed dials since
        /// the last successful open.
        /// </summary>
        private SOLNOTECHttp    _stream;
        private SOLNOTECTimer   _reconnect;
        private SOLNOTECPolling _reread;
        private int          _backoff;
        
        /// <summary>
        /// Shades with a jog in progress, as reported by the change feed.
        /// </summary>
        private readonly HashSet<int> _jogging = new HashSet<int>();
        
        /// <summary>
        /// Marks this hub as generation 3, which Link uses to word its error when populate fails.
        /// </summary>
        internal PowerViewGateway(string address, SOLNOTECHttp http, Action<string> onConsole, Action<string, Exception> onException) : base(address, http, onConsole, onException)
        {
            Generation = 3;
        }
        
        /// <summary>
        /// False when no stream has been opened yet or after Dispose has dropped it.
        /// </summary>
        public override bool isStreaming
        {
            get
            {
                return _stream?.isStreaming ?? false;
            }
        }
        
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose (" + Address + ") {");
            
            // Raised before anything is torn down, so a timer tick, re-read or stream-lost
            // callback that fires during disposal returns instead of reconnecting.
            _closing = true;
            
            _reconnect?.Dispose();          _reconnect  = null;
            _reread?.Dispose();             _reread     = null;
            
            // The field is cleared before the stream is disposed, so isStreaming reads false from
            // then on, even while that dispose runs.
            var s = _stream;    _stream = null;
            s?.Dispose();
            
            base.Dispose();
        }
        
        public override void setConsole(Action<string> console)
        {
            if(console != null)
                console("setConsole (" + Address + ") {");
            
            // The retry timer takes no console, so only the stream and the re-read poller are
            // updated along with the base.
            base.setConsole(console);
            
            if(_stream != null)
                _stream.onConsole = console;
            
            if(_reread != null)
                _reread.onConsole = console;
        }
        
        //  ----------------------------------------------------------------------------------------------
        //  hub
        //  ----------------------------------------------------------------------------------------------
        
        internal void decodeGateway(JToken j)
        {
            onConsole?.Invoke("synchroniseHub (" + Address + ") {");
            
            try
            {
                Firmware            = text(j, "revision");
                Serial              = text(j, "serialnumber");
                
                // The gateway record is read separately. If that read returns nothing, MAC and the
                // secondary flag stay unset and only the serial and name fallbacks below apply.
                var g               = get("home/gateway", out _, 2)?["gateway"];
                
                if(g != null)
                {
                    MAC             = text(g, "macaddress");
                    Name            = text(g, "name");
                    // A gateway counts as secondary when its record has primary set but connected
                    // unset; Link disposes such hubs.
                    isSecondary     = flag(g, "primary") && !flag(g, "connected");
                    
                    // The serial from the top-level token wins; the gateway record's serial is
                    // used only when that one was empty.
                    if(Serial == string.Empty)
                        Serial      = text(g, "serialnumber");
                }
                
                if(Name == string.Empty)
                    Name            = "PowerView at " + Address;
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerViewGateway GetHub (" + Address + ")", ex); }
        }
        
        /// <summary>
        /// With andAdd true it registers the integration, reads rooms, and creates the shades and
        /// scenes it does not yet hold. With andAdd false it only refreshes shades already known
        /// and raises onUpdate for each that changed. It returns false when the shades read gives
        /// no array or anything throws, and sets isOnline only on success.
        /// </summary>
        internal override bool populate(bool andAdd)
        {
            onConsole?.Invoke(string.Format("populate (" + Address + ") {{ andAdd: {0}", andAdd));
            
            try
            {
                if(andAdd)
                {
                    put(cIntegration, string.Empty, out _);
                    
                    if(get("rooms", out _, 2) is JArray rs)
                    {
                        // Names are keyed by room id. A missing id becomes 0, and a repeated id
                        // keeps the later name.
                        lock(_rooms)
                            foreach(var r in rs)
                                _rooms[whole(r, "id", 0)]       = name(r);
                    }
                }
                
                // Without a shades array the whole pass fails, even when the rooms were read.
                if(!(get("shades", out _, 2) is JArray ss))
                    return false;
                
                foreach(var s in ss)
                {
                    var id              = whole(s, "id", -1);
                    // Entries with no id are skipped.
                    if(id < 0)
                        continue;
                    
                    var b               = find(id);
                    
                    if(b == null)
                    {
                        // A re-read never creates shades, so one absent when shades were first
                        // added is ignored here.
                        if(!andAdd)
                            continue;
                        
                        b               = new PowerViewShade(this, id, name(s));
                        b.onConsole     = onConsole;
                        b.onException   = onException;
                        
                        b.assignRoom(room(whole(s, "roomId", -1)));
                        
                        // The overdrive increment is passed only when its key exists; otherwise -1
                        // is passed.
                        capability(b, whole(s, "type", 0), has(s, "jogOnRetractOverdriveIncrement") ? whole(s, "jogOnRetractOverdriveIncrement", 0) : -1);
                        
                        lock(_shades)   _shades.Add(b);
                    }
                    
                    // While adding, no update is raised; Link announces new shades through onAdd
                    // instead.
                    if(synchroniseShade(b, s) && !andAdd)
                        onUpdate?.Invoke(b);
                }
                
                if(andAdd && get("scenes?excludeHiddenScenes=false", out _, 2) is JArray scenes)
                    foreach(var s in scenes)
                    {
                        // A scene already held is not added again by a later discovery.
                        if(Scenes.Exists(x => x.SceneID == whole(s, "id", 0)))
                            continue;
                        
                        var b           = new PowerViewScene(this, whole(s, "id", 0), name(s));
                        
                        // A scene is put in a room only when it lists exactly one room id. The id
                        // is read as a number and rounded, so 4.0 gives room 4.
                        if(s["roomIds"] is JArray ids && ids.Count == 1)
                            b.assignRoom(room((int) Math.Round(Convert.ToDouble(((JValue) ids[0]).Value, CultureInfo.InvariantCulture))));
                        
                        b.onConsole     = onConsole;
                        b.onException   = onException;
                        
                        lock(_scenes)   _scenes.Add(b);
                    }
                
                isOnline            = true;
                return true;
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerViewGateway Populate (" + Address + ")", ex); }
            
            return false;
        }
        
        private static string name(JToken j)
        {
            // Prefers the trimmed friendlyName and falls back to the decoded decoratedName when it
            // is blank.
            var n         = text(j, "friendlyName").Trim();
            
            return n != string.Empty ? n : decode(text(j, "decoratedName"));
        }
        
        /// <summary>
        /// Applies a shade's power, battery and use count, its jog state and its position.
        /// Returns whether the shade changed.
        /// </summary>
        private bool synchroniseShade(PowerViewShade b, JToken j)
        {
            onConsole?.Invoke("synchroniseShade (" + Address + ") { " + b.Name);
            
            var strength        = whole(j, "batteryStrength", 0);
            var power           = whole(j, "powerStatus", -1);
            
            // A batteryStrength of 1 or 12 marks the shade as mains powered. For those, and when
            // powerStatus is missing, the battery level is -1. Otherwise powerStatus 3 or above
            // maps to 100, 2 to 50, 1 to 20 and 0 to 0, and 0 or 1 also sets the low-battery flag.
            b.assignMains(strength == 1 || strength == 12);
            b.assignBattery(b.isMains || power < 0
                                ? -1
                                : power >= 3 ? 100
                                : power == 2 ? 50
                                : power == 1 ? 20
                                : 0);
            
            b.assignBatteryLow(!b.isMains && power >= 0 && power <= 1);
            b.assignUseCount(whole(j, "useCount", 0));
            
            bool jogging;
            
            // Every access to _jogging takes this lock.
            lock(_jogging)      jogging = _jogging.Contains(b.ShadeID);
            
            // The shade is unavailable while a jog is in progress, so a re-read does not
            // override the jog state.
            bool availableChanged = b.assignAvailable(!jogging);
            
            // Both are evaluated first, so availability is updated even when the position has
            // not changed.
            return synchronisePosition(b, j["position"]) || availableChanged;
        }
        
        /// <summary>
        /// Decodes a 'position' object (0..1 primary, 0..1 tilt). Returns whether the
        /// shade changed.
        /// </summary>
        private bool synchronisePosition(PowerViewShade b, JToken position)
        {
            if(position == null)
                return false;
            
            if(b.isTiltOnly)
            {
                // A position without the needed key reports no change and leaves the shade as it
                // was.
                if(!has(position, "positionTilt"))
                    return false;
                
                var t       = number(position, "positionTilt", 0);
                // The tilt is folded around its midpoint: 0.5 reads as 1.0 and both ends read as
                // 0, so 0.25 and 0.75 each give 0.5. A move request of 0.6 is sent as 0.3 and
                // reads back as 0.6.
                var tilted  = t <= 0.5 ? t * 2 : (1 - t) * 2;
                
                return b.assignPosition(tilted, null);
            }
            
            if(!has(position, "primaryPosition"))
                return false;
            
            var v           = number(position, "primaryPosition", 0);
            
            double? tilt    = null;
            
            // Tilt is read only for shades with tilt; other shades get a null tilt.
            if(b.hasTilt && has(position, "positionTilt"))
                tilt            = number(position, "positionTilt", 0);
            
            // Top-down shades are inverted, so a primaryPosition of 0.3 is stored as 0.7.
            return b.assignPosition(b.isTopDown ? 1 - v : v, tilt);
        }
        
        //  A command succeeds on 200 or 204 with no status or status 0. An unreachable hub
        //  is re-read at once to resynchronise rather than waiting for the next poll.
        
        private bool synchroniseCommand(JToken j, int status, string what)
        {
            onConsole?.Invoke(string.Format("synchroniseCommand (" + Address + ", {0}, status {1}) {{", what, status));
            
            // The re-read runs at once if the poller exists; the command counts as failed either
            // way.
            if(unreachable(status))
            {
                _reread?.PollNow();
                return false;
            }
            
            switch(status)
            {
                case 200:
                case 204:
                    // A missing body counts as success, so a 204 with no JSON passes, while a body
                    // carrying a non-zero status fails.
                    return j == null || !has(j, "status") || whole(j, "status", 0) == 0;
            }
            
            // Any other status, such as 400 or 500, is a failure.
            return false;
        }
        
        /// <summary>
        /// PUTs one position value to the shade.
        /// </summary>
        private bool put(PowerViewShade b, string item, double percentage)
        {
            // The invariant culture gives a dot decimal point, so item primaryPosition with 0.25
            // gives { "primaryPosition": 0.25 }.
            var s               = string.Format(CultureInfo.InvariantCulture, "{{ \"{0}\": {1} }}", item, percentage);
            
            var j               = put("shades/" + b.ShadeID, s, out var status);
            
            return synchroniseCommand(j, status, "job on " + b.Name);
        }
        
        //  ----------------------------------------------------------------------------------------------
        //  actions
        //  ----------------------------------------------------------------------------------------------
        
        internal override void moveShade(PowerViewShade b, double percentage)
        {
            onConsole?.Invoke(string.Format("job (" + Address + ", {0}, {1}) {{", b?.Name, percentage));
            
            if(b == null)
                return;
            
            try
            {
                // Tilt-only shades send half the requested value, which matches the fold in
                // synchronisePosition: 1.0 is sent as 0.5. Top-down inverts it.
                if(!(b.isTiltOnly ? put(b, "positionTilt", percentage * 0.5) : put(b, "primaryPosition", b.isTopDown ? 1 - percentage : percentage)))
                    return;
                
                // The shade is changed locally only after the PUT succeeds. Shades that tilt on
                // closed get tilt 0, the others a null tilt, and onUpdate is raised whether or not
                // anything changed.
                b.assignPosition(percentage, b.isTiltOnClosed ? 0 : default(double?));
                onUpdate?.Invoke(b);
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerViewGateway job (" + Address + ")", ex); }
        }
        
        /// <summary>
        /// Sets the tilt: 'positionTilt' is 0..1.
        /// </summary>
        internal override void tiltShade(PowerViewShade b, double percentage)
        {
            onConsole?.Invoke(string.Format("tilt (" + Address + ", {0}, {1}) {{", b?.Name, percentage));
            
            // Shades without tilt are ignored and no request is sent.
            if(b == null || !b.hasTilt)
                return;
            
            try
            {
                if(!put(b, "positionTilt", percentage))
                    return;
                
                // Shades that tilt on closed are recorded at position 0 with the new tilt; the
                // others keep their current position.
                b.assignPosition(b.isTiltOnClosed ? 0 : b.position, percentage);
                onUpdate?.Invoke(b);
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerViewGateway tilt (" + Address + ")", ex); }
        }
        
        internal override void stopShade(PowerViewShade b)
        {
            onConsole?.Invoke(string.Format("homing (" + Address + ", {0}) {{", b?.Name));
            
            if(b == null)
                return;
            
            try
            {
                // The empty-body PUT's outcome is only logged; an unreachable hub also triggers a
                // re-read.
                var j               = put("shades/" + b.ShadeID + "/command", string.Empty, out var status);
                
                synchroniseCommand(j, status, "homing on " + b.Name);
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerViewGateway homing (" + Address + ")", ex); }
        }
        
        internal override void fireScene(PowerViewScene b)
        {
            onConsole?.Invoke(string.Format("go (" + Address + ", {0}) {{", b?.Name));
            
            if(b == null)
                return;
            
            try
            {
                // The scene PUT's body and result are ignored; only an unreachable status triggers
                // an immediate re-read.
                put("scenes/" + b.SceneID, string.Empty, out int status);
                
                if(unreachable(status))
                    _reread?.PollNow();
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerViewGateway go (" + Address + ")", ex); }
        }
        
        //  ----------------------------------------------------------------------------------------------
        //  change feed
        //  ----------------------------------------------------------------------------------------------
        
        /// <summary>
        /// Opens the change feed and starts the periodic full re-read.
        /// </summary>
        internal override void subscribe(int rereadSeconds)
        {
            onConsole?.Invoke("subscribe (" + Address + ") {");
            
            // The stream is dialled before the poller exists, so a failed first dial is handled by
            // the retry timer alone.
            connect();
            
            // A second subscribe replaces the poller rather than running two.
            _reread?.Dispose();
            
            // The poller calls onReread every rereadSeconds; Succeeded and Failed report how each
            // pass went.
            _reread             = new SOLNOTECPolling() { onConsole = onConsole, onException = onException, onTimedout = onReread, backoffMaximum = 60 };
            _reread.Start(rereadSeconds);
        }
        
        private void onReread()
        {
            onConsole?.Invoke("Resolve (" + Address + ") {");
            
            if(_closing)
                return;
            
            if(populate(false))
            {
                _reread?.Succeeded();
                reached();
                
                // A re-read restarts a dropped stream only when no retry timer is pending, so it
                // does not race that timer's own reconnect.
                if(!isStreaming && _reconnect == null)
                    connect();
            }
            else
            {
                _reread?.Failed();
                lost();
            }
        }
        
        /// <summary>
        /// Opens the event stream; each dial that fails waits out a doubling backoff of at
        /// most five minutes.
        /// </summary>
        private void connect()
        {
            onConsole?.Invoke("connect (" + Address + ") {");
            
            try
            {
                if(_closing)
                    return;
                
                // Any pending retry and the old stream are dropped before a new stream is dialled.
                _reconnect?.Dispose();
                _reconnect      = null;
                
                _stream?.Dispose();
                _stream         = new SOLNOTECHttp(false, true);
                _stream.onConsole       = onConsole;
                _stream.onException     = onException;
                
                _stream.Link("http://" + Address, cTimeout, cIntegration);
                
                if(_stream.openStream(cEvents, onEvent, onStreamLost, cIdleSeconds, null))
                {
                    // A successful open resets the backoff, so the next loss waits 5 s again.
                    _backoff    = 0;
                    return;
                }
                
                // A stream that did not open goes to retry; an exception thrown while dialling is
                // only reported.
                onConsole?.Invoke(string.Format("connect failed to open (" + Address + "), status {0}", status(_stream)));
                
                retry();
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerViewGateway connect (" + Address + ")", ex); }
        }
        
        private void retry()
        {
            _backoff++;
            
            // The wait doubles from 5 s: failures 1 to 6 wait 5, 10, 20, 40, 80 and 160 s. From
            // the seventh on, the exponent stops at 6, giving 320 s, which the cap cuts to 300.
            var wait = (int) Math.Min(300, 5 * Math.Pow(2, Math.Min(6, _backoff - 1)));
            
            onConsole?.Invoke(string.Format("retry (" + Address + ", in {0} s)", wait));
            
            // When closing, the counter still grows and the wait is logged, but no timer is armed.
            if(_closing)
                return;
            
            _reconnect?.Dispose();
            // Arms a new timer with onTick and the computed wait, replacing any previous one.
            _reconnect              = new SOLNOTECTimer(onTick, wait, false, false);
        }
        
        private void onTick()
        {
            onConsole?.Invoke("onTick (" + Address + ") {");
            
            if(_closing)
                return;
            
            _reconnect?.Dispose();
            _reconnect              = null;
            
            // The tick re-reads the shades before dialling. A failed re-read reports lost and
            // schedules the next, longer wait without trying the stream.
            if(populate(false))
            {
                reached();
                connect();
            }
            else
            {
                lost();
                retry();
            }
        }
        
        private void onStreamLost(string error)
        {
            onConsole?.Invoke(string.Format("onStreamLost (" + Address + ", {0}) {{", error));
            
            if(_closing)
                return;
            
            // A lost stream waits out the backoff before redialling, counting on from earlier
            // failures.
            retry();
        }
        
        /// <summary>
        /// One server-sent event, whose JSON 'type' names the change to the shade.
        /// </summary>
        private void onEvent(string eventName, string data, string retryMilliseconds)
        {
            onConsole?.Invoke("onEvent (" + Address + ", '" + eventName + "', '" + data + "') {");
            
            try
            {
                var j               = parse(data);
                var what            = text(j, "type");
                
                // Events with no type, and those whose type begins with WebServer in any case, are
                // ignored.
                if(what == string.Empty || what.StartsWith("WebServer", StringComparison.OrdinalIgnoreCase))
                    return;
                
                var b               = find(whole(j, "id", -1));
                
                // Events whose id matches no held shade are dropped.
                if(b == null)
                    return;
                
                bool changed        = false;
                
                switch(what)
                {
                    case "shadePosition":
                        // The position may come under "position" or, failing that, under "data".
                        changed     = synchronisePosition(b, j["position"] ?? j["data"]);
                        break;
                    
                    // A completed jog ends the jog even when no stopped event follows.
                    case "jogCompleted":
                    case "stopped":
                        lock(_jogging)  _jogging.Remove(b.ShadeID);
                        // A single | ensures synchronisePosition runs even when assignAvailable has
                        // already reported a change.
                        changed     = b.assignAvailable(true) | synchronisePosition(b, j["data"]);
                        break;
                    
                    case "jogStarted":
                        // Recording the jog here keeps synchroniseShade marking the shade
                        // unavailable on every re-read until jogCompleted or stopped removes it.
                        lock(_jogging)  _jogging.Add(b.ShadeID);
                        changed     = b.assignAvailable(false);
                        break;
                    
                    case "shadeHomingFinished":
                        // A finished homing re-reads this one shade and always raises an update,
                        // even when that read returns nothing.
                        var shade   = get("shades/" + b.ShadeID, out _, 1);
                        
                        if(shade != null)
                            synchroniseShade(b, shade);
                        changed     = true;
                        break;
                }
                
                // Event types not listed above change nothing and raise no update.
                if(changed)
                    onUpdate?.Invoke(b);
            }
            catch(Exception ex)             { onException?.Invoke("Error in PowerViewGateway onEvent (" + Address + ")", ex); }
        }
    }
}
