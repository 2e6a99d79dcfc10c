using System;
using System.Collections.Generic;

namespace Ponte
{
    public sealed class PcPairing
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Token { get; set; }
        public bool Favorite { get; set; }
        public DateTime LastConnectedUtc { get; set; }
    }

    public sealed class PcPairingStore
    {
        public PcPairingStore(string path) { throw new NotImplementedException(); }
        public IEnumerable<PcPairing> Recent { get { throw new NotImplementedException(); } }
        public void Put(PcPairing pc) { throw new NotImplementedException(); }
        public void Update(PcPairing pc, string name, bool favorite, DateTime? connected) { throw new NotImplementedException(); }
        public void MarkConnected(PcPairing pc) { throw new NotImplementedException(); }
        public void Forget(PcPairing pc) { throw new NotImplementedException(); }
    }
}
