/*
 * Contract to configure the view, report focus, render sized view frames, and end sessions.
 */
using System.Collections.Generic;

namespace Ponte {
public interface IRemoteDesktop {
    void ConfigureView(Dictionary<string,object> message);
    object FocusState();
    RemoteFrame ViewFrame(int width, int quality);
    void EndSession();
}
}
