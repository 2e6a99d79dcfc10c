using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Ponte { static class Program { [DllImport("user32.dll")] static extern bool SetProcessDPIAware(); [STAThread] static void Main(string[] args) { if (NativeDisplayDriver.RecoverIfRequested(args)) return; bool first; using (new Mutex(true, "Local\\Ponte.Remote.Host", out first)) { if (!first) { MessageBox.Show(UiText.Text("O Ponte já está aberto. Procure a janela na barra de tarefas."), "Ponte"); return; } SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); try { Application.Run(new HostWindow()); } catch (Exception ex) { MessageBox.Show(UiText.Text("Não foi possível abrir o Ponte.\n") + ex.Message, "Ponte"); } } } } }
