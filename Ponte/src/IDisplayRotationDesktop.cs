using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZXing;

namespace Ponte {
/// <summary>
/// Reports the display rotation state as text.
/// </summary>
public interface IDisplayRotationDesktop {
    string RotationStatus { get; }
}
}
