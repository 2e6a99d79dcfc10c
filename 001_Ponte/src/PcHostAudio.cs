using System;

namespace Ponte
{
    public sealed class PcHostAudio : IHostAudio
    {
        public static IHostAudio Create() { throw new NotImplementedException(); }
        public string Id { get { throw new NotImplementedException(); } }
        public DateTime LastRead { get { throw new NotImplementedException(); } }
        public long Position { get { throw new NotImplementedException(); } }
        public void Start(string id) { throw new NotImplementedException(); }
        public byte[] Read(long after) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
