using System;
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
/// Host audio session with a position, from which reads start after a given point.
/// </summary>
public interface IHostAudio : IDisposable {
    string Id { get; }
    DateTime LastRead { get; }
    long Position { get; }
    void Start(string id);
    byte[] Read(long after);
}
}
