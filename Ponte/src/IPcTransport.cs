using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ZXing;

namespace Ponte {
/// <summary>
/// Sends a request to a path with a JSON-style body and returns the response.
/// </summary>
public interface IPcTransport {
    PcResponse Request(string path, Dictionary<string,object> body);
}
}
