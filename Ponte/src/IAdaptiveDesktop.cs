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
/// A desktop that can produce frames at a requested width and quality.
/// </summary>
public interface IAdaptiveDesktop {
    byte[] Frame(int width, int quality);
}
}
