using System;

namespace Ponte {
/// <summary>
/// Reads, tests and applies display modes. Guard starts a watchdog that puts the original mode
/// back if this process ends; disposing it stops the watchdog.
/// </summary>
public interface IDisplayDriver {
    DisplayMode Read();
    bool Test(DisplayMode mode);
    bool Apply(DisplayMode mode);
    IDisposable Guard(DisplayMode original);
}
}
