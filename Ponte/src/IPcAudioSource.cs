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
/// Pushes audio samples with their position through the Samples callback and reports errors.
/// </summary>
public interface IPcAudioSource : IDisposable {
    Action<long,byte[]> Samples { get; set; }
    string Error { get; }
    void Start();
}
}
