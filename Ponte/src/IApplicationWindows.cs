/*
 * Contract to list open application windows, name the foreground one and activate one.
 */
using System.Collections.Generic;

namespace Ponte {
public interface IApplicationWindows {
    IEnumerable<AppWindow> Open();
    string Foreground();
    bool Activate(AppWindow window);
}
}
