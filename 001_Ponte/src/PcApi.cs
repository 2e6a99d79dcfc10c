using System;
using System.Collections.Generic;

namespace Ponte
{
    public sealed class PcResponse
    {
        public byte[] Bytes;
        public string View;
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
