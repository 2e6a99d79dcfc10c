using System;
using System.Collections.Generic;

namespace Ponte
{
    public sealed class WindowsDesktop : IDesktop, IAdaptiveDesktop, IRemoteDesktop, ITaskbarDesktop, IDisplayRotationDesktop, IDesktopAvailability, IRemoteApplications
    {
        public bool Locked { get; set; }
        public byte[] Frame() { throw new NotImplementedException(); }
        public byte[] Frame(int width, int quality) { throw new NotImplementedException(); }
        public void Input(Dictionary<string, object> message) { throw new NotImplementedException(); }
        public void Release() { throw new NotImplementedException(); }
        public void ConfigureView(Dictionary<string, object> message) { throw new NotImplementedException(); }
        public object FocusState() { throw new NotImplementedException(); }
        public RemoteFrame ViewFrame(int width, int quality) { throw new NotImplementedException(); }
        public void EndSession() { throw new NotImplementedException(); }
        public RemoteFrame TaskbarFrame() { throw new NotImplementedException(); }
        public string RotationStatus { get { throw new NotImplementedException(); } }
        public void CheckAvailable() { throw new NotImplementedException(); }
        public object Applications() { throw new NotImplementedException(); }
        public void ActivateApplication(string id) { throw new NotImplementedException(); }
        public void EndApplicationSession() { throw new NotImplementedException(); }
    }
}
