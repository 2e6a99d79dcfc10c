using System;
using System.Collections.Generic;

namespace Ponte
{
    public sealed class PcResponse
    {
        /// <summary>
        /// The body (empty for 204) and the response headers, names compared without case.
        /// </summary>
        public byte[] Bytes = new byte[0];
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Header(string name) { string value; return Headers.TryGetValue(name, out value) ? value : null; }
        public string View { get { return Header("X-Ponte-View"); } }
        public Dictionary<string, object> Json() { throw new NotImplementedException(); }
    }

    public sealed class PcApi : IPcTransport
    {
        public PcApi(string address, string token) { throw new NotImplementedException(); }
        public PcResponse Request(string path, Dictionary<string, object> body) { throw new NotImplementedException(); }
        public static string Address(string value) { throw new NotImplementedException(); }
        public static PcPairing Pair(string address, string code, string name) { throw new NotImplementedException(); }
        public static Dictionary<string, object> Message(string type) { throw new NotImplementedException(); }
    }
}
