/*
 * Exercises the host's HTTP server over loopback with a fake desktop and fake audio. The
 * constructor builds a Host on a free port with its device store and invitation files in a fresh
 * temp folder, and Dispose stops it and deletes the folder. Post writes one raw HTTP/1.1 request
 * with Connection: close and parses the status, headers and body of the reply. The fake desktop
 * throws its Fail exception from Input, ActivateApplication and, for InvalidOperationException
 * only, CheckAvailable, so each test picks a failure and reads the status the host answers; it
 * also counts Release calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Ponte.Tests
{
    public class HostTests : IDisposable
    {
        /// <summary>
        /// ViewFrame puts width / 10 in its third byte, so the reply shows which width reached the
        /// desktop.
        /// </summary>
        sealed class Desktop : IDesktop, IAdaptiveDesktop, IRemoteDesktop, ITaskbarDesktop, IDisplayRotationDesktop, IDesktopAvailability, IRemoteApplications
        {
            public Exception Fail; public int Releases;
            public byte[] Frame() { return new byte[] { 1 }; }
            public byte[] Frame(int width, int quality) { return new byte[] { 2 }; }
            public void Input(Dictionary<string, object> message) { if (Fail != null) throw Fail; }
            public void Release() { Releases++; }
            public void ConfigureView(Dictionary<string, object> message) { }
            public object FocusState() { return new { text = false }; }
            public RemoteFrame ViewFrame(int width, int quality) { return new RemoteFrame { Bytes = new byte[] { 0xFF, 0xD8, (byte)(width / 10) }, View = "v1", TaskbarMode = "off" }; }
            public void EndSession() { }
            public RemoteFrame TaskbarFrame() { return null; }
            public string RotationStatus { get { return "off"; } }
            public void CheckAvailable() { if (Fail is InvalidOperationException) throw Fail; }
            public object Applications() { return new object[0]; }
            public void ActivateApplication(string id) { throw Fail; }
            public void EndApplicationSession() { }
        }
        /// <summary>
        /// Read moves Position to after + 2 and returns 8 bytes; Starts records each id passed to
        /// Start.
        /// </summary>
        sealed class Sound : IHostAudio
        {
            public readonly List<string> Starts = new List<string>(); public bool Disposed;
            public string Id { get; private set; }
            public DateTime LastRead { get { return DateTime.UtcNow; } }
            public long Position { get; private set; }
            public void Start(string id) { Id = id; Starts.Add(id); }
            public byte[] Read(long after) { Position = after + 2; return new byte[8]; }
            public void Dispose() { Disposed = true; }
        }
        sealed class Answer { public int Status; public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); public byte[] Body; public string Text { get { return Encoding.UTF8.GetString(Body); } } }

        readonly string folder = Path.Combine(Path.GetTempPath(), "ponte-host-" + Guid.NewGuid().ToString("N"));
        readonly Desktop desktop = new Desktop();
        readonly Sound sound = new Sound();
        readonly AlertQueue alerts = new AlertQueue(null);
        readonly List<string> states = new List<string>();
        readonly Host host;
        readonly int port;

        public HostTests()
        {
            // The audio factory returns the same fake each time, so tests can inspect it.
            host = new Host(desktop, new Store(Path.Combine(folder, "devices.dat"), false), alerts, new ReusableInvite(Path.Combine(folder, "invite.dat"), false), () => sound);
            host.Status = text => { lock (states) states.Add(text); };
            // Binding port 0 finds a free port, released again so the host can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            host.Start(port);
        }
        public void Dispose() { host.Dispose(); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        Answer Post(string path, string token, string json)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var body = Encoding.UTF8.GetBytes(json);
                // Connection: close makes the server end the stream, so CopyTo below reads the
                // whole reply; the head is ASCII, so its length equals its byte count.
                var head = "POST " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n" + (token == null ? "" : "Authorization: Bearer " + token + "\r\n") + "\r\n";
                var stream = client.GetStream(); stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length); stream.Write(body, 0, body.Length);
                var all = new MemoryStream(); stream.CopyTo(all); var bytes = all.ToArray();
                // The head ends at the first blank line; the body is every byte after it.
                int end = Encoding.ASCII.GetString(bytes).IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var lines = Encoding.ASCII.GetString(bytes, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
                var answer = new Answer { Status = int.Parse(lines[0].Split(' ')[1]), Body = bytes.Skip(end + 4).ToArray() };
                // Each header line splits at its first colon, so values may contain colons.
                foreach (var line in lines.Skip(1)) answer.Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                return answer;
            }
        }
        string Pair(string code, string name = "Celular")
        {
            var answer = Post("/pair", null, "{\"code\":\"" + code + "\",\"name\":\"" + name + "\"}");
            Assert.Equal(200, answer.Status);
            return (string)Json(answer)["token"];
        }
        static Dictionary<string, object> Json(Answer answer) { return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer.Text); }

        [Fact]
        public void PairedDeviceUsesScreenAlertsAndSound()
        {
            string code = host.Code;
            // The pairing code is 16 uppercase hex digits and stays valid for more than a minute.
            Assert.Matches("^[0-9A-F]{16}$", code);
            Assert.True(host.PairingExpires > DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(403, Post("/pair", null, "{\"code\":\"0000000000000000\",\"name\":\"x\"}").Status);
            // Pairing consumes the code, so the host shows none and reusing it is refused.
            string token = Pair(code);
            Assert.Null(host.Code);
            Assert.Equal(403, Post("/pair", null, "{\"code\":\"" + code + "\",\"name\":\"x\"}").Status);
            // The store on disk keeps the SHA-256 hex of the token, compared case-insensitively,
            // not the token itself.
            var saved = new Store(Path.Combine(folder, "devices.dat"), false).Devices.Single();
            Assert.Equal("Celular", saved.Name);
            using (var sha = System.Security.Cryptography.SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-", ""), saved.Hash, StringComparer.OrdinalIgnoreCase);

            var hello = Json(Post("/hello", token, "{}"));
            // /hello returns this machine's name and true for each listed feature.
            Assert.Equal(new object[] { Environment.MachineName, true, true, true, true, true }, new[] { "name", "audio", "enhanced", "apps", "portrait", "taskbar" }.Select(key => hello[key]));
            var frame = Post("/frame", token, "{\"width\":640,\"quality\":70}");
            // Width 640 comes back as 64 in the third byte.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 64 }, frame.Body);
            Assert.Equal("image/jpeg", frame.Headers["Content-Type"]);
            Assert.Equal("v1", frame.Headers["X-Ponte-View"]);
            Assert.Equal("off", frame.Headers["X-Ponte-Taskbar"]);
            // Input answers 204 with no body.
            Assert.Equal(204, Post("/input", token, "{\"type\":\"move\",\"x\":0.5,\"y\":0.5,\"view\":\"v1\"}").Status);

            this.alerts.Add("Ponte", "Teste de envio do Ponte", "corpo");
            Assert.Contains("\"title\":\"Teste de envio do Ponte\"", Post("/alerts", token, "{\"after\":0}").Text);

            // The first read starts stream a and the fake sets Position to 0 + 2, reported as 2;
            // the second call with the same id does not start it again.
            var audio = Post("/audio", token, "{\"id\":\"a\",\"after\":0}");
            Post("/audio", token, "{\"id\":\"a\",\"after\":2}");
            Assert.Equal(8, audio.Body.Length);
            Assert.Equal("2", audio.Headers["X-Ponte-Position"]);
            Assert.Equal(new[] { "a" }, sound.Starts);
            lock (states) Assert.Contains("Dispositivo pareado.", states);
        }

        /// <summary>
        /// No known token gives 401, an unknown path 404, a non-numeric width or broken JSON 400, a
        /// stale view 409, a bad argument 400, a locked desktop 423, a missing application 404 and
        /// any other failure 500; every error body carries a non-empty error text.
        /// </summary>
        [Theory]
        [InlineData("/hello", false, "{}", null, 401)]
        [InlineData("/nothing", true, "{}", null, 404)]
        [InlineData("/frame", true, "{\"width\":\"big\"}", null, 400)]
        [InlineData("/hello", true, "{not json", null, 400)]
        [InlineData("/input", true, "{}", "stale", 409)]
        [InlineData("/input", true, "{}", "argument", 400)]
        [InlineData("/frame", true, "{\"width\":640,\"quality\":70}", "locked", 423)]
        [InlineData("/apps/activate", true, "{\"id\":\"x\"}", "app", 404)]
        [InlineData("/input", true, "{}", "other", 500)]
        public void ErrorsAnswerTheirStatusWithPortugueseText(string path, bool paired, string body, string failure, int status)
        {
            // Unpaired cases send a token the host never issued.
            string token = paired ? Pair(host.Code) : "ABCDEF";
            desktop.Fail = failure == "stale" ? new StaleViewException() : failure == "argument" ? new ArgumentException() : failure == "locked" ? new InvalidOperationException()
                : failure == "app" ? new ApplicationUnavailableException() : failure == "other" ? new IOException() : (Exception)null;
            var answer = Post(path, token, body);
            Assert.Equal(status, answer.Status);
            Assert.False(string.IsNullOrEmpty((string)Json(answer)["error"]));
        }

        [Fact]
        public void InviteTokensEndWithRenewalDisablingAndRevocation()
        {
            // Invitation tokens start with "I."; each renewal ends the previous token, and
            // disabling ends the current one.
            host.RenewInvitation();
            string first = Pair(host.InvitationCode);
            Assert.StartsWith("I.", first);
            Assert.Equal(200, Post("/hello", first, "{}").Status);
            host.RenewInvitation();
            Assert.Equal(401, Post("/hello", first, "{}").Status);
            string second = Pair(host.InvitationCode);
            Assert.Equal(200, Post("/hello", second, "{}").Status);
            host.DisableInvitation();
            Assert.Equal(401, Post("/hello", second, "{}").Status);

            host.RenewInvitation();
            string invited = Pair(host.InvitationCode), device = Pair(host.Code);
            // The invited pairing is not counted as a device.
            Assert.Equal(1, host.DeviceCount);
            // Revoke ends both the device and the invited tokens and turns invitation off.
            host.Revoke();
            Assert.Equal(401, Post("/alerts", device, "{\"after\":0}").Status);
            Assert.Equal(401, Post("/alerts", invited, "{\"after\":0}").Status);
            Assert.Equal(0, host.DeviceCount);
            Assert.False(host.InvitationEnabled);
        }

        [Fact]
        public void NewerHelloTakesTheScreenAndStopLetsAllGo()
        {
            string older = Pair(host.Code);
            host.NewCode();
            string newer = Pair(host.Code);
            Post("/hello", older, "{}");
            Post("/audio", older, "{\"id\":\"a\",\"after\":0}");
            // The newer device's /hello takes the screen: the desktop is released once, and the
            // older device gets 409 for frames but can still read alerts.
            Post("/hello", newer, "{}");
            Assert.Equal(1, desktop.Releases);
            Assert.Equal(409, Post("/frame", older, "{\"width\":640,\"quality\":70}").Status);
            Assert.Equal(200, Post("/alerts", older, "{\"after\":0}").Status);
            Assert.Equal(200, Post("/frame", newer, "{\"width\":640,\"quality\":70}").Status);

            // A connection kept open without Connection: close; it must get a reply before Stop.
            var kept = new TcpClient("127.0.0.1", port).GetStream(); var request = Encoding.ASCII.GetBytes("POST /hello HTTP/1.1\r\nContent-Length: 0\r\n\r\n");
            kept.Write(request, 0, request.Length); Assert.True(kept.Read(new byte[4096], 0, 4096) > 0);

            host.Stop();
            // After Stop the kept connection is closed, so the read returns 0 or the write or read
            // throws IOException.
            int after; try { kept.Write(request, 0, request.Length); after = kept.Read(new byte[4096], 0, 4096); } catch (IOException) { after = 0; }
            Assert.Equal(0, after);
            Assert.False(host.Active);
            // Stop releases the desktop a second time, disposes the audio and closes the port.
            Assert.Equal(2, desktop.Releases);
            Assert.True(sound.Disposed);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            lock (states) Assert.Equal("Acesso pausado.", states.Last());
        }
    }
}
