/*
 * Tests recording and the audio that feeds it. PcRecorder gets JPEG frames and an optional
 * PcAudioMix, and its output file is read back as text lines: "stream" lines describe the streams
 * and "sample" lines give time, duration and size. Other tests cover how PcAudioMix sums sources
 * at sample positions with volumes, how PcHostAudio keeps positions, and how PcWasapiSource
 * delivers microphone blocks. The helpers build JPEGs and 16-bit stereo PCM with the same value in
 * both channels. HostTransport answers /audio requests from a shared PcHostAudio and logs each
 * call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ponte.Tests
{
    public class RecordingTests
    {
        [Theory]
        [InlineData(1001, 701, false, "1000x700")]
        [InlineData(2560, 1440, true, "1920x1080")]
        public async System.Threading.Tasks.Task RecordsSteadyFramesAndTheMixedSound(int width, int height, bool sound, string size)
        {
            string path = Path.Combine(Path.GetTempPath(), "ponte-" + Guid.NewGuid().ToString("N") + ".mp4");
            var host = new HostTransport();
            var clock = new PcAudioClock();
            // The first listed microphone is used, so this case needs at least one.
            var mix = sound ? new PcAudioMix(clock, new PcRemoteAudioSource(host, clock), new PcWasapiSource(false, PcWasapiSource.Microphones()[0].Id, clock)) : null;
            if (mix != null) mix.Start();
            // The recorder's size comes from the frame given here. The frames offered later are
            // 640x480, yet the stream line keeps the expected size.
            var recorder = new PcRecorder(path, Jpeg(width, height), mix);
            // Six frames 250 ms apart span about 1.5 s, which the Elapsed range of 1.3 to 2 s
            // checks.
            for (int i = 0; i < 6; i++) { Thread.Sleep(250); recorder.Offer(Jpeg(640, 480)); }
            Assert.True(recorder.Active);
            Assert.Equal(sound ? 0.1 : 0, recorder.RemoteLevel, 2);
            Assert.Equal(sound ? 0.1 : 0, recorder.MicrophoneLevel, 2);
            await recorder.Stop();
            host.Audio.Dispose();
            Assert.False(recorder.Active);
            Assert.Null(recorder.Error);
            var lines = File.ReadAllLines(path);
            Assert.Equal("stream 0 video H264 " + size + " 15/1", lines[0]);
            var video = Samples(lines, 0);
            Assert.Equal(0, video[0][0]);
            // Times are in 100 ns ticks, so one frame at 15/1 is 666,666.7 ticks. Every step
            // between video samples must be at least 666666 ticks.
            Assert.All(video.Skip(1).Zip(video, (next, previous) => next[0] - previous[0]), step => Assert.True(step >= 666666));
            Assert.InRange(recorder.Elapsed.TotalSeconds, 1.3, 2);
            // Without sound, the file holds only the stream line and one line per video sample.
            if (!sound) { Assert.Equal(video.Count + 1, lines.Length); return; }
            Assert.Equal("stream 1 audio 0x1610 2 channels 48000 Hz", lines[1]);
            // Audio blocks follow each other without gaps on the 48 kHz timeline, from time 0.
            var audio = Samples(lines, 1);
            Assert.Equal(0, audio[0][0]);
            // Each block's gap is its start minus the previous block's start and duration. A gap
            // of 0 or 1 tick allows for rounding.
            Assert.All(audio.Skip(1).Zip(audio, (next, previous) => next[0] - previous[0] - previous[1]), gap => Assert.InRange(gap, 0, 1));
            // The summed bytes divided by 4 (two 16-bit channels) give the frame count, and the
            // end time in ticks times 48000 per second gives the same count. For example, an end
            // at 10,000,000 ticks means 48000 frames, which is 192000 bytes, with a tolerance of 2
            // frames.
            Assert.InRange(audio.Sum(sample => sample[2]) / 4 - (audio.Last()[0] + audio.Last()[1]) * 48000 / TimeSpan.TicksPerSecond, -2, 2);
            // Each /audio read goes on from the position the previous one answered, with one id.
            List<string[]> calls;
            // The copy is taken under the same lock that Request holds while it appends calls.
            lock (host.Audio) calls = host.Calls.ToList();
            Assert.Equal("0", calls[0][1]);
            // Every call keeps the first call's id. Its "after" must equal the position the
            // previous call answered.
            Assert.All(calls.Skip(1).Zip(calls, (next, previous) => next[0] == previous[0] && next[1] == previous[2]), Assert.True);
        }

        [Theory]
        [InlineData(true, "Não foi possível gravar o vídeo: ")]
        [InlineData(false, "Vídeo salvo em Vídeos\\Ponte, sem parte do áudio: lost")]
        public async System.Threading.Tasks.Task RecorderReportsWhatWentWrong(bool badFrame, string error)
        {
            var source = new FakeSource();
            // Only a remote source is given, with no microphone.
            var mix = new PcAudioMix(new PcAudioClock(), source, null);
            mix.Start();
            var recorder = new PcRecorder(Path.Combine(Path.GetTempPath(), "ponte-" + Guid.NewGuid().ToString("N") + ".mp4"), Jpeg(64, 48), mix);
            // Three bytes are not a valid JPEG.
            if (badFrame) recorder.Offer(new byte[] { 1, 2, 3 });
            else source.Error = "lost";
            // A recorder that failed ends by itself; the viewer's timer finds Completion done.
            Assert.Equal(badFrame, SpinWait.SpinUntil(() => recorder.Completion.IsCompleted, badFrame ? 2000 : 300));
            await recorder.Stop();
            Assert.StartsWith(error, recorder.Error);
            // In both cases, stopping disposes the mix's source.
            Assert.True(source.Disposed);
        }

        [Fact]
        public void MixAddsSourcesAtTheirPositionsWithVolumes()
        {
            FakeSource remote = new FakeSource(), microphone = new FakeSource();
            using (var mix = new PcAudioMix(new PcAudioClock(), remote, microphone) { RemoteVolume = 0.5f, MicrophoneVolume = 1 })
            {
                mix.Start();
                long start, first;
                // Taking up to position 0 returns null and reports the mix's start position.
                Assert.Null(mix.Take(0, out start));
                // A block from before the start counts from the start on; the sum is clipped.
                microphone.Samples(start - 2, Pcm(7, 7, 7));
                remote.Samples(start + 2, Pcm(20000, 20000, 20000));
                microphone.Samples(start + 3, Pcm(30000, -1000));
                // Index 0 gets the last 7 of the microphone block that began 2 before the start.
                // Indexes 2 to 4 get 20000 times 0.5, which is 10000. At index 3, 10000 plus 30000
                // clips to 32767. At index 4, 10000 minus 1000 gives 9000. Indexes 1 and 5 stay 0.
                Assert.Equal(new short[] { 7, 0, 10000, 32767, 9000, 0 }, Left(mix.Take(start + 6, out first)));
                Assert.Equal(start, first);
                // The expected levels are each source's peak after its volume: 10000 for the
                // remote source, 30000 for the microphone.
                Assert.Equal(10000 / 32768f, mix.RemoteLevel, 3);
                Assert.Equal(30000 / 32768f, mix.MicrophoneLevel, 3);
                // What comes for a part already taken is dropped.
                remote.Samples(start + 5, Pcm(1000, 1000));
                // The block at start+5 overlaps index 5, which was already taken. Only start+6 is
                // new, and it gives 1000 times 0.5, which is 500.
                Assert.Equal(new short[] { 500 }, Left(mix.Take(start + 7, out first)));
                Assert.Equal(start + 6, first);
                // Taking again up to the position already taken gives null.
                Assert.Null(mix.Take(start + 7, out first));
                // A source heard last long ago shows no level.
                remote.Samples(start - 3 * PcAudioMix.Latency, Pcm(100));
                Assert.Equal(0, mix.RemoteLevel);
            }
            Assert.True(remote.Disposed && microphone.Disposed);
        }

        [Fact]
        public void HostAudioKeepsPositionsThroughGapsAndOverlaps()
        {
            // The cast exposes Append, Position and LastRead beyond what IHostAudio offers.
            var audio = (PcHostAudio)PcHostAudio.Create();
            audio.Append(0, Pcm(1, 1, 1, 1));
            Assert.Equal(new short[] { 1, 1, 1, 1 }, Left(audio.Read(0)));
            Assert.Equal(4, audio.Position);
            // Reading at the current position gives an empty array and leaves Position unchanged.
            Assert.Empty(audio.Read(4));
            Assert.Equal(4, audio.Position);
            audio.Append(6, Pcm(2, 2));
            audio.Append(7, Pcm(3, 3));
            // Frames 4 and 5 were never written and read as 0. Frame 7 is written by both blocks
            // and keeps the first value, 2. Frame 8 is 3, so Position becomes 9.
            Assert.Equal(new short[] { 0, 0, 2, 2, 3 }, Left(audio.Read(4)));
            Assert.Equal(9, audio.Position);
            // A position the host never reached gives nothing and the host's own position.
            Assert.Empty(audio.Read(100));
            Assert.Equal(9, audio.Position);
            // Five seconds are kept.
            audio.Append(6 * 48000, Pcm(4));
            // Reading from 0 returns only the last 5 s: 240000 frames of 4 bytes each.
            Assert.Equal(5 * 48000 * 4, audio.Read(0).Length);
            Assert.Equal(6 * 48000 + 1, audio.Position);
            // Each Read stamps LastRead.
            Assert.True(DateTime.UtcNow - audio.LastRead < TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void MicrophoneComesAs48kHzStereoInOrder()
        {
            var blocks = new List<Tuple<long, byte[]>>();
            using (var source = new PcWasapiSource(false, PcWasapiSource.Microphones()[0].Id, new PcAudioClock()))
            {
                // The list is locked in the callback. It is read only after the source is
                // disposed.
                source.Samples = (position, pcm) => { lock (blocks) blocks.Add(Tuple.Create(position, pcm)); };
                source.Start();
                Thread.Sleep(500);
            }
            // Each block starts where the previous one ended, at the previous position plus its
            // bytes divided by 4.
            Assert.All(blocks.Skip(1).Zip(blocks, (next, previous) => next.Item1 - previous.Item1 - previous.Item2.Length / 4), gap => Assert.Equal(0, gap));
            var pcm = blocks.SelectMany(block => block.Item2).ToArray();
            var left = Left(pcm);
            // The right channel must match the left, sample for sample.
            Assert.Equal(left, Enumerable.Range(0, pcm.Length / 4).Select(i => BitConverter.ToInt16(pcm, i * 4 + 2)));
            // The stand-in's 330 Hz tone, recorded at 44.1 kHz, keeps its pitch at 48 kHz.
            int rises = left.Zip(left.Skip(1), (a, b) => a < 0 && b >= 0 ? 1 : 0).Sum();
            Assert.InRange(rises * 48000.0 / left.Length, 320, 340);
        }

        static byte[] Jpeg(int width, int height)
        {
            using (var image = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(image)) graphics.Clear(Color.SeaGreen);
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Each value is written twice, left then right, in BitConverter's byte order, so each
        /// frame is 4 bytes.
        /// </summary>
        static byte[] Pcm(params short[] values) { return values.SelectMany(value => BitConverter.GetBytes(value).Concat(BitConverter.GetBytes(value))).ToArray(); }
        /// <summary>
        /// Returns the first short of each 4-byte frame. Trailing bytes that do not fill a frame
        /// are ignored.
        /// </summary>
        static short[] Left(byte[] pcm) { return Enumerable.Range(0, pcm.Length / 4).Select(i => BitConverter.ToInt16(pcm, i * 4)).ToArray(); }
        /// <summary>
        /// The stand-in sink writer's sample lines of a stream: time, duration, bytes.
        /// </summary>
        static List<long[]> Samples(string[] lines, int stream)
        {
            // Keeps the lines that begin "sample <stream>" and parses their remaining fields as
            // longs.
            return lines.Select(line => line.Split(' ')).Where(part => part[0] == "sample" && part[1] == stream.ToString()).Select(part => part.Skip(2).Select(long.Parse).ToArray()).ToList();
        }

        /// <summary>
        /// Start does nothing. Tests push blocks through the Samples delegate the mix installs, set
        /// Error by hand, and check Disposed afterwards.
        /// </summary>
        sealed class FakeSource : IPcAudioSource
        {
            public bool Disposed;
            public Action<long, byte[]> Samples { get; set; }
            public string Error { get; set; }
            public void Start() { }
            public void Dispose() { Disposed = true; }
        }

        /// <summary>
        /// Answers /audio as Host does, from a PcHostAudio, and notes each call's id, after and
        /// answered position.
        /// </summary>
        sealed class HostTransport : IPcTransport
        {
            /// <summary>
            /// One buffer serves all calls and also acts as the lock for Calls.
            /// </summary>
            public readonly IHostAudio Audio = PcHostAudio.Create();
            public readonly List<string[]> Calls = new List<string[]>();
            public PcResponse Request(string path, Dictionary<string, object> body)
            {
                var answer = new PcResponse();
                lock (Audio)
                {
                    if (Audio.Id != (string)body["id"]) Audio.Start((string)body["id"]);
                    // The cast assumes the caller boxed "after" as a long.
                    answer.Bytes = Audio.Read((long)body["after"]);
                    answer.Headers["X-Ponte-Position"] = Audio.Position.ToString();
                    Calls.Add(new[] { (string)body["id"], body["after"].ToString(), answer.Header("X-Ponte-Position") });
                }
                return answer;
            }
        }
    }
}
