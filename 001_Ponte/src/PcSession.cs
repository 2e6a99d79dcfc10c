using System;
using System.Collections.Generic;

namespace Ponte
{
    public sealed class PcSession : IDisposable
    {
        public PcSession(IPcTransport transport) { throw new NotImplementedException(); }
        public string ImageMode { get; set; }
        public Action<PcResponse> Frame;
        public Action<string> Status;
        public bool Ready { get { throw new NotImplementedException(); } }
        public bool RemoteAudio { get { throw new NotImplementedException(); } }
        public IPcTransport Transport { get { throw new NotImplementedException(); } }
        public void Start() { throw new NotImplementedException(); }
        public void Focus(bool focused) { throw new NotImplementedException(); }
        public void Send(Dictionary<string, object> message) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
