/*
 * Base class for a connection to one PowerView hub, whose concrete subclasses handle a specific
 * API. The static probe links an HTTP client to the address and tries the legacy shades endpoint
 * first, then the gateway endpoint. It hands the linked client to the matching subclass, which
 * decodes the first response. Subclasses reach the hub through get and put, which serialize client
 * access under _lock and return parsed JSON only on status 200. The static readers return
 * fallbacks instead of throwing, and lost and reached flip isOnline and push availability changes
 * through onUpdate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public abstract class PowerViewHub : IDisposable
    {
        /// <summary>
        /// Passed to Link in probe; the probe URL repeats 15 as a literal query value, so changing
        /// this constant does not change that query.
        /// </summary>
        public const int cTimeout = 15;
        public string Address { get; protected set; } = string.Empty;
        public int Generation { get; protected set; }
        public string Name { get; protected set; } = string.Empty;
        public string Serial { get; protected set; } = string.Empty;
        public string MAC { get; protected set; } = string.Empty;
        public string Firmware { get; protected set; } = string.Empty;
        public bool hasStop { get; protected set; } = true;
        public bool isOnline { get; protected set; }
        public bool isSecondary { get; protected set; }
        /// <summary>
        /// Defaults to the online state; subclasses may override it.
        /// </summary>
        public virtual bool isStreaming => isOnline;
        /// <summary>
        /// Guards only _client; the shade, scene and room collections are each locked on
        /// themselves.
        /// </summary>
        protected readonly object _lock = new object();
        protected readonly List<PowerViewShade> _shades = new List<PowerViewShade>();
        protected readonly List<PowerViewScene> _scenes = new List<PowerViewScene>();
        protected readonly Dictionary<int, string> _rooms = new Dictionary<int, string>();
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECBaseDevice> onUpdate;
        protected SOLNOTECHttp _client;
        protected bool _closing;
        /// <summary>
        /// Keys are capability values and arrays are the shade types that force that value in
        /// capability.
        /// </summary>
        static readonly Dictionary<int, int[]> capabilityTypes = new Dictionary<int, int[]> { { 0, new[] { 1, 4, 5, 6, 10, 19, 31, 32, 42, 49, 52, 53, 57, 84 } }, { 1, new[] { 18, 23, 43, 44, 72 } }, { 2, new[] { 51, 62 } }, { 3, new[] { 26, 27, 28, 69, 70, 71 } }, { 4, new[] { 54, 55, 56 } }, { 5, new[] { 39, 40, 66 } }, { 6, new[] { 7 } }, { 7, new[] { 8, 9, 33, 47 } }, { 8, new[] { 65, 79, 95 } }, { 9, new[] { 38 } } };
        protected PowerViewHub(string address, SOLNOTECHttp client, Action<string> console, Action<string, Exception> exception)
        {
            Address = address; _client = client; onConsole = console; onException = exception;
        }
        /// <summary>
        /// Prefers Serial, then MAC without colons (for example "00:1A:2B" becomes "001A2B"), then
        /// the address.
        /// </summary>
        public string Key => Serial != string.Empty ? Serial : (MAC != string.Empty ? MAC.Replace(":", string.Empty) : Address);
        /// <summary>
        /// Returns a sorted copy, so callers can iterate without holding the lock while the hub
        /// edits the list.
        /// </summary>
        public List<PowerViewShade> Shades { get { lock (_shades) { return _shades.OrderBy(shade => shade.Name).ToList(); } } }
        public List<PowerViewScene> Scenes { get { lock (_scenes) { return _scenes.OrderBy(scene => scene.Name).ToList(); } } }
        public override string ToString() => $"PowerView Gen {Generation} {Address} '{Name}' {Serial} {Firmware}";
        /// <summary>
        /// Sets _closing before the client is nulled under _lock, so get or put calls that come
        /// later return null instead of using a disposed client.
        /// </summary>
        public virtual void Dispose()
        {
            onConsole?.Invoke($"PowerView {Address} closing");
            _closing = true;
            lock (_lock) { _client?.Dispose(); _client = null; }
            isOnline = false;
        }
        /// <summary>
        /// The redirect notice goes to the new console before the switch, and the client, each
        /// shade and each scene are retargeted under their own locks.
        /// </summary>
        public virtual void setConsole(Action<string> console)
        {
            console?.Invoke($"PowerView {Address} logging redirected");
            onConsole = console; lock (_lock) { if (_client != null) _client.onConsole = console; }
            lock (_shades) { foreach (var shade in _shades) shade.onConsole = console; }
            lock (_scenes) { foreach (var scene in _scenes) scene.onConsole = console; }
        }
        public static PowerViewHub probe(string address, Action<string> console, Action<string, Exception> exception)
        {
            console?.Invoke("PowerView probe " + address);
            SOLNOTECHttp client = null;
            try
            {
                client = new SOLNOTECHttp(false, true);
                client.onConsole = console; client.onException = exception;
                // A failed link disposes the client here because no hub will take ownership of it.
                if (!client.Link("http://" + address + "/home?timeout=15", cTimeout, "application/json"))
                {
                    client.Dispose(); return null;
                }
                // One retry only; status 423 selects the legacy hub even when no body with
                // shadeIds came back.
                var legacy = parse(client.getString("/api/shades", 1));
                int legacyStatus = status(client);
                if ((legacyStatus == 200 && legacy?["shadeIds"] != null) || legacyStatus == 423)
                {
                    var hub = new PowerViewLegacyHub(address, client, console, exception);
                    hub.decodeLegacy(legacy);
                    return hub;
                }
                var gateway = parse(client.getString("/gateway/shades", 1));
                if (status(client) == 200 && gateway != null)
                {
                    // On success the hub owns the client and disposes it in Dispose.
                    var hub = new PowerViewGateway(address, client, console, exception);
                    hub.decodeGateway(gateway);
                    return hub;
                }
                console?.Invoke("PowerView probe " + address + " no recognizable PowerView API");
                client.Dispose(); return null;
            }
            catch (Exception ex) { exception?.Invoke("PowerView probe " + address, ex); client?.Dispose(); return null; }
        }
        /// <summary>
        /// Yields 0 when there is no client or no response.
        /// </summary>
        protected static int status(SOLNOTECHttp client) => (int?)client?.Response?.StatusCode ?? 0;
        protected JToken get(string url, out int code, int retries = 2)
        {
            onConsole?.Invoke("PowerView " + Address + " get " + url);
            code = 0;
            try
            {
                string text;
                // The status is read inside the same lock as the request, so another thread's
                // request cannot replace Response in between.
                lock (_lock) { if (_client == null) return null; text = _client.getString(url, retries); code = status(_client); }
                // On a non-200 status the result is null but code still carries the status for the
                // caller.
                return code == 200 ? parse(text) : null;
            }
            catch (Exception ex) { onException?.Invoke("PowerView " + Address + " get " + url, ex); }
            return null;
        }
        protected JToken put(string url, string body, out int code)
        {
            onConsole?.Invoke("PowerView " + Address + " put " + url + " " + body);
            code = 0;
            try
            {
                string text;
                lock (_lock) { if (_client == null) return null; text = _client.putString(url, body, null, "application/json"); code = status(_client); }
                return code == 200 ? parse(text) : null;
            }
            catch (Exception ex) { onException?.Invoke("PowerView " + Address + " put " + url, ex); }
            return null;
        }
        /// <summary>
        /// Code 0 means the request produced no response at all, for example after an exception in
        /// get or put.
        /// </summary>
        protected static bool unreachable(int code) => code == 0 || code == 408 || code == 502;
        protected static JToken parse(string text)
        {
            // Blank or malformed text yields null rather than an exception.
            if (String.IsNullOrWhiteSpace(text)) return null;
            try { return JToken.Parse(text); }
            catch { return null; }
        }
        /// <summary>
        /// A parent that is not an object, a missing key, a JSON null, or a nested array or object
        /// all give the fallback. For example, a string "12.5" converts to 12.5 with the invariant
        /// culture.
        /// </summary>
        protected static double number(JToken parent, string key, double fallback)
        {
            try
            {
                var value = (parent as JObject)?[key] as JValue;
                if (value?.Value == null) return fallback;
                return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
            }
            catch { return fallback; }
        }
        /// <summary>
        /// Math.Round rounds halves to even here: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        protected static int whole(JToken parent, string key, int fallback) => (int)Math.Round(number(parent, key, fallback));
        /// <summary>
        /// A key that is present with a JSON null counts as absent.
        /// </summary>
        protected static bool has(JToken parent, string key) { var token = (parent as JObject)?[key]; return token != null && token.Type != JTokenType.Null; }
        protected static string text(JToken parent, string key)
        {
            try
            {
                var value = (parent as JObject)?[key] as JValue;
                return value?.Value == null ? string.Empty : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
            catch { return string.Empty; }
        }
        /// <summary>
        /// A JSON boolean true converts to "True" and matches case-insensitively; the number 1 also
        /// matches.
        /// </summary>
        protected static bool flag(JToken parent, string key) { var value = text(parent, key); return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1"; }
        protected static string decode(string name)
        {
            if (String.IsNullOrWhiteSpace(name)) return string.Empty;
            // Text that is not valid Base64 falls through to the catch and is returned trimmed.
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(name.Trim())).Trim(); }
            catch { return name.Trim(); }
        }
        protected void capability(PowerViewShade shade, int type, int reported)
        {
            onConsole?.Invoke($"PowerView {Address} shade {shade.Name} type {type} reported {reported}");
            int normalized = reported;
            // A type listed in capabilityTypes overrides the capability the hub reported; only
            // unlisted types keep the reported value. For example, type 7 becomes 6 whatever the hub says, while
            // an unlisted type reporting 3 stays 3.
            foreach (var pair in capabilityTypes) if (pair.Value.Contains(type)) { normalized = pair.Key; break; }
            // Clamps negative values that reach this point, so an unlisted type reporting -1
            // becomes 0.
            if (normalized < 0) normalized = 0;
            shade.assignShadeType(type);
            // Worked example: type 44 normalizes to 1, giving flags true, false, true, true,
            // false, and then true through the type 44 rule, with the last flag false.
            shade.assignOptions(normalized,
                normalized != 5,
                normalized >= 7 && normalized <= 11,
                normalized == 1 || normalized == 2 || normalized == 4 || normalized == 5 || normalized == 9 || normalized == 10,
                normalized == 1 || normalized == 9 || normalized == 10,
                normalized == 2 || normalized == 4 || normalized == 5 || normalized == 10 || type == 44,
                normalized == 6);
            // Normalized values 3 and 4 also switch the shade to the curtain category after its
            // options are set.
            if (normalized == 3 || normalized == 4) shade.Category = SOLNOTECCoverCat.curtain;
        }
        protected void lost()
        {
            onConsole?.Invoke("PowerView " + Address + " offline");
            try
            {
                isOnline = false;
                // Only shades whose assignAvailable call reports a change raise onUpdate, so repeated offline
                // events do not flood updates.
                foreach (var shade in Shades) if (shade.assignAvailable(false)) onUpdate?.Invoke(shade);
                // Scenes have no change-reporting setter, so the filter limits updates to scenes
                // that were still available.
                foreach (var scene in Scenes.Where(scene => scene.isAvailable)) { scene.isAvailable = false; onUpdate?.Invoke(scene); }
            }
            catch (Exception ex) { onException?.Invoke("PowerView " + Address + " offline", ex); }
        }
        protected void reached()
        {
            onConsole?.Invoke("PowerView " + Address + " online");
            isOnline = true;
            // Only scenes are restored here; shade availability is left for subclasses to set.
            foreach (var scene in Scenes.Where(scene => !scene.isAvailable)) { scene.isAvailable = true; onUpdate?.Invoke(scene); }
        }
        /// <summary>
        /// Unknown room ids yield an empty name.
        /// </summary>
        protected string room(int id) { lock (_rooms) { string name; return _rooms.TryGetValue(id, out name) ? name : string.Empty; } }
        /// <summary>
        /// Returns the first shade with the id, or null when none matches.
        /// </summary>
        internal PowerViewShade find(int id) { lock (_shades) { return _shades.Find(shade => shade.ShadeID == id); } }
        /// <summary>
        /// Each subclass implements these operations for its own API.
        /// </summary>
        internal abstract void moveShade(PowerViewShade shade, double percent);
        internal abstract void tiltShade(PowerViewShade shade, double target);
        internal abstract void stopShade(PowerViewShade shade);
        internal abstract void fireScene(PowerViewScene scene);
        internal abstract bool populate(bool wide);
        internal abstract void subscribe(int id);
    }
}
