/*
 * Runs a loopback HTTP/1.1 service. A thread per listener accepts connections, and a thread per
 * connection reads requests, answers each through Answer and keeps the connection open until it
 * ends or asks to close. Answer serves /pair without a token and checks the bearer token of every
 * other path before Route dispatches it. Route sends screen paths through Take, so only the
 * session holder reaches the desktop. Three locks split the shared state: gate guards pairing,
 * session and connections, the desktop object serializes every desktop call, and audioGate guards
 * the host sound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ponte
{
    /// <summary>
    /// The local service: a plain HTTP/1.1 server on 127.0.0.1 (one thread per connection, kept
    /// alive between requests) answering the paths that paired devices call, and the pairing state.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Answer turns a Failure into a JSON error body with this status and message.
        /// </summary>
        sealed class Failure : Exception { public readonly int Status; public Failure(int status, string text) : base(text) { Status = status; } }
        /// <summary>
        /// A fresh Reply is an empty 200 JSON answer; Send writes its content headers only when
        /// Status is not 204.
        /// </summary>
        sealed class Reply { public int Status = 200; public string Type = "application/json; charset=utf-8"; public byte[] Body = new byte[0]; public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(); }
        const string Waiting = "Acesso ativo. Aguardando um dispositivo.", Unavailable = "Recurso indisponível neste PC.";
        // Paths that act on the screen: only the device holding the screen session may use them.
        static readonly HashSet<string> Screen = new HashSet<string> { "/frame", "/input", "/view", "/focus", "/taskbar", "/apps", "/apps/activate", "/apps/end", "/audio", "/end" };
        readonly IDesktop desktop;
        readonly Store store;
        readonly AlertQueue alerts;
        readonly ReusableInvite invite;
        readonly Func<IHostAudio> audioFactory;
        /// <summary>
        /// gate guards listener, code, expires, session, clients, store and invite; audioGate
        /// guards only audio, so a slow sound read does not hold up pairing or token checks.
        /// </summary>
        readonly object gate = new object(), audioGate = new object();
        /// <summary>
        /// Close uses this set to close every open connection; each Serve thread removes its own
        /// client when it ends.
        /// </summary>
        readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        readonly Timer idle;
        TcpListener listener;
        IHostAudio audio;
        /// <summary>
        /// session is the bearer token of the device holding the screen, or null when nobody holds
        /// it.
        /// </summary>
        string code, session;
        DateTime expires;

        public Host(IDesktop desktop, Store store, AlertQueue alerts, ReusableInvite invite, Func<IHostAudio> audio)
        {
            this.desktop = desktop; this.store = store; this.alerts = alerts; this.invite = invite; audioFactory = audio;
            // Host sound nobody read for 30 s is let go; the next /audio makes it again.
            idle = new Timer(_ => DropAudio(false), null, 10000, 10000);
        }
        /// <summary>
        /// Report copies this delegate to a local first, so a handler set to null between the check
        /// and the call does not throw.
        /// </summary>
        public Action<string> Status;
        public bool Active { get { return listener != null; } }
        /// <summary>
        /// The one-time pairing code (16 uppercase hex), null once a device used it or while paused.
        /// </summary>
        public string Code { get { return code; } }
        public DateTime PairingExpires { get { return expires; } }
        public bool InvitationEnabled { get { lock (gate) return invite.Enabled; } }
        public string InvitationCode { get { lock (gate) return invite.Code; } }
        public int DeviceCount { get { lock (gate) return store.Devices.Count; } }

        /// <summary>
        /// Only the first call while the service is inactive has an effect. If the port cannot be
        /// opened, next.Start throws before listener is set, and the service stays inactive.
        /// </summary>
        public void Start(int port)
        {
            lock (gate)
            {
                if (listener != null) return;
                var next = new TcpListener(IPAddress.Loopback, port); next.Start(); listener = next; NewCode();
                // The thread is given this listener, not the field, so Accept can tell when Stop
                // or a later Start has replaced it.
                new Thread(() => Accept(next)) { IsBackground = true }.Start();
            }
            // Runs after gate is released, so a Status handler that reads the locked properties
            // does not run while gate is held.
            Report(Waiting);
        }
        /// <summary>
        /// The paused status is reported even when Close throws.
        /// </summary>
        public void Stop() { try { Close(); } finally { Report("Acesso pausado."); } }
        public void Dispose() { Close(); idle.Dispose(); }
        /// <summary>
        /// Closes the port and every open connection, ends the screen session and lets the host sound go.
        /// </summary>
        void Close()
        {
            string held;
            lock (gate)
            {
                if (listener != null) listener.Stop();
                // session is copied and cleared under the lock, so the desktop Release below runs
                // outside gate and only when a device had used the screen.
                listener = null; code = null; held = session; session = null;
                // Closing a client makes the blocked read in its Serve thread throw, which ends
                // that thread.
                foreach (var client in clients) client.Close();
                clients.Clear();
            }
            // true disposes the host sound whatever its last read time.
            DropAudio(true);
            // The desktop holds something (input, view, rotation) only after a device used the screen.
            if (held != null) lock (desktop) desktop.Release();
        }
        /// <summary>
        /// 8 random bytes give 16 uppercase hex digits, valid for 10 minutes; a new call replaces
        /// the previous code and its expiry.
        /// </summary>
        public void NewCode() { lock (gate) { code = Hex(Random(8)); expires = DateTime.UtcNow.AddMinutes(10); } }
        // A new or disabled invite has another signing key (or none), so every token of the old one fails.
        public void RenewInvitation() { lock (gate) invite.Renew(); }
        public void DisableInvitation() { lock (gate) invite.Disable(); }
        /// <summary>
        /// After this, no saved device hash and no invite token passes Accepts, so every device
        /// gets 401.
        /// </summary>
        public void Revoke() { lock (gate) { store.Devices.Clear(); store.Save(); invite.Disable(); } }

        /// <summary>
        /// A string field of a message, or null when it is absent or not a string.
        /// </summary>
        public static string Text(Dictionary<string, object> message, string key) { object value; return message != null && message.TryGetValue(key, out value) ? value as string : null; }
        /// <summary>
        /// JSON numbers arrive as int, long or decimal. A missing key, a string or any other type
        /// throws ArgumentException, and Answer returns 400. A decimal is rounded to even (12.5
        /// gives 12), and a value beyond long range throws OverflowException, which also gives 400.
        /// </summary>
        static long Number(Dictionary<string, object> message, string key) { object value; if (message.TryGetValue(key, out value) && (value is int || value is long || value is decimal)) return Convert.ToInt64(value); throw new ArgumentException(); }
        static byte[] Random(int count) { var bytes = new byte[count]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return bytes; }
        /// <summary>
        /// BitConverter gives "AB-CD"; removing the dashes leaves two uppercase hex digits per
        /// byte.
        /// </summary>
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
        /// <summary>
        /// The SHA-256 of the token's UTF-8 bytes gives 64 hex digits; Pair saves only this hash,
        /// and Accepts compares against it.
        /// </summary>
        static string Hash(string token) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(token))); }
        void Report(string text) { var status = Status; if (status != null) status(text); }

        void Accept(TcpListener from)
        {
            try
            {
                while (true)
                {
                    var client = from.AcceptTcpClient();
                    // The check runs under gate, so a client accepted after Close cleared the set
                    // is closed here instead of being left open.
                    lock (gate) { if (listener != from) { client.Close(); return; } clients.Add(client); }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // Stop closed the listener.
        }

        void Serve(TcpClient client)
        {
            try
            {
                // Reads go through the buffer, but replies are written straight to the network
                // stream, so no buffered writes are left waiting.
                var stream = client.GetStream(); var input = new BufferedStream(stream);
                // A blank line or the end of the stream where a request line should be ends the
                // connection.
                for (string line; !string.IsNullOrEmpty(line = Line(input));)
                {
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string header; (header = Line(input)) != "";)
                    {
                        // The stream ended inside the headers, so no reply is sent.
                        if (header == null) return;
                        // Lines with no colon, or a colon first, are skipped; a repeated name
                        // keeps its last value.
                        int colon = header.IndexOf(':'); if (colon > 0) headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
                    }
                    // A Content-Length that int.Parse rejects throws into the catch below, and the
                    // connection closes without a reply.
                    string value; int length = headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
                    // .NET clients wait for this before sending a body.
                    if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    var body = new byte[length];
                    // The body must arrive in full; if the stream ends first, the connection is
                    // dropped.
                    for (int read = 0, count; read < length; read += count) if ((count = input.Read(body, read, length - read)) <= 0) return;
                    // "POST /frame HTTP/1.1" splits to the path "/frame". The method is ignored,
                    // and a query string stays in the path, so "/frame?a=1" matches no route.
                    string[] parts = line.Split(' ');
                    Send(stream, Answer(parts.Length > 1 ? parts[1] : "", headers, body));
                    // Without "Connection: close" the loop waits for the next request on the same
                    // connection.
                    if (headers.TryGetValue("Connection", out value) && value.Equals("close", StringComparison.OrdinalIgnoreCase)) return;
                }
            }
            catch (Exception) { } // The connection broke or Stop closed it.
            finally { lock (gate) clients.Remove(client); client.Close(); }
        }

        /// <summary>
        /// A line without its CR LF, or null at the end of the stream.
        /// </summary>
        static string Line(Stream input)
        {
            var bytes = new List<byte>();
            // Reads one byte at a time up to LF. If the stream ends first, the partial line is
            // discarded and null is returned.
            for (int next; (next = input.ReadByte()) != '\n'; bytes.Add((byte)next)) if (next < 0) return null;
            return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
        }
        static void Write(Stream stream, byte[] bytes) { stream.Write(bytes, 0, bytes.Length); stream.Flush(); }
        static void Send(Stream stream, Reply reply)
        {
            // The reason phrase is the HttpStatusCode name, for example 409 gives "Conflict" and
            // 423 gives "Locked"; a code with no name prints as its number.
            var head = new StringBuilder("HTTP/1.1 " + reply.Status + " " + (HttpStatusCode)reply.Status + "\r\n");
            if (reply.Status != 204) head.Append("Content-Type: " + reply.Type + "\r\nContent-Length: " + reply.Body.Length + "\r\n");
            foreach (var header in reply.Headers) head.Append(header.Key + ": " + header.Value + "\r\n");
            // One write for head and body, so a kept-alive connection does not wait on delayed acknowledgements.
            var bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
            // The body is copied in after the head, so Write sends both in one call.
            Array.Resize(ref bytes, bytes.Length + reply.Body.Length); reply.Body.CopyTo(bytes, bytes.Length - reply.Body.Length);
            Write(stream, bytes);
        }
        static Reply Json(object value) { return new Reply { Body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)) }; }
        static Reply Error(int status, string text) { var reply = Json(new { error = text }); reply.Status = status; return reply; }
        static Reply Image(byte[] bytes, string view, string taskbar)
        {
            var reply = new Reply { Type = "image/jpeg", Body = bytes };
            if (view != null) reply.Headers["X-Ponte-View"] = view;
            if (taskbar != null) reply.Headers["X-Ponte-Taskbar"] = taskbar;
            return reply;
        }

        Reply Answer(string path, Dictionary<string, string> headers, byte[] body)
        {
            // The catch order matters: a Failure keeps its own status, known desktop exceptions
            // map to 409 or 404, argument and overflow errors give 400, and everything else gives
            // 500.
            try
            {
                Dictionary<string, object> message;
                // An empty body or a JSON null becomes an empty message. Text that is not a JSON
                // object throws ArgumentException, which gives 400.
                try { message = body.Length == 0 ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)); }
                catch (Exception) { throw new ArgumentException(); }
                message = message ?? new Dictionary<string, object>();
                // Only /pair is answered without a token.
                if (path == "/pair") return Pair(message);
                // "Bearer abc" yields "abc"; the scheme must match "Bearer " exactly, including
                // its case.
                string value; string token = headers.TryGetValue("Authorization", out value) && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value.Substring(7).Trim() : null;
                if (!Accepts(token)) return Error(401, "Dispositivo não autorizado. Pareie novamente.");
                return Route(path, token, message);
            }
            catch (Failure failure) { return Error(failure.Status, failure.Message); }
            catch (StaleViewException) { return Error(409, "A tela mudou. Aguarde a próxima imagem."); }
            catch (ApplicationUnavailableException) { return Error(404, "O aplicativo não está mais disponível."); }
            catch (Exception error) when (error is ArgumentException || error is OverflowException) { return Error(400, "Pedido inválido."); }
            catch (Exception) { return Error(500, "Não foi possível concluir o pedido no PC."); }
        }

        /// <summary>
        /// The unexpired one-time code pairs once and saves the device with the SHA-256 of its new
        /// token; the reusable invite code gets a signed invite token.
        /// </summary>
        Reply Pair(Dictionary<string, object> message)
        {
            // The code comparison is exact and case-sensitive; a missing code is null and matches
            // only through the invite.
            string given = Text(message, "code"), name = Text(message, "name"), token;
            lock (gate)
            {
                // code becomes null after one successful use, so a second device with the same
                // code falls through to the invite check.
                if (code != null && given == code && DateTime.UtcNow < expires)
                {
                    token = Hex(Random(32));
                    var device = new Device { Name = string.IsNullOrWhiteSpace(name) ? "Dispositivo" : name.Trim(), Hash = Hash(token), Created = DateTime.UtcNow.ToString("o") };
                    store.Devices.Add(device);
                    // If saving fails, the device is taken out again so memory matches the saved
                    // store. The exception then gives 500, and the code stays usable.
                    try { store.Save(); } catch { store.Devices.Remove(device); throw; }
                    code = null;
                }
                else if (invite.Matches(given)) token = invite.IssueToken();
                else throw new Failure(403, "Código inválido ou expirado.");
            }
            Report("Dispositivo pareado.");
            return Json(new { token, name = Environment.MachineName });
        }

        bool Accepts(string token)
        {
            if (token == null) return false;
            string hash = Hash(token);
            // Device tokens match by the hash of their value; any other token is left for the
            // invite to accept.
            lock (gate) return store.Devices.Exists(device => device.Hash == hash) || invite.AcceptsToken(token);
        }

        /// <summary>
        /// One device holds the screen: /hello takes it over (the older device then gets 409), and
        /// a screen path takes it while nobody holds it.
        /// </summary>
        void Take(string token, bool hello)
        {
            bool replaced;
            lock (gate)
            {
                // Example: A holds the screen. B's /frame gets 409, but B's /hello makes B the
                // holder and releases what A held. Repeat calls by the holder change nothing.
                if (!hello && session != null && session != token) throw new Failure(409, "Outro dispositivo está controlando a tela.");
                replaced = session != null && session != token; session = token;
            }
            // What the older device held (keys, buttons, view) is let go.
            if (replaced) lock (desktop) desktop.Release();
        }

        /// <summary>
        /// Returns the desktop as an optional capability T, or fails with 404 when the desktop
        /// lacks it.
        /// </summary>
        T Need<T>() where T : class { var part = desktop as T; if (part == null) throw new Failure(404, Unavailable); return part; }

        Reply Route(string path, string token, Dictionary<string, object> message)
        {
            // /alerts needs a valid token but neither takes nor checks the screen session.
            if (path == "/alerts") return Json(alerts.Since(Number(message, "after")));
            if (path == "/hello")
            {
                Take(token, true);
                Report("Um dispositivo está controlando a tela.");
                // Each flag tells the device whether the matching optional feature is present.
                return Json(new { name = Environment.MachineName, audio = audioFactory != null, enhanced = desktop is IAdaptiveDesktop, apps = desktop is IRemoteApplications, portrait = desktop is IRemoteDesktop, taskbar = desktop is ITaskbarDesktop });
            }
            // Any path other than /alerts, /hello and the screen paths gets 404.
            if (!Screen.Contains(path)) throw new Failure(404, Unavailable);
            Take(token, false);
            // Audio runs under audioGate, not the desktop lock, so sound reads do not wait on
            // frames or input.
            if (path == "/audio") return Audio(Text(message, "id"), Number(message, "after"));
            // /end clears the session before the desktop lock, then the switch below ends the view
            // and releases the desktop.
            if (path == "/end") { lock (gate) session = null; Report(Waiting); }
            // Locking on the desktop serializes these calls with the Release calls in Close and
            // Take.
            lock (desktop)
                switch (path)
                {
                    case "/frame":
                        var available = desktop as IDesktopAvailability;
                        // Any failure of the availability check is reported as 423, the locked PC.
                        if (available != null) try { available.CheckAvailable(); } catch (Exception) { throw new Failure(423, "O PC está bloqueado. Desbloqueie o Windows para continuar."); }
                        // checked turns a width or quality beyond int range into
                        // OverflowException, which gives 400.
                        int width = checked((int)Number(message, "width")), quality = checked((int)Number(message, "quality"));
                        var remote = desktop as IRemoteDesktop; var adaptive = desktop as IAdaptiveDesktop;
                        // The plain Frame() ignores width and quality, and only ViewFrame results
                        // carry view and taskbar headers.
                        if (remote == null) return Image(adaptive != null ? adaptive.Frame(width, quality) : desktop.Frame(), null, null);
                        var frame = remote.ViewFrame(width, quality);
                        return Image(frame.Bytes, frame.View, frame.TaskbarMode);
                    case "/input": desktop.Input(message); break;
                    case "/view":
                        Need<IRemoteDesktop>().ConfigureView(message); var rotation = desktop as IDisplayRotationDesktop;
                        // The view echoed back is the mode from the request.
                        return Json(new { view = Text(message, "mode"), rotation = rotation == null ? null : rotation.RotationStatus });
                    case "/focus": return Json(Need<IRemoteDesktop>().FocusState());
                    case "/taskbar": var bar = Need<ITaskbarDesktop>().TaskbarFrame(); return Image(bar.Bytes, bar.View, null);
                    case "/apps": return Json(new { applications = Need<IRemoteApplications>().Applications() });
                    case "/apps/activate": Need<IRemoteApplications>().ActivateApplication(Text(message, "id")); break;
                    case "/apps/end": Need<IRemoteApplications>().EndApplicationSession(); break;
                    case "/end": var view = desktop as IRemoteDesktop; if (view != null) view.EndSession(); desktop.Release(); break;
                }
            // /input, /apps/activate, /apps/end and /end answer 204 with no body.
            return new Reply { Status = 204 };
        }

        /// <summary>
        /// The host sound after frame position `after`, with the position at its end; a new id
        /// starts a new capture.
        /// </summary>
        Reply Audio(string id, long after)
        {
            // Without an audio factory, /audio is reported as unavailable, matching audio=false in
            // /hello.
            if (audioFactory == null) throw new Failure(404, Unavailable);
            if (id == null) throw new ArgumentException();
            var reply = new Reply { Type = "application/octet-stream" };
            lock (audioGate)
            {
                // The capture is created on first use and again after DropAudio disposed it. A
                // different id restarts it, and the same id continues the positions the device
                // already has.
                if (audio == null) audio = audioFactory();
                if (audio.Id != id) audio.Start(id);
                reply.Body = audio.Read(after);
                reply.Headers["X-Ponte-Position"] = audio.Position.ToString();
            }
            return reply;
        }

        /// <summary>
        /// Runs every 10 s from the timer with all false, so unread sound is disposed between 30
        /// and about 40 s after its last read. LastRead is converted to UTC before the comparison.
        /// </summary>
        void DropAudio(bool all)
        {
            lock (audioGate)
                if (audio != null && (all || DateTime.UtcNow - audio.LastRead.ToUniversalTime() > TimeSpan.FromSeconds(30))) { audio.Dispose(); audio = null; }
        }
    }
}
