/*
 * Shows a camera preview window that reads frames through Media Foundation on a background task
 * until one decodes as a QR code, then hands the QrData to the callback and closes. The Shown
 * event starts the preview timer and the capture task. The task publishes copied frames through
 * the latest field, and the timer swaps them into the picture box every 100 ms. Closing sets stop,
 * stops the timer and shuts the media source down under sourceLock. The task's finally block
 * releases every native object it created, and all of its UI updates go through Post.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Ponte
{
    internal sealed class QrCamera : Form
    {
        private readonly PictureBox picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Label status = new Label { Dock = DockStyle.Top, Height = 64, Text = UiText.Text("Abrindo câmera…"), Padding = new Padding(12) };
        /// <summary>
        /// Guards mediaSource, so FormClosing and the capture task never store, clear or shut down
        /// the source at the same time.
        /// </summary>
        private readonly object sourceLock = new object();
        private IntPtr mediaSource;
        /// <summary>
        /// Newest frame not yet displayed. Ownership moves with each Interlocked.Exchange, and
        /// whoever takes a bitmap out must dispose it or pass it on.
        /// </summary>
        private Bitmap latest;
        /// <summary>
        /// Written on the UI thread and polled by the capture loop, so it is volatile.
        /// </summary>
        private volatile bool stop;
        private readonly Action<QrData> receive;
        private readonly System.Windows.Forms.Timer paint = new System.Windows.Forms.Timer { Interval = 100 };

        [DllImport("mf.dll")]
        private static extern int MFEnumDeviceSources(IntPtr attributes, out IntPtr devices, out int count);
        [DllImport("mfreadwrite.dll")]
        private static extern int MFCreateSourceReaderFromMediaSource(IntPtr source, IntPtr attributes, out IntPtr reader);

        public QrCamera(Action<QrData> receive)
        {
            this.receive = receive;
            Text = UiText.Text("Ler QR Code com a câmera"); ClientSize = new Size(640, 520); StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 11); Controls.Add(picture); Controls.Add(status);
            var cancel = new Button { Dock = DockStyle.Bottom, Height = 42, Text = UiText.Text("Cancelar") }; cancel.Click += delegate { Close(); }; Controls.Add(cancel);
            // Taking the frame out leaves null behind, so each frame is shown at most once; the
            // image it replaces is disposed here.
            paint.Tick += delegate { Bitmap b = Interlocked.Exchange(ref latest, null); if (b == null) return; var old = picture.Image; picture.Image = b; if (old != null) old.Dispose(); };
            Shown += delegate { paint.Start(); System.Threading.Tasks.Task.Run(new Action(CaptureQr)); };
            FormClosing += delegate {
                stop = true; paint.Stop();
                // A source is only present after the capture task stored it at its own locked
                // step; if closing wins that race, the task sees stop and returns instead.
                lock (sourceLock) { if (mediaSource != IntPtr.Zero) PcMediaNative.Call<PcMediaNative.Simple>(mediaSource, 12)(mediaSource); }
            };
        }

        private void Post(Action action)
        {
            // Drops the action once the form is closing or has no handle; the check inside the
            // delegate repeats this because closing may happen before it runs.
            if (stop || IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(delegate { if (!stop && !IsDisposed) action(); })); }
            catch (InvalidOperationException) { }
        }

        private void CaptureQr()
        {
            IntPtr attrs = IntPtr.Zero, devices = IntPtr.Zero, device = IntPtr.Zero, source = IntPtr.Zero, reader = IntPtr.Zero, type = IntPtr.Zero, current = IntPtr.Zero;
            int count = 0; bool com = false, media = false;
            try {
                PcMediaNative.Check(PcMediaNative.CoInitializeEx(IntPtr.Zero, 0)); com = true;
                PcMediaNative.Check(PcMediaNative.MFStartup(131184, 0)); media = true;
                PcMediaNative.Check(PcMediaNative.MFCreateAttributes(out attrs, 2));
                PcMediaNative.SetGuid(attrs, "c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3", "8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
                PcMediaNative.Check(MFEnumDeviceSources(attrs, out devices, out count));
                // Uses the plain Exception type on purpose: the catch shows the message of exactly
                // that type to the user, and replaces any other type with a generic camera
                // message.
                if (count == 0) throw new Exception(UiText.Text("Nenhuma câmera disponível. Use uma imagem do QR Code."));
                // Only the first enumerated device is used.
                device = Marshal.ReadIntPtr(devices);
                Guid iid = new Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66");
                PcMediaNative.Check(PcMediaNative.Call<ActivateSource>(device, 33)(device, ref iid, out source));
                // If the form closed first, returning still reaches the finally block, which shuts
                // down and releases the source.
                lock (sourceLock) { if (stop) return; mediaSource = source; }
                PcMediaNative.SetUInt(attrs, "fb394f3d-ccf1-42ee-bbb3-f9b845d5681d", 1);
                PcMediaNative.Check(MFCreateSourceReaderFromMediaSource(source, attrs, out reader));
                PcMediaNative.Check(PcMediaNative.Call<SelectStream>(reader, 4)(reader, -2, 0));
                PcMediaNative.Check(PcMediaNative.Call<SelectStream>(reader, 4)(reader, -4, 1));
                PcMediaNative.Check(PcMediaNative.MFCreateMediaType(out type));
                PcMediaNative.SetGuid(type, PcMediaNative.Major, PcMediaNative.Video);
                PcMediaNative.SetGuid(type, PcMediaNative.Subtype, PcMediaNative.Rgb32);
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.InputType>(reader, 7)(reader, -4, IntPtr.Zero, type));
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.GetTypeValue>(reader, 6)(reader, -4, out current));
                Guid frameSizeAttr = new Guid(PcMediaNative.Size);
                PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.GetULong>(current, 8)(current, ref frameSizeAttr, out ulong frameSize));
                // The size packs width in the high 32 bits and height in the low; 640 by 480
                // arrives as (640 << 32) | 480.
                int width = (int)(frameSize >> 32), height = (int)(frameSize & 0xffffffff);
                if (width <= 0 || height <= 0 || width > 4096 || height > 4096) throw new Exception(UiText.Text("Resolução da câmera não suportada."));
                Guid strideAttr = new Guid(PcMediaNative.Stride);
                int gotStride = PcMediaNative.Call<PcMediaNative.GetUInt>(current, 7)(current, ref strideAttr, out uint rawStride);
                // If the stride query fails, rows are assumed to be tightly packed at four bytes
                // per pixel, e.g. 2560 for a width of 640.
                int stride = gotStride < 0 ? width * 4 : (int)rawStride;
                // int.MinValue is excluded because Math.Abs throws on it; a stride shorter than
                // one row of pixels cannot hold the frame.
                if (stride == int.MinValue || Math.Abs(stride) < width * 4) throw new Exception(UiText.Text("Formato da câmera não suportado."));
                Post(delegate { status.Text = UiText.Text("Aponte para o QR inteiro. A câmera será fechada após a leitura."); });
                int ordinal = 0;
                while (!stop) {
                    IntPtr sample = IntPtr.Zero, buffer = IntPtr.Zero;
                    try {
                        PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.ReadSample>(reader, 9)(reader, -4, 0, out int actual, out int flags, out long t, out sample));
                        // An empty sample without that flag bit is just skipped and the read
                        // retried.
                        if (stop || sample == IntPtr.Zero) { if ((flags & 0x2) != 0) break; continue; }
                        // Only every fourth sample (4, 8, 12, …) is copied and decoded, which
                        // keeps decoding work low.
                        if (++ordinal % 4 != 0) continue;
                        PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.GetBuffer>(sample, 41)(sample, out buffer));
                        PcMediaNative.Check(PcMediaNative.Call<PcMediaNative.LockBuffer>(buffer, 3)(buffer, out IntPtr data, out int max, out int len));
                        Bitmap frame = null; // every row must be copied before the locked buffer is released
                        try {
                        // A buffer too short for the whole frame is skipped; continue still runs
                        // both finally blocks, so the buffer is unlocked and released. The long
                        // cast keeps the product from overflowing.
                        if (len < (long)Math.Abs(stride) * height) continue;
                        frame = new Bitmap(width, height, PixelFormat.Format32bppRgb);
                        BitmapData target = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                        try {
                            byte[] row = new byte[width * 4];
                            for (int y = 0; y < height; y++) {
                                // A negative stride means rows are stored bottom-up, so output row
                                // 0 comes from source row height − 1.
                                int src = stride < 0 ? height - 1 - y : y;
                                // Copies only width × 4 bytes per row, skipping any padding the
                                // source stride adds.
                                Marshal.Copy(IntPtr.Add(data, src * Math.Abs(stride)), row, 0, row.Length);
                                Marshal.Copy(row, 0, IntPtr.Add(target.Scan0, y * target.Stride), row.Length);
                            }
                        } finally { frame.UnlockBits(target); }
                        } finally { PcMediaNative.Call<PcMediaNative.Simple>(buffer, 4)(buffer); }
                        if (frame != null) {
                            QrData decoded = null;
                            // ArgumentException means the frame held no usable code, so scanning
                            // continues.
                            try { decoded = QrTools.Decode(frame); } catch (ArgumentException) { }
                            // The decoded frame is never displayed, so it is disposed here; the
                            // callback and Close run on the UI thread.
                            if (decoded != null) { frame.Dispose(); Post(delegate { receive(decoded); Close(); }); break; }
                            // Replaces any frame the timer has not yet shown and disposes it.
                            Bitmap old = Interlocked.Exchange(ref latest, frame); if (old != null) old.Dispose();
                        }
                    }
                    finally { PcMediaNative.Release(ref buffer); PcMediaNative.Release(ref sample); }
                }
            } catch (Exception error) { Post(delegate { status.Text = error.GetType() == typeof(Exception) ? error.Message : UiText.Text("Não foi possível ler a câmera. Confira a permissão no Windows ou use uma imagem do QR Code."); }); }
            finally {
                // Clears the shared pointer before shutting the source down, so FormClosing cannot
                // shut it down again afterwards.
                lock (sourceLock) { mediaSource = IntPtr.Zero; if (source != IntPtr.Zero) PcMediaNative.Call<PcMediaNative.Simple>(source, 12)(source); }
                PcMediaNative.Release(ref current); PcMediaNative.Release(ref type); PcMediaNative.Release(ref reader); PcMediaNative.Release(ref source);
                // Releases each device object in the enumerated array before freeing the array
                // itself.
                if (devices != IntPtr.Zero) { for (int i = 0; i < count; i++) { Marshal.Release(Marshal.ReadIntPtr(devices, i * IntPtr.Size)); } Marshal.FreeCoTaskMem(devices); }
                PcMediaNative.Release(ref attrs); if (media) PcMediaNative.MFShutdown(); if (com) PcMediaNative.CoUninitialize();
                // After stop the timer no longer drains latest, so a frame left there would never
                // be disposed.
                if (stop) { Bitmap discard = Interlocked.Exchange(ref latest, null); if (discard != null) discard.Dispose(); }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                // Setting stop turns any later Post from the capture task into a no-op.
                stop = true; paint.Dispose();
                Bitmap bitmap = Interlocked.Exchange(ref latest, null); if (bitmap != null) bitmap.Dispose();
                // The picture box does not dispose its image, so the last displayed bitmap is
                // freed here.
                bitmap = picture.Image as Bitmap; picture.Image = null; if (bitmap != null) bitmap.Dispose();
            }
            base.Dispose(disposing);
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ActivateSource(IntPtr self, ref Guid iid, out IntPtr source);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SelectStream(IntPtr self, int index, int selected);
    }
}
