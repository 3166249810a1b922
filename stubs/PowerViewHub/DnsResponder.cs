// Stand-in for the PowerView hub (a device), used by the tests and the example: answers a DNS-SD
// browse (PTR query) for the hub's service type on a loopback endpoint, by unicast to the asker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PowerViewHubStandIn
{
    /// <summary>Answers PTR "&lt;service&gt;.local" with PTR, SRV, TXT and A (127.0.0.1) records</summary>
    internal class DnsResponder : IDisposable
    {
        private readonly UdpClient _udp = new UdpClient();
        private readonly UdpClient _reply = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly string _service;
        private readonly byte[] _answer;

        /// <summary>Binds the endpoint ("127.255.255.255:PORT") shared with other stand-ins and starts answering</summary>
        public DnsResponder(string endpoint, string service, string instance, string host, int port)
        {
            _service = service + ".local";
            var full = instance + "." + _service;
            var m = new MemoryStream();
            m.Write(new byte[] { 0, 0, 0x84, 0, 0, 1, 0, 4, 0, 0, 0, 0 });
            name(m, _service); number(m, 12); number(m, 1);
            record(m, _service, 12, name(new MemoryStream(), full).ToArray());
            var srv = new MemoryStream();
            number(srv, 0); number(srv, 0); number(srv, port); name(srv, host + ".local");
            record(m, full, 33, srv.ToArray());
            var txt = Encoding.ASCII.GetBytes(" txtvers=1");
            txt[0] = (byte)(txt.Length - 1);
            record(m, full, 16, txt);
            record(m, host + ".local", 1, IPAddress.Loopback.GetAddressBytes());
            _answer = m.ToArray();
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(IPEndPoint.Parse(endpoint));
            Task.Run(listen);
        }

        /// <summary>Stops answering</summary>
        public void Dispose() { _udp.Dispose(); _reply.Dispose(); }

        private async Task listen()
        {
            while (true)
            {
                UdpReceiveResult query;
                try { query = await _udp.ReceiveAsync(); }
                catch (Exception) { return; }
                if (!asks(query.Buffer)) continue;
                var answer = (byte[])_answer.Clone();
                answer[0] = query.Buffer[0]; answer[1] = query.Buffer[1];
                try { await _reply.SendAsync(answer, answer.Length, query.RemoteEndPoint); }
                catch (Exception) { return; }
            }
        }

        /// <summary>True for a query with a PTR (or ANY) question for this service</summary>
        private bool asks(byte[] q)
        {
            try
            {
                if (q.Length < 12 || (q[2] & 0x80) != 0) return false;
                int at = 12;
                for (int count = q[4] << 8 | q[5]; count > 0; count--)
                {
                    var asked = read(q, ref at);
                    int type = q[at] << 8 | q[at + 1];
                    at += 4;
                    if ((type == 12 || type == 255) && string.Equals(asked, _service, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            return false;
        }

        /// <summary>Reads a name at the offset (following compression pointers back) and moves past it</summary>
        private static string read(byte[] b, ref int at)
        {
            var labels = new List<string>();
            int p = at;
            bool jumped = false;
            while (b[p] != 0)
            {
                if ((b[p] & 0xC0) == 0xC0)
                {
                    int target = (b[p] & 0x3F) << 8 | b[p + 1];
                    if (target >= p) throw new IndexOutOfRangeException();
                    if (!jumped) at = p + 2;
                    jumped = true; p = target;
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(b, p + 1, b[p]));
                p += b[p] + 1;
            }
            if (!jumped) at = p + 1;
            return string.Join(".", labels);
        }

        private static MemoryStream name(MemoryStream m, string text)
        {
            foreach (var label in text.Split('.')) { var bytes = Encoding.UTF8.GetBytes(label); m.WriteByte((byte)bytes.Length); m.Write(bytes); }
            m.WriteByte(0);
            return m;
        }

        private static void number(MemoryStream m, int value) { m.WriteByte((byte)(value >> 8)); m.WriteByte((byte)value); }

        /// <summary>One resource record, class IN, time to live 120 s</summary>
        private static void record(MemoryStream m, string owner, int type, byte[] data)
        {
            name(m, owner); number(m, type); number(m, 1);
            m.Write(new byte[] { 0, 0, 0, 120 });
            number(m, data.Length); m.Write(data);
        }
    }
}
