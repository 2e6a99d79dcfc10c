using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZXing;

namespace Ponte {
/// <summary>
/// Checks whether the desktop can currently be used.
/// </summary>
public interface IDesktopAvailability {
    void CheckAvailable();
}
}
