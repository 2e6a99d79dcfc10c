using System;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Ponte {
/// <summary>
/// Reads, tests and applies display modes. Guard restores the original mode when disposed.
/// </summary>
public interface IDisplayDriver {
    DisplayMode Read();
    bool Test(DisplayMode mode);
    bool Apply(DisplayMode mode);
    IDisposable Guard(DisplayMode original);
}
}
