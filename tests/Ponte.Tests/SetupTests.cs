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
            string before = Environment.CurrentDirectory, folder = Path.Combine(Path.GetTempPath(), "ponte-setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.Null(Installer.TailscalePath());
                string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                File.WriteAllText(exe, "");
                Assert.Equal(Path.GetFullPath(exe), Path.GetFullPath(Installer.TailscalePath()));
            }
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
