/*
 * Persists the device list as UTF-8 JSON, optionally encrypted with DPAPI for the current Windows
 * user. Loading happens in the constructor, and a missing file leaves the list empty. Save writes
 * the data to a temporary file and then swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Ponte
{
    public sealed class ApplicationUnavailableException : Exception
    {
    }

    public sealed class Device
    {
        public string Name { get; set; }
        public string Hash { get; set; }
        public string Created { get; set; }
    }

    public sealed class Store
    {
        private readonly string path;
        private readonly bool protect;
        public List<Device> Devices = new List<Device>();

        public Store(string path, bool protect)
        {
            this.path = path;
            this.protect = protect;
            if (File.Exists(path))
            {
                var raw = File.ReadAllBytes(path);
                if (protect) raw = ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser);
                // A JSON null deserializes to null, so the code falls back to an empty list.
                Devices = new JavaScriptSerializer().Deserialize<List<Device>>(Encoding.UTF8.GetString(raw)) ?? new List<Device>();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Devices));
            if (protect) raw = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, raw);
            // File.Replace needs an existing destination and is given no backup path; Move covers
            // the first save.
            if (File.Exists(path)) File.Replace(temp, path, null, true); else File.Move(temp, path);
        }
    }
}
