using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Ponte.Setup
{
    static class Installer
    {
        private static readonly string[] Scripts = { "check.ps1", "install.ps1", "tailscale.ps1" };

        /// <summary>
        /// Runs one of the scripts embedded in PonteSetup.exe with Windows PowerShell and returns its
        /// output; a non-zero exit throws with what the script wrote to stderr.
        /// </summary>
        public static string RunPS(string script, string parameter, string value) {
            if (!Scripts.Contains(script)) throw new ArgumentException(script, nameof(script));
            string file = Path.Combine(Path.GetTempPath(), "Ponte-" + Guid.NewGuid().ToString("N") + "-" + script);
            using (Stream source = typeof(Installer).Assembly.GetManifestResourceStream(script)) using (FileStream target = File.Create(file)) source.CopyTo(target);
            try {
                ProcessStartInfo start = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + file + "\" -" + parameter + " \"" + value + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                using (Process process = Process.Start(start)) {
                    var output = process.StandardOutput.ReadToEndAsync(); string error = process.StandardError.ReadToEnd(); process.WaitForExit();
                    if (process.ExitCode != 0) throw new Exception(error.Trim());
                    return output.Result;
                }
            } finally { File.Delete(file); }
        }

        /// <summary>
        /// Copies the Ponte package and its certificate from beside PonteSetup.exe into a new temporary
        /// folder and trusts the certificate for the machine in one elevated step (the Windows
        /// authorisation the form announces). Returns the folder for install.ps1.
        /// </summary>
        public static string Prepare() {
            string dir = AppDomain.CurrentDomain.BaseDirectory, package = Directory.GetFiles(dir, "*.msix*").FirstOrDefault(), certificate = Directory.GetFiles(dir, "*.cer").FirstOrDefault();
            if (package == null || certificate == null) throw new Exception(UiText.Text("O pacote do Ponte não foi encontrado ao lado do instalador."));
            string stage = Path.Combine(Path.GetTempPath(), "Ponte-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
            foreach (string f in new[] { package, certificate }) File.Copy(f, Path.Combine(stage, Path.GetFileName(f)));
            using (Process process = Process.Start(new ProcessStartInfo("certutil.exe", "-addstore TrustedPeople \"" + Path.Combine(stage, Path.GetFileName(certificate)) + "\"") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })) {
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception(UiText.Text("Não foi possível preparar o certificado local do Ponte."));
            }
            return stage;
        }

        /// <summary>The tailscale.exe where HostWindow looks for it, or null when it isn't there.</summary>
        public static string TailscalePath() { string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe"); return File.Exists(path) ? path : null; }

        public static void Open(string file, string args) { using (Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true })) { } }
    }
}
