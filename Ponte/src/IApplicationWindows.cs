using System.Collections.Generic;
using System.Collections;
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
/// Lists open application windows, reports which one is in the foreground, and brings a window
/// forward.
/// </summary>
public interface IApplicationWindows {
    IEnumerable<AppWindow> Open();
    string Foreground();
    bool Activate(AppWindow window);
}
}
