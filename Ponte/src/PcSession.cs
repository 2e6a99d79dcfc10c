using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Ponte
{
    /// <summary>
    /// The viewer's connection: /hello, then frames on a background thread sized by PcFramePolicy,
    /// and input sent in order by a second thread. Status texts are Portuguese; Frame and Status
    /// are called on the background thread.
    /// </summary>
    public sealed class PcSession : IDisposable
    {
        // Frame width and JPEG quality for the profiles "quality", "detail", "balanced" and "fast".
        static readonly string[] Profiles = { "quality", "detail", "balanced", "fast" };
        static readonly int[] Widths = { 1920, 1600, 1280, 960 }, Qualities = { 85, 75, 60, 45 };
        readonly IPcTransport transport;
        readonly PcFramePolicy policy = new PcFramePolicy();
        readonly ManualResetEvent ended = new ManualResetEvent(false);
        readonly Queue<Dictionary<string, object>> input = new Queue<Dictionary<string, object>>();
        string mode = "auto";
        bool enhanced, started, closed, focused;
        volatile bool ready, remoteAudio;
        public PcSession(IPcTransport transport) { this.transport = transport; }
        public string ImageMode
        {
            get { return mode; }
            set { lock (policy) { mode = value; policy.SetMode(value, enhanced); } }
        }
        public Action<PcResponse> Frame;
        public Action<string> Status;
        /// <summary>
        /// True while frames arrive; false before the first one and after any failure.
        /// </summary>
        public bool Ready { get { return ready; } }
        public bool RemoteAudio { get { return remoteAudio; } }
        public IPcTransport Transport { get { return transport; } }

        public void Start()
        {
            if (started) return;
            started = true;
            new Thread(Frames) { IsBackground = true, Name = "Ponte frames" }.Start();
            new Thread(Sender) { IsBackground = true, Name = "Ponte input" }.Start();
        }

        /// <summary>
        /// Losing focus sends one "release", so keys and buttons held on the remote PC go up.
        /// </summary>
        public void Focus(bool focused)
        {
            if (this.focused && !focused) Send(PcApi.Message("release"));
            this.focused = focused;
        }

        public void Send(Dictionary<string, object> message)
        {
            lock (input) { if (closed) return; input.Enqueue(message); Monitor.Pulse(input); }
        }

        /// <summary>
        /// Stops the frames; the input thread sends what is queued, then /end.
        /// </summary>
        public void Dispose()
        {
            ready = false;
            ended.Set();
            lock (input) { closed = true; Monitor.Pulse(input); }
        }

        void Sender()
        {
            while (true)
            {
                Dictionary<string, object> message;
                lock (input)
                {
                    while (input.Count == 0 && !closed) Monitor.Wait(input);
                    if (input.Count == 0) break;
                    message = input.Dequeue();
                }
                // A lost or refused input (an old view, a PC being locked) is dropped; the frame
                // loop reports the connection state.
                try { transport.Request("/input", message); } catch { }
            }
            try { transport.Request("/end", new Dictionary<string, object>()); } catch { }
        }

        void Frames()
        {
            while (!ended.WaitOne(0))
            {
                try
                {
                    var hello = transport.Request("/hello", new Dictionary<string, object>()).Json();
                    remoteAudio = true.Equals(Value(hello, "audio"));
                    lock (policy) { enhanced = true.Equals(Value(hello, "enhanced")); policy.SetMode(mode, enhanced); }
                    while (true)
                    {
                        var watch = Stopwatch.StartNew();
                        int profile;
                        lock (policy) profile = Array.IndexOf(Profiles, policy.Profile);
                        var frame = transport.Request("/frame", new Dictionary<string, object> { { "width", Widths[profile] }, { "quality", Qualities[profile] } });
                        lock (policy) policy.Observe(watch.ElapsedMilliseconds, frame.Bytes.Length);
                        if (ended.WaitOne(0)) return;
                        if (!ready) { ready = true; Report("Conectado."); }
                        var receive = Frame;
                        if (receive != null) receive(frame);
                        if (ended.WaitOne(PcFramePolicy.Pause(watch.ElapsedMilliseconds))) return;
                    }
                }
                catch (Exception error)
                {
                    ready = false;
                    if (ended.WaitOne(0)) return;
                    var refused = error as PcApiException;
                    // A refused token and a screen taken by another device end the loop; a locked
                    // PC and other failures are tried again from /hello.
                    if (error is UnauthorizedAccessException) { Report("Este PC não aceita mais este pareamento. Esqueça o PC e pareie novamente."); return; }
                    if (refused != null && refused.Status == 409) { Report(error.Message); return; }
                    Report(refused != null && refused.Status == 423 ? "O PC remoto está bloqueado. Aguardando o desbloqueio do Windows…" : error.Message);
                }
                ended.WaitOne(2000);
            }
        }

        static object Value(Dictionary<string, object> message, string key) { object value; message.TryGetValue(key, out value); return value; }

        void Report(string text)
        {
            var status = Status;
            if (status != null && !ended.WaitOne(0)) status(text);
        }
    }
}
