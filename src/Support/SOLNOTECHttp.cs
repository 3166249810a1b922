using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace SOLNOTEC.Support {

    /// <summary>
    /// HTTP client for one device: paths resolve against the linked URL, requests that get no
    /// answer are retried, and a server-sent event stream can be read in the background.
    /// </summary>
    public class SOLNOTECHttp : IDisposable {

        /// <summary>
        /// Diagnostic lines go here
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// When an exception is thrown, log it here
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// The last response, or null when the last request got no answer
        /// </summary>
        public HttpResponseMessage Response { get; private set; }

        /// <summary>
        /// True while the event stream reader runs
        /// </summary>
        public bool isStreaming {
            get { return Volatile.Read(ref _stop) != null; }
        }

        private readonly HttpClient _client;
        private readonly object _sLock = new object();
        private Uri _base;
        private int _seconds = 15;
        private string _accept;
        /// <summary>
        /// Cancels the running stream; null when no stream runs. Whoever takes it ends the stream.
        /// </summary>
        private CancellationTokenSource _stop;
        private bool _disposed;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="allowRedirects">follow redirect answers</param>
        /// <param name="keepAlive">keep connections open between requests</param>
        public SOLNOTECHttp(bool allowRedirects, bool keepAlive) {
            // The device sits on the local network, so no proxy is used.
            _client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = allowRedirects, UseProxy = false });
            _client.Timeout = Timeout.InfiniteTimeSpan;
            _client.DefaultRequestHeaders.ConnectionClose = !keepAlive;
        }

        /// <summary>
        /// Keeps the base URL, timeout and Accept value, then GETs the URL once
        /// </summary>
        /// <returns>true when any HTTP response came, whatever its status</returns>
        public bool Link(string url, int seconds, string accept) {
            _base = new Uri(url);
            _seconds = seconds;
            _accept = accept;
            send(HttpMethod.Get, url, null, null, null, 0);
            return Response != null;
        }

        /// <summary>
        /// GETs a path relative to the linked URL
        /// </summary>
        /// <param name="retries">extra attempts when no answer comes</param>
        /// <returns>the body, "" when none</returns>
        public string getString(string path, int retries) {
            return send(HttpMethod.Get, path, null, null, null, retries);
        }

        /// <summary>
        /// PUTs a body to a path relative to the linked URL
        /// </summary>
        /// <returns>the body of the answer, "" when none</returns>
        public string putString(string path, string body, Dictionary<string, string> headers, string contentType) {
            return send(HttpMethod.Put, path, body ?? string.Empty, headers, contentType, 0);
        }

        private HttpRequestMessage request(HttpMethod method, string path, Dictionary<string, string> headers) {
            var message = new HttpRequestMessage(method, _base == null ? new Uri(path) : new Uri(_base, path));
            if (!string.IsNullOrEmpty(_accept)) {
                message.Headers.TryAddWithoutValidation("Accept", _accept);
            }
            if (headers != null) {
                foreach (var header in headers) {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        /// <summary>
        /// Only a missing answer (refused, reset, timed out) is retried, never an HTTP status.
        /// </summary>
        private string send(HttpMethod method, string path, string body, Dictionary<string, string> headers, string contentType, int retries) {
            Response = null;
            for (int attempt = 0; ; attempt++) {
                using (var message = request(method, path, headers))
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_seconds))) {
                    if (body != null) {
                        message.Content = new StringContent(body, Encoding.UTF8, contentType);
                    }
                    try {
                        var response = _client.Send(message, timeout.Token);
                        using (var reader = new StreamReader(response.Content.ReadAsStream())) {
                            string text = reader.ReadToEnd();
                            Response = response;
                            return text;
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException) {
                        onConsole?.Invoke(string.Format("SOLNOTECHttp {0} {1} no answer (attempt {2}): {3}", method, message.RequestUri, attempt + 1, ex.Message));
                        if (attempt >= retries) {
                            return string.Empty;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a server-sent event stream and reads it in the background
        /// </summary>
        /// <param name="onEvent">event name, data (lines joined with "\n"), last retry value</param>
        /// <param name="onLost">called once with the reason when the stream ends, never after Dispose</param>
        /// <param name="idleSeconds">the stream ends when nothing arrives for this long</param>
        /// <returns>true when the server answered 200 and the reader started</returns>
        public bool openStream(string path, Action<string, string, string> onEvent, Action<string> onLost, int idleSeconds, Dictionary<string, string> headers) {
            Response = null;
            var stop = new CancellationTokenSource();
            using (var message = request(HttpMethod.Get, path, headers))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token)) {
                message.Headers.Remove("Accept");
                message.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
                timeout.CancelAfter(TimeSpan.FromSeconds(_seconds));
                Stream stream;
                try {
                    Response = _client.Send(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                    if (Response.StatusCode != HttpStatusCode.OK) {
                        // Releases the unread body; the status stays readable.
                        Response.Dispose();
                        stop.Dispose();
                        return false;
                    }
                    stream = Response.Content.ReadAsStream();
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException) {
                    onConsole?.Invoke(string.Format("SOLNOTECHttp stream {0} no answer: {1}", message.RequestUri, ex.Message));
                    stop.Dispose();
                    return false;
                }
                lock (_sLock) {
                    if (_disposed) {
                        stream.Dispose();
                        stop.Dispose();
                        return false;
                    }
                    _stop = stop;
                }
                Task.Run(() => read(stream, onEvent, onLost, idleSeconds, stop));
                return true;
            }
        }

        /// <summary>
        /// Reads event lines: "event:", "data:" and "retry:" fields, ":" comments, and a blank
        /// line that dispatches the event.
        /// </summary>
        private async Task read(Stream stream, Action<string, string, string> onEvent, Action<string> onLost, int idleSeconds, CancellationTokenSource stop) {
            string reason = "closed by the server";
            string name = null, data = null, retry = null;
            try {
                using (var idle = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                    while (true) {
                        idle.CancelAfter(TimeSpan.FromSeconds(idleSeconds));
                        string line;
                        try {
                            line = await reader.ReadLineAsync(idle.Token);
                        }
                        catch (OperationCanceledException) {
                            reason = string.Format("nothing received for {0} s", idleSeconds);
                            break;
                        }
                        if (line == null) {
                            break;
                        }
                        if (line.Length == 0) {
                            if (data != null) {
                                onEvent?.Invoke(name ?? "message", data, retry);
                            }
                            name = data = null;
                            continue;
                        }
                        int colon = line.IndexOf(':');
                        if (colon == 0) {
                            continue;
                        }
                        string field = colon < 0 ? line : line.Substring(0, colon);
                        string value = colon < 0 ? string.Empty : line.Substring(colon + 1);
                        if (value.StartsWith(" ")) {
                            value = value.Substring(1);
                        }
                        switch (field) {
                            case "event": name = value; break;
                            case "data": data = data == null ? value : data + "\n" + value; break;
                            case "retry": retry = value; break;
                        }
                    }
                }
            }
            catch (Exception ex) {
                reason = ex.Message;
            }
            // Taking _stop under the lock decides between this end and Dispose: only one wins, and
            // onLost runs inside the lock so Dispose cannot return before it is finished.
            lock (_sLock) {
                if (_stop != stop) {
                    return;
                }
                _stop = null;
                stop.Dispose();
                onConsole?.Invoke("SOLNOTECHttp stream lost: " + reason);
                onLost?.Invoke(reason);
            }
        }

        /// <summary>
        /// Stops the stream without onLost and releases the client
        /// </summary>
        public void Dispose() {
            lock (_sLock) {
                _disposed = true;
                var stop = _stop;
                _stop = null;
                stop?.Cancel();
            }
            _client.Dispose();
            Response?.Dispose();
        }
    }
}
