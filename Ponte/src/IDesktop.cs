/*
 * Contract to take a desktop frame as bytes, pass input messages through, and release.
 */
using System.Collections.Generic;

namespace Ponte {
public interface IDesktop {
    byte[] Frame();
    void Input(Dictionary<string,object> message);
    void Release();
}
}
