using System;

namespace Ponte
{
    public sealed class PcAudioClock
    {
    }

    public sealed class PcAudioMix : IDisposable
    {
        public PcAudioMix(PcAudioClock clock, IPcAudioSource remote, IPcAudioSource microphone) { throw new NotImplementedException(); }
        public float RemoteVolume { get; set; }
        public float MicrophoneVolume { get; set; }
        public void Start() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }

    public sealed class PcRemoteAudioSource : IPcAudioSource
    {
        public PcRemoteAudioSource(IPcTransport transport, PcAudioClock clock) { throw new NotImplementedException(); }
        public Action<long, byte[]> Samples { get; set; }
        public string Error { get { throw new NotImplementedException(); } }
        public void Start() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
