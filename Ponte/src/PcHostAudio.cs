using System;

namespace Ponte
{
    /// <summary>
    /// This PC's sound for /audio: the default output captured in loopback and kept for the last
    /// five seconds, numbered in 48 kHz frames from Start(id). Gaps in the capture are kept as
    /// silence, so a position is always that much time after the start.
    /// </summary>
    public sealed class PcHostAudio : IHostAudio
    {
        readonly object gate = new object();
        readonly byte[] ring = new byte[48000 * 5 * 4];
        PcWasapiSource source;
        long end, returned;
        public static IHostAudio Create() { return new PcHostAudio(); }
        public string Id { get; private set; }
        public DateTime LastRead { get; private set; } = DateTime.UtcNow;
        /// <summary>
        /// The position at the end of what the last Read returned.
        /// </summary>
        public long Position { get { lock (gate) return returned; } }
        public void Start(string id)
        {
            Stop();
            lock (gate) { end = returned = 0; LastRead = DateTime.UtcNow; }
            var next = new PcWasapiSource(true, null, new PcAudioClock());
            next.Samples = Append;
            next.Start();
            source = next; Id = id;
        }
        internal void Append(long position, byte[] pcm)
        {
            lock (gate)
            {
                // What is older than the ring holds is skipped, a gap is silenced and what was
                // already kept is not written again.
                end = Math.Max(end, position - ring.Length / 4);
                for (long at = end * 4; at < position * 4; at++) ring[at % ring.Length] = 0;
                for (long at = Math.Max(end, position) * 4; at < position * 4 + pcm.Length; at++) ring[at % ring.Length] = pcm[at - position * 4];
                end = Math.Max(end, position + pcm.Length / 4);
            }
        }
        public byte[] Read(long after)
        {
            lock (gate)
            {
                LastRead = DateTime.UtcNow;
                long from = Math.Max(Math.Max(after, 0), end - ring.Length / 4);
                var bytes = new byte[Math.Max(0, end - from) * 4];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = ring[(from * 4 + i) % ring.Length];
                returned = end;
                return bytes;
            }
        }
        void Stop()
        {
            var old = source;
            source = null;
            if (old != null) old.Dispose();
        }
        public void Dispose() { Stop(); }
    }
}
