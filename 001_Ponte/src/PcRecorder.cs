using System;
using System.Threading.Tasks;

namespace Ponte
{
    public sealed class PcRecorder
    {
        public PcRecorder(string path, byte[] firstFrame, PcAudioMix mix) { throw new NotImplementedException(); }
        public bool Active { get { throw new NotImplementedException(); } }
        public TimeSpan Elapsed { get { throw new NotImplementedException(); } }
        public float RemoteLevel { get { throw new NotImplementedException(); } }
        public float MicrophoneLevel { get { throw new NotImplementedException(); } }
        public string Error { get { throw new NotImplementedException(); } }
        public Task Completion { get { throw new NotImplementedException(); } }
        public void Offer(byte[] frame) { throw new NotImplementedException(); }
        public Task Stop() { throw new NotImplementedException(); }
    }
}
