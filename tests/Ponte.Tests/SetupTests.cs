extern alias setup;
using System;
using System.IO;
using Xunit;
using Installer = setup::Ponte.Setup.Installer;

namespace Ponte.Tests
{
    public class SetupTests
    {
        [Fact]
        public void TailscalePathFindsTheCliWhereHostWindowLooks()
        {
            InFolder(folder =>
            {
                Assert.Null(Installer.TailscalePath());
                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.WriteAllText(exe, "");
                Assert.Equal(Path.GetFullPath(exe), Path.GetFullPath(Installer.TailscalePath()));
            });
        }

        /// <summary>
        /// Runs the body in a new empty current folder, where Program Files resolves under Mono.
        /// </summary>
        internal static void InFolder(Action<string> body)
        {
            string before = Environment.CurrentDirectory, folder = Path.Combine(Path.GetTempPath(), "ponte-folder-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            try { body(folder); }
            finally { Environment.CurrentDirectory = before; Directory.Delete(folder, true); }
        }

        [Theory]
        [InlineData("other.ps1")]
        [InlineData("ponte.i18n.json")]
        public void RunPSRefusesAnUnknownScript(string script)
        {
            Assert.Throws<ArgumentException>(() => Installer.RunPS(script, "Stage", ""));
        }
    }
}
