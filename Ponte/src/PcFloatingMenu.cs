/*
 * Holds the viewer's saved settings and draws a small translucent button strip over an owner
 * window. It also tracks which remote keys and mouse buttons are held, and wraps native COM and
 * Media Foundation entry points. PcFloatingMenu places itself using fractions read from
 * PcViewerPreferences and writes them back after a drag. Its clicks become item indices passed to
 * Command. PcHeldInput checks key and button messages, forwards them through its two delegates and
 * remembers what is down, so that Release can send the matching ups. PcMediaNative calls COM
 * methods by vtable slot through delegate types and turns failing HRESULTs into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Ponte
{
    sealed class PcViewerPreferences
    {
        static readonly string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ponte", "pc-viewer.json");
        /// <summary>
        /// X and Y are fractions from 0 to 1 of the free space inside the owner's client area.
        /// Place reads them and Remember writes them.
        /// </summary>
        public float X = 0.015f, Y = 0.28f;
        public bool Fill = true;
        public string ImageMode = "auto";
        public string AudioMode = "none";
        public string Microphone = "";
        public int RemoteVolume = 100, MicrophoneVolume = 100;

        /// <summary>
        /// A missing file, bad JSON or a null result all give a default instance, so callers always
        /// get an object.
        /// </summary>
        public static PcViewerPreferences Load()
        {
            try
            {
                return new JavaScriptSerializer().Deserialize<PcViewerPreferences>(
                    File.ReadAllText(path)) ?? new PcViewerPreferences();
            }
            catch { return new PcViewerPreferences(); }
        }

        /// <summary>
        /// The folder is created first because WriteAllText does not create directories. Errors are
        /// swallowed, so a failed save keeps the values in memory only.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(this));
            }
            catch { }
        }
    }

    sealed class PcFloatingMenu : Form
    {
        readonly PcViewerPreferences preferences;
        /// <summary>
        /// Polls the cursor every 350 ms, so hover state also follows the cursor when no mouse
        /// event reaches the form.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 350 };
        readonly ToolTip tooltip = new ToolTip(), notices = new ToolTip();
        /// <summary>
        /// Tooltips for the five icon cells, indexed 0 to 4 as Hit returns them. titles[0] is
        /// rewritten while recording.
        /// </summary>
        readonly string[] titles = { UiText.Text("Gravar / finalizar vídeo"),
            UiText.Text("Capturar print"), UiText.Text("Sair da tela cheia"),
            UiText.Text("Expandir menu"), UiText.Text("Mover menu") };
        /// <summary>
        /// Labels for the expanded panel. Hit maps row i to 5 + i, which is also the value Command
        /// receives.
        /// </summary>
        readonly string[] options =
        {
            UiText.Text("Preencher tela / manter proporção"),
            UiText.Text("Abrir prints"), UiText.Text("Abrir gravações"),
            UiText.Text("Tecla Windows"), UiText.Text("Alternar janela"),
            UiText.Text("Desconectar"), UiText.Text("Qualidade e velocidade")
        };
        /// <summary>
        /// Receives 0, 1, 2 or 5 to 11. Items 3 (expand) and 4 (move) are handled inside the form.
        /// </summary>
        public Action<int> Command;
        bool recording, expanded, hover, moving;
        Point origin, drag;
        /// <summary>
        /// -1 means no item.
        /// </summary>
        int hot = -1, pressed = -1;
        string recordingTime = "";
        float dpiScale = 1;
        public bool Recording
        {
            get { return recording; }
            set
            {
                if (recording != value)
                {
                    recording = value;
                    // Stopping also turns audio off, so SetAudioLevels stops updating and the
                    // meters disappear, and the default record tooltip comes back.
                    if (!value) { AudioEnabled = false; titles[0] = UiText.Text("Gravar / finalizar vídeo"); }
                    Invalidate();
                }
            }
        }

        public string RecordingTime
        {
            get { return recordingTime; }
            set
            {
                if (recordingTime != value)
                {
                    recordingTime = value;
                    Invalidate();
                }
            }
        }

        public bool AudioEnabled;
        float remoteLevel, microphoneLevel;
        public void SetAudioLevels(float remote, float microphone)
        {
            if (!AudioEnabled) return;
            remoteLevel = remote; microphoneLevel = microphone;
            // Only the top cell is repainted because the level meters are drawn there.
            Invalidate(new Rectangle(0, 0, Unit, Unit));
            // The cast truncates, so a level of 0.427 shows as 42%.
            titles[0] = UiText.Text("Finalizar gravação · ") + RecordingTime +
                UiText.Text("\nSom remoto: ") + (int)(remote * 100) +
                UiText.Text("% · Microfone: ") + (int)(microphone * 100) + "%";
            // The tooltip is refreshed live only while the cursor is over the record cell.
            if (hot == 0) tooltip.SetToolTip(this, titles[0]);
        }

        public PcFloatingMenu(PcViewerPreferences preferences)
        {
            this.preferences = preferences;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(37, 69, 57);
            Font = new Font("Segoe UI", 9F);
            // Stays mostly transparent until hovered, when SetHovered raises it to 0.96.
            Opacity = .45;
            // Scale relative to 96 DPI, so a 144 DPI screen gives 1.5.
            using (var graphics = CreateGraphics()) dpiScale = graphics.DpiX / 96F;
            timer.Tick += delegate
            {
                SetHovered(Bounds.Contains(Cursor.Position));
            };
            timer.Start();
            UpdateSize();
            MouseEnter += delegate { SetHovered(true); };
            // Leaving is ignored while dragging, because the cursor can run ahead of the form.
            MouseLeave += delegate { if (!moving) { hot = -1; SetHovered(false); } };
            MouseMove += delegate(object sender, MouseEventArgs e) {
                if (moving)
                {
                    // New location is the start location plus the cursor's screen movement since
                    // the press. It does not depend on where the form has moved under the cursor.
                    Location = new Point(
                        origin.X + Cursor.Position.X - drag.X,
                        origin.Y + Cursor.Position.Y - drag.Y);
                    Clamp();
                }
                else
                {
                    int itemIndex = Hit(e.Location);
                    if (itemIndex != hot)
                    {
                        hot = itemIndex;
                        tooltip.SetToolTip(this, itemIndex >= 0 && itemIndex < 5 ? titles[itemIndex] : itemIndex >= 5 ? options[itemIndex - 5] : "");
                        Invalidate();
                    }
                }
            };
            MouseDown += delegate(object sender, MouseEventArgs e) {
                if (e.Button != MouseButtons.Left) return;
                pressed = Hit(e.Location);
                // Capture keeps MouseUp coming to this form even when the button is released
                // outside it.
                Capture = true;
                if (pressed == 4)
                {
                    moving = true;
                    origin = Location;
                    drag = Cursor.Position;
                }
            };
            MouseUp += delegate(object sender, MouseEventArgs e) {
                if (e.Button != MouseButtons.Left) return;
                int itemIndex = Hit(e.Location);
                int started = pressed;
                bool wasMoving = moving;
                pressed = -1; moving = false; Capture = false;
                // A drag ends by saving the position as fractions, and it never fires a command.
                if (wasMoving)
                {
                    Remember();
                    return;
                }
                // Press and release must land on the same item, so sliding off a button cancels
                // it.
                if (itemIndex != started) return;
                // Place runs after the resize so the saved fractions are applied to the new width.
                if (itemIndex == 3) { expanded = !expanded; UpdateSize(); Place(); }
                else if (itemIndex >= 0 && itemIndex != 4 && Command != null)
                    Command(itemIndex);
            };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        void SetHovered(bool over)
        {
            if (hover == over) return;
            hover = over;
            Opacity = over ? .96 : .45;
            Invalidate();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= 0x08000000;
                return parameters;
            }
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == 0x21) { message.Result = new IntPtr(3); return; }
            // Clears press and drag state, so a later MouseUp is treated neither as a click nor as
            // the end of a drag.
            if (message.Msg == 0x215) { pressed = -1; moving = false; }
            base.WndProc(ref message);
        }

        float DpiScale { get { return dpiScale; } }
        /// <summary>
        /// At 96 DPI this is 38 pixels and at 144 DPI 57. It is never below 32.
        /// </summary>
        int Unit { get { return Math.Max(32, (int)(38 * DpiScale)); } }
        void UpdateSize()
        {
            int unit = Unit;
            // The icon column is one unit wide and five units tall. Expanding adds a panel 240
            // scaled pixels wide.
            Size = new Size(expanded ? unit + (int)(240 * DpiScale) : unit, unit * 5);
        }

        /// <summary>
        /// Returns -1 outside the form, 0 to 4 for icon cells and 5 to 11 for panel rows. At unit
        /// 38, a point at y 100 in the column gives 100 / 38 = 2.
        /// </summary>
        int Hit(Point point)
        {
            int unit = Unit;
            if (point.X < 0 || point.Y < 0 || point.X >= Width || point.Y >= Height) return -1;
            // Panel rows split the full height. At height 190 each row is 190 / 7 = 27, so y 100
            // gives row 3, which is item 8. The Math.Min keeps the leftover bottom pixels on the
            // last row.
            if (point.X >= unit) return expanded ? 5 + Math.Min(options.Length - 1,
                point.Y / Math.Max(1, Height / options.Length)) : -1;
            return Math.Min(4, point.Y / unit);
        }

        /// <summary>
        /// Skipped while dragging so it cannot fight the user. With an owner 1000 wide, a menu 38
        /// wide and X 0.015, Left is 0.015 * 962 = 14 pixels in.
        /// </summary>
        public void Place()
        {
            if (Owner == null || moving) return;
            var bounds = Owner.RectangleToScreen(Owner.ClientRectangle);
            Location = new Point(
                bounds.Left + (int)(Math.Max(0F, Math.Min(1F, preferences.X)) * Math.Max(0, bounds.Width - Width)),
                bounds.Top + (int)(Math.Max(0F, Math.Min(1F, preferences.Y)) * Math.Max(0, bounds.Height - Height)));
            Clamp();
        }

        /// <summary>
        /// Shows a tooltip to the right of the menu for 3.5 seconds, and only once the window
        /// handle exists.
        /// </summary>
        public void Notify(string text)
        {
            if (IsHandleCreated && !IsDisposed)
                notices.Show(text, this, new Point(Width + 8, 4), 3500);
        }

        /// <summary>
        /// Keeps the menu inside the owner's client area. If the menu is larger than the owner, the
        /// outer Max wins and it aligns to the top-left.
        /// </summary>
        void Clamp()
        {
            if (Owner == null) return;
            var bounds = Owner.RectangleToScreen(Owner.ClientRectangle);
            Location = new Point(Math.Max(bounds.Left, Math.Min(bounds.Right - Width, Left)),
                Math.Max(bounds.Top, Math.Min(bounds.Bottom - Height, Top)));
        }

        /// <summary>
        /// Inverse of Place. Math.Max(1, …) avoids dividing by zero when the menu fills the owner,
        /// and Place clamps any result outside 0 to 1.
        /// </summary>
        void Remember()
        {
            if (Owner == null) return;
            var bounds = Owner.RectangleToScreen(Owner.ClientRectangle);
            preferences.X = (float)(Left - bounds.Left) / Math.Max(1, bounds.Width - Width);
            preferences.Y = (float)(Top - bounds.Top) / Math.Max(1, bounds.Height - Height);
            preferences.Save();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int unit = Unit;
            // Line width scales with DPI but never drops below 1.5 pixels.
            using (var pen = new Pen(Color.FromArgb(220, 244, 255, 247), Math.Max(1.5F, 2 * DpiScale)))
            for (int index = 0; index < 5; index++)
            {
                int y = index * unit;
                var rectangle = new Rectangle(2, y + 2, unit - 4, unit - 4);
                if (hover && hot == index)
                    using (var brush = new SolidBrush(Color.FromArgb(32, 132, 94)))
                        graphics.FillRectangle(brush, rectangle);
                // Quarter, half and three-quarter points of a cell, which are 9, 19 and 28 at unit
                // 38.
                int inset = unit / 4, size = unit / 2, far = unit * 3 / 4;
                if (index == 0)
                    using (var brush = new SolidBrush(Recording ? Color.FromArgb(250, 85, 85) : pen.Color))
                    {
                        if (Recording) graphics.FillRectangle(brush, inset, y + inset, size, size);
                        else graphics.FillEllipse(brush, inset, y + inset, size, size);
                    }
                else if (index == 1)
                {
                    graphics.DrawRectangle(pen, inset, y + inset, size, size);
                    graphics.DrawLine(pen, inset + 2, y + far - 3, size, y + size);
                    graphics.DrawLine(pen, size, y + size, far - 2, y + far - 3);
                    graphics.DrawEllipse(pen, size + 3, y + inset + 4, 3, 3);
                }
                else if (index == 2)
                {
                    graphics.DrawLine(pen, inset, y + size, size, y + size);
                    graphics.DrawLine(pen, size, y + inset, size, y + far);
                    graphics.DrawLine(pen, size, y + inset, far, y + inset);
                    graphics.DrawLine(pen, size, y + far, far, y + far);
                    graphics.DrawLine(pen, inset, y + size, inset + 5, y + size - 5);
                    graphics.DrawLine(pen, inset, y + size, inset + 5, y + size + 5);
                }
                else if (index == 3)
                {
                    graphics.DrawLine(pen, inset, y + size, far, y + size);
                    // The vertical bar makes a plus while collapsed. Expanded, only the minus
                    // remains.
                    if (!expanded) graphics.DrawLine(pen, size, y + inset, size, y + far);
                }
                else if (index == 4)
                    for (int dot = 0; dot < 3; dot++)
                        graphics.DrawEllipse(pen, size - 1, y + inset + dot * 7, 2, 2);
            }
            if (expanded)
            {
                // Uses the same integer row height as Hit, so the highlighted row matches the hit
                // row.
                int itemHeight = Height / options.Length;
                for (int index = 0; index < options.Length; index++)
                {
                    var rectangle = new Rectangle(unit, index * itemHeight, Width - unit, itemHeight);
                    if (hover && hot == 5 + index)
                        using (var brush = new SolidBrush(Color.FromArgb(32, 132, 94)))
                            graphics.FillRectangle(brush, rectangle);
                    TextRenderer.DrawText(graphics, options[index], Font, rectangle, Color.White,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
            }
            // The two meters sit at the bottom of the first cell. At unit 38 and level 0.5, each
            // is (38 - 6) * 0.5 = 16 pixels wide, with a minimum of 1.
            if (Recording && AudioEnabled)
            {
                graphics.FillRectangle(Brushes.LightGreen, 3, unit - 7, Math.Max(1, (int)((unit - 6) * remoteLevel)), 2);
                graphics.FillRectangle(Brushes.LightSkyBlue, 3, unit - 3, Math.Max(1, (int)((unit - 6) * microphoneLevel)), 2);
            }
            else if (Recording && !expanded)
                using (var font = new Font(Font.FontFamily, 7F))
                    TextRenderer.DrawText(graphics, RecordingTime, font,
                        new Rectangle(0, Unit - 12, Width, 12), Color.White,
                        TextFormatFlags.HorizontalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer and both tooltips are owned by the form and are released with it.
            if (disposing) { timer.Dispose(); tooltip.Dispose(); notices.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Forwards a release only for keys and buttons this instance pressed, and remembers them so
    /// that Release can lift them all at once.
    /// </summary>
    public sealed class PcHeldInput
    {
        readonly Action<ushort, bool> key;
        readonly Action<uint> mouse;
        readonly HashSet<ushort> keys = new HashSet<ushort>();
        uint buttons;

        public PcHeldInput(Action<ushort, bool> key, Action<uint> mouse)
        {
            this.key = key;
            this.mouse = mouse;
        }

        /// <summary>
        /// Any action other than "down" or "up" throws ArgumentException.
        /// </summary>
        static string Action(Dictionary<string, object> message)
        {
            string value = Host.Text(message, "action");
            if (value != "down" && value != "up") throw new ArgumentException();
            return value;
        }

        public void Key(Dictionary<string, object> message)
        {
            string value = Action(message);
            object number;
            double parsed;
            // The vk value must parse as a whole number from 8 to 254. "65" passes, while "65.5",
            // "7", NaN or a missing key throw.
            if (!message.TryGetValue("vk", out number) ||
                !double.TryParse(Convert.ToString(number, CultureInfo.InvariantCulture), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) ||
                double.IsInfinity(parsed) || parsed < 8 || parsed > 254 || parsed != Math.Truncate(parsed))
                throw new ArgumentException();
            ushort code = (ushort)parsed;
            // Every down is forwarded, including repeats. The set keeps a single entry per code.
            if (value == "down")
            {
                key(code, false);
                keys.Add(code);
            }
            else if (keys.Contains(code))
            {
                key(code, true);
                keys.Remove(code);
            }
        }

        /// <summary>
        /// Validates the action and maps the button name to its down bit. Any other name throws.
        /// </summary>
        public static uint ValidateMouse(Dictionary<string, object> message)
        {
            Action(message);
            string button = Host.Text(message, "button");
            uint bit = button == "left" ? 0x0002U : button == "right" ? 0x0008U :
                button == "middle" ? 0x0020U : 0;
            if (bit == 0) throw new ArgumentException();
            return bit;
        }

        public void Mouse(Dictionary<string, object> message)
        {
            uint bit = ValidateMouse(message);
            // A down for a button already held, or an up for one not held, is ignored.
            if (Host.Text(message, "action") == "down" && (buttons & bit) == 0)
            {
                mouse(bit);
                buttons |= bit;
            }
            else if (Host.Text(message, "action") == "up" && (buttons & bit) != 0)
            {
                // The release value is twice the down bit, so left 0x0002 sends 0x0004.
                mouse(bit * 2);
                buttons &= ~bit;
            }
        }

        public void Release()
        {
            // Each release runs in its own try, so one failing delegate does not stop the rest.
            // State is cleared either way.
            foreach (uint bit in new[] { 0x0002U, 0x0008U, 0x0020U })
                if ((buttons & bit) != 0) try { mouse(bit * 2); } catch { }
            buttons = 0;
            foreach (ushort item in keys) try { key(item, true); } catch { }
            keys.Clear();
        }
    }

    /// <summary>
    /// The GUID strings are used as attribute keys and values for the Set helpers below.
    /// </summary>
    public static class PcMediaNative
    {
        public const string Major = "48eba18e-f8c9-4687-bf11-0a74c9f96a8f";
        public const string Subtype = "f7e34c9a-42e8-4714-b74b-cb29d72c35e5";
        public const string Size = "1652c33d-d6b2-4012-b834-72030849a37d";
        public const string Rate = "c459a2e8-3d2c-4e44-b132-fee5156c7bb0";
        public const string Aspect = "c6376a1e-8d0a-4027-be45-6d9a0ad39bb6";
        public const string Interlace = "e2724bb8-e676-4806-b4b2-a8d6efb44ccd";
        public const string Bitrate = "20332624-fb0d-4d9e-bd0d-cbf6786c102e";
        public const string Stride = "644b4e48-1e02-4516-b0eb-c01ca9d49ac6";
        public const string Video = "73646976-0000-0010-8000-00aa00389b71";
        public const string H264 = "34363248-0000-0010-8000-00aa00389b71";
        public const string Rgb32 = "00000016-0000-0010-8000-00aa00389b71";
        public const string Audio = "73647561-0000-0010-8000-00aa00389b71";
        public const string Pcm = "00000001-0000-0010-8000-00aa00389b71";
        public const string Aac = "00001610-0000-0010-8000-00aa00389b71";
        public const string Channels = "37e48bf5-645e-4c5b-89de-ada9e29b696a";
        public const string AudioRate = "5faeeae7-0290-4c31-9e8a-c534f68d9dba";
        public const string AudioBytes = "1aab75c8-cfef-451c-ab95-ac034b8e1731";
        public const string AudioAlign = "322de230-9eeb-43bd-ab7a-ff412251541d";
        public const string AudioBits = "f2deb57f-40fa-4764-aa33-ed4f2d1ff669";

        [DllImport("ole32.dll")] public static extern int CoInitializeEx(IntPtr reserved, int flags);
        [DllImport("ole32.dll")] public static extern void CoUninitialize();
        [DllImport("mfplat.dll")] public static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll")] public static extern int MFShutdown();
        [DllImport("mfplat.dll")] public static extern int MFCreateMediaType(out IntPtr type);
        [DllImport("mfplat.dll")] public static extern int MFCreateAttributes(out IntPtr attributes, int count);
        [DllImport("mfplat.dll")] public static extern int MFCreateSample(out IntPtr sample);
        [DllImport("mfplat.dll")] public static extern int MFCreateMemoryBuffer(int size, out IntPtr buffer);
        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)] public static extern int MFCreateSinkWriterFromURL(string path, IntPtr stream, IntPtr attributes, out IntPtr writer);
        [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)] public static extern int MFCreateSourceReaderFromURL(string path, IntPtr attributes, out IntPtr reader);

        /// <summary>
        /// Reads the vtable pointer from the object's first field, then the entry at slot *
        /// IntPtr.Size. For example, slot 24 on a 64-bit process is byte offset 192. The entry is
        /// wrapped as delegate T, whose signature must match the native method.
        /// </summary>
        public static T Call<T>(IntPtr pointer, int slot) where T : class
        {
            var vtable = Marshal.ReadIntPtr(pointer);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(vtable, slot * IntPtr.Size), typeof(T));
        }

        /// <summary>
        /// Negative HRESULTs become exceptions and non-negative ones pass.
        /// </summary>
        public static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
        /// <summary>
        /// Zeroes the pointer after releasing, so a second call does nothing.
        /// </summary>
        public static void Release(ref IntPtr pointer)
        {
            if (pointer != IntPtr.Zero) { Marshal.Release(pointer); pointer = IntPtr.Zero; }
        }
        public static void SetGuid(IntPtr type, string key, string value)
        {
            var k = new Guid(key); var v = new Guid(value);
            Check(Call<GuidValue>(type, 24)(type, ref k, ref v));
        }
        public static void SetUInt(IntPtr type, string key, uint value)
        {
            var k = new Guid(key);
            Check(Call<UIntValue>(type, 21)(type, ref k, value));
        }
        public static void SetRatio(IntPtr type, string key, uint first, uint second)
        {
            var k = new Guid(key);
            // Packs first into the high 32 bits and second into the low 32 bits, so 1920 and 1080
            // become (1920 << 32) | 1080.
            Check(Call<ULongValue>(type, 22)(type, ref k, (ulong)first << 32 | second));
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int AddStream(IntPtr self, IntPtr type, out int stream);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetBuffer(IntPtr self, out IntPtr buffer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetTypeValue(IntPtr self, int stream, out IntPtr type);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetUInt(IntPtr self, ref Guid key, out uint value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GetULong(IntPtr self, ref Guid key, out ulong value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int GuidValue(IntPtr self, ref Guid key, ref Guid value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int InputType(IntPtr self, int stream, IntPtr type, IntPtr attributes);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int Length(IntPtr self, int length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int LockBuffer(IntPtr self, out IntPtr bytes, out int maximum, out int current);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int PointerValue(IntPtr self, IntPtr pointer);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int ReadSample(IntPtr self, int stream, int flags, out int actual, out int streamFlags, out long time, out IntPtr sample);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int Simple(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int TimeValue(IntPtr self, long value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int UIntValue(IntPtr self, ref Guid key, uint value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int ULongValue(IntPtr self, ref Guid key, ulong value);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] public delegate int WriteSample(IntPtr self, int stream, IntPtr sample);
    }
}
