/*
 * Translates Portuguese source strings into English or Spanish using an embedded JSON catalog.
 * Each key maps to an array holding English first and Spanish second. Init loads the catalog and
 * picks the language from a saved file or the UI culture. Select saves a new choice, applying it
 * now or leaving it in Pending until ApplyPending. Text and GuideUrl read the current Language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Globalization;

namespace Ponte {
    public static class UiText {
        private static Dictionary<string, string[]> catalog;
        public static string Language = "pt";
        public static string Pending;
        private static string path;
        /// <summary>
        /// Keeps only the prefix. "en-US" gives "en", while null, "" or "fr" fall back to "pt".
        /// </summary>
        public static string Normalize(string value) { value = (value ?? "").ToLowerInvariant(); return value.StartsWith("en") ? "en" : value.StartsWith("es") ? "es" : "pt"; }
        public static void Init(string folder = null, bool preview = false) {
            // The catalog loads once per process. Later Init calls only set the save path and
            // re-read the language.
            if (catalog == null) using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ponte.i18n.json"))
                if (stream != null) using (StreamReader reader = new StreamReader(stream)) catalog = new JavaScriptSerializer { MaxJsonLength = 2000000 }.Deserialize<Dictionary<string, string[]>>(reader.ReadToEnd());
                else catalog = new Dictionary<string, string[]>();
            path = Path.Combine(folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ponte"), "ui-language.txt");
            // Preview always forces "pt". Otherwise a saved file takes precedence over the current
            // UI culture.
            Language = preview ? "pt" : Normalize(File.Exists(path) ? File.ReadAllText(path).Trim() : CultureInfo.CurrentUICulture.Name);
        }
        public static void Select(string language, bool defer = false) {
            // The choice is written to disk even when deferred. The next Init then loads it no
            // matter whether ApplyPending ran.
            string next = Normalize(language); if (path != null) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, next); }
            if (defer) Pending = next; else { Language = next; Pending = null; }
        }
        public static void ApplyPending() { if (Pending != null) { Language = Pending; Pending = null; } }
        /// <summary>
        /// Portuguese, a null source or a missing key all return the source unchanged. For example,
        /// Language "es" reads values[1].
        /// </summary>
        public static string Text(string source) { if (source == null || Language == "pt" || catalog == null) return source; string[] values; return catalog.TryGetValue(source, out values) ? values[Language == "es" ? 1 : 0] : source; }
        /// <summary>
        /// Adds "&amp;" when the URL already has a query. For example, "x?a=1" becomes
        /// "x?a=1&amp;lang=en".
        /// </summary>
        public static string GuideUrl(string url) { return url + (url.Contains("?") ? "&" : "?") + "lang=" + Language; }
    }
}
