/*
 * Tests how the host window finds and shares its address and how connection QR payloads are
 * written and read back. The address search runs through the real window in three stages: no
 * command-line tool installed, the tool present with nothing served, and a serve rule pointing at
 * local port 47831; each stage clicks the search button and waits for the expected status text.
 * The other tests call ConnectionAddress, QrData and QrTools directly with fixed inputs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Ponte.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void FindAddressShowsWhatTailscaleServes()
        {
            SetupTests.InFolder(folder =>
            {
                using (var window = new HostWindow(Path.Combine(folder, "data")))
                {
                    window.Show();
                    Click(window, "Configurações");
                    FindAddress(window, "Instale e conecte o Tailscale neste PC.");
                    // Copying the bundled tool into Program Files makes it visible to the search,
                    // which now finds no serve rule.
                    string cli = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(cli));
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tailscale", "tailscale.exe"), cli);
                    FindAddress(window, "Endereço não encontrado. Confira o Tailscale em Configurações.");
                    // --bg sets the rule and exits; waiting for exit ensures the rule exists
                    // before the next search.
                    using (var serve = Process.Start(new ProcessStartInfo(cli, "serve --bg --https=8443 http://127.0.0.1:47831") { UseShellExecute = false }))
                        serve.WaitForExit();
                    FindAddress(window, "Endereço encontrado. Compartilhe com o dispositivo cliente.");
                    // The address is expected as the lowercased host name under tailnet.ts.net
                    // with the served port 8443.
                    Assert.Contains("https://" + Dns.GetHostName().ToLowerInvariant() + ".tailnet.ts.net:8443", Texts(window));
                    window.Close();
                }
            });
        }

        [Theory]
        [InlineData("https://pc.tail1.ts.net:8443 (tailnet only)\n|-- / proxy http://127.0.0.1:47831\n", "https://pc.tail1.ts.net:8443")]
        [InlineData("# Funnel off\r\n\r\nhttps://PC.tail1.ts.net/ (tailnet only)\r\n|-- / proxy http://127.0.0.1:47831/\r\n", "https://pc.tail1.ts.net")]
        [InlineData("https://pc.tail1.ts.net:8443 (tailnet only)\n|-- / proxy http://127.0.0.1:3000\n", null)]
        [InlineData("https://pc.tail1.ts.net:8443 (tailnet only)\nhttps://pc.example.com:8443\n|-- / proxy http://127.0.0.1:47831\n", null)]
        [InlineData("No serve config", null)]
        [InlineData(null, null)]
        public void ServeStatusGivesTheTsNetAddressThatProxiesToPonte(string status, string expected)
        {
            Assert.Equal(expected, ConnectionAddress.FromServeStatus(status));
        }

        [Fact]
        public void SavedQrImageAndSharedTextGiveBackTheConnection()
        {
            // A name with spaces and an ampersand tests escaping in the encoded text; the code is
            // 32 hex characters.
            var data = QrData.Create("https://pc.tailnet.ts.net:8443", "PC da sala & cia", "0123456789ABCDEF0123456789ABCDEF");
            string path = Path.Combine(Path.GetTempPath(), "ponte-qr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (Bitmap image = QrTools.Encode(data.Encode())) image.Save(path, ImageFormat.Png);
                // Compared by encoded text after a PNG round trip.
                Assert.Equal(data.Encode(), QrTools.ReadFile(path).Encode());
            }
            finally { File.Delete(path); }
            Assert.Equal(data.Encode(), QrData.Parse(data.ShareText()).Encode());
            // A bare address line also parses, with spaces and the trailing slash removed.
            Assert.Equal("https://pc.tailnet.ts.net", QrData.Parse(" https://pc.tailnet.ts.net/ ").Address);
        }

        /// <summary>
        /// A 12-pixel image is refused for its size; a blank 200-pixel image is searched and yields
        /// no code.
        /// </summary>
        [Theory]
        [InlineData(12, "Imagem do QR muito grande ou inválida.")]
        [InlineData(200, "QR Code não encontrado. Use uma imagem nítida com o QR completo.")]
        public void ImagesWithoutACodeAreRefused(int side, string message)
        {
            using (var blank = new Bitmap(side, side))
                Assert.Equal(message, Assert.Throws<ArgumentException>(() => QrTools.Decode(blank)).Message);
        }

        /// <summary>
        /// Each input breaks one rule: plain text, two payloads, a path other than connect, a
        /// broken percent escape, version 2, and a code too short.
        /// </summary>
        [Theory]
        [InlineData("Conectar ao PC\nhttp://127.0.0.1:47831", "Este QR não contém uma conexão do Ponte.")]
        [InlineData("ponte://connect?v=1&address=http%3A%2F%2Fa&name=&code=\nponte://connect?v=1", "Use apenas um QR por vez.")]
        [InlineData("ponte://pair?v=1", "Formato de QR do Ponte inválido.")]
        [InlineData("ponte://connect?v=1&address=http%3A%2F%2Fa&name=%E&code=", "Campos inválidos no QR.")]
        [InlineData("ponte://connect?v=2&address=http%3A%2F%2Fa&name=&code=", "Versão de QR não suportada.")]
        [InlineData("ponte://connect?v=1&address=http%3A%2F%2Fa&name=&code=0123", "Código do QR inválido.")]
        public void ParseRefusesWhatIsNotOnePonteConnection(string text, string message)
        {
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => QrData.Parse(text)).Message);
        }

        static void FindAddress(HostWindow window, string status)
        {
            // Mono's WinForms context posts to the thread that made the first one, which may be
            // another test's; the search's await resumes on this thread through the window instead.
            var before = SynchronizationContext.Current;
            // Set only around the click so the async search captures it, then restored at once.
            SynchronizationContext.SetSynchronizationContext(new WindowContext(window));
            Click(window, "Encontrar endereço");
            SynchronizationContext.SetSynchronizationContext(before);
            var clock = Stopwatch.StartNew();
            // Pumping lets continuations posted to the window run; after 10 seconds the assertion
            // below fails with the current texts.
            while (!Texts(window).Contains(status) && clock.Elapsed.TotalSeconds < 10) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Assert.Contains(status, Texts(window));
        }

        static void Click(Control window, string text)
        {
            // Only enabled buttons are matched, and messages are pumped after the click.
            Controls(window).OfType<Button>().First(button => button.Text == text && button.Enabled).PerformClick();
            Application.DoEvents();
        }

        static System.Collections.Generic.IEnumerable<Control> Controls(Control control)
        {
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(Controls));
        }

        static string[] Texts(Control window) { return StartTests.Texts(window).ToArray(); }

        /// <summary>
        /// Post runs callbacks on the window's thread through BeginInvoke; other members keep the
        /// base behavior.
        /// </summary>
        sealed class WindowContext : SynchronizationContext
        {
            readonly Control window;
            public WindowContext(Control window) { this.window = window; }
            public override void Post(SendOrPostCallback callback, object state) { window.BeginInvoke(callback, state); }
        }
    }
}
