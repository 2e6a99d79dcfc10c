/*
 * Encodes bitmaps and optional audio into an MP4 file through the Media Foundation sink writer,
 * and provides the viewer's recording and image-quality dialogs along with the geometry and
 * control that draw remote frames. PcMp4Writer's constructor starts COM and Media Foundation and
 * registers a video stream, plus an audio stream when asked. Add and AddAudio then copy each
 * bitmap or PCM block into a native buffer and write it as a timed sample. Dispose ends the writer
 * and shuts both runtimes down. PcSurface paints the latest frame inside the rectangle PcGeometry
 * computes, and PcGeometry.Map turns a point in that rectangle into 0–1 fractions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ponte
{
    /// <summary>
    /// Owns one native sink writer plus the COM and Media Foundation startups made for it. Create
    /// it, call Add and AddAudio with strictly increasing times, then Dispose. After Dispose, Add
    /// and AddAudio throw ObjectDisposedException.
    /// </summary>
    public sealed class PcMp4Writer : IDisposable
    {
        /// <summary>
        /// Native sink writer pointer; it stays zero if creation failed, and Dispose checks for
        /// that before the closing call.
        /// </summary>
        IntPtr writer = IntPtr.Zero;
        int stream;
        /// <summary>
        /// Flags that record which startups succeeded, so cleanup undoes only what was done; closed
        /// makes Dispose run once.
        /// </summary>
        bool started, closed, com;
        public readonly int Width, Height, Fps;
        /// <summary>
        /// Number of video frames written; it grows only after a write succeeds.
        /// </summary>
        public int Count { get; private set; }
        public PcMp4Writer(string path, int width, int height, int fps) : this(path, width, height, fps, false)
        {
        }
        /// <summary>
        /// Stays -1 unless audio was requested, which makes AddAudio reject every call.
        /// </summary>
        int audioStream = -1;
        /// <summary>
        /// Last accepted audio start frame and video time; -1 lets the first call use zero.
        /// </summary>
        long lastAudio = -1, lastTime = -1;
        /// <summary>
        /// Dimensions must be even and between 2 and 1920, and fps between 1 and 30, or
        /// ArgumentException is thrown before any native work. An existing file at path is refused
        /// rather than overwritten.
        /// </summary>
        public PcMp4Writer(string path, int width, int height, int fps, bool audio)
        {
            if (width < 2 || height < 2 || width > 1920 || height > 1920 || width % 2 != 0 || height % 2 != 0 || fps < 1 || fps > 30)
                throw new ArgumentException("Formato de gravação inválido.");
            Width = width; Height = height; Fps = fps;
            IntPtr output = IntPtr.Zero, input = IntPtr.Zero;
            try
            {
                if (File.Exists(path)) throw new IOException("Arquivo de vídeo já existe.");
                PcMediaNative.Check(PcMediaNative.CoInitializeEx(IntPtr.Zero, 0));
                com = true;
                PcMediaNative.Check(PcMediaNative.MFStartup(0x20070, 0));
                started = true;
                // From here on, any exception reaches the catch below, which releases the writer
                // and undoes the startups in reverse order before rethrowing.
                PcMediaNative.Check(PcMediaNative.MFCreateSinkWriterFromURL(path, IntPtr.Zero, IntPtr.Zero, out writer));
                output = MediaType(PcMediaNative.H264);
                // Bitrate is three bits per pixel, clamped to 0.8–6 Mbit/s: 1280×720 gives
                // 2,764,800; 640×360 gives 691,200, raised to 800,000; 1920×1080 gives 6,220,800,
                // capped at 6,000,000.
                PcMediaNative.SetUInt(output, PcMediaNative.Bitrate, (uint)Math.Max(800000, Math.Min(6000000, (long)width * height * 3)));
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.AddStream>(writer, 3)(writer, output, out stream));
                input = MediaType(PcMediaNative.Rgb32);
                // Each input row is packed at width × 4 bytes, which is the layout Add produces
                // when it copies rows.
                PcMediaNative.SetUInt(input, PcMediaNative.Stride, (uint)(width * 4));
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.InputType>(writer, 4)(writer, stream, input, IntPtr.Zero));
                if (audio)
                {
                    // The video types are released here because the same locals are reused for the
                    // audio types; the finally releases whatever they hold at the end.
                    PcMediaNative.Release(ref output); PcMediaNative.Release(ref input);
                    output = AudioType(true);
                    PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.AddStream>(writer, 3)(writer, output, out audioStream));
                    input = AudioType(false);
                    PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.InputType>(writer, 4)(writer, audioStream, input, IntPtr.Zero));
                }
                // This parameterless call runs only after every stream and its input type are
                // registered.
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.Simple>(writer, 5)(writer));
            }
            catch
            {
                PcMediaNative.Release(ref writer);
                if (started) { PcMediaNative.MFShutdown(); started = false; }
                if (com) { PcMediaNative.CoUninitialize(); com = false; }
                throw;
            }
            finally { PcMediaNative.Release(ref output); PcMediaNative.Release(ref input); }
        }
        /// <summary>
        /// Builds a progressive video type of the writer's size and frame rate with square pixels;
        /// used for both the encoded output and the RGB input. The caller owns the result and must
        /// release it.
        /// </summary>
        IntPtr MediaType(string subtype)
        {
            IntPtr type;
            PcMediaNative.Check(PcMediaNative.MFCreateMediaType(out type));
            try
            {
                PcMediaNative.SetGuid(type, PcMediaNative.Major, PcMediaNative.Video);
                PcMediaNative.SetGuid(type, PcMediaNative.Subtype, subtype);
                PcMediaNative.SetUInt(type, PcMediaNative.Interlace, 2);
                PcMediaNative.SetRatio(type, PcMediaNative.Size, (uint)Width, (uint)Height);
                PcMediaNative.SetRatio(type, PcMediaNative.Rate, (uint)Fps, 1);
                PcMediaNative.SetRatio(type, PcMediaNative.Aspect, 1, 1);
                return type;
            }
            catch { PcMediaNative.Release(ref type); throw; }
        }
        /// <summary>
        /// Both variants describe 48 kHz, 16-bit stereo; the PCM variant gives 4-byte block
        /// alignment (2 channels × 2 bytes) and 192,000 bytes per second (48,000 × 4). The AAC
        /// variant uses alignment 1 and 16,000 bytes per second. Public so other code can build the
        /// same types; the caller releases the result.
        /// </summary>
        public static IntPtr AudioType(bool aac)
        {
            IntPtr type;
            PcMediaNative.Check(PcMediaNative.MFCreateMediaType(out type));
            try
            {
                PcMediaNative.SetGuid(type, PcMediaNative.Major, PcMediaNative.Audio);
                PcMediaNative.SetGuid(type, PcMediaNative.Subtype, aac ? PcMediaNative.Aac : PcMediaNative.Pcm);
                PcMediaNative.SetUInt(type, PcMediaNative.Channels, 2);
                PcMediaNative.SetUInt(type, PcMediaNative.AudioRate, 48000);
                PcMediaNative.SetUInt(type, PcMediaNative.AudioBits, 16);
                PcMediaNative.SetUInt(type, PcMediaNative.AudioAlign, (uint)(aac ? 1 : 4));
                PcMediaNative.SetUInt(type, PcMediaNative.AudioBytes, (uint)(aac ? 16000 : 192000));
                if (aac)
                {
                    PcMediaNative.SetUInt(type, "bfbabe79-7434-4d1c-94f0-72a3b9e17188", 0);
                    PcMediaNative.SetUInt(type, "7632f0e6-9538-4d61-acda-ea29c8c14456", 0x29);
                }
                return type;
            }
            catch { PcMediaNative.Release(ref type); throw; }
        }
        /// <summary>
        /// pcm must hold whole 4-byte stereo frames, and firstFrame counts 48 kHz frames from the
        /// start of the recording. Each start frame must exceed the previous one; overlap between
        /// blocks is not checked.
        /// </summary>
        public void AddAudio(byte[] pcm, long firstFrame)
        {
            if (closed) throw new ObjectDisposedException("PcMp4Writer");
            if (audioStream < 0 || pcm == null || pcm.Length == 0 || pcm.Length % 4 != 0 || firstFrame < 0 || firstFrame <= lastAudio)
                throw new ArgumentException("Amostra de áudio inválida.");
            IntPtr buffer = IntPtr.Zero, sample = IntPtr.Zero;
            bool locked = false;
            try
            {
                PcMediaNative.Check(PcMediaNative.MFCreateMemoryBuffer(pcm.Length, out buffer));
                IntPtr data; int max, now;
                // While the buffer is locked, locked stays true so the finally can issue the
                // matching unlock if the copy throws.
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.LockBuffer>(buffer, 3)(buffer, out data, out max, out now));
                locked = true;
                Marshal.Copy(pcm, 0, data, pcm.Length);
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.Simple>(buffer, 4)(buffer));
                locked = false;
                // Setting the current length marks how many of the buffer's bytes hold data.
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.Length>(buffer, 6)(buffer, pcm.Length));
                PcMediaNative.Check(PcMediaNative.MFCreateSample(out sample));
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.PointerValue>(sample, 42)(sample, buffer)); // AddBuffer
                // Frames become 100-ns ticks: firstFrame 48,000 gives start 10,000,000 (1 s);
                // 3,840 bytes is 960 frames, giving a duration of 200,000 ticks (20 ms).
                long start = firstFrame * TimeSpan.TicksPerSecond / 48000;
                long duration = (pcm.Length / 4) * TimeSpan.TicksPerSecond / 48000;
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.TimeValue>(sample, 36)(sample, start)); // Sample time
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.TimeValue>(sample, 38)(sample, duration)); // Duration
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.WriteSample>(writer, 6)(writer, audioStream, sample));
                // Updated only after a successful write, so a failed block does not advance the
                // ordering check.
                lastAudio = firstFrame;
            }
            finally
            {
                if (locked) PcMediaNative.Call<PcMediaNative.Simple>(buffer, 4)(buffer);
                PcMediaNative.Release(ref sample); PcMediaNative.Release(ref buffer);
            }
        }
        /// <summary>
        /// time is written unchanged as the sample time, so it must be in the same 100-ns ticks as
        /// the duration below. It must increase on each call, and the bitmap must match the
        /// writer's size.
        /// </summary>
        public void Add(Bitmap image, long time)
        {
            if (closed) throw new ObjectDisposedException("PcMp4Writer");
            if (image.Width != Width || image.Height != Height) throw new ArgumentException("Dimensões de vídeo inconsistentes.");
            if (time < 0 || time <= lastTime) throw new ArgumentException("Tempo de vídeo inválido.");
            IntPtr buffer = IntPtr.Zero, sample = IntPtr.Zero;
            bool locked = false;
            BitmapData data = null;
            try
            {
                PcMediaNative.Check(PcMediaNative.MFCreateMemoryBuffer(Width * Height * 4, out buffer));
                IntPtr target; int max, now;
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.LockBuffer>(buffer, 3)(buffer, out target, out max, out now));
                locked = true;
                // LockBits converts to 32-bit RGB if the bitmap has another format, so any pixel
                // format is accepted.
                data = image.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                byte[] row = new byte[Width * 4];
                // Copying row by row removes any padding in the bitmap's stride, so the target
                // holds rows of exactly Width × 4 bytes, matching the stride set on the input
                // type.
                for (int y = 0; y < Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    Marshal.Copy(row, 0, IntPtr.Add(target, y * row.Length), row.Length);
                }
                // Pixels are released before the buffer is unlocked; clearing data stops the
                // finally from unlocking them a second time.
                image.UnlockBits(data); data = null;
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.Simple>(buffer, 4)(buffer)); locked = false;
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.Length>(buffer, 6)(buffer, Width * Height * 4));
                PcMediaNative.Check(PcMediaNative.MFCreateSample(out sample));
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.PointerValue>(sample, 42)(sample, buffer));
                // Every frame gets the nominal frame length, e.g. 10,000,000 / 30 = 333,333 ticks
                // at 30 fps, whatever spacing the actual times have.
                long duration = TimeSpan.TicksPerSecond / Fps;
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.TimeValue>(sample, 36)(sample, time));
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.TimeValue>(sample, 38)(sample, duration));
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.WriteSample>(writer, 6)(writer, stream, sample));
                lastTime = time; Count++;
            }
            finally
            {
                if (data != null) image.UnlockBits(data);
                if (locked) PcMediaNative.Call<PcMediaNative.Simple>(buffer, 4)(buffer);
                PcMediaNative.Release(ref sample); PcMediaNative.Release(ref buffer);
            }
        }
        /// <summary>
        /// closed is set before the closing writer call, so a second Dispose returns at once even
        /// if that call throws. The finally still releases the writer and shuts down Media
        /// Foundation and COM.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            try { if (writer != IntPtr.Zero) PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.Simple>(writer, 11)(writer)); }
            finally
            {
                PcMediaNative.Release(ref writer);
                if (started) { PcMediaNative.MFShutdown(); started = false; }
                if (com) { PcMediaNative.CoUninitialize(); com = false; }
            }
        }
    }
    /// <summary>
    /// Dialog that collects the recording's audio mode, microphone and two volumes, starting from
    /// the saved preferences. The caller reads the public properties after an OK result.
    /// </summary>
    sealed class PcRecordingOptions : Form
    {
        readonly ComboBox source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        readonly ComboBox mic = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        readonly TrackBar remoteVolume = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 25, Dock = DockStyle.Fill };
        readonly TrackBar micVolume = new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 25, Dock = DockStyle.Fill };
        readonly Button start = new Button { Text = UiText.Text("Iniciar gravação"), AutoSize = true };
        readonly Label note = new Label { AutoSize = true, MaximumSize = new Size(440, 0) };
        readonly PcViewerPreferences preferences;
        readonly bool remoteAvailable;
        /// <summary>
        /// Maps the combo index to the mode string in the same order as the items added below; no
        /// selection (-1) counts as "none".
        /// </summary>
        public string Mode { get { return new[] { "none", "remote", "mic", "both" }[Math.Max(0, source.SelectedIndex)]; } }
        /// <summary>
        /// Returns an empty string when no microphone is selected or the list has not loaded yet.
        /// </summary>
        public string Microphone { get { var item = mic.SelectedItem as PcMicrophone; return item != null ? item.Id : ""; } }
        public int RemoteVolume { get { return remoteVolume.Value; } }
        public int MicrophoneVolume { get { return micVolume.Value; } }
        public PcRecordingOptions(PcViewerPreferences preferences, bool remoteAvailable)
        {
            this.preferences = preferences; this.remoteAvailable = remoteAvailable;
            Text = UiText.Text("Gravar a tela remota"); Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(500, 390);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(244, 247, 244); ForeColor = Color.FromArgb(19, 42, 35); start.BackColor = Color.FromArgb(30, 105, 82); start.ForeColor = Color.White; start.FlatStyle = FlatStyle.Flat;
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 9 };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.Controls.Add(new Label { Text = UiText.Text("Áudio da gravação"), AutoSize = true });
            source.Items.AddRange(new object[] { UiText.Text("Sem áudio"), UiText.Text("Som do outro PC"), UiText.Text("Microfone deste PC (narração)"), UiText.Text("Som do outro PC + meu microfone") });
            // An unknown saved mode falls back to the first item, which is the "none" mode.
            source.SelectedIndex = preferences.AudioMode == "remote" ? 1 : preferences.AudioMode == "mic" ? 2 : preferences.AudioMode == "both" ? 3 : 0;
            panel.Controls.Add(source);
            panel.Controls.Add(new Label { Text = UiText.Text("Microfone para narração"), AutoSize = true });
            panel.Controls.Add(mic);
            panel.Controls.Add(new Label { Text = UiText.Text("Volume do som do outro PC"), AutoSize = true });
            // Saved volumes are clamped to 0–100 because TrackBar.Value rejects values outside
            // Minimum–Maximum.
            remoteVolume.Value = Math.Max(0, Math.Min(100, preferences.RemoteVolume)); panel.Controls.Add(remoteVolume);
            panel.Controls.Add(new Label { Text = UiText.Text("Volume da narração"), AutoSize = true });
            micVolume.Value = Math.Max(0, Math.Min(100, preferences.MicrophoneVolume)); panel.Controls.Add(micVolume);
            var lower = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            lower.Controls.Add(note);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.Add(start);
            var cancel = new Button { Text = UiText.Text("Cancelar"), AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(cancel); lower.Controls.Add(buttons); panel.Controls.Add(lower); Controls.Add(panel);
            CancelButton = cancel; AcceptButton = start;
            // The start button sets no DialogResult of its own, so the dialog closes with OK only
            // through this handler, and only while RefreshChoice leaves the button enabled.
            start.Click += (s, e) => { if (start.Enabled) DialogResult = DialogResult.OK; };
            source.SelectedIndexChanged += (s, e) => RefreshChoice();
            mic.SelectedIndexChanged += (s, e) => RefreshChoice();
            // Microphones are listed on a worker thread after the form appears; the await resumes
            // on the UI thread. The IsDisposed check skips the update if the dialog closed while
            // listing.
            Shown += async (s, e) =>
            {
                try
                {
                    var items = await Task.Run(() => PcWasapiSource.Microphones());
                    if (IsDisposed) return;
                    foreach (var item in items)
                    {
                        mic.Items.Add(item);
                        // Reselects the saved microphone by Id; if it is absent, the line after
                        // the loop picks the first one.
                        if (item.Id == preferences.Microphone) mic.SelectedItem = item;
                    }
                    if (mic.SelectedIndex < 0 && mic.Items.Count > 0) mic.SelectedIndex = 0;
                    RefreshChoice();
                }
                catch { if (!IsDisposed) note.Text = UiText.Text("Não foi possível listar os microfones. Confira as configurações de som do Windows."); }
            };
            // Runs once before the microphones load, so a microphone mode starts with the button
            // disabled and the waiting note shown.
            RefreshChoice();
        }
        /// <summary>
        /// Enables the controls each mode uses. Start is allowed only when a needed microphone is
        /// chosen and remote audio, if needed, is available. The note shows the first blocking
        /// reason, or general guidance when nothing blocks.
        /// </summary>
        void RefreshChoice()
        {
            bool microphone = Mode == "mic" || Mode == "both", remote = Mode == "remote" || Mode == "both";
            mic.Enabled = micVolume.Enabled = microphone; remoteVolume.Enabled = remote;
            start.Enabled = (!microphone || mic.SelectedItem != null) && (!remote || remoteAvailable);
            note.Text = remote && !remoteAvailable ? UiText.Text("Atualize o Ponte no outro PC para gravar o som remoto.")
                : microphone && mic.SelectedItem == null ? UiText.Text("Aguardando um microfone disponível neste PC…")
                : UiText.Text("A narração fica somente no vídeo salvo. O áudio remoto usa a saída padrão do outro PC.");
        }
    }
    /// <summary>
    /// Dialog for choosing the image mode: "auto", "quality" or "speed", read from Mode after it
    /// closes.
    /// </summary>
    sealed class PcImageOptions : Form
    {
        public string Mode { get { return new[] { "auto", "quality", "speed" }[Math.Max(0, Choice.SelectedIndex)]; } }
        public readonly ComboBox Choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        public PcImageOptions(string mode)
        {
            Text = UiText.Text("Qualidade e velocidade"); Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(470, 215); Padding = new Padding(20); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(244, 247, 244); ForeColor = Color.FromArgb(19, 42, 35);
            Choice.Items.AddRange(new object[] { UiText.Text("Automático (recomendado)"), UiText.Text("Priorizar qualidade"), UiText.Text("Priorizar velocidade") });
            // Any other incoming mode selects "auto".
            Choice.SelectedIndex = mode == "quality" ? 1 : mode == "speed" ? 2 : 0;
            var note = new Label { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0), Text = UiText.Text("Automático busca nitidez e fluidez juntas.\nQualidade preserva detalhes e pode reduzir os quadros por segundo.\nVelocidade reduz detalhes quando necessário para responder rápido.") };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
            var ok = new Button { Text = UiText.Text("Aplicar"), AutoSize = true, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = UiText.Text("Cancelar"), AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            // The Fill label is added first, so it takes the space left after the top combo and
            // the bottom button row are docked.
            Controls.Add(note); Controls.Add(Choice); Controls.Add(buttons); AcceptButton = ok; CancelButton = cancel;
        }
    }

    public static class PcGeometry
    {
        /// <summary>
        /// With fill set and both sizes positive, the image is stretched over the whole area,
        /// ignoring aspect ratio; otherwise it is letterboxed with Fit.
        /// </summary>
        public static Rectangle Display(Size area, Size image, bool fill)
        {
            if (!fill || area.Width <= 0 || area.Height <= 0 || image.Width <= 0 || image.Height <= 0)
                return Fit(area, image);
            return new Rectangle(Point.Empty, area);
        }
        /// <summary>
        /// Scales by the smaller axis ratio and centers the result. Example: area 960×600, image
        /// 1920×1080 gives scale 0.5, size 960×540 and offset (0, 30). Any non-positive size gives
        /// Rectangle.Empty.
        /// </summary>
        public static Rectangle Fit(Size area, Size image)
        {
            if (area.Width <= 0 || area.Height <= 0 || image.Width <= 0 || image.Height <= 0) return Rectangle.Empty;
            double scale = Math.Min((double)area.Width / image.Width, (double)area.Height / image.Height);
            int width = Math.Max(1, (int)Math.Floor(image.Width * scale)), height = Math.Max(1, (int)Math.Floor(image.Height * scale));
            return new Rectangle((area.Width - width) / 2, (area.Height - height) / 2, width, height);
        }
        /// <summary>
        /// Turns a point into fractions of the rectangle, dividing by width − 1 and height − 1 so
        /// the last pixel maps to 1.0. Example: a rectangle at (10,20) of 101×51 maps (60,45) to
        /// (0.5, 0.5). Points outside give false and zeros.
        /// </summary>
        public static bool Map(Rectangle image, Point point, out double x, out double y)
        {
            x = y = 0;
            if (image.IsEmpty || !image.Contains(point)) return false;
            x = (double)(point.X - image.Left) / Math.Max(1, image.Width - 1);
            y = (double)(point.Y - image.Top) / Math.Max(1, image.Height - 1);
            return true;
        }
    }
    sealed class PcSurface : Control
    {
        /// <summary>
        /// The surface owns this bitmap and disposes it when it is replaced or the control is
        /// disposed.
        /// </summary>
        Bitmap image;
        public bool Fill;
        public string View { get; private set; }
        /// <summary>
        /// Computed again on every call from the current client size, image size and Fill setting.
        /// </summary>
        public Rectangle ImageBounds { get { return image == null ? Rectangle.Empty : PcGeometry.Display(ClientSize, image.Size, Fill); } }
        /// <summary>
        /// Returns a copy, so the caller may keep or dispose it independently of later frames.
        /// </summary>
        public Bitmap Snapshot() { return image == null ? null : new Bitmap(image); }
        public PcSurface()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true; BackColor = Color.FromArgb(19, 42, 35); Cursor = Cursors.Default;
        }
        /// <summary>
        /// Takes ownership of next and disposes the previous frame. Callers must not use a bitmap
        /// after passing it here or after it has been replaced.
        /// </summary>
        public void SetFrame(Bitmap next, string view) { var old = image; image = next; View = view; if (old != null) old.Dispose(); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (image != null) e.Graphics.DrawImage(image, ImageBounds);
            else TextRenderer.DrawText(e.Graphics, UiText.Text("Aguardando a tela do PC…"), Font, ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Treats every key as an input key, so arrows, Tab and similar keys reach this control's
        /// key events instead of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return true; }
        protected override void Dispose(bool disposing) { if (disposing && image != null) { image.Dispose(); image = null; } base.Dispose(disposing); }
    }
}
