/*
 * Keeps a 48-byte invite secret in a file, optionally protected with DPAPI for the current user,
 * where an empty file means the invite is disabled. The first 16 bytes form the hex Code that
 * Matches checks. The last 32 bytes are the HMAC key that Sign uses to make and check "I." tokens.
 * Renew replaces both halves, so every earlier code and token stops matching.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ponte {
public sealed class ReusableInvite {
    private readonly string path;
    private readonly bool protect;
    /// <summary>
    /// Null while disabled; otherwise exactly 48 bytes. The constructor and Persist keep it that
    /// way.
    /// </summary>
    private byte[] secret;
    public ReusableInvite(string path, bool protect) { this.path = path; this.protect = protect;
        if (!File.Exists(path)) return;
        byte[] bytes = File.ReadAllBytes(path); if (protect) bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
        // Only lengths 0 and 48 are accepted. Any other length throws InvalidDataException.
        if (bytes.Length != 0 && bytes.Length != 48) throw new InvalidDataException("Não foi possível ler o convite salvo.");
        secret = bytes.Length == 0 ? null : bytes; }
    public bool Enabled { get { return secret != null; } }
    /// <summary>
    /// BitConverter gives uppercase hex pairs with dashes; removing the dashes leaves 32
    /// characters, so a lowercase code never matches.
    /// </summary>
    public string Code { get { return secret == null ? null : BitConverter.ToString(secret, 0, 16).Replace("-", ""); } }
    /// <summary>
    /// Writes to a ".tmp" file first, then replaces or moves it over the target. The old file stays
    /// whole until the new bytes are fully written.
    /// </summary>
    private void Persist(byte[] next) { byte[] bytes = next ?? new byte[0]; if (protect) bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); string temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes); if (File.Exists(path)) File.Replace(temp, path, null, true); else File.Move(temp, path);
        if (secret != null) Array.Clear(secret, 0, secret.Length); secret = next; }
    public void Renew() { byte[] next = new byte[48]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(next); Persist(next); }
    public void Disable() { if (Enabled) Persist(null); }
    /// <summary>
    /// ORs the XOR of every character pair before deciding, so the loop runs the whole length
    /// whatever the first difference is.
    /// </summary>
    public bool Matches(string code) { string current = Code; if (current == null || code == null || code.Length != current.Length) return false;
        int difference = 0; for (int i = 0; i < current.Length; i++) difference |= current[i] ^ code[i]; return difference == 0; }
    /// <summary>
    /// The HMAC covers a fixed purpose string, including its trailing NUL, followed by the 16-byte
    /// nonce. The key copy is zeroed in finally.
    /// </summary>
    private byte[] Sign(byte[] nonce) { byte[] key = new byte[32]; Buffer.BlockCopy(secret, 16, key, 0, 32);
        byte[] purpose = Encoding.ASCII.GetBytes("Ponte reusable invite v1\0"); byte[] message = new byte[purpose.Length + 16];
        Buffer.BlockCopy(purpose, 0, message, 0, purpose.Length); Buffer.BlockCopy(nonce, 0, message, purpose.Length, 16);
        try { using (HMACSHA256 mac = new HMACSHA256(key)) return mac.ComputeHash(message); } finally { Array.Clear(key, 0, key.Length); } }
    private static string Encode(byte[] bytes) { return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_'); }
    public string IssueToken() { if (!Enabled) throw new InvalidOperationException("Convite desativado."); byte[] raw = new byte[48];
        // Random bytes 0–15 act as the nonce; bytes 16–47 are overwritten with its 32-byte HMAC,
        // giving 48 bytes in total.
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(raw); Buffer.BlockCopy(Sign(raw), 0, raw, 16, 32); return "I." + Encode(raw); }
    public bool AcceptsToken(string token) {
        // 48 bytes encode to 64 base64 characters with no padding, and the "I." prefix makes 66.
        if (!Enabled || token == null || token.Length != 66 || !token.StartsWith("I.", StringComparison.Ordinal)) return false;
        byte[] raw; try { raw = Convert.FromBase64String(token.Substring(2).Replace('-', '+').Replace('_', '/')); } catch (FormatException) { return false; }
        // Re-encoding must give back the same token. This rejects any other spelling of the same
        // bytes.
        if (raw.Length != 48 || "I." + Encode(raw) != token) return false; byte[] expect = Sign(raw); int difference = 0;
        for (int i = 0; i < 32; i++) difference |= expect[i] ^ raw[16 + i]; return difference == 0; }
}
}
