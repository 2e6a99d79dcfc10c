/*
 * Checks the client side of the remote-screen link: address normalization, pairing, authenticated
 * frame requests, the saved list of paired PCs, the viewer form and how a session handles
 * refusals. HTTP-level tests talk to TinyHost, a loopback listener that records each raw request
 * and sends one fixed reply. Viewer and session tests use FakeTransport, which logs each path and
 * body and answers from a delegate. Form tests pump Application.DoEvents inside Until, which polls
 * its condition every 10 ms and fails the test after 10 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Ponte.Tests
{
    public class ClientTests
    {
        [Theory]
        [InlineData(" http://127.0.0.1:47831/ ", "http://127.0.0.1:47831")]
        [InlineData("https://PC.tailnet.ts.net:443/x?y=1", "https://pc.tailnet.ts.net")]
        [InlineData("", null)]
        [InlineData("127.0.0.1:47831", null)]
        [InlineData("ftp://pc.tailnet.ts.net", null)]
        [InlineData("/home/user", null)]
        public void AddressKeepsSchemeHostAndPort(string value, string expected)
        {
            if (expected != null) { Assert.Equal(expected, PcApi.Address(value)); return; }
            // A null expectation marks input without an http or https scheme, checked through
            // QrData.Create, which must refuse it with this exact ArgumentException message.
            Assert.Equal("Informe um endereço válido começando com http:// ou https://.", Assert.Throws<ArgumentException>(() => QrData.Create(value, "", "")).Message);
        }

        [Fact]
        public void PairSendsCodeAndSavesTheTypedOrHostName()
        {
            // Every request gets the same token T1 and host name, so the two pairings differ only
            // in what the client sends and keeps.
            using (var host = new TinyHost(200, "{\"token\":\"T1\",\"name\":\"ESCRITORIO\"}"))
            {
                // Expected: the trailing slash is dropped from the saved address, the name is
                // trimmed of spaces and tabs to "Sala", and the token comes from the reply.
                var typed = PcApi.Pair(host.Address + "/", " 0123456789abcdef ", " Sala\t ");
                // An empty typed name falls back to the name in the host's reply.
                var named = PcApi.Pair(host.Address, "0123456789ABCDEF", "");
                Assert.Equal(new[] { "Sala", host.Address, "T1" }, new[] { typed.Name, typed.Address, typed.Token });
                Assert.Equal("ESCRITORIO", named.Name);
                // Only the first request is inspected: the padded lowercase code must arrive
                // trimmed and uppercased, the sent name is this machine's name rather than the
                // typed one, and no Authorization header is sent before a token exists.
                var request = host.Requests[0];
                Assert.StartsWith("POST /pair HTTP/1.1", request);
                Assert.DoesNotContain("Authorization", request);
                Assert.EndsWith("{\"code\":\"0123456789ABCDEF\",\"name\":\"" + Environment.MachineName + "\"}", request);
            }
        }

        /// <summary>
        /// Each case maps a reply to the exception pairing must raise: the JSON error field
        /// supplies the message for 401 and 403, with 401 becoming UnauthorizedAccessException; an
        /// unreadable body on an error status yields the generic refusal text, one on 200 yields
        /// InvalidDataException, and status 0 stands for no server at all.
        /// </summary>
        [Theory]
        [InlineData(403, "{\"error\":\"Código de pareamento inválido.\"}", typeof(PcApiException), "Código de pareamento inválido.")]
        [InlineData(401, "{\"error\":\"Acesso não autorizado.\"}", typeof(UnauthorizedAccessException), "Acesso não autorizado.")]
        [InlineData(500, "oops", typeof(PcApiException), "O PC remoto recusou o pedido.")]
        [InlineData(200, "<html>", typeof(InvalidDataException), "Resposta inválida do PC remoto.")]
        [InlineData(0, "", typeof(PcApiException), "Não foi possível conectar ao PC remoto. Confira o endereço, o Tailscale e se o acesso está ativo.")]
        public void PairingErrorsCarryPortugueseText(int status, string body, Type type, string message)
        {
            using (var host = new TinyHost(status, body))
            {
                // For status 0 the listener is stopped before the call, so the recorded port
                // refuses the connection; Dispose runs again at the end of the using block.
                if (status == 0) host.Dispose();
                var error = Record.Exception(() => PcApi.Pair(host.Address, "0123456789ABCDEF", "Sala"));
                Assert.IsType(type, error);
                Assert.Equal(message, error.Message);
                // The exception keeps the HTTP status, which is 0 when no reply was received.
                if (error is PcApiException) Assert.Equal(status, ((PcApiException)error).Status);
            }
        }

        [Fact]
        public void RequestSendsTokenAndReturnsFrameWithView()
        {
            // A minimal byte run that opens and closes with JPEG markers; the client must hand it
            // back byte for byte.
            var jpeg = new byte[] { 0xFF, 0xD8, 1, 2, 0xFF, 0xD9 };
            // The extra header line goes into the reply head, and Request exposes its value as the
            // frame's View.
            using (var host = new TinyHost(200, jpeg, "X-Ponte-View: v7\r\n"))
            {
                var frame = new PcApi(host.Address, "T1").Request("/frame", new Dictionary<string, object> { { "width", 960 }, { "quality", 45 } });
                Assert.Equal(jpeg, frame.Bytes);
                Assert.Equal("v7", frame.View);
                // (?s) lets .* cross lines; the body must be the dictionary as JSON in insertion
                // order, and the bearer token must be sent.
                Assert.Matches("(?s)^POST /frame .*Authorization: Bearer T1\r\n.*\\{\"width\":960,\"quality\":45\\}$", host.Requests[0]);
            }
        }

        [Fact]
        public void StoreOrdersFavoritesThenLatestAccessAndPersists()
        {
            // A fresh path in a folder that does not exist yet, so the store's first write must
            // create it.
            string path = Path.Combine(Path.GetTempPath(), "ponte-pcs-" + Guid.NewGuid().ToString("N"), "pcs.dat");
            var store = new PcPairingStore(path);
            foreach (var name in new[] { "A", "B", "C", "D" }) store.Put(new PcPairing { Name = name, Address = "http://" + name.ToLower(), Token = "t" + name });
            // MarkConnected receives pairings carrying only an address, so matching is by address;
            // the sleep makes B's connection time later than A's.
            store.MarkConnected(new PcPairing { Address = "http://a" });
            System.Threading.Thread.Sleep(20);
            store.MarkConnected(new PcPairing { Address = "http://b" });
            // Renaming C trims the spaces and drops the control character, leaving "Cozinha", and
            // marks it favorite.
            store.Update(store.Recent.Single(p => p.Name == "C"), " Cozinha\u0007 ", true, null);
            // A blank name leaves B's name unchanged.
            store.Update(store.Recent.Single(p => p.Name == "B"), "   ", false, null);
            // Putting a pairing with A's address replaces A rather than adding a fifth entry.
            store.Put(new PcPairing { Name = "A2", Address = "http://a", Token = "new" });
            store.Forget(store.Recent.Single(p => p.Name == "D"));
            // The renamed entry must not appear as plain UTF-8 text in the file.
            Assert.DoesNotContain("Cozinha", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
            // Reopening proves order and fields come from the file: favorites first, then the
            // later connection first, so B precedes A2, and D is gone.
            var reopened = new PcPairingStore(path).Recent.ToArray();
            Assert.Equal(new[] { "★Cozinha", "B", "A2" }, reopened.Select(p => (p.Favorite ? "★" : "") + p.Name));
            Assert.Equal("new", reopened[2].Token);
            // B's connection time survives the reload.
            Assert.True(reopened[1].LastConnectedUtc > DateTime.UtcNow.AddMinutes(-1));
        }

        [Fact]
        public void ViewerShowsFramesSendsInputInOrderAndEndsSession()
        {
            // /hello reports audio on and enhanced off, /frame returns a real 64x48 JPEG tagged
            // with view v1, and every other path gets an empty response.
            var transport = new FakeTransport((path, body) => path == "/hello" ? Json("{\"audio\":true,\"enhanced\":false}")
                : path == "/frame" ? Jpeg() : new PcResponse());
            bool connected = false;
            var viewer = new PcViewer(new PcPairing { Name = "Sala" }, transport);
            viewer.Connected = () => connected = true;
            viewer.Show();
            // The message loop must be pumped so the viewer's posted updates run and Connected can
            // fire.
            Until(() => { Application.DoEvents(); return connected; });
            Assert.Contains(All(viewer), c => c.Text == "Conectado.");
            var buttons = All(viewer).OfType<Button>().ToArray();
            // Clicking the Windows-key button sends a key input; closing the viewer is then
            // expected to send a release followed by /end.
            buttons.Single(b => b.Text == "Tecla Windows").PerformClick();
            buttons.Single(b => b.Text == "Tela cheia").Focus();
            viewer.Close();
            Until(() => transport.Paths.Contains("/end"));
            // The pointer of the X display may add "move" inputs; the order of the rest is fixed.
            var calls = transport.Calls.Where(c => c.Item1 != "/frame" && Host.Text(c.Item2, "type") != "move").ToArray();
            // Distinct collapses repeats; inputs are named by their type field and other calls by
            // their path wherever Host.Text yields null.
            Assert.Equal(new[] { "/hello", "key", "release", "/end" }, calls.Select(c => Host.Text(c.Item2, "type") ?? c.Item1).Distinct());
            // calls[1] is the key input; its view must be the v1 from the latest frame header,
            // tying the input to the frame on screen.
            Assert.Equal(new object[] { "win", "v1" }, new[] { "key", "view" }.Select(k => calls[1].Item2[k]));
            // The first frame request asks for width 1600 and quality 75.
            Assert.Equal(new object[] { 1600, 75 }, new[] { "width", "quality" }.Select(k => transport.Calls.First(c => c.Item1 == "/frame").Item2[k]));
        }

        [Fact]
        public void ClosingTheViewerKeepsTheAddPcDraft()
        {
            // Binding port 0 and stopping at once yields a local port with no listener, so the
            // saved PC refuses connections.
            var refused = new TcpListener(IPAddress.Loopback, 0);
            refused.Start(); refused.Stop();
            string folder = Path.Combine(Path.GetTempPath(), "ponte-draft-" + Guid.NewGuid().ToString("N"));
            new PcPairingStore(Path.Combine(folder, "pcs.dat")).Put(new PcPairing { Name = "Sala", Address = "http://127.0.0.1:" + ((IPEndPoint)refused.LocalEndpoint).Port, Token = "t" });
            // HostWindow reads the pairing saved in this folder, so its connect button opens a
            // viewer that cannot connect.
            using (var window = new HostWindow(folder))
            {
                window.Show();
                // Opens the failing viewer, then the add-PC form and its manual entry, pumping
                // messages after each click.
                foreach (var text in new[] { "Conectar", "Adicionar PC", "Preencher manualmente" }) { All(window).OfType<Button>().First(b => b.Text == text).PerformClick(); Application.DoEvents(); }
                // The name field is found as the only text box with MaxLength 50.
                All(window).OfType<TextBox>().Single(t => t.MaxLength == 50).Text = "Cozinha";
                // Closing the failing viewer must not reset the half-filled add-PC form.
                Application.OpenForms.OfType<PcViewer>().Single().Close();
                Application.DoEvents();
                Assert.Equal("Cozinha", All(window).OfType<TextBox>().Single(t => t.MaxLength == 50).Text);
                window.Close();
            }
        }

        /// <summary>
        /// /hello succeeds and the next request fails, 401 as UnauthorizedAccessException and the
        /// rest as PcApiException with the case's status; 423 and 0 must lead to a second /hello,
        /// 401 and 409 must not. For 423 the exception text is "x", so the shown locked message has
        /// to come from the status alone.
        /// </summary>
        [Theory]
        [InlineData(401, "Este PC não aceita mais este pareamento. Esqueça o PC e pareie novamente.", false)]
        [InlineData(409, "Outro dispositivo assumiu a tela.", false)]
        [InlineData(423, "O PC remoto está bloqueado. Aguardando o desbloqueio do Windows…", true)]
        [InlineData(0, "Sem conexão.", true)]
        public void SessionReportsRefusalsAndRetriesWhatMayPass(int status, string text, bool retries)
        {
            var statuses = new List<string>();
            var transport = new FakeTransport((path, body) =>
            {
                if (path == "/hello") return Json("{}");
                if (status == 401) throw new UnauthorizedAccessException("x");
                throw new PcApiException(status, status == 423 ? "x" : text);
            });
            using (var session = new PcSession(transport))
            {
                session.Status = s => { lock (statuses) statuses.Add(s); };
                session.Start();
                var watch = Stopwatch.StartNew();
                // Retrying cases stop once a second /hello appears; the others wait 2.5 seconds to
                // show that none comes.
                Until(() => transport.Paths.Count(p => p == "/hello") == 2 || (!retries && watch.ElapsedMilliseconds > 2500));
                Assert.False(session.Ready);
                // The first status reported is the case's text.
                Assert.Equal(text, statuses.First());
                Assert.Equal(retries ? 2 : 1, transport.Paths.Count(p => p == "/hello"));
            }
        }

        static PcResponse Json(string text) { return new PcResponse { Bytes = Encoding.UTF8.GetBytes(text) }; }

        /// <summary>
        /// A real encoded image, so the viewer can decode and draw it, tagged with view v1.
        /// </summary>
        static PcResponse Jpeg()
        {
            var frame = new PcResponse();
            using (var image = new Bitmap(64, 48)) using (var stream = new MemoryStream()) { image.Save(stream, ImageFormat.Jpeg); frame.Bytes = stream.ToArray(); }
            frame.Headers["X-Ponte-View"] = "v1";
            return frame;
        }

        static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition()) { Assert.True(watch.ElapsedMilliseconds < 10000, "timed out"); System.Threading.Thread.Sleep(10); }
        }

        /// <summary>
        /// Depth-first list of a control and every nested control, the root first.
        /// </summary>
        static IEnumerable<Control> All(Control control) { return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All)); }

        /// <summary>
        /// Calls is locked on both write and read, so Paths can be read while requests arrive;
        /// Paths returns a copy.
        /// </summary>
        sealed class FakeTransport : IPcTransport
        {
            readonly Func<string, Dictionary<string, object>, PcResponse> answer;
            public readonly List<Tuple<string, Dictionary<string, object>>> Calls = new List<Tuple<string, Dictionary<string, object>>>();
            public FakeTransport(Func<string, Dictionary<string, object>, PcResponse> answer) { this.answer = answer; }
            public List<string> Paths { get { lock (Calls) return Calls.Select(c => c.Item1).ToList(); } }
            public PcResponse Request(string path, Dictionary<string, object> body)
            {
                lock (Calls) Calls.Add(Tuple.Create(path, body));
                return answer(path, body);
            }
        }

        /// <summary>
        /// Answers every request on a loopback port with one fixed response and keeps each request
        /// (head and body) as text.
        /// </summary>
        sealed class TinyHost : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Requests = new List<string>();
            public readonly string Address;
            public TinyHost(int status, string body) : this(status, Encoding.UTF8.GetBytes(body), "") { }
            /// <summary>
            /// Port 0 lets the system pick a free port, read back into Address without a trailing
            /// slash.
            /// </summary>
            public TinyHost(int status, byte[] body, string headers)
            {
                listener.Start();
                Address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                // Serves one connection at a time until Dispose stops the listener, which makes
                // AcceptTcpClient throw and ends the loop.
                Task.Run(() =>
                {
                    while (true)
                    {
                        TcpClient client;
                        try { client = listener.AcceptTcpClient(); } catch { return; }
                        using (client) using (var stream = client.GetStream())
                        {
                            var head = new StringBuilder();
                            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)stream.ReadByte());
                            // The body length comes from Content-Length, matched
                            // case-insensitively.
                            var content = new byte[int.Parse(Regex.Match(head.ToString(), @"Content-Length: (\d+)", RegexOptions.IgnoreCase).Groups[1].Value)];
                            // Read may return fewer bytes than asked, so the loop continues until
                            // the body is complete.
                            for (int read = 0; read < content.Length;) read += stream.Read(content, read, content.Length - read);
                            lock (Requests) Requests.Add(head + Encoding.UTF8.GetString(content));
                            // Content-Length and Connection: close tell the client where the reply
                            // ends; the extra headers must carry their own CRLF.
                            var answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " X\r\nContent-Length: " + body.Length + "\r\n" + headers + "Connection: close\r\n\r\n");
                            stream.Write(answer, 0, answer.Length);
                            stream.Write(body, 0, body.Length);
                        }
                    }
                });
            }
            public void Dispose() { listener.Stop(); }
        }
    }
}
