/*
 * Runs a fixed-size Windows Forms setup dialog that installs Ponte for the current user and can
 * also fetch and launch the Tailscale installer. The Install button drives Install. It checks the
 * OS and refuses elevated runs, then does the script, staging and download work on a thread-pool
 * task, while Status carries progress text back to the UI thread. The busy flag blocks repeat
 * clicks and closing the window for as long as that work runs. Picking another language rebuilds
 * the whole dialog instead of relabelling its controls, and DownloadClient puts timeouts on the
 * Tailscale download.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ponte.Setup {
    class SetupForm : Form {
        private readonly Label status = new Label();
        private readonly Button install = new Button();
        private readonly Button openPonte = new Button();
        private readonly Button close = new Button();
        private readonly CheckBox tailscale = new CheckBox();
        private readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// True from the start of the worker phase until Install's finally block. Install checks it
        /// to ignore repeat clicks, and FormClosing checks it to refuse closing.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set on the worker thread from the text after APPID=. The Abrir Ponte button appends it
        /// to shell:AppsFolder\ to launch the installed app.
        /// </summary>
        private string appId;

        internal SetupForm() {
            UiText.Init(null, false);
            Text = UiText.Text("Instalar Ponte") + " · Windows 0.14.0.10";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(600, 640);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(246, 249, 246);
            Font = new Font("Segoe UI", 10F);
            MaximizeBox = false;

            var title = new Label { Text = UiText.Text("Seu PC, sempre perto."), Location = new Point(30, 24), Size = new Size(540, 68), Font = new Font("Segoe UI", 23F, FontStyle.Bold), ForeColor = Color.FromArgb(19, 42, 35) };
            // Narrowed to 430 so the title stops before the language box at left 470.
            title.Width = 430; Controls.Add(title);
            var language = new ComboBox { Left = 470, Top = 24, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            language.Items.AddRange(new object[] {"Português","English","Español"});
            // Maps the current language code to a list index: es gives 2, en gives 1, and anything
            // else gives Portuguese at 0.
            language.SelectedIndex = UiText.Language == "es" ? 2 : UiText.Language == "en" ? 1 : 0;
            Controls.Add(language);
            // Ignored once an install has started or finished, that is, while install is disabled
            // or Abrir Ponte is shown. Otherwise it selects the new language and hides this form.
            // It then shows a fresh modal SetupForm built in that language, carrying over the
            // Tailscale choice, and closes this form when that dialog returns.
            language.SelectedIndexChanged += delegate {
                if (!install.Enabled || openPonte.Visible) return;
                UiText.Select(language.SelectedIndex == 1 ? "en" : language.SelectedIndex == 2 ? "es" : "pt", false);
                Hide();
                using (SetupForm next = new SetupForm()) { next.tailscale.Checked = tailscale.Checked; next.ShowDialog(); }
                Close();
            };
            Controls.Add(new Label { Text = UiText.Text("Instale o Ponte e prepare a conexão com seu Android."), Location = new Point(32, 94), Size = new Size(532, 32) });
            Controls.Add(new Label { Text = UiText.Text("1   Instalar o Ponte nesta conta do Windows\n\n2   Preparar o Tailscale, se estiver faltando\n\n3   Entrar na sua conta e conectar o celular"), Location = new Point(32, 121), Size = new Size(536, 135) });
            tailscale.Text = UiText.Text("Instalar Tailscale caso esteja faltando"); tailscale.Checked = true; tailscale.Location = new Point(32, 269); tailscale.Size = new Size(525, 32); Controls.Add(tailscale);
            Controls.Add(new Label { Text = UiText.Text("O Windows pedirá autorização para preparar o certificado local do Ponte. O instalador oficial do Tailscale abre suas próprias confirmações. Login e acesso remoto são escolhidos por você."), Location = new Point(32, 314), Size = new Size(533, 117), ForeColor = Color.FromArgb(74, 93, 86) });
            LinkLabel terms = new LinkLabel { Text = UiText.Text("Termos do Tailscale"), Location = new Point(32, 442), Size = new Size(200, 30) }; terms.LinkClicked += delegate { Installer.Open("https://tailscale.com/terms", null); }; Controls.Add(terms);
            LinkLabel guide = new LinkLabel { Text = UiText.Text("Guia de primeiro acesso"), Location = new Point(254, 442), Size = new Size(280, 30) }; guide.LinkClicked += delegate { Installer.Open(UiText.GuideUrl("https://guide.example/ponte/Guia-Testadores.html"), null); }; Controls.Add(guide);
            status.Text = UiText.Text("Windows 10/11 de 64 bits") + " · Ponte 0.14.0.10"; status.Location = new Point(32, 487); status.Size = new Size(530, 65); Controls.Add(status);
            progress.Location = new Point(32, 557); progress.Size = new Size(535, 8); progress.Visible = false; progress.Style = ProgressBarStyle.Marquee; Controls.Add(progress);
            install.Text = UiText.Text("Instalar Ponte"); install.Location = new Point(32, 579); install.Size = new Size(222, 40); install.BackColor = Color.FromArgb(27, 103, 81); install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat; install.Click += async delegate { await Install(); }; Controls.Add(install);
            // Shares install's location and size, because Install hides one and shows the other
            // after success.
            openPonte.Text = UiText.Text("Abrir Ponte"); openPonte.Location = install.Location; openPonte.Size = install.Size; openPonte.Visible = false; openPonte.Click += delegate { Installer.Open("explorer.exe", "shell:AppsFolder\\" + appId); }; Controls.Add(openPonte);
            close.Text = UiText.Text("Fechar"); close.Location = new Point(420, 579); close.Size = new Size(146, 40); close.Click += delegate { Close(); }; Controls.Add(close);
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        }

        /// <summary>
        /// Callable from the worker task. Off the UI thread it re-posts itself with BeginInvoke and
        /// returns, so the label is only touched on the UI thread. After disposal it does nothing.
        /// </summary>
        private void Status(string text) { if (IsDisposed) return; if (InvokeRequired) { BeginInvoke(new Action(() => Status(text))); return; } status.Text = UiText.Text(text); }

        private async Task Install() {
            if (busy) return;
            // Build 19041 is Windows 10 version 2004, as the message states. 32-bit systems are
            // refused as well.
            if (!Environment.Is64BitOperatingSystem || Environment.OSVersion.Version.Build < 19041) { MessageBox.Show(UiText.Text("Este instalador requer Windows 10 versão 2004 ou mais recente, ou Windows 11, de 64 bits."), Text); return; }
            // An elevated process is refused outright, because the installer asks for permission
            // itself and installs into the user's own account.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { MessageBox.Show(UiText.Text("Abra este instalador normalmente, sem Executar como administrador. Ele pedirá a permissão do Windows quando necessário e instalará na sua conta."), Text); return; }
            // Read on the UI thread before the worker starts. The checkbox is then disabled, so
            // the choice stays fixed for this run.
            bool wantTailscale = tailscale.Checked;
            busy = true; install.Enabled = false; tailscale.Enabled = false; close.Enabled = false; progress.Visible = true;
            // Any exception from the worker, including the Tailscale failures below, reaches the
            // catch. The catch shows its message as information and re-enables the install button
            // for another attempt. The finally block clears busy and restores the other controls
            // either way.
            try {
                // Everything inside runs on a thread-pool thread, so UI text has to go through
                // Status. The code after await resumes on the UI thread, which is why the lines
                // after it touch controls directly.
                await Task.Run(() => {
                    Status(UiText.Text("Verificando o Ponte nesta conta…"));
                    string found = Installer.RunPS("check.ps1", "Stage", "");
                    // When check.ps1 reports ALREADY_INSTALLED, the app id is the text after the
                    // first APPID= marker, trimmed. For example, "ALREADY_INSTALLED APPID=X!App
                    // \r\n" gives "X!App".
                    if (found.Contains("ALREADY_INSTALLED")) { appId = found.Split(new[]{"APPID="}, StringSplitOptions.None)[1].Trim(); }
                    else {
                        Status(UiText.Text("Confirme a autorização do Windows para preparar o Ponte…"));
                        // Prepare's return value is passed to install.ps1 as its Stage argument,
                        // and the app id is parsed from that script's output the same way.
                        string stage = Installer.Prepare();
                        Status(UiText.Text("Instalando o Ponte na sua conta…"));
                        appId = Installer.RunPS("install.ps1", "Stage", stage).Split(new[]{"APPID="}, StringSplitOptions.None)[1].Trim();
                    }
                    // Tailscale is fetched only when the box was ticked and TailscalePath returns
                    // null.
                    if (wantTailscale && Installer.TailscalePath() == null) {
                        Status(UiText.Text("Baixando o instalador oficial do Tailscale…"));
                        // Each run gets a new folder named with a 32-hex-digit GUID, so downloads
                        // from different runs never share a path.
                        string temp = Path.Combine(Path.GetTempPath(), "Ponte-Tailscale-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
                        string exe = Path.Combine(temp, "Tailscale-Setup.exe"); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        using (DownloadClient c = new DownloadClient()) c.DownloadFile("https://pkgs.tailscale.com/stable/tailscale-setup-latest.exe", exe);
                        Installer.RunPS("tailscale.ps1", "File", exe);
                        Status(UiText.Text("Conclua a instalação na janela do Tailscale…"));
                        // Launched through the shell and waited on from the worker thread. Exit
                        // codes 0 and 3010 are accepted, and any other code throws.
                        using (Process setup = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })) {
                            setup.WaitForExit();
                            if (setup.ExitCode != 0 && setup.ExitCode != 3010) throw new Exception(UiText.Text("Ponte instalado. A instalação do Tailscale não foi concluída; você pode tentar novamente."));
                        }
                        // Even after an accepted exit code, the step counts as failed unless
                        // TailscalePath now finds Tailscale. Both failure messages begin by saying
                        // Ponte is installed, since that step has already finished.
                        if (Installer.TailscalePath() == null) throw new Exception(UiText.Text("Ponte instalado. O Tailscale ainda não foi encontrado. Você pode tentar novamente ou usar o guia."));
                    }
                });
                // Reached only when nothing threw. TailscalePath is queried again so the final
                // status reflects whether Tailscale is present, whatever the checkbox said.
                install.Visible = false; openPonte.Visible = true; string tailscaleExe = Installer.TailscalePath();
                // Tailscale is opened only if the user asked for it and it was found.
                if (wantTailscale && tailscaleExe != null) Installer.Open(tailscaleExe, null);
                Status(tailscaleExe != null ? UiText.Text("Ponte pronto. Entre no Tailscale e conecte o celular pelo guia.") : UiText.Text("Ponte pronto. Instale o Tailscale antes de conectar o celular."));
            } catch (Exception ex) { Status(UiText.Text("Não foi possível concluir todas as etapas.")); MessageBox.Show(UiText.Text(ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Information); install.Enabled = true; }
            finally { busy = false; close.Enabled = true; tailscale.Enabled = true; progress.Visible = false; }
        }
    }

    /// <summary>
    /// Gives each request a 30-second timeout and, for HTTP requests, a 60-second limit on reading
    /// and writing the stream.
    /// </summary>
    class DownloadClient : WebClient { protected override WebRequest GetWebRequest(Uri address) { WebRequest r = base.GetWebRequest(address); r.Timeout = 30000; HttpWebRequest h = r as HttpWebRequest; if (h != null) h.ReadWriteTimeout = 60000; return r; } }
}
