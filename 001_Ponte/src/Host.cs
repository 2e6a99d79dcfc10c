using System;
using System.Collections.Generic;

namespace Ponte
{
    public sealed class Host : IDisposable
    {
        public Host(IDesktop desktop, Store store, AlertQueue alerts, ReusableInvite invite, Func<IHostAudio> audio) { }
        public Action<string> Status;
        public bool Active { get { throw new NotImplementedException(); } }
        public string Code { get { throw new NotImplementedException(); } }
        public DateTime PairingExpires { get { throw new NotImplementedException(); } }
        public bool InvitationEnabled { get { throw new NotImplementedException(); } }
        public string InvitationCode { get { throw new NotImplementedException(); } }
        public int DeviceCount { get { throw new NotImplementedException(); } }
        public void Start(int port) { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public void NewCode() { throw new NotImplementedException(); }
        public void RenewInvitation() { throw new NotImplementedException(); }
        public void DisableInvitation() { throw new NotImplementedException(); }
        public void Revoke() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        /// <summary>
        /// A string field of a message, or null when it is absent or not a string.
        /// </summary>
        public static string Text(Dictionary<string, object> message, string key) { object value; return message != null && message.TryGetValue(key, out value) ? value as string : null; }
    }
}
