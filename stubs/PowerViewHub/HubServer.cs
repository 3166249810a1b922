// Stand-in for the PowerView hub (a device), used by the tests and the example: a Gen 1 or 2 hub
// or a Gen 3 gateway on a loopback port. It holds rooms, shades and scenes from a JSON file, answers
// each request the driver makes in the shape the driver reads, and moves shades instantly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PowerViewHubStandIn
{
    /// <summary>The stand-in hub: HTTP on 127.0.0.1:Port, the Gen 3 event stream, DNS-SD</summary>
    public class HubServer : IDisposable
    {
        private readonly int _generation;
        private readonly bool _secondary;
        private readonly string _mdns;
        private readonly StandInHome _home;
        private readonly object _lock = new object();
        private readonly List<HttpListenerResponse> _streams = new List<HttpListenerResponse>();
        private HttpListener _listener;
        private DnsResponder _dns;
        private int _scenes;
        private int _requests;

        /// <summary>Loads the home (default: home.json beside the program) and picks the port</summary>
        public HubServer(int generation, string dataFile = null, bool secondary = false, string mdnsEndpoint = null, int port = 0)
        {
            if (generation < 1 || generation > 3) throw new ArgumentException("generation is 1, 2 or 3");
            _generation = generation; _secondary = secondary; _mdns = mdnsEndpoint;
            _home = JsonConvert.DeserializeObject<StandInHome>(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "home.json")));
            Port = port > 0 ? port : freePort();
        }

        /// <summary>Loopback port, kept across Stop and Start</summary>
        public int Port { get; }

        /// <summary>"127.0.0.1:" + Port, as the driver is configured with it</summary>
        public string Address => "127.0.0.1:" + Port;

        /// <summary>Number of scene activations</summary>
        public int scenesFired { get { lock (_lock) return _scenes; } }

        /// <summary>Number of HTTP requests answered</summary>
        public int requests => Volatile.Read(ref _requests);

        /// <summary>The live state of a shade, null when there is none with that id</summary>
        public StandInShade shade(int id) { lock (_lock) return _home.Shades.Find(s => s.Id == id); }

        private string serial => $"SI{_generation}{Port:D5}";
        private string name => $"PowerView Gen {_generation} stand-in";

        /// <summary>Starts answering HTTP (and DNS-SD when an endpoint was given)</summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_listener != null) return;
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                _listener.Start();
                var listener = _listener;
                Task.Run(() => serve(listener));
                if (_mdns != null) _dns = new DnsResponder(_mdns, _generation == 3 ? "_powerview-g3._tcp" : "_powerview._tcp", $"PowerView-{Port}", $"powerview-{Port}", Port);
            }
        }

        /// <summary>Stops answering: closes the event streams, the listener and DNS-SD</summary>
        public void Stop()
        {
            lock (_lock)
            {
                foreach (var stream in _streams) try { stream.Abort(); } catch (Exception) { }
                _streams.Clear();
                _listener?.Close(); _listener = null;
                _dns?.Dispose(); _dns = null;
            }
        }

        /// <summary>Stops the hub</summary>
        public void Dispose() => Stop();

        /// <summary>
        /// Does what a line typed on the stand-in does: "move ID PERCENT" and "tilt ID PERCENT" move a
        /// shade as a wall remote would (hub terms), "list" lists the shades. Returns the text to print.
        /// </summary>
        public string Execute(string line)
        {
            var words = (line ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            lock (_lock)
            {
                if (words.Length == 1 && words[0] == "list") return string.Join(Environment.NewLine, _home.Shades.Select(describe));
                if (words.Length == 3 && (words[0] == "move" || words[0] == "tilt") && int.TryParse(words[1], out var id)
                    && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                {
                    var s = _home.Shades.Find(x => x.Id == id);
                    if (s == null) return "no shade " + id;
                    if (words[0] == "move") move(s, percent / 100, null); else move(s, null, percent / 100);
                    return describe(s);
                }
            }
            return "usage: move ID PERCENT | tilt ID PERCENT | list";
        }

        private static string describe(StandInShade s) => string.Format(CultureInfo.InvariantCulture,
            "{0} {1}: type {2} caps {3} room {4} position {5:0.#}% tilt {6:0.#}% {7}", s.Id, s.Name, s.Type, s.Capabilities, s.RoomId, s.Position * 100, s.Tilt * 100, s.Online ? "online" : "offline");

        private static int freePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => answer(context));
            }
        }

        /// <summary>Answers one request: 200 with JSON, 404 for unknown paths, 400 for bodies it cannot read</summary>
        private void answer(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                Interlocked.Increment(ref _requests);
                var path = request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
                var body = request.HasEntityBody ? new StreamReader(request.InputStream).ReadToEnd() : string.Empty;
                if (_generation == 3 && request.HttpMethod == "GET" && path == "home/events") { openStream(context.Response); return; }
                JToken reply;
                int code = 200;
                try { lock (_lock) reply = _generation == 3 ? gateway(request.HttpMethod, path, body) : legacy(request.HttpMethod, path, body); }
                catch (Exception) { reply = new JObject(); code = 400; }
                if (reply == null) { reply = new JObject(); code = 404; }
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = code;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { try { context.Response.Abort(); } catch (Exception) { } }
        }

        /// <summary>Gen 1/2 REST paths (Gen 1 reports no hubRevision); null means not found</summary>
        private JToken legacy(string method, string path, string body)
        {
            var part = path.Split('/');
            if (method == "GET" && (path == "shades" || path == "api/shades"))
                return new JObject
                {
                    ["shadeIds"] = new JArray(_home.Shades.Select(s => s.Id)),
                    ["shadeData"] = new JArray(_home.Shades.Select(legacyShade)),
                    ["shadeDetails"] = new JObject
                    {
                        ["_hubDeviceName"] = base64(name), ["_hubSerialNumber"] = serial,
                        ["hubMacAddress"] = $"00:26:74:02:{Port >> 8:x2}:{Port & 255:x2}",
                        ["roomData"] = _generation == 1 ? new JObject() : new JObject { ["hubRevision"] = new JObject { ["major"] = 2, ["sub"] = 0, ["minor"] = 395 } }
                    }
                };
            if (method == "GET" && path == "rooms")
                return new JObject { ["roomIds"] = new JArray(_home.Rooms.Select(r => r.Id)), ["roomData"] = new JArray(_home.Rooms.Select(r => new JObject { ["id"] = r.Id, ["name"] = base64(r.Name) })) };
            if (method == "GET" && path == "scenes")
                return new JObject { ["sceneIds"] = new JArray(_home.Scenes.Select(s => s.Id)), ["sceneData"] = new JArray(_home.Scenes.Select(legacyScene)) };
            if (part.Length != 2 || !int.TryParse(part[1], out var id)) return null;
            if (part[0] == "shades" && _home.Shades.Find(s => s.Id == id) is StandInShade shade)
            {
                if (method == "PUT") motion(shade, body);
                return method == "GET" || method == "PUT" ? new JObject { ["shade"] = legacyShade(shade) } : null;
            }
            if (part[0] == "scenes" && method == "GET" && _home.Scenes.Find(s => s.Id == id) is StandInScene scene)
            {
                fire(scene);
                return new JObject { ["scene"] = legacyScene(scene) };
            }
            return null;
        }

        /// <summary>Gen 3 REST paths; null means not found</summary>
        private JToken gateway(string method, string path, string body)
        {
            var part = path.Split('/');
            if (method == "GET" && path == "gateway/shades") return new JObject { ["revision"] = "3.1.472", ["serialnumber"] = serial };
            if (method == "GET" && path == "home/gateway")
                return new JObject
                {
                    ["gateway"] = new JObject
                    {
                        ["macaddress"] = $"00:26:74:03:{Port >> 8:x2}:{Port & 255:x2}", ["name"] = name, ["serialnumber"] = serial,
                        ["primary"] = true, ["connected"] = !_secondary
                    }
                };
            if (method == "PUT" && path == "solnotec") return new JObject();
            if (method == "GET" && path == "rooms") return new JArray(_home.Rooms.Select(r => new JObject { ["id"] = r.Id, ["name"] = base64(r.Name), ["friendlyName"] = r.Name }));
            if (method == "GET" && path == "shades") return new JArray(_home.Shades.Select(gatewayShade));
            if (method == "GET" && path == "scenes")
                return new JArray(_home.Scenes.Select(s => new JObject { ["id"] = s.Id, ["name"] = base64(s.Name), ["friendlyName"] = s.Name, ["roomIds"] = new JArray(s.RoomId) }));
            if (part.Length < 2 || !int.TryParse(part[1], out var id)) return null;
            if (part[0] == "shades" && _home.Shades.Find(s => s.Id == id) is StandInShade shade)
            {
                if (part.Length == 2 && method == "GET") return gatewayShade(shade);
                if (part.Length == 2 && method == "PUT")
                {
                    var j = JObject.Parse(body);
                    var position = (double?)j["primaryPosition"];
                    var tilt = (double?)j["positionTilt"];
                    if (position == null && tilt == null) throw new FormatException("no position");
                    move(shade, position, tilt);
                    return new JObject();
                }
                if (part.Length == 3 && part[2] == "command" && method == "PUT") { push("stopped", shade, "data"); return new JObject(); }
                return null;
            }
            if (part.Length == 2 && part[0] == "scenes" && method == "PUT" && _home.Scenes.Find(s => s.Id == id) is StandInScene scene) { fire(scene); return new JObject(); }
            return null;
        }

        /// <summary>Gen 2 shade record: rail 0..65535, vanes 0..32767, battery on the 0..180 scale</summary>
        private static JObject legacyShade(StandInShade s)
        {
            var positions = s.isTiltOnly ? new JObject { ["posKind1"] = 3, ["position1"] = vane(s.Tilt) } : new JObject { ["posKind1"] = 1, ["position1"] = (int)Math.Round(s.Position * 65535) };
            if (s.hasVanes && !s.isTiltOnly) { positions["posKind2"] = 3; positions["position2"] = vane(s.Tilt); }
            return new JObject
            {
                ["id"] = s.Id, ["name"] = base64(s.Name), ["roomId"] = s.RoomId, ["type"] = s.Type, ["capabilities"] = s.Capabilities,
                ["batteryStrength"] = s.Mains ? 0 : (int)Math.Round(s.Battery * 1.8), ["batteryKind"] = s.Mains ? 4 : s.Battery < 25 ? 1 : 2,
                ["powerType"] = s.Mains ? "hardwired" : "battery", ["signalStrength"] = 4, ["online"] = s.Online, ["positions"] = positions
            };
        }

        private static JObject legacyScene(StandInScene s) => new JObject { ["id"] = s.Id, ["name"] = base64(s.Name), ["roomId"] = s.RoomId };

        /// <summary>Gen 3 shade record: batteryStrength 12 means mains, powerStatus 0..3 the battery level</summary>
        private static JObject gatewayShade(StandInShade s) => new JObject
        {
            ["id"] = s.Id, ["name"] = base64(s.Name), ["friendlyName"] = s.Name, ["roomId"] = s.RoomId, ["type"] = s.Type, ["capabilities"] = s.Capabilities,
            ["batteryStrength"] = s.Mains ? 12 : 0, ["powerStatus"] = s.Battery >= 75 ? 3 : s.Battery >= 50 ? 2 : s.Battery >= 25 ? 1 : 0,
            ["useCount"] = s.UseCount, ["position"] = position(s)
        };

        private static JObject position(StandInShade s) => new JObject { ["primaryPosition"] = s.Position, ["positionTilt"] = s.Tilt };
        private static int vane(double tilt) => (int)Math.Round(tilt * 32767);
        private static string base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Reads the Gen 2 motion body, {"shade":{"id":N,"positions":{"posKind1":K,"position1":V...}}}:
        /// kind 1 moves the rail (with posKind2/position2 the vanes too), 2 and 3 the vanes; motion refresh is stop.
        /// </summary>
        private void motion(StandInShade s, string body)
        {
            var shade = JObject.Parse(body)["shade"];
            if ((string)shade["motion"] == "refresh") return;
            var p = shade["positions"] ?? throw new FormatException("no positions");
            var kind = (int)p["posKind1"];
            var target = (int)p["position1"];
            if (kind == 1) move(s, target / 65535.0, p["posKind2"] != null ? (int)p["position2"] / 32767.0 : default(double?));
            else if (kind == 2 || kind == 3) move(s, null, target / 32767.0);
            else throw new FormatException("posKind1 " + kind);
        }

        /// <summary>Moves each member of a scene to its position</summary>
        private void fire(StandInScene scene)
        {
            _scenes++;
            foreach (var member in scene.Members)
                if (_home.Shades.Find(s => s.Id == member.Key) is StandInShade shade) move(shade, member.Value, null);
        }

        /// <summary>
        /// Moves a shade at once. A tilt-on-closed shade closes its vanes when the rail moves and
        /// closes the rail to tilt. Gen 3 pushes the new position on the event streams.
        /// </summary>
        private void move(StandInShade s, double? position, double? tilt)
        {
            if (position != null) { s.Position = Math.Clamp(position.Value, 0, 1); if (tilt == null && s.isTiltOnClosed) s.Tilt = 0; }
            if (tilt != null) { s.Tilt = Math.Clamp(tilt.Value, 0, 1); if (position == null && s.isTiltOnClosed) s.Position = 0; }
            s.UseCount++;
            push("shadePosition", s, "position");
        }

        /// <summary>Opens a Gen 3 event stream: headers and a comment go out at once, events follow</summary>
        private void openStream(HttpListenerResponse response)
        {
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            var hello = Encoding.UTF8.GetBytes(": PowerView stand-in events\n\n");
            lock (_lock)
            {
                response.OutputStream.Write(hello, 0, hello.Length);
                response.OutputStream.Flush();
                _streams.Add(response);
            }
        }

        /// <summary>Sends one event, data: {"type", "id", key: {primaryPosition, positionTilt}}, to each Gen 3 stream</summary>
        private void push(string type, StandInShade s, string key)
        {
            if (_generation != 3) return;
            var bytes = Encoding.UTF8.GetBytes("data: " + new JObject { ["type"] = type, ["id"] = s.Id, [key] = position(s) }.ToString(Formatting.None) + "\n\n");
            foreach (var stream in _streams.ToList())
                try { stream.OutputStream.Write(bytes, 0, bytes.Length); stream.OutputStream.Flush(); }
                catch (Exception) { _streams.Remove(stream); }
        }
    }

    /// <summary>A shade's live state; Position and Tilt are 0..1 fractions as the hub reports them</summary>
    public class StandInShade
    {
        /// <summary>Hub shade id</summary>
        public int Id { get; set; }
        /// <summary>Plain name (the hub sends it Base64-encoded)</summary>
        public string Name { get; set; }
        /// <summary>PowerView shade type</summary>
        public int Type { get; set; }
        /// <summary>PowerView capabilities: 0 bottom-up, 1 tilt on closed, 5 tilt only, 6 top-down ...</summary>
        public int Capabilities { get; set; }
        /// <summary>Room id</summary>
        public int RoomId { get; set; }
        /// <summary>Rail 0..1 as the hub reports it (top-down shades: 0 is up)</summary>
        public double Position { get; set; }
        /// <summary>Vanes 0..1 as the hub reports it</summary>
        public double Tilt { get; set; }
        /// <summary>Reached by the hub (Gen 2 reports it)</summary>
        public bool Online { get; set; } = true;
        /// <summary>Battery level in percent (not read for mains shades)</summary>
        public int Battery { get; set; } = 100;
        /// <summary>Mains powered</summary>
        public bool Mains { get; set; }
        /// <summary>Number of moves, reported by Gen 3</summary>
        public int UseCount { get; set; }
        internal bool hasVanes => Capabilities == 1 || Capabilities == 2 || Capabilities == 4 || Capabilities == 5 || Capabilities == 9 || Capabilities == 10;
        internal bool isTiltOnly => Capabilities == 5;
        internal bool isTiltOnClosed => Capabilities == 1 || Capabilities == 9 || Capabilities == 10;
    }

    /// <summary>The home file: rooms, shades and scenes (members: shade id to position)</summary>
    internal class StandInHome
    {
        public List<StandInRoom> Rooms { get; set; } = new List<StandInRoom>();
        public List<StandInShade> Shades { get; set; } = new List<StandInShade>();
        public List<StandInScene> Scenes { get; set; } = new List<StandInScene>();
    }

    internal class StandInRoom
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    internal class StandInScene
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public Dictionary<int, double> Members { get; set; } = new Dictionary<int, double>();
    }
}
