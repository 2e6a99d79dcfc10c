/*
 * Lists the user's visible top-level application windows through Win32 enumeration, reports which
 * one is in the foreground, and brings a chosen one to the front. Open filters out hidden, owned,
 * tool, cloaked, untitled and shell windows, as well as this process's own windows. It builds
 * AppWindow records with a label, a pinning rank and a per-process icon cache. Foreground and Open
 * build keys with the same Key format, so a foreground key can be matched against listed windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace Ponte
{
sealed class NativeApplicationWindows:IApplicationWindows
{
    delegate bool Enumerate(IntPtr window,IntPtr parameter);
    [DllImport("user32.dll",EntryPoint="EnumWindows")]static extern bool EnumWindows(Enumerate callback,IntPtr parameter);
    [DllImport("user32.dll",EntryPoint="GetForegroundWindow")]static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll",EntryPoint="GetAncestor")]static extern IntPtr GetAncestor(IntPtr window,uint flags);
    [DllImport("user32.dll",EntryPoint="IsWindowVisible")]static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll",EntryPoint="IsWindow")]static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll",EntryPoint="GetWindow")]static extern IntPtr GetWindow(IntPtr window,uint command);
    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]static extern IntPtr GetWindowLongPtr(IntPtr window,int index);
    [DllImport("user32.dll",EntryPoint="GetWindowThreadProcessId")]static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
    [DllImport("user32.dll",EntryPoint="SetForegroundWindow")]static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll",EntryPoint="IsIconic")]static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll",EntryPoint="ShowWindowAsync")]static extern bool ShowWindowAsync(IntPtr window,int command);
    [DllImport("dwmapi.dll",EntryPoint="DwmGetWindowAttribute")]static extern int DwmGetWindowAttribute(IntPtr window,int attribute,out int value,int size);
    [DllImport("user32.dll",EntryPoint="GetClassNameW",CharSet=CharSet.Unicode)]static extern int GetClassName(IntPtr window,StringBuilder name,int size);
    [DllImport("user32.dll",EntryPoint="GetWindowTextLengthW")]static extern int GetWindowTextLength(IntPtr window);

    /// <summary>
    /// Maps a process name to a base64 PNG icon, or to an empty string when extraction failed, so
    /// each executable is read once until the cache is cleared.
    /// </summary>
    readonly Dictionary<string,string> icons=new Dictionary<string,string>();

    // Process identity alone is not a session. PID reuse and multiple top-level windows require the
    // window handle in the key, while process start time rejects a recycled process after restart.
    static string Key(IntPtr w,uint pid,long began){return w.ToInt64()+":"+pid+":"+began;}

    public string Foreground()
    {
        // Uses the root owner so that the key names the same top-level window that Open lists. If
        // the process has exited or cannot be opened, the catch returns null.
        IntPtr root=GetAncestor(GetForegroundWindow(),3);uint pid;GetWindowThreadProcessId(root,out pid);
        try{using(var p=System.Diagnostics.Process.GetProcessById((int)pid))return Key(root,pid,p.StartTime.ToUniversalTime().Ticks);}
        catch{return null;}
    }

    public IEnumerable<AppWindow> Open()
    {
        // Keys contain HWND+PID+process start time; a closed window simply stops being returned.
        var windows=new List<AppWindow>();
        // Returning false ends enumeration and returning true continues it. A window that throws
        // is skipped by the outer catch without ending the walk.
        EnumWindows(delegate(IntPtr w,IntPtr ignored){
            try
            {
                // Caps the list at 64 windows: reaching the cap stops enumeration.
                if(windows.Count>=64)return false;
                // Skips invisible windows, windows that have an owner, and windows whose extended
                // style marks them as tool windows.
                if(!IsWindowVisible(w)||GetWindow(w,4)!=IntPtr.Zero||(GetWindowLongPtr(w,-20).ToInt64()&128)!=0)return true;
                // Cloaked windows still report as visible, so they are filtered here. A failed
                // query leaves the window in the list.
                int cloaked;if(DwmGetWindowAttribute(w,14,out cloaked,4)==0&&cloaked!=0)return true;
                var classBuilder=new StringBuilder(128);GetClassName(w,classBuilder,128);
                if(GetWindowTextLength(w)==0||classBuilder.ToString()=="Shell_TrayWnd"||classBuilder.ToString()=="Shell_SecondaryTrayWnd"||classBuilder.ToString()=="Progman"||classBuilder.ToString()=="WorkerW")return true;
                // Leaves out this application's own windows.
                uint pid;GetWindowThreadProcessId(w,out pid);if((int)pid==System.Diagnostics.Process.GetCurrentProcess().Id)return true;
                using(System.Diagnostics.Process p=System.Diagnostics.Process.GetProcessById((int)pid))
                {
                    string proc=p.ProcessName;
                    if(proc=="ApplicationFrameHost"||proc=="ShellExperienceHost"||proc=="StartMenuExperienceHost"||proc=="SearchHost"||proc=="TextInputHost")return true;
                    string label=proc=="explorer"?"Explorador":proc=="msedge"?"Microsoft Edge":proc=="chrome"?"Google Chrome":proc=="Code"?"Visual Studio Code":proc;
                    // Rank 2 for Codex, 1 for ChatGPT and 0 otherwise, compared
                    // case-insensitively.
                    int pinned=proc.Equals("Codex",StringComparison.OrdinalIgnoreCase)?2:proc.Equals("ChatGPT",StringComparison.OrdinalIgnoreCase)?1:0;
                    string icon;
                    if(!icons.TryGetValue(proc,out icon))
                    {
                        // Cache only the prepared 32-pixel PNG and fail closed to no icon.
                        icon="";
                        try{
                            // Reading MainModule can throw for some processes. The icon then stays
                            // empty, and that empty value is still cached, so it is not retried.
                            using(var source=System.Drawing.Icon.ExtractAssociatedIcon(p.MainModule.FileName))
                            using(var raw=source.ToBitmap())
                            using(var scaled=new Bitmap(raw,new Size(32,32)))
                            using(var png=new System.IO.MemoryStream()){
                                scaled.Save(png,System.Drawing.Imaging.ImageFormat.Png);
                                icon=System.Convert.ToBase64String(png.ToArray());
                            }
                        }catch{}
                        // Clearing the whole cache at 32 entries bounds its size, at the cost of
                        // re-extracting icons afterwards.
                        if(icons.Count>=32)icons.Clear();icons[proc]=icon;
                    }
                    windows.Add(new AppWindow{Key=Key(w,pid,p.StartTime.ToUniversalTime().Ticks),Name=label.Length>50?label.Substring(0,50):label,Icon=icon,PinnedRank=pinned,Handle=w.ToInt64(),Process=pid});
                }
            }
            catch{}
            return true;
        },IntPtr.Zero);
        return windows;
    }

    public bool Activate(AppWindow item)
    {
        IntPtr w=new IntPtr(item.Handle);uint pid;GetWindowThreadProcessId(w,out pid);
        // A process id that differs from the recorded one means the handle now belongs to another
        // window.
        if(!IsWindow(w)||pid!=item.Process||!IsWindowVisible(w))return false;
        if(IsIconic(w))ShowWindowAsync(w,9);
        // SetForegroundWindow can be refused by the system. Activation still counts as successful
        // if the window already holds the foreground.
        return SetForegroundWindow(w)||GetAncestor(GetForegroundWindow(),3)==w;
    }
}

}
