/*
 * Tests of the SOLNOTEC network support classes, each run against a server started on loopback
 * inside the test. SOLNOTECHttp is checked twice: once for retrying a request whose reply is not
 * HTTP, and once for parsing a server-sent event stream and reporting an idle stream as lost.
 * SOLNOTECPolling is checked for its backoff sequence and for how PollNow serialises runs.
 * SOLNOTECMdns is checked against a UDP responder that sends hand-built DNS packets.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.PowerView.Tests
{
    /// <summary>Rules of the network support classes, against loopback servers</summary>
    public class SupportTests
    {
        /// <summary>
        /// Binding port 0 lets the OS choose a free port. The listener is stopped at once so that
        /// the caller can bind that port itself.
        /// </summary>
        static int freePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        /// <summary>HttpListener on 127.0.0.1 handing each request to a handler</summary>
        static HttpListener serve(Action<HttpListenerContext> handle, out string url)
        {
            var l = new HttpListener(); url = "http://127.0.0.1:" + freePort() + "/"; l.Prefixes.Add(url); l.Start();
            // The accept loop ends when GetContext throws, which happens once the listener is
            // disposed. Each request runs on its own task, so a handler that blocks, like the
            // five-second stream below, does not hold up other requests. Handler exceptions are
            // swallowed.
            Task.Run(() => { while (true) { HttpListenerContext c; try { c = l.GetContext(); } catch { return; } Task.Run(() => { try { handle(c); } catch { } }); } });
            return l;
        }

        static void reply(HttpListenerContext c, int status, string body) { c.Response.StatusCode = status; c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body)); c.Response.Close(); }

        [Fact]
        public void a_request_without_answer_is_retried()
        {
            // Raw TCP: request 2 gets no HTTP answer (HttpListener always answers)
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            Task.Run(() =>
            {
                // n counts connections. The test passes only if the call under test lands on
                // connection 2, whose reply is not HTTP, and a retry then reaches connection 3.
                for (int n = 1; ; n++)
                    try
                    {
                        using var c = listener.AcceptTcpClient(); var s = c.GetStream(); var seen = "";
                        while (!seen.EndsWith("\r\n\r\n")) seen += (char)s.ReadByte();
                        s.Write(Encoding.ASCII.GetBytes(n == 2 ? "garbage\r\n\r\n" : "HTTP/1.1 200 OK\r\nContent-Length: 4\r\n\r\nbody"));
                    }
                    catch { return; }
            });
            using var http = new SOLNOTECHttp(false, false);
            Assert.True(http.Link("http://" + listener.LocalEndpoint, 5, "application/json"));
            Assert.Equal("body", http.getString("x", 1));
            Assert.Equal(HttpStatusCode.OK, http.Response?.StatusCode);
            listener.Stop();
        }

        [Fact]
        public void stream_parses_events_and_tells_an_idle_stream_lost_once()
        {
            // The server answers 406 unless Accept asks for an event stream. The first event has
            // name shade, two data lines and retry 500; the comment line is ignored. The second
            // event has no name, so it is expected to arrive as message with retry still 500.
            // After that, five seconds without data let the idle limit of 1 expire.
            using var server = serve(c =>
            {
                if (c.Request.Headers["Accept"] != "text/event-stream") { reply(c, 406, ""); return; }
                c.Response.SendChunked = true;
                c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(": hi\nevent: shade\ndata: {\"a\":1}\ndata: two\nretry: 500\n\ndata: x\n\n")); c.Response.OutputStream.Flush();
                Thread.Sleep(5000); c.Response.Close();
            }, out var url);
            var events = new ConcurrentQueue<string>(); var lost = new ConcurrentQueue<string>();
            using var http = new SOLNOTECHttp(false, true);
            http.Link(url, 5, "solnotec");
            Assert.True(http.openStream("home/events?sse=true", (n, d, r) => events.Enqueue(n + "|" + d + "|" + r), lost.Enqueue, 1, null) && http.isStreaming);
            // Waits up to 3 seconds for the lost report. The following 1 second sleep lets any
            // duplicate report show up before the count is checked.
            Assert.True(SpinWait.SpinUntil(() => !lost.IsEmpty, 3000));
            Thread.Sleep(1000);
            Assert.Equal(("shade|{\"a\":1}\ntwo|500,message|x|500", 1, false), (string.Join(",", events), lost.Count, http.isStreaming));
        }

        [Fact]
        public void polling_backs_off_and_poll_now_runs_at_once_never_overlapping_nor_after_dispose()
        {
            int calls = 0, active = 0, overlap = 0;
            // The 300 ms sleep keeps a run busy long enough for later PollNow calls to collide
            // with it. active counts runs in progress, and any value above 1 is recorded as an
            // overlap.
            var polling = new SOLNOTECPolling { backoffMaximum = 100, onTimedout = () =>
            {
                if (Interlocked.Increment(ref active) > 1) overlap++;
                Thread.Sleep(300); Interlocked.Decrement(ref active); Interlocked.Increment(ref calls);
            } };
            polling.Start(30);
            // after a failure the interval, then doubling, never more than the maximum
            var seen = Enumerable.Range(0, 4).Select(i => { polling.Failed(); return polling.nextSeconds(); }).ToList();
            polling.Succeeded();
            seen.Add(polling.nextSeconds());
            Assert.Equal(new[] { 30, 60, 100, 100, 30 }, seen);
            using (var reread = new SOLNOTECPolling { backoffMaximum = 60 })
            {
                // An interval of 600 above the maximum of 60 yields 60 after the first failure.
                reread.Start(600);
                reread.Failed();
                Assert.Equal(60, reread.nextSeconds());
            }
            polling.PollNow();
            Assert.True(SpinWait.SpinUntil(() => active == 1, 2000));
            // These two calls arrive while the first run sleeps, and only one more run is expected
            // from them. After Dispose, PollNow must start nothing, so calls stays 2.
            polling.PollNow(); polling.PollNow();
            Assert.True(SpinWait.SpinUntil(() => calls == 2, 3000));
            polling.Dispose(); polling.PollNow();
            Thread.Sleep(1000);
            Assert.Equal((2, 0), (calls, overlap));
        }

        /// <summary>Joins byte arrays, writing each string as one DNS label</summary>
        static byte[] cat(params object[] parts) => parts.SelectMany(p => p is string t ? new[] { (byte)t.Length }.Concat(Encoding.ASCII.GetBytes(t)) : (byte[])p).ToArray();

        /// <summary>
        /// Writes a record as name, type, class 1, TTL 120 and the data length. The high byte of
        /// that length is always 0, so data must be under 256 bytes.
        /// </summary>
        static byte[] record(byte[] name, byte type, byte[] data) => cat(name, new byte[] { 0, type, 0, 1, 0, 0, 0, 120, 0, (byte)data.Length }, data);

        /// <summary>Two instances, names compressed: 0xC00C is the question name, 0xC01C its "local"</summary>
        static byte[] answer(byte[] query)
        {
            byte[] q = { 0xC0, 0x0C }, local = { 0xC0, 0x1C };
            // The header counts one question, two answers and four additional records, matching
            // what is appended below. The question is copied from the query without its 12-byte
            // header.
            var p = cat(new byte[] { 0, 0, 0x84, 0, 0, 1, 0, 2, 0, 0, 0, 4 }, query.Skip(12).ToArray(), record(q, 12, cat("Hub A", q)), record(q, 12, cat("Hub B", q)));
            foreach (var (name, port, ip) in new[] { ("Hub A", 80, 5), ("Hub B", 8080, 6) })
                p = cat(p, record(cat(name, q), 33, cat(new byte[] { 0, 0, 0, 0, (byte)(port >> 8), (byte)port }, "h" + ip, local)), record(cat("h" + ip, local), 1, new byte[] { 127, 0, 0, (byte)ip }));
            return p;
        }

        [Fact]
        public void browse_reads_compressed_answers_skips_malformed_and_adds_port_not_80()
        {
            string saved = SOLNOTECMdns.Endpoint;
            using var responder = new UdpClient();
            responder.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // ReuseAddress and the broadcast address let the responder receive queries sent to
            // Endpoint. Endpoint is static, so it is restored in the finally block.
            responder.Client.Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), 0));
            SOLNOTECMdns.Endpoint = "127.255.255.255:" + ((IPEndPoint)responder.Client.LocalEndPoint).Port;
            Task.Run(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                // The 14-byte packet claims one answer but ends right after that answer's name
                // pointer, making it the malformed reply that Browse must skip.
                try { while (true) { var query = responder.Receive(ref from); responder.Send(new byte[] { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0xC0, 0x30 }, 14, from); responder.Send(answer(query), from); } }
                catch { }
            });
            try
            {
                using var mdns = new SOLNOTECMdns();
                var found = mdns.Browse("_powerview._tcp", 1);
                // Hub A listens on port 80, so its address carries no port; Hub B's port 8080 is
                // appended.
                Assert.Equal(new[] { "127.0.0.5", "127.0.0.6:8080" }, found.Select(s => s.Address));
                Assert.Equal("Hub A", found[0].Name);
            }
            finally { SOLNOTECMdns.Endpoint = saved; }
        }
    }
}
