using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Ponte
{
    /// <summary>
    /// The recording's shared timeline, in 48 kHz frames since the clock was made.
    /// </summary>
    public sealed class PcAudioClock
    {
        readonly Stopwatch watch = Stopwatch.StartNew();
        public long Now { get { return watch.ElapsedTicks * 48000 / Stopwatch.Frequency; } }
        /// <summary>
        /// Places the end of a source's block, counted in the source's own frames, on this
        /// timeline. The offset (long.MinValue at first) is fixed by the first block and set again
        /// when the source strays more than `tolerance` frames from now: a gap, or a source that
        /// started over.
        /// </summary>
        public long Place(ref long offset, long end, long tolerance)
        {
            long now = Now;
            if (offset == long.MinValue || Math.Abs(end + offset - now) > tolerance) offset = now - end;
            return end + offset;
        }
    }

    /// <summary>
    /// Mixes the remote sound and the microphone on the clock's timeline: each source's 16-bit
    /// stereo samples are scaled by its volume and summed at their position. The recorder takes
    /// the mix in order with Take; what arrives for a part already taken is dropped, so the
    /// recorder waits Latency frames for late blocks. A level is the peak of the source's latest
    /// block, and 0 once the source has been quiet for Latency.
    /// </summary>
    public sealed class PcAudioMix : IDisposable
    {
        public const long Latency = 48000;
        public readonly PcAudioClock Clock;
        readonly IPcAudioSource remote, microphone;
        readonly object gate = new object();
        readonly float[] levels = new float[2];
        readonly long[] heard = { long.MinValue, long.MinValue };
        int[] sums = new int[96000];
        long start;
        public PcAudioMix(PcAudioClock clock, IPcAudioSource remote, IPcAudioSource microphone)
        {
            Clock = clock; this.remote = remote; this.microphone = microphone;
        }
        public float RemoteVolume { get; set; } = 1;
        public float MicrophoneVolume { get; set; } = 1;
        public float RemoteLevel { get { return Level(0); } }
        public float MicrophoneLevel { get { return Level(1); } }
        public string Error { get { return remote != null && remote.Error != null ? remote.Error : microphone != null ? microphone.Error : null; } }
        public void Start()
        {
            lock (gate) start = Clock.Now;
            if (remote != null) { remote.Samples = (position, pcm) => Add(0, position, pcm); remote.Start(); }
            if (microphone != null) { microphone.Samples = (position, pcm) => Add(1, position, pcm); microphone.Start(); }
        }
        void Add(int source, long position, byte[] pcm)
        {
            float volume = source == 0 ? RemoteVolume : MicrophoneVolume;
            int peak = 0;
            lock (gate)
            {
                long end = (position - start + pcm.Length / 4) * 2;
                if (end > sums.Length) Array.Resize(ref sums, (int)Math.Max(end, sums.Length * 2L));
                for (int i = 0; i < pcm.Length / 2; i++)
                {
                    int value = (int)((short)(pcm[2 * i] | pcm[2 * i + 1] << 8) * volume);
                    peak = Math.Max(peak, Math.Abs(value));
                    long slot = (position - start) * 2 + i;
                    if (slot >= 0) sums[slot] += value;
                }
                levels[source] = Math.Min(1f, peak / 32768f);
                heard[source] = position + pcm.Length / 4;
            }
        }
        float Level(int source) { lock (gate) return heard[source] > Clock.Now - Latency ? levels[source] : 0; }
        /// <summary>
        /// The mix from the last Take (from Start at first) up to the frame `until`, as 16-bit
        /// stereo PCM with its first frame; null when there is nothing new.
        /// </summary>
        public byte[] Take(long until, out long first)
        {
            lock (gate)
            {
                first = start;
                if (until <= start) return null;
                long count = (until - start) * 2;
                var pcm = new byte[count * 2];
                for (int i = 0; i < count && i < sums.Length; i++)
                {
                    int value = Math.Max(-32768, Math.Min(32767, sums[i]));
                    pcm[2 * i] = (byte)value; pcm[2 * i + 1] = (byte)(value >> 8);
                }
                int kept = (int)Math.Max(0, sums.Length - count);
                Array.Copy(sums, sums.Length - kept, sums, 0, kept);
                Array.Clear(sums, kept, sums.Length - kept);
                start = until;
                return pcm;
            }
        }
        public void Dispose()
        {
            if (remote != null) remote.Dispose();
            if (microphone != null) microphone.Dispose();
        }
    }

    /// <summary>
    /// The other PC's sound through /audio: reads every 100 ms with this source's id and the
    /// position it got last, and places each block at its end position on the clock.
    /// </summary>
    public sealed class PcRemoteAudioSource : IPcAudioSource
    {
        readonly IPcTransport transport;
        readonly PcAudioClock clock;
        readonly ManualResetEventSlim stop = new ManualResetEventSlim();
        readonly string id = Guid.NewGuid().ToString("N");
        long after, offset = long.MinValue;
        string error;
        public PcRemoteAudioSource(IPcTransport transport, PcAudioClock clock) { this.transport = transport; this.clock = clock; }
        public Action<long, byte[]> Samples { get; set; }
        public string Error { get { return error; } }
        /// <summary>
        /// The first read happens here, so a PC whose sound cannot be read fails the start.
        /// </summary>
        public void Start()
        {
            Read();
            new Thread(() =>
            {
                while (!stop.Wait(100))
                    try { Read(); }
                    catch (Exception exception) { error = exception.Message; }
            }) { IsBackground = true, Name = "Ponte remote audio" }.Start();
        }
        void Read()
        {
            var answer = transport.Request("/audio", new Dictionary<string, object> { { "id", id }, { "after", after } });
            long position = long.Parse(answer.Header("X-Ponte-Position"));
            var samples = Samples;
            // Network delays vary, so the host's positions may stray up to half a second before
            // the block is placed anew.
            if (answer.Bytes.Length >= 4 && samples != null) samples(clock.Place(ref offset, position, 24000) - answer.Bytes.Length / 4, answer.Bytes);
            after = position;
        }
        public void Dispose() { stop.Set(); }
    }
}
