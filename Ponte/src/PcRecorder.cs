using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Ponte
{
    /// <summary>
    /// Records the remote screen into an MP4 through PcMp4Writer. The size is the first frame's,
    /// fitted within the writer's 1920 and made even; the latest offered frame is written at a
    /// steady 15 frames per second on the clock's timeline, and the mix joins it from the moment
    /// the recorder starts, a second behind (PcAudioMix.Latency) so late sound still counts.
    /// </summary>
    public sealed class PcRecorder
    {
        const int Fps = 15;
        readonly PcMp4Writer writer;
        readonly PcAudioMix mix;
        readonly PcAudioClock clock;
        readonly ManualResetEventSlim stop = new ManualResetEventSlim();
        readonly long origin;
        long length;
        Bitmap canvas;
        byte[] offered;
        string error;
        public PcRecorder(string path, byte[] firstFrame, PcAudioMix mix)
        {
            this.mix = mix;
            clock = mix != null ? mix.Clock : new PcAudioClock();
            Draw(firstFrame);
            try { writer = new PcMp4Writer(path, canvas.Width, canvas.Height, Fps, mix != null); }
            catch { canvas.Dispose(); throw; }
            origin = clock.Now;
            // Sound gathered before this moment is dropped, so audio frame 0 meets video time 0.
            long first;
            if (mix != null) mix.Take(origin, out first);
            Completion = Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
        }
        public bool Active { get { return !stop.IsSet && !Completion.IsCompleted; } }
        public TimeSpan Elapsed { get { return TimeSpan.FromTicks(Interlocked.Read(ref length)); } }
        public float RemoteLevel { get { return mix != null ? mix.RemoteLevel : 0; } }
        public float MicrophoneLevel { get { return mix != null ? mix.MicrophoneLevel : 0; } }
        public string Error { get { return error; } }
        public Task Completion { get; private set; }
        public void Offer(byte[] frame) { Interlocked.Exchange(ref offered, frame); }
        /// <summary>
        /// Ends the recording; the task completes once the rest of the sound is written and the
        /// file is finalized.
        /// </summary>
        public Task Stop() { stop.Set(); return Completion; }

        void Run()
        {
            try
            {
                long slot = 0;
                while (!stop.IsSet)
                {
                    long now = clock.Now - origin, due = slot * 48000 / Fps;
                    if (now < due) { stop.Wait((int)((due - now) / 48) + 1); continue; }
                    var frame = Interlocked.Exchange(ref offered, null);
                    if (frame != null) Draw(frame);
                    writer.Add(canvas, slot * TimeSpan.TicksPerSecond / Fps);
                    Interlocked.Exchange(ref length, (slot + 1) * TimeSpan.TicksPerSecond / Fps);
                    if (mix != null) Audio(clock.Now - PcAudioMix.Latency);
                    // Slots the loop fell behind on are skipped, so the video keeps the clock's pace.
                    slot = Math.Max(slot + 1, (clock.Now - origin) * Fps / 48000);
                }
                if (mix != null) Audio(clock.Now);
            }
            catch (Exception exception) { error = UiText.Text("Não foi possível gravar o vídeo: ") + exception.Message; }
            finally
            {
                if (mix != null) mix.Dispose();
                canvas.Dispose();
                writer.Dispose();
            }
            if (error == null && mix != null && mix.Error != null) error = UiText.Text("Vídeo salvo em Vídeos\\Ponte, sem parte do áudio: ") + mix.Error;
        }
        void Audio(long until)
        {
            long first;
            var pcm = mix.Take(until, out first);
            if (pcm != null) writer.AddAudio(pcm, first - origin);
        }
        void Draw(byte[] frame)
        {
            using (var stream = new MemoryStream(frame))
            using (var image = Image.FromStream(stream))
            {
                if (canvas == null)
                {
                    double scale = Math.Min(1, 1920.0 / Math.Max(image.Width, image.Height));
                    canvas = new Bitmap(Math.Max(2, (int)(image.Width * scale) & ~1), Math.Max(2, (int)(image.Height * scale) & ~1), PixelFormat.Format32bppRgb);
                }
                // A later frame of another size keeps its aspect inside the first one's size.
                using (var graphics = Graphics.FromImage(canvas))
                {
                    graphics.Clear(Color.Black);
                    graphics.DrawImage(image, PcGeometry.Fit(canvas.Size, image.Size));
                }
            }
        }
    }
}
