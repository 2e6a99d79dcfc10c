/*
 * Implements the display driver for the primary screen on Win32 calls and adds a crash-recovery
 * helper. Test and Apply both copy a requested mode onto the device's current native settings and
 * submit it; they differ only in the flag they pass. Guard relaunches this executable with the
 * owner's process id and the original mode as Base64-encoded JSON. RecoverIfRequested is the
 * helper's entry point: it waits for the owner to exit and then reapplies the mode. Disposing the
 * guard kills the helper, so the mode is reapplied only when the owner ends without a successful
 * Restore.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Ponte {

public sealed class NativeDisplayDriver : IDisplayDriver
{
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettingsEx(string device, int mode, ref DEVMODE data, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE mode, IntPtr window, uint flags, IntPtr parameter);
        public int LastResult { get; private set; }
        public static int NativeModeSize { get { return Marshal.SizeOf(typeof(DEVMODE)); } }
        /// <summary>
        /// Size must be set before the call so the native side knows the structure's length. Mode
        /// -1 asks for the settings currently in use.
        /// </summary>
        private static DEVMODE Current(string device) { DEVMODE m = new DEVMODE { Size = (ushort)Marshal.SizeOf(typeof(DEVMODE)) }; if (!EnumDisplaySettingsEx(device, -1, ref m, 0)) throw new InvalidOperationException(); return m; }
        public DisplayMode Read() { var device = Screen.PrimaryScreen.DeviceName; var m = Current(device); return new DisplayMode { Device = device, Width = m.Width, Height = m.Height, Orientation = m.Orientation, Frequency = m.Frequency, Bits = m.Bits }; }
        private bool Change(DisplayMode value, uint flags)
        {
            // Starting from the current settings keeps every field that is not overwritten below
            // at its present value.
            var m = Current(value.Device);
            m.Width = value.Width; m.Height = value.Height; m.Orientation = value.Orientation; m.Bits = value.Bits; m.Frequency = value.Frequency;
            // Marks only the five fields assigned above as the ones to change.
            m.Fields = 0x80 | 0x40000 | 0x80000 | 0x100000 | 0x400000;
            LastResult = ChangeDisplaySettingsEx(value.Device, ref m, IntPtr.Zero, flags, IntPtr.Zero);
            // A zero result means success. The raw code stays in LastResult.
            return LastResult == 0;
        }
        public bool Test(DisplayMode value) { return Change(value, 0x00000002); }
        public bool Apply(DisplayMode value) { return Change(value, 0); }
        private sealed class RecoveryGuard : IDisposable
        {
            private Process process;
            public RecoveryGuard(Process process) { this.process = process; }
            public void Dispose()
            {
                if (process == null) return;
                try { if (!process.HasExited) process.Kill(); }
                catch { }
                process.Dispose(); process = null;
            }
        }
        public IDisposable Guard(DisplayMode original)
        {
            using (var current = Process.GetCurrentProcess())
            {
                // The start time lets the helper tell the owner apart from a later process that
                // reuses the same id.
                original.OwnerStarted = current.StartTime.ToUniversalTime().Ticks;
                var text = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(original)));
                var helper = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--restore-display " + current.Id + " " + text) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }); if (helper == null || helper.HasExited) throw new InvalidOperationException();
                return new RecoveryGuard(helper);
            }
        }
        public static bool RecoverIfRequested(string[] args)
        {
            // Returns true for any call with the restore switch and two arguments, even when
            // decoding or validation fails. False only means this run is not a helper.
            if (args.Length != 3 || args[0] != "--restore-display") return false;
            try
            {
                var mode = new JavaScriptSerializer().Deserialize<DisplayMode>(Encoding.UTF8.GetString(Convert.FromBase64String(args[2])));
                int id; if (!int.TryParse(args[1], out id) || mode.Width < 320 || mode.Height < 320 || mode.Width > 16384 || mode.Height > 16384 || mode.Orientation > 3) return true;
                // The helper waits only while the id still belongs to the same process. If the id
                // now names another process, the mode is applied at once. A missing process raises
                // ArgumentException, which also skips the wait.
                try { using (var process = Process.GetProcessById(id)) { if (process.StartTime.ToUniversalTime().Ticks == mode.OwnerStarted) process.WaitForExit(); } }
                catch (ArgumentException) { }
                var driver = new NativeDisplayDriver();
                // Makes up to three attempts one second apart and stops at the first success.
                for (int i = 0; i < 3; ++i)
                {
                    try { if (driver.Apply(mode)) break; }
                    catch { }
                    Thread.Sleep(1000);
                }
            }
            catch { }
            return true;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
            public ushort Spec, Driver, Size, Extra; public uint Fields; public int X, Y; public uint Orientation, Fixed;
            public short Color, Duplex, YResolution, TT, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Form; public ushort LogPixels;
            public uint Bits, Width, Height, Flags, Frequency, IcmMethod, IcmIntent, Media, Dither, Reserved1, Reserved2, PanningWidth, PanningHeight;
        }
}
}
