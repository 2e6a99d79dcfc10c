using System;
using System.Windows.Forms;

namespace Ponte.Setup { static class Program { [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new SetupForm()); } } }
