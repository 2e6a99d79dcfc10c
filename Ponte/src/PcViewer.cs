/*
 * Shows a remote PC's screen inside a window and sends local mouse, wheel and key input to it
 * through a PcSession. The window also offers fullscreen, screenshots and screen recording from a
 * toolbar and a floating menu. Frames reach ReceiveFrame, are decoded into a Bitmap and posted to
 * the UI thread, where the surface draws them and any active recorder gets the raw bytes.
 * Recording moves through three states: startingRecording, a non-null recorder, and
 * finishingRecording. A 500 ms timer polls the recorder and finishes it when its Completion task
 * ends. While a recording starts or runs, closing is cancelled and closingAfterRecording makes the
 * recording code call Close again once it is done.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Ponte
{
    internal sealed class PcViewer : Form
    {
        readonly PcSession session;
        readonly PcSurface surface;
        readonly Label status;
        readonly Button fullscreen;
        readonly FlowLayoutPanel toolbar;
        readonly PcViewerPreferences preferences;
        readonly PcFloatingMenu floating;
        readonly System.Windows.Forms.Timer recordingTimer;
        /// <summary>
        /// Non-null only while a recording runs: ToggleRecording sets it and FinishRecording clears
        /// it in its finally block.
        /// </summary>
        PcRecorder recorder;
        /// <summary>
        /// Encoded bytes of the last frame shown, null until the first frame; ToggleRecording
        /// refuses to start without them and passes them to PcRecorder.
        /// </summary>
        byte[] latestBytes;
        bool connectedNotified;
        bool closingAfterRecording;
        bool finishingRecording;
        bool printing;
        bool startingRecording;
        /// <summary>
        /// Invoked at most once, on the UI thread, after the first frame has been drawn.
        /// </summary>
        public Action Connected;
        public PcViewer(PcPairing pairing)
            : this(pairing, new PcApi(pairing.Address, pairing.Token)) { }
        /// <summary>
        /// The public constructor builds a PcApi from the pairing's address and token; this one
        /// accepts any IPcTransport.
        /// </summary>
        internal PcViewer(PcPairing pairing, IPcTransport transport)
        {
            Text = UiText.Text("Ponte · ") + pairing.Name;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1120, 760);
            MinimumSize = new Size(700, 450);
            Font = new Font("Segoe UI", 10);
            AutoScaleMode = AutoScaleMode.Dpi;
            KeyPreview = true;
            toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 78, Padding = new Padding(8), BackColor = Color.FromArgb(244, 247, 244) };
            fullscreen = ActionButton(UiText.Text("Tela cheia"),
                delegate { ToggleFullscreen(); surface.Focus(); });
            toolbar.Controls.Add(fullscreen);
            toolbar.Controls.Add(ActionButton(UiText.Text("Tecla Windows"),
                delegate { Tap("win"); }));
            toolbar.Controls.Add(ActionButton(UiText.Text("Alternar janela"),
                delegate { Tap("alt-tab"); }));
            toolbar.Controls.Add(ActionButton(UiText.Text("Desconectar"), delegate { Close(); }));
            toolbar.Controls.Add(new Label { Text = UiText.Text("F11: tela cheia · Ctrl + Alt + Home: teclado local"), AutoSize = true, Margin = new Padding(6, 10, 0, 0) });
            status = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                Padding = new Padding(8, 5, 0, 0),
                Text = UiText.Text("Conectando…"),
                BackColor = Color.FromArgb(244, 247, 244)
            };
            // The surface is added first because WinForms docks controls in reverse order of
            // addition, so the Fill surface takes whatever space the top toolbar and bottom status
            // bar leave.
            surface = new PcSurface { Dock = DockStyle.Fill };
            Controls.Add(surface);
            Controls.Add(status);
            Controls.Add(toolbar);
            preferences = PcViewerPreferences.Load();
            floating = new PcFloatingMenu(preferences);
            floating.Command = MenuCommand;
            // Each tick copies the recorder's state, elapsed time and audio levels to the floating
            // menu, and finishes the recording once its Completion task has ended.
            recordingTimer = new System.Windows.Forms.Timer { Interval = 500 };
            recordingTimer.Tick += async delegate
            {
                if (recorder == null) return;
                floating.Recording = recorder.Active;
                floating.RecordingTime = recorder.Elapsed.ToString("mm\\:ss");
                floating.SetAudioLevels(recorder.RemoteLevel, recorder.MicrophoneLevel);
                // Skipping while finishingRecording is set stops a second FinishRecording from
                // starting while one is still awaiting Stop.
                if (!recorder.Completion.IsCompleted || finishingRecording) return;
                await FinishRecording();
            };
            recordingTimer.Start();
            session = new PcSession(transport);
            session.ImageMode = preferences.ImageMode;
            session.Frame = ReceiveFrame;
            session.Status = Report;
            surface.GotFocus += delegate { session.Focus(true); };
            surface.LostFocus += delegate { session.Focus(false); };
            // Clearing fullscreenKeyHeld here means an F11 key-up that never arrives while the
            // window is inactive cannot block the next press. Dropping capture also sends
            // "release" through MouseCaptureChanged.
            Deactivate += delegate
            {
                fullscreenKeyHeld = false;
                session.Focus(false);
                surface.Capture = false;
            };
            Activated += delegate { session.Focus(surface.ContainsFocus); };
            // Focus comes first so key preview starts forwarding keys. Capture keeps moves and the
            // matching button-up arriving even outside the surface.
            surface.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                surface.Focus();
                // Presses are not clamped, so a click outside the mapped image is dropped when Map
                // fails.
                SendMouse("mouse-state", e.Location, e.Button, "down", false);
                surface.Capture = true;
            };
            surface.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                // Releases are clamped to the image edge, so the remote button is let go even if
                // the pointer ended outside the picture.
                SendMouse("mouse-state", e.Location, e.Button, "up", true);
                // The flag stops the MouseCaptureChanged handler from sending "release" when
                // capture ends because of this normal button-up.
                endingMouseCapture = true;
                try { surface.Capture = false; }
                finally { endingMouseCapture = false; }
            };
            surface.MouseCaptureChanged += delegate
            {
                // Capture lost any other way, such as through Deactivate, sends "release" so the
                // remote side does not keep a button held.
                if (!surface.Capture && !endingMouseCapture) session.Send(PcApi.Message("release"));
            };
            // Moves are clamped only while captured, that is, while a button is held down.
            surface.MouseMove += delegate(object sender, MouseEventArgs e) { SendMouse("move", e.Location, MouseButtons.None, null, surface.Capture); };
            surface.MouseWheel += delegate(object sender, MouseEventArgs e)
            {
                double x, y;
                if (!PcGeometry.Map(surface.ImageBounds, e.Location, out x, out y)) return;
                var m = Position("scroll", x, y);
                // Wheel delta is counted in 120-unit notches with integer division and limited to
                // ±6. For example, 240 gives 2, 1000 gives 8 and becomes 6, and 60 gives 0, which
                // is still sent.
                m["delta"] = Math.Max(-6, Math.Min(6, e.Delta / 120));
                // Holding Shift turns the wheel into horizontal scrolling.
                m["axis"] = (ModifierKeys & Keys.Shift) != 0 ? "x" : "y";
                session.Send(m);
            };
            LocationChanged += delegate { floating.Place(); };
            SizeChanged += delegate { floating.Place(); };
            // The session is started only after the form and floating menu are on screen.
            Shown += delegate { floating.Show(this); floating.Place(); surface.Focus(); session.Start(); };
            // e.Cancel must be set before any await, because the close decision is read when the
            // handler returns at its first await.
            FormClosing += async delegate (object sender, FormClosingEventArgs e)
            {
                // ToggleRecording's finally block calls Close again once the start has settled.
                if (startingRecording)
                {
                    e.Cancel = true;
                    closingAfterRecording = true;
                    return;
                }
                // FinishRecording calls Close once done; if a finish is already running, that
                // call's own tail closes the form.
                if (recorder != null)
                {
                    e.Cancel = true;
                    closingAfterRecording = true;
                    if (!finishingRecording) await FinishRecording();
                    return;
                }
                // Teardown runs only when no recording is starting or active.
                session.Dispose();
                floating.Close();
                recordingTimer.Dispose();
            };
        }
        Button ActionButton(string text, EventHandler action)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
            b.Click += action;
            return b;
        }
        /// <summary>
        /// The current bounds and state are saved before switching to a borderless window sized to
        /// the current screen. Restoring puts Bounds back before WindowState, so a window that was
        /// maximized returns maximized. Remote focus is dropped first and recomputed at the end
        /// from where focus actually lands.
        /// </summary>
        void ToggleFullscreen()
        {
            session.Focus(false);
            SuspendLayout();
            if (!full)
            {
                previousBounds = Bounds;
                previousState = WindowState;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
                full = true;
                fullscreen.Text = UiText.Text("Sair da tela cheia");
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = previousBounds;
                WindowState = previousState;
                full = false;
                fullscreen.Text = UiText.Text("Tela cheia");
            }
            toolbar.Visible = !full;
            status.Visible = !full;
            // Stretch-to-fill applies only in fullscreen and only if the saved preference asks for
            // it.
            surface.Fill = full && preferences.Fill;
            surface.Invalidate();
            // Layout is suspended so the border change, bounds change and bar visibility changes
            // are laid out once.
            ResumeLayout(true);
            floating.Place();
            surface.Focus();
            session.Focus(surface.ContainsFocus);
        }
        /// <summary>
        /// Maps floating-menu command numbers to actions: 0 record, 1 screenshot, 2 leave
        /// fullscreen, 5 toggle fill, 6 and 7 open a captures folder, 8 Windows key, 9 Alt+Tab, 10
        /// close, 11 image options. Other numbers only refocus the surface.
        /// </summary>
        void MenuCommand(int command)
        {
            if (command == 0) ToggleRecording();
            else if (command == 1) Print();
            else if (command == 2) { if (full) ToggleFullscreen(); }
            else if (command == 5)
            {
                preferences.Fill = !preferences.Fill;
                preferences.Save();
                surface.Fill = full && preferences.Fill;
                surface.Invalidate();
                Notify(preferences.Fill ? UiText.Text("Tela cheia: preencher tela") : UiText.Text("Tela cheia: manter proporção"));
            }
            else if (command == 6 || command == 7)
            {
                try
                {
                    // Command 7 asks PcCaptures.Folder for the folder selected by true and command
                    // 6 for the one selected by false. The folder is created if missing before
                    // Explorer opens it.
                    string folder = PcCaptures.Folder(command == 7);
                    Directory.CreateDirectory(folder);
                    System.Diagnostics.Process.Start("explorer.exe", folder);
                }
                catch (Exception exception) { Notify(exception.Message); }
            }
            else if (command == 8) Tap("win");
            else if (command == 9) Tap("alt-tab");
            else if (command == 10) Close();
            else if (command == 11)
            {
                // Remote focus is dropped before the modal dialog takes over input.
                session.Focus(false);
                using (var options = new PcImageOptions(preferences.ImageMode))
                {
                    if (options.ShowDialog(this) == DialogResult.OK)
                    {
                        preferences.ImageMode = options.Mode;
                        preferences.Save();
                        session.ImageMode = options.Mode;
                        Notify(UiText.Text("Preferência de imagem aplicada."));
                    }
                }
            }
            // Focus is not returned after opening Explorer or closing, or once the form is
            // disposed.
            if (!IsDisposed && command != 6 && command != 7 && command != 10) surface.Focus();
        }
        void Notify(string text)
        {
            status.Text = UiText.Text(text);
            if (!IsDisposed) floating.Notify(UiText.Text(text));
        }
        /// <summary>
        /// The printing flag blocks overlapping saves. The snapshot is taken on the UI thread and
        /// encoded on a worker thread whose using block owns it. The catch also disposes it, so a
        /// failure in NewPath does not leak it.
        /// </summary>
        async void Print()
        {
            if (printing) return;
            var image = surface.Snapshot();
            if (image == null) { Notify(UiText.Text("Aguarde a imagem do PC.")); return; }
            printing = true;
            try
            {
                string path = PcCaptures.NewPath(false);
                await System.Threading.Tasks.Task.Run(delegate
                {
                    using (image) PcCaptures.SavePrint(image, path);
                });
                // The form may have closed during the await, so disposal is checked before
                // notifying.
                if (!IsDisposed) Notify(UiText.Text("Print salvo em Imagens\\Ponte."));
            }
            catch (Exception exception)
            {
                image.Dispose();
                if (!IsDisposed) Notify(UiText.Text("Não foi possível salvar o print: ") + exception.Message);
            }
            finally { printing = false; }
        }
        /// <summary>
        /// Clicking toggles recording: an active recorder is finished; otherwise the options dialog
        /// runs, audio sources are started, and a PcRecorder is created. The flags make clicks
        /// during either transition do nothing.
        /// </summary>
        async void ToggleRecording()
        {
            if (finishingRecording || startingRecording) return;
            if (recorder != null) { await FinishRecording(); return; }
            // Recording needs a live session and at least one received frame, which becomes the
            // recorder's first image.
            if (latestBytes == null || !session.Ready) { Notify(UiText.Text("Aguarde a conexão e a imagem do PC.")); return; }
            session.Focus(false);
            using (var options = new PcRecordingOptions(preferences, session.RemoteAudio))
            {
                if (options.ShowDialog(this) != DialogResult.OK) return;
                preferences.AudioMode = options.Mode;
                preferences.Microphone = options.Microphone;
                preferences.RemoteVolume = options.RemoteVolume;
                preferences.MicrophoneVolume = options.MicrophoneVolume;
                preferences.Save();
            }
            startingRecording = true;
            PcAudioMix gatheredMix = null;
            try
            {
                // "remote" and "mic" each pick one source and "both" picks both. Any other value
                // except "none" still builds a mix, with neither source.
                if (preferences.AudioMode != "none")
                {
                    var clock = new PcAudioClock();
                    bool remote = preferences.AudioMode == "remote" || preferences.AudioMode == "both";
                    bool microphone = preferences.AudioMode == "mic" || preferences.AudioMode == "both";
                    gatheredMix = new PcAudioMix(
                        clock,
                        remote ? new PcRemoteAudioSource(session.Transport, clock) : null,
                        microphone ? new PcWasapiSource(false, preferences.Microphone, clock) : null);
                    // Volumes are stored as percentages and scaled for the mix, so 80 becomes
                    // 0.8f.
                    gatheredMix.RemoteVolume = preferences.RemoteVolume / 100f;
                    gatheredMix.MicrophoneVolume = preferences.MicrophoneVolume / 100f;
                    // Audio start runs off the UI thread. The session or form can change during
                    // the await, which is why the state is checked again afterwards.
                    await System.Threading.Tasks.Task.Run(new Action(gatheredMix.Start));
                }
                // If the session dropped, a close was requested, or the form was disposed
                // meanwhile, the mix is released and no recorder is created.
                if (!session.Ready || closingAfterRecording || IsDisposed)
                {
                    if (gatheredMix != null) gatheredMix.Dispose();
                    return;
                }
                recorder = new PcRecorder(PcCaptures.NewPath(true), latestBytes, gatheredMix);
                // Ownership of the mix passes to the recorder; clearing the local keeps the
                // finally block from disposing it.
                gatheredMix = null;
                floating.Recording = true;
                floating.AudioEnabled = preferences.AudioMode != "none";
                Notify(UiText.Text("Gravando a tela remota. Clique em gravar para finalizar."));
            }
            catch (Exception exception)
            {
                Notify(UiText.Text("Não foi possível iniciar a gravação: ") + exception.Message);
            }
            finally
            {
                // Disposes the mix only when it was never handed over, for example after an
                // exception.
                if (gatheredMix != null) gatheredMix.Dispose();
                startingRecording = false;
                // Completes a close that FormClosing deferred while the start was in progress.
                if (closingAfterRecording && !IsDisposed) Close();
            }
        }
        /// <summary>
        /// Stops the recorder held at entry and reports either its Error text or the success
        /// message. The finally block clears recording state even if Stop throws, so a new
        /// recording can be started. Calling this with no recorder, or while a finish is running,
        /// returns at once.
        /// </summary>
        async System.Threading.Tasks.Task FinishRecording()
        {
            if (recorder == null || finishingRecording) return;
            finishingRecording = true;
            var active = recorder;
            try
            {
                await active.Stop();
                if (!IsDisposed) Notify(active.Error ?? UiText.Text("Vídeo salvo em Vídeos\\Ponte."));
            }
            catch (Exception exception)
            {
                if (!IsDisposed) Notify(UiText.Text("Não foi possível finalizar o vídeo: ") + exception.Message);
            }
            finally
            {
                recorder = null;
                finishingRecording = false;
                floating.Recording = false;
                floating.Invalidate();
            }
            // Completes a close that FormClosing deferred for the recording.
            if (closingAfterRecording && !IsDisposed) Close();
        }
        /// <summary>
        /// Releases the session, timer and floating menu; a running recorder is told to stop
        /// without waiting for it to finish.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                session.Dispose();
                if (recorder != null) recorder.Stop();
                recordingTimer.Dispose();
                floating.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Nothing is sent until a frame has supplied a view id, which every key message carries.
        /// </summary>
        void Tap(string key)
        {
            if (string.IsNullOrEmpty(surface.View)) return;
            surface.Focus();
            session.Focus(true);
            var message = PcApi.Message("key");
            message["key"] = key;
            message["view"] = surface.View;
            session.Send(message);
        }
        /// <summary>
        /// The pending flag lets only one frame be in flight: Exchange returns the old value, so a
        /// frame arriving while one is still being decoded or waiting on the UI thread is dropped.
        /// The flag is reset in the UI callback's finally block or in the outer catch.
        /// </summary>
        void ReceiveFrame(PcResponse frame)
        {
            if (IsDisposed || Interlocked.Exchange(ref pending, 1) != 0) return;
            Bitmap transfer = null;
            try
            {
                using (var stream = new MemoryStream(frame.Bytes))
                using (var image = Image.FromStream(stream))
                {
                    // Rejects images with a side over 8192 or more than 32,000,000 pixels. For
                    // example, 8000×4500 is 36,000,000 pixels and is rejected even though both
                    // sides are under 8192.
                    if (image.Width > 8192 || image.Height > 8192 || (long)image.Width * image.Height > 32000000)
                        throw new IOException(UiText.Text("Imagem do PC muito grande."));
                    // Copying into a new Bitmap frees the image from the MemoryStream, which GDI+
                    // would otherwise need to keep open for the image's lifetime.
                    transfer = new Bitmap(image);
                }
                // After this hand-off the outer catch no longer owns the bitmap; the inner paths
                // dispose it or give it to the surface.
                var bitmap = transfer;
                transfer = null;
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        try
                        {
                            // The posted callback can run after the form closes, so the bitmap is
                            // freed instead of shown.
                            if (IsDisposed || surface.IsDisposed) { bitmap.Dispose(); return; }
                            surface.SetFrame(bitmap, frame.View);
                            latestBytes = frame.Bytes;
                            // The recorder gets the encoded bytes, not the decoded bitmap.
                            if (recorder != null) recorder.Offer(frame.Bytes);
                            if (!connectedNotified)
                            {
                                connectedNotified = true;
                                if (Connected != null) Connected();
                            }
                        }
                        finally { Interlocked.Exchange(ref pending, 0); }
                    }));
                }
                catch { bitmap.Dispose(); throw; }
            }
            catch
            {
                if (transfer != null) transfer.Dispose();
                Interlocked.Exchange(ref pending, 0);
                Report(UiText.Text("Não foi possível exibir a tela do PC."));
            }
        }
        /// <summary>
        /// 0 when no frame is in flight, 1 while one is being decoded or waiting on the UI thread.
        /// </summary>
        int pending;
        string lastStatus;
        void Report(string text)
        {
            // Identical consecutive status texts are dropped. Others are posted to the UI thread,
            // because status updates come from the session's Status callback.
            if (text == lastStatus) return;
            lastStatus = text;
            if (!IsHandleCreated || IsDisposed) return;
            try
            {
                BeginInvoke(new Action(async delegate
                {
                    if (IsDisposed) return;
                    status.Text = UiText.Text(text);
                    // While the session is not ready, the text also appears on the floating menu
                    // and any recording is finished.
                    if (!session.Ready)
                    {
                        floating.Notify(UiText.Text(text));
                        if (recorder != null) await FinishRecording();
                    }
                }));
            }
            catch (InvalidOperationException) { }
        }
        bool full;
        bool fullscreenKeyHeld;
        bool endingMouseCapture;
        Rectangle previousBounds;
        FormWindowState previousState;
        /// <summary>
        /// Builds a positioned message; a missing view id is sent as an empty string.
        /// </summary>
        System.Collections.Generic.Dictionary<string, object> Position(string type, double x, double y)
        {
            var message = PcApi.Message(type);
            message["x"] = x;
            message["y"] = y;
            message["view"] = surface.View ?? "";
            return message;
        }
        /// <summary>
        /// When clamping, the point is kept inside the image rectangle, with Right - 1 and Bottom -
        /// 1 as the last pixels. For example, with an image spanning x 100 to 900, x 950 becomes
        /// 899. The point is then mapped to remote coordinates, and if mapping fails nothing is
        /// sent.
        /// </summary>
        void SendMouse(string type, Point point, MouseButtons button, string action, bool clamp)
        {
            var image = surface.ImageBounds;
            if (clamp && !image.IsEmpty)
            {
                point = new Point(Math.Max(image.Left, Math.Min(image.Right - 1, point.X)),
                    Math.Max(image.Top, Math.Min(image.Bottom - 1, point.Y)));
            }
            double x, y;
            if (!PcGeometry.Map(image, point, out x, out y)) return;
            var message = Position(type, x, y);
            if (type == "mouse-state")
            {
                // Buttons other than left, middle and right are sent with an empty name.
                message["button"] = button == MouseButtons.Left ? "left" : button == MouseButtons.Middle ? "middle" :
                    button == MouseButtons.Right ? "right" : "";
                message["action"] = action;
            }
            session.Send(message);
        }

        /// <summary>
        /// Handles the Win32 key-down and key-up messages, including the system variants sent with
        /// Alt. F11 is handled whatever has focus. Bit 30 of lParam marks auto-repeat, so holding
        /// F11 toggles only once, and fullscreenKeyHeld adds a second guard until the key is
        /// released.
        /// </summary>
        protected override bool ProcessKeyPreview(ref Message message)
        {
            if (message.Msg == 0x100 || message.Msg == 0x101 || message.Msg == 0x104 || message.Msg == 0x105)
            {
                if (message.WParam.ToInt32() == (int)Keys.F11)
                {
                    bool down = message.Msg == 0x100 || message.Msg == 0x104;
                    if (down && !fullscreenKeyHeld && (message.LParam.ToInt64() & 0x40000000) == 0)
                    {
                        fullscreenKeyHeld = true;
                        ToggleFullscreen();
                    }
                    if (!down) fullscreenKeyHeld = false;
                    return true;
                }
            }
            // The remaining key handling applies only while the remote surface has focus.
            if (surface.ContainsFocus && (message.Msg == 0x100 || message.Msg == 0x101 ||
                message.Msg == 0x104 || message.Msg == 0x105))
            {
                int virtualKey = message.WParam.ToInt32();
                bool down = message.Msg == 0x100 || message.Msg == 0x104;
                // Ctrl+Alt+Home leaves fullscreen and moves focus to a toolbar button, so keys go
                // back to the local window.
                if (down && virtualKey == (int)Keys.Home &&
                    (ModifierKeys & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt))
                {
                    session.Focus(false);
                    if (full) ToggleFullscreen();
                    fullscreen.Focus();
                    return true;
                }
                // Virtual keys 0x08 to 0xFE are forwarded as raw down and up states. They are
                // consumed even when no view id is known yet, so they never reach local controls.
                if (virtualKey >= 0x08 && virtualKey <= 0xfe)
                {
                    if (!string.IsNullOrEmpty(surface.View))
                    {
                        var keyMessage = PcApi.Message("key-state");
                        keyMessage["vk"] = virtualKey;
                        keyMessage["action"] = down ? "down" : "up";
                        keyMessage["view"] = surface.View;
                        session.Send(keyMessage);
                    }
                    return true;
                }
            }
            // Swallows the character messages, including the system variant, produced by forwarded
            // keys, so they are not typed locally as well.
            if (surface.ContainsFocus && (message.Msg == 0x0102 || message.Msg == 0x0106)) return true;
            return base.ProcessKeyPreview(ref message);
        }
    }
}
