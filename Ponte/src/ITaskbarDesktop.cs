using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Ponte {
/// <summary>
/// Supplies a separate frame of the taskbar.
/// </summary>
public interface ITaskbarDesktop {
    RemoteFrame TaskbarFrame();
}
}
