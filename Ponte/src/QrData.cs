using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ponte
{
    public sealed class QrData
    {
        public string Address;
        public string Name;
        public string Code;

        /// <summary>
        /// Name must be at most 50 characters with no control or format characters; code is either
        /// empty or 16 or 32 uppercase hex digits.
        /// </summary>
        public static QrData Create(string address, string name, string code) { var d = new QrData { Address = PcApi.Address(address), Name = name ?? "", Code = code ?? "" }; if (d.Name.Length > 50 || Regex.IsMatch(d.Name, @"[\p{C}]")) throw new ArgumentException("Nome do PC inválido."); if (d.Code.Length > 0 && !Regex.IsMatch(d.Code, @"\A(?:[A-F0-9]{16}|[A-F0-9]{32})\z")) throw new ArgumentException("Código do QR inválido."); return d; }
        /// <summary>
        /// Code is appended unescaped because Create only allows hex digits in it.
        /// </summary>
        public string Encode() { return "ponte://connect?v=1&address=" + Uri.EscapeDataString(Address) + "&name=" + Uri.EscapeDataString(Name) + "&code=" + Code; }
        public string ShareText() { return UiText.Text("Conectar ao PC ") + Name + UiText.Text(" pelo Ponte. Use Adicionar PC ou Conectar meu PC e escolha Colar dados ou Ler QR Code.\n") + Encode(); }
        public static QrData Parse(string text)
        {
            if (text == null || text.Length > 4096) throw new ArgumentException("Dados do QR inválidos ou muito grandes.");
            string payload = null;
            // Finds the link on any line, ignoring case, and rejects text containing two links.
            foreach (var line in text.Replace("\r", "").Split('\n')) if (line.Trim().StartsWith("ponte://", StringComparison.OrdinalIgnoreCase)) { if (payload != null) throw new ArgumentException("Use apenas um QR por vez."); payload = line.Trim(); }
            if (payload == null)
            {
                // A bare https address yields data with an empty name and code.
                if (text.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return Create(text.Trim(), "", "");
                throw new ArgumentException("Este QR não contém uma conexão do Ponte.");
            }
            if (!payload.StartsWith("ponte://connect?", StringComparison.Ordinal) || payload.IndexOf('#') >= 0) throw new ArgumentException("Formato de QR do Ponte inválido.");
            var fields = new Dictionary<string, string>();
            foreach (var part in payload.Substring(16).Split('&'))
            {
                int i = part.IndexOf('=');
                if (i < 1) throw new ArgumentException("Dados incompletos no QR.");
                string key = part.Substring(0, i), value = part.Substring(i + 1);
                // Rejects duplicate or unknown keys, and any % not followed by two hex digits,
                // before unescaping.
                if (fields.ContainsKey(key) || (key != "v" && key != "address" && key != "name" && key != "code") || Regex.IsMatch(value, @"%(?![a-fA-F0-9]{2})")) throw new ArgumentException("Campos inválidos no QR.");
                fields.Add(key, Uri.UnescapeDataString(value));
            }
            // Exactly four distinct known keys means all are present;
            // "v=1&address=…&name=PC%20Sala&code=" yields the name "PC Sala" and an empty code.
            if (fields.Count != 4 || fields["v"] != "1") throw new ArgumentException("Versão de QR não suportada.");
            return Create(fields["address"], fields["name"], fields["code"]);
        }
    }
}
