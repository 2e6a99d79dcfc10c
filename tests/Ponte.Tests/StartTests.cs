using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ponte.Tests
{
    public class StartTests
    {
        [Fact]
        public void SidebarOpensEveryPage()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ponte-start-" + Guid.NewGuid().ToString("N"));
            using (var window = new HostWindow(folder))
            {
                window.Show();
                foreach (var page in new[] { "Avisos", "Configurações", "Início" })
                {
                    window.Controls.OfType<Panel>().SelectMany(panel => panel.Controls.OfType<Button>()).Single(b => b.Text == page).PerformClick();
                    Application.DoEvents();
                }
                Assert.Contains(window.Controls.Cast<Control>().SelectMany(Texts), text => text == "Permitir acesso a este PC");
                window.Close();
            }
        }

        internal static System.Collections.Generic.IEnumerable<string> Texts(Control control)
        {
            return new[] { control.Text }.Concat(control.Controls.Cast<Control>().SelectMany(Texts));
        }
    }
}
