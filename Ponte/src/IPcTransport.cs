/*
 * Contract that sends a path and dictionary body and returns a PcResponse.
 */
using System.Collections.Generic;

namespace Ponte {
public interface IPcTransport {
    PcResponse Request(string path, Dictionary<string,object> body);
}
}
