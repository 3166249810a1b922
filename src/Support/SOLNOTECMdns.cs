using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace SOLNOTEC.Support {

    /// <summary>
    /// One service instance found by DNS-SD
    /// </summary>
    public class SOLNOTECMdnsService {

        /// <summary>
        /// Instance name, without the service type
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Target host from the SRV record
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// Port from the SRV record
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// IPv4 address, with ":port" when the port is not 80
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Describes the service
        /// </summary>
        public override string ToString() {
            return string.Format("{0} ({1}:{2}) at {3}", Name, Host, Port, Address);
        }
    }

    /// <summary>
    /// Browses DNS-SD: sends a PTR query for a service type and collects the PTR, SRV and A
    /// records of the answers.
    /// </summary>
    public class SOLNOTECMdns : IDisposable {

        /// <summary>
        /// Where queries go: the mDNS group by default, or the SOLNOTEC_MDNS environment value
        /// </summary>
        public static string Endpoint = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SOLNOTEC_MDNS")) ? "224.0.0.251:5353" : Environment.GetEnvironmentVariable("SOLNOTEC_MDNS");

        /// <summary>
        /// Diagnostic lines go here
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// When an exception is thrown, log it here
        /// </summary>
        public Action<string, Exception> onException;

        private Socket _socket;

        /// <summary>
        /// Queries for a service type (e.g. "_powerview._tcp") and collects answers for the given seconds
        /// </summary>
        /// <returns>one item per instance and address, in the order the instances were seen</returns>
        public List<SOLNOTECMdnsService> Browse(string serviceType, int seconds) {
            string service = serviceType.TrimEnd('.') + ".local";
            var instances = new List<string>();
            var services = new Dictionary<string, (int port, string host)>(StringComparer.OrdinalIgnoreCase);
            var hosts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            try {
                var target = IPEndPoint.Parse(Endpoint);
                if (_socket == null) {
                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    _socket.EnableBroadcast = true;
                    _socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                }
                byte[] query = question(service);
                var buffer = new byte[9000];
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                DateTime resend = DateTime.UtcNow;
                int sent = 0;
                for (DateTime now = DateTime.UtcNow; now < end; now = DateTime.UtcNow) {
                    // Sent three times across the window, in case one is lost.
                    if (sent < 3 && now >= resend) {
                        _socket.SendTo(query, target);
                        sent++;
                        resend = now.AddSeconds(seconds / 3.0);
                    }
                    DateTime until = sent < 3 && resend < end ? resend : end;
                    if (!_socket.Poll((int)Math.Max(1, (until - now).TotalMilliseconds * 1000), SelectMode.SelectRead)) {
                        continue;
                    }
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = _socket.ReceiveFrom(buffer, ref from);
                    try {
                        foreach (var record in parse(buffer, length)) {
                            if (record.type == 12 && record.owner.Equals(service, StringComparison.OrdinalIgnoreCase) && !instances.Contains(record.value)) {
                                instances.Add(record.value);
                            }
                            else if (record.type == 33) {
                                services[record.owner] = (record.port, record.value);
                            }
                            else if (record.type == 1) {
                                if (!hosts.TryGetValue(record.owner, out var list)) {
                                    hosts[record.owner] = list = new List<string>();
                                }
                                if (!list.Contains(record.value)) {
                                    list.Add(record.value);
                                }
                            }
                        }
                    }
                    catch (FormatException ex) {
                        onConsole?.Invoke(string.Format("SOLNOTECMdns skipped a packet from {0}: {1}", from, ex.Message));
                    }
                }
            }
            catch (SocketException ex) {
                onException?.Invoke("Error in SOLNOTECMdns Browse " + serviceType, ex);
            }
            var found = new List<SOLNOTECMdnsService>();
            foreach (var instance in instances) {
                if (!services.TryGetValue(instance, out var srv) || !hosts.TryGetValue(srv.host, out var addresses)) {
                    continue;
                }
                foreach (var ip in addresses) {
                    found.Add(new SOLNOTECMdnsService {
                        Name = instance.EndsWith("." + service, StringComparison.OrdinalIgnoreCase) ? instance.Substring(0, instance.Length - service.Length - 1) : instance,
                        Host = srv.host,
                        Port = srv.port,
                        Address = srv.port == 80 ? ip : ip + ":" + srv.port
                    });
                }
            }
            return found;
        }

        /// <summary>
        /// A standard query: one PTR question, class IN
        /// </summary>
        private static byte[] question(string name) {
            var packet = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in name.Split('.')) {
                byte[] bytes = Encoding.UTF8.GetBytes(label);
                packet.Add((byte)bytes.Length);
                packet.AddRange(bytes);
            }
            packet.AddRange(new byte[] { 0, 0, 12, 0, 1 });
            return packet.ToArray();
        }

        private static int u16(byte[] p, int at) {
            return (p[at] << 8) | p[at + 1];
        }

        /// <summary>
        /// The PTR, SRV and A records of a response (answers, authority and additional)
        /// </summary>
        /// <exception cref="FormatException">the packet is malformed</exception>
        private static List<(int type, string owner, string value, int port)> parse(byte[] p, int length) {
            var records = new List<(int type, string owner, string value, int port)>();
            // Queries (QR bit clear) are not answers.
            if (length < 12 || (p[2] & 0x80) == 0) {
                return records;
            }
            int at = 12;
            for (int i = u16(p, 4); i > 0; i--) {
                name(p, length, ref at);
                at += 4;
            }
            for (int i = u16(p, 6) + u16(p, 8) + u16(p, 10); i > 0; i--) {
                string owner = name(p, length, ref at);
                if (at + 10 > length) {
                    throw new FormatException("record past the end");
                }
                int type = u16(p, at);
                int data = at + 10;
                at = data + u16(p, at + 8);
                if (at > length) {
                    throw new FormatException("record data past the end");
                }
                if (type == 12) {
                    records.Add((type, owner, name(p, length, ref data), 0));
                }
                else if (type == 33 && at - data > 6) {
                    int host = data + 6;
                    records.Add((type, owner, name(p, length, ref host), u16(p, data + 4)));
                }
                else if (type == 1 && at - data == 4) {
                    records.Add((type, owner, string.Format("{0}.{1}.{2}.{3}", p[data], p[data + 1], p[data + 2], p[data + 3]), 0));
                }
            }
            return records;
        }

        /// <summary>
        /// Reads a name at the offset, following compression pointers, and moves the offset past it
        /// </summary>
        private static string name(byte[] p, int length, ref int at) {
            var labels = new List<string>();
            int pos = at;
            int jumps = 0;
            bool jumped = false;
            while (true) {
                if (pos >= length) {
                    throw new FormatException("name past the end");
                }
                int size = p[pos];
                if (size == 0) {
                    pos++;
                    break;
                }
                if ((size & 0xC0) == 0xC0) {
                    if (pos + 1 >= length || ++jumps > 64) {
                        throw new FormatException("bad name pointer");
                    }
                    if (!jumped) {
                        at = pos + 2;
                        jumped = true;
                    }
                    pos = ((size & 0x3F) << 8) | p[pos + 1];
                    continue;
                }
                if ((size & 0xC0) != 0 || pos + 1 + size > length) {
                    throw new FormatException("bad label");
                }
                labels.Add(Encoding.UTF8.GetString(p, pos + 1, size));
                pos += 1 + size;
            }
            if (!jumped) {
                at = pos;
            }
            return string.Join(".", labels);
        }

        /// <summary>
        /// Closes the socket
        /// </summary>
        public void Dispose() {
            _socket?.Dispose();
            _socket = null;
        }
    }
}
