using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Ponte
{
    public sealed class PcPairing
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Token { get; set; }
        public bool Favorite { get; set; }
        public DateTime LastConnectedUtc { get; set; }
    }

    /// <summary>
    /// The PCs this account paired with, one per address, kept DPAPI-protected for the current user.
    /// A change is saved before it shows in Recent, so a failed save leaves the list as it was.
    /// </summary>
    public sealed class PcPairingStore
    {
        readonly string path;
        List<PcPairing> pcs = new List<PcPairing>();

        /// <summary>
        /// A missing file is an empty list; an unreadable one throws and is left untouched.
        /// </summary>
        public PcPairingStore(string path)
        {
            this.path = path;
            if (File.Exists(path))
                pcs = new JavaScriptSerializer().Deserialize<List<PcPairing>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))) ?? pcs;
        }

        /// <summary>
        /// Favorites first, then the latest access; PCs never connected keep the newest pairing first.
        /// </summary>
        public IEnumerable<PcPairing> Recent { get { return pcs.OrderByDescending(p => p.Favorite).ThenByDescending(p => p.LastConnectedUtc).ToArray(); } }

        /// <summary>
        /// Adds a pairing, replacing an earlier one with the same address.
        /// </summary>
        public void Put(PcPairing pc) { Save(new[] { pc }.Concat(pcs.Where(p => p.Address != pc.Address)).ToList()); }

        /// <summary>
        /// A blank name keeps the current one; a null date keeps the last access.
        /// </summary>
        public void Update(PcPairing pc, string name, bool favorite, DateTime? connected)
        {
            name = Name(name);
            Save(pcs.Select(p => p.Address != pc.Address ? p : new PcPairing { Name = name.Length > 0 ? name : p.Name, Address = p.Address, Token = p.Token, Favorite = favorite, LastConnectedUtc = connected ?? p.LastConnectedUtc }).ToList());
        }

        public void MarkConnected(PcPairing pc)
        {
            var saved = pcs.FirstOrDefault(p => p.Address == pc.Address);
            if (saved != null) Update(saved, saved.Name, saved.Favorite, DateTime.UtcNow);
        }

        public void Forget(PcPairing pc) { Save(pcs.Where(p => p.Address != pc.Address).ToList()); }

        /// <summary>
        /// A PC name as QrData allows it: control characters removed, trimmed, at most 50 characters.
        /// </summary>
        internal static string Name(string value)
        {
            value = Regex.Replace(value ?? "", @"\p{C}", "").Trim();
            return value.Length > 50 ? value.Substring(0, 50).Trim() : value;
        }

        void Save(List<PcPairing> next)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(next)), null, DataProtectionScope.CurrentUser));
            if (File.Exists(path)) File.Replace(temp, path, null, true); else File.Move(temp, path);
            pcs = next;
        }
    }
}
