using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using UIA = System.Windows.Automation;

namespace Ponte
{
    /// <summary>
    /// The primary screen as the service hands it out: JPEG frames of the current view (the whole
    /// screen, or a portrait view of the rotated display or of the foreground window), input mapped
    /// from 0..1 over that view, the taskbar band, and the recent applications.
    /// </summary>
    public sealed class WindowsDesktop : IDesktop, IAdaptiveDesktop, IRemoteDesktop, ITaskbarDesktop, IDisplayRotationDesktop, IDesktopAvailability, IRemoteApplications
    {
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window, out RECT rect);
        [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern uint SendInput(uint count, INPUT[] inputs, int size);

        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct MOUSEINPUT { public int X, Y, Data; public uint Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)] struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Explicit)] struct INPUTDATA { [FieldOffset(0)] public MOUSEINPUT Mouse; [FieldOffset(0)] public KEYBDINPUT Key; }
        [StructLayout(LayoutKind.Sequential)] struct INPUT { public int Type; public INPUTDATA Data; }

        const int Quality = 75, MinimumWidth = 360;
        readonly object gate = new object();
        readonly PcHeldInput held = new PcHeldInput(Key, flags => Mouse(flags, 0));
        readonly ApplicationRecents applications = new ApplicationRecents(new NativeApplicationWindows());
        readonly DisplayRotation rotation = new DisplayRotation(new NativeDisplayDriver());
        string view = Guid.NewGuid().ToString("N");
        // The portrait window's content area (null: the whole screen), and the window moved for it
        // with the bounds it had.
        Rectangle? area;
        IntPtr moved;
        RECT before;

        public bool Locked { get; set; }

        public byte[] Frame() { return Frame(0, Quality); }

        public byte[] Frame(int width, int quality) { return Capture(Screen.PrimaryScreen.Bounds, width, quality); }

        public RemoteFrame ViewFrame(int width, int quality)
        {
            lock (gate)
                return new RemoteFrame { Bytes = Capture(View(), width, quality), View = view, TaskbarMode = TaskbarMode() };
        }

        public RemoteFrame TaskbarFrame()
        {
            var band = Taskbar();
            lock (gate) return new RemoteFrame { Bytes = band.IsEmpty ? new byte[0] : Capture(band, 0, Quality), View = view, TaskbarMode = TaskbarMode() };
        }

        // "separate": the view leaves the taskbar out and TaskbarFrame has it; "none": nothing apart.
        string TaskbarMode() { return area != null && !Taskbar().IsEmpty ? "separate" : "none"; }

        public string RotationStatus { get { lock (gate) return rotation.Status; } }

        public void CheckAvailable()
        {
            // The service answers with its own text.
            if (Locked) throw new InvalidOperationException();
        }

        public object FocusState()
        {
            var element = UIA.AutomationElement.FocusedElement;
            var type = element.Current.ControlType;
            object value;
            // An edit or document takes text unless its value pattern says it is read-only.
            bool editable = (type == UIA.ControlType.Edit || type == UIA.ControlType.Document) &&
                !(element.TryGetCurrentPattern(UIA.ValuePattern.Pattern, out value) && ((UIA.ValuePattern)value).Current.IsReadOnly);
            return new Dictionary<string, object> { { "editable", editable } };
        }

        public void Input(Dictionary<string, object> message)
        {
            lock (gate)
            {
                string type = Host.Text(message, "type");
                if (type == "release") { held.Release(); return; }
                if (type != "move" && type != "mouse-state" && type != "scroll" && type != "key-state" && type != "key") throw new ArgumentException();
                if (Host.Text(message, "view") != view) throw new StaleViewException();
                if (type == "key-state") held.Key(message);
                else if (type == "key")
                {
                    // The Windows key alone, or Alt held over one Tab.
                    string key = Host.Text(message, "key");
                    ushort[] keys = key == "win" ? new ushort[] { 0x5B } : key == "alt-tab" ? new ushort[] { 0x12, 0x09 } : null;
                    if (keys == null) throw new ArgumentException();
                    foreach (var code in keys) Key(code, false);
                    foreach (var code in keys.Reverse()) Key(code, true);
                }
                else
                {
                    if (type == "mouse-state") PcHeldInput.ValidateMouse(message);
                    string axis = type == "scroll" ? Host.Text(message, "axis") : null;
                    double delta = type == "scroll" ? Number(message, "delta", -6, 6) : 0;
                    if (type == "scroll" && axis != "x" && axis != "y") throw new ArgumentException();
                    var bounds = View();
                    SetCursorPos(bounds.Left + Math.Min(bounds.Width - 1, (int)(Number(message, "x", 0, 1) * bounds.Width)),
                        bounds.Top + Math.Min(bounds.Height - 1, (int)(Number(message, "y", 0, 1) * bounds.Height)));
                    if (type == "mouse-state") held.Mouse(message);
                    // MOUSEEVENTF_WHEEL / MOUSEEVENTF_HWHEEL, 120 per notch.
                    if (type == "scroll") Mouse(axis == "y" ? 0x0800U : 0x1000U, (int)delta * 120);
                }
            }
        }

        public void ConfigureView(Dictionary<string, object> message)
        {
            lock (gate)
            {
                bool portrait = Host.Text(message, "mode") == "portrait";
                double aspect = portrait ? Number(message, "aspect", 0.1, 10) : 0;
                object rotate;
                PutBack();
                // Rotation when asked and the display takes it; else the foreground window placed
                // for the phone's aspect.
                if (!portrait || !message.TryGetValue("rotate", out rotate) || !true.Equals(rotate) || !rotation.Enter())
                {
                    rotation.Restore();
                    if (portrait) Place(aspect);
                }
                view = Guid.NewGuid().ToString("N");
            }
        }

        public void EndSession() { Release(); }

        public void Release()
        {
            lock (gate)
            {
                held.Release();
                if (area == null && moved == IntPtr.Zero && !rotation.Active) return;
                PutBack();
                rotation.Restore();
                view = Guid.NewGuid().ToString("N");
            }
        }

        public object Applications()
        {
            lock (gate) return applications.Snapshot();
        }

        public void ActivateApplication(string id)
        {
            lock (gate) if (!applications.Activate(id)) throw new ApplicationUnavailableException();
        }

        public void EndApplicationSession()
        {
            lock (gate) applications.Clear();
        }

        Rectangle View() { return area ?? Screen.PrimaryScreen.Bounds; }

        void Place(double aspect)
        {
            IntPtr window = GetForegroundWindow();
            RECT rect;
            if (window == IntPtr.Zero || !GetWindowRect(window, out rect)) return;
            var work = Screen.PrimaryScreen.WorkingArea;
            var target = PortraitLayout.Window(work, aspect, MinimumWidth);
            moved = window;
            before = rect;
            MoveWindow(window, target.X, target.Y, target.Width, target.Height, true);
            // The window may keep another size; the view follows where it really is.
            if (GetWindowRect(window, out rect))
                area = PortraitLayout.ContentArea(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), work, Taskbar());
        }

        void PutBack()
        {
            if (moved != IntPtr.Zero) MoveWindow(moved, before.Left, before.Top, before.Right - before.Left, before.Bottom - before.Top, true);
            moved = IntPtr.Zero;
            area = null;
        }

        // The band of the primary screen outside its working area, on whichever side it is widest.
        static Rectangle Taskbar()
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds, work = Screen.PrimaryScreen.WorkingArea;
            return new[] {
                Rectangle.FromLTRB(screen.Left, work.Bottom, screen.Right, screen.Bottom), Rectangle.FromLTRB(screen.Left, screen.Top, screen.Right, work.Top),
                Rectangle.FromLTRB(screen.Left, screen.Top, work.Left, screen.Bottom), Rectangle.FromLTRB(work.Right, screen.Top, screen.Right, screen.Bottom)
            }.Where(r => r.Width > 0 && r.Height > 0).OrderByDescending(r => r.Width * r.Height).FirstOrDefault();
        }

        // Scaled down to width when it is narrower than the area (0: full size).
        static byte[] Capture(Rectangle bounds, int width, int quality)
        {
            int w = width > 0 && width < bounds.Width ? width : bounds.Width, h = Math.Max(1, (int)Math.Round((double)bounds.Height * w / bounds.Width));
            using (var shot = new Bitmap(bounds.Width, bounds.Height))
            {
                using (var graphics = Graphics.FromImage(shot)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                using (var scaled = w == bounds.Width ? shot : new Bitmap(shot, w, h))
                using (var parameters = new EncoderParameters(1))
                using (var stream = new MemoryStream())
                {
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                    scaled.Save(stream, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid), parameters);
                    return stream.ToArray();
                }
            }
        }

        static double Number(Dictionary<string, object> message, string key, double least, double most)
        {
            object value;
            double number;
            if (!message.TryGetValue(key, out value) || !double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float,
                CultureInfo.InvariantCulture, out number) || !(number >= least && number <= most)) throw new ArgumentException();
            return number;
        }

        static void Key(ushort code, bool up)
        {
            // KEYEVENTF_KEYUP.
            Send(new INPUT { Type = 1, Data = new INPUTDATA { Key = new KEYBDINPUT { Vk = code, Flags = up ? 2U : 0 } } });
        }

        static void Mouse(uint flags, int data)
        {
            Send(new INPUT { Type = 0, Data = new INPUTDATA { Mouse = new MOUSEINPUT { Flags = flags, Data = data } } });
        }

        static void Send(INPUT input)
        {
            SendInput(1, new[] { input }, Marshal.SizeOf(typeof(INPUT)));
        }
    }
}
