/*
 * Keeps a bounded, encrypted-on-disk list of alerts, fills it from Windows toast notifications,
 * and serves it by cursor. NotificationMonitor polls the system notification listener every two
 * seconds once Enable has confirmed permission. The first poll after enabling only records the
 * toasts already present, and later polls pass new toasts from matching apps to AlertQueue.Add.
 * Each Add trims the list and rewrites the file through a temporary copy, and Since returns the
 * entries above a caller's cursor. A generation counter lets Pause and Dispose cancel an Enable or
 * Poll that is still awaiting.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Ponte
{
    public sealed class RemoteApplication
    {
        public string id, name, icon;
    }

    public sealed class Alert
    {
        /// <summary>
        /// Assigned by AlertQueue.Add and compared, as milliseconds, against caller cursors in
        /// Since and the one-day cutoff in Trim.
        /// </summary>
        public long id { get; set; }
        public string app { get; set; }
        public string title { get; set; }
        public string body { get; set; }
        public string time { get; set; }
    }

    public sealed class AlertQueue
    {
        /// <summary>
        /// Guards items and sequence, which are shared by Add and Since.
        /// </summary>
        readonly object gate = new object();
        readonly string path;
        List<Alert> items = new List<Alert>();
        /// <summary>
        /// Highest id issued or loaded; Since reports it as the cursor even after the matching
        /// entries are trimmed.
        /// </summary>
        long sequence;

        public AlertQueue(string path)
        {
            this.path = path;
            // A null path keeps the queue in memory only, and Save then writes nothing.
            if (path != null && File.Exists(path))
            {
                byte[] encrypted = File.ReadAllBytes(path);
                // Uses CurrentUser scope, so only the same Windows account can decrypt the file;
                // if decryption fails, the constructor throws.
                byte[] clear = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                // If the JSON deserializes to null, the queue falls back to an empty list.
                items = new JavaScriptSerializer().Deserialize<List<Alert>>(Encoding.UTF8.GetString(clear)) ?? new List<Alert>();
                // Restores the counter from the loaded ids, so new ids continue above them: a
                // loaded maximum of 500 makes the next Add at least 501.
                foreach (Alert item in items) sequence = Math.Max(sequence, item.id);
            }
        }

        public void Add(string app, string title, string body)
        {
            lock (gate)
            {
                // Ids double as timestamps in milliseconds since year 1 (DateTime ticks /
                // 10000), but never go backwards: if the clock steps back or two alerts land in
                // the same millisecond, the previous id plus one wins, so cursors handed to the
                // phone stay strictly increasing.
                sequence = Math.Max(sequence + 1, DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
                // The time field is a round-trip UTC string kept apart from the id; the three text
                // fields are truncated to fixed limits.
                items.Add(new Alert { id = sequence, app = Limit(app, 100), title = Limit(title, 180), body = Limit(body, 1000), time = DateTime.UtcNow.ToString("o") });
                // Trimming happens before Save, so the file never holds more than 200 entries.
                Trim();
                Save();
            }
        }

        static string Limit(string text, int max)
        {
            text = text ?? "";
            // Lengths count UTF-16 code units, and a null input becomes an empty string.
            return text.Length <= max ? text : text.Substring(0, max);
        }

        void Trim()
        {
            // The cutoff is in the same units as the ids, so an entry is kept for about a day
            // after it was added.
            long cutoff = DateTime.UtcNow.AddDays(-1).Ticks / TimeSpan.TicksPerMillisecond;
            // Entries are appended in increasing id order, so after the age cut, index 0 is always
            // the oldest one to drop.
            items.RemoveAll(item => item.id < cutoff);
            while (items.Count > 200) items.RemoveAt(0);
        }

        void Save()
        {
            if (path == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] clear = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(items));
            byte[] encrypted = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
            // Writes to a temporary file, then File.Replace swaps it in; on the first save, when
            // no target exists yet, it is moved into place instead.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            if (File.Exists(path)) File.Replace(temp, path, null, true);
            else File.Move(temp, path);
        }

        public object Since(long after)
        {
            lock (gate)
            {
                // Trims before reading, so stale entries drop out even when no Add has run. For
                // example, with items 10 and 20 and after=0, both are returned with cursor 20, and
                // a following call with 20 returns none.
                Trim();
                return new { cursor = sequence, notifications = items.Where(item => item.id > after).ToArray() };
            }
        }
    }

    public sealed class AlertSettings
    {
        public string[] Apps { get; set; }
        public bool IncludeText { get; set; }
        public bool ResumeOnAccess { get; set; }

        public AlertSettings()
        {
            // JavaScriptSerializer runs this constructor and then overwrites the properties
            // present in the JSON, so these defaults fill in only for missing fields.
            Apps = new[] { "Codex", "ChatGPT", "Antigravity" };
            IncludeText = false;
        }

        public bool Matches(string app)
        {
            // Each entry is trimmed and must appear, ignoring case, inside the display name, and
            // blank entries are skipped. For example, " ab " matches "Lab Tool".
            return app != null && Apps != null && Apps.Any(name => !string.IsNullOrWhiteSpace(name) && app.IndexOf(name.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            // Writes plain JSON, including ResumeOnAccess, using the same temporary-file swap as
            // AlertQueue.Save.
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(this));
            if (File.Exists(path)) File.Replace(temp, path, null, true);
            else File.Move(temp, path);
        }
    }

    internal sealed class NotificationMonitor : IDisposable
    {
        readonly AlertQueue queue;
        readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Markers of the toasts present at the last poll; only markers not in this set are treated
        /// as new.
        /// </summary>
        readonly HashSet<string> seen = new HashSet<string>();
        readonly Func<bool, Task<bool>> checkPermission;
        readonly Action startPolling;
        readonly Action<AlertSettings> saveSettings;
        public AlertSettings Settings;
        public Action<string> Status;
        /// <summary>
        /// starting covers Enable's awaits. busy stops an async Poll from overlapping the next
        /// tick. baseline stays false until one full poll has absorbed the toasts already present.
        /// </summary>
        bool enabled, starting, busy, baseline, disposed;
        /// <summary>
        /// Enable, Pause and Dispose increment this value, and each awaiting method compares it
        /// with the value it captured earlier, dropping its results if it changed.
        /// </summary>
        int generation;
        string lastStatus = "Avisos pausados";

        public bool Enabled { get { return enabled; } }
        public bool Starting { get { return starting; } }

        public NotificationMonitor(AlertQueue queue, AlertSettings settings, Action<AlertSettings> saveSettings)
            : this(queue, settings, saveSettings, CheckPermission, null) { }

        internal NotificationMonitor(AlertQueue queue, AlertSettings settings, Action<AlertSettings> saveSettings, Func<bool, Task<bool>> checkPermission, Action startPolling)
        {
            this.queue = queue;
            Settings = settings;
            this.saveSettings = saveSettings;
            this.checkPermission = checkPermission;
            timer = new System.Windows.Forms.Timer { Interval = 2000 };
            timer.Tick += Poll;
            // The default start also polls at once, so the baseline pass does not wait for the
            // first two-second tick.
            this.startPolling = startPolling ?? delegate { timer.Start(); Poll(null, EventArgs.Empty); };
        }

        void Report(string text)
        {
            lastStatus = text;
            if (Status != null) Status(text);
        }

        /// <summary>
        /// Sets the flag in memory even when saving fails; any exception from the save delegate
        /// turns into a false return.
        /// </summary>
        bool Remember(bool wanted)
        {
            Settings.ResumeOnAccess = wanted;
            try
            {
                if (saveSettings != null) saveSettings(Settings);
                return true;
            }
            catch { return false; }
        }

        static async Task<bool> CheckPermission(bool requestAccess)
        {
            var listener = Windows.UI.Notifications.Management.UserNotificationListener.Current;
            // If access is already allowed, this returns true without prompting; otherwise it
            // prompts only when requestAccess is set.
            if (listener.GetAccessStatus() == Windows.UI.Notifications.Management.UserNotificationListenerAccessStatus.Allowed)
                return true;
            if (requestAccess)
                return await Await(listener.RequestAccessAsync()) == Windows.UI.Notifications.Management.UserNotificationListenerAccessStatus.Allowed;
            return false;
        }

        public async Task Enable(bool requestAccess = true)
        {
            // An automatic resume (requestAccess false) proceeds only if the user enabled alerts
            // earlier, and calls made while a start is under way are ignored.
            if (disposed || enabled || starting || (!requestAccess && !Settings.ResumeOnAccess)) return;
            int attempt = ++generation;
            starting = true;
            Report("Verificando permissão dos avisos…");
            try
            {
                bool permitted = await checkPermission(requestAccess);
                // If Pause, Dispose or another Enable ran during the await, this attempt is
                // abandoned.
                if (disposed || attempt != generation) return;
                if (!permitted)
                {
                    Report("Avisos sem permissão • clique em Ativar avisos");
                    return;
                }
                // Only an explicit enable saves the resume choice, because an automatic resume
                // already has it set.
                bool remembered = !requestAccess || Remember(true);
                enabled = true;
                baseline = false;
                // Clearing the seen set together with baseline makes the first poll record, rather
                // than send, the toasts already on screen.
                seen.Clear();
                Report(remembered ? "Avisos ativos • somente programas selecionados" : "Avisos ativos • não foi possível salvar a retomada");
                // If this throws, the catch stops the timer. The finally clears starting and
                // re-reports the last status, so listeners see the final message once Starting is
                // false.
                startPolling();
            }
            catch (Exception) { if (!disposed && attempt == generation) { enabled = false; timer.Stop(); Report("Não foi possível ativar os avisos. Abra o Ponte pelo menu Iniciar."); } }
            finally { if (!disposed && attempt == generation) { starting = false; Report(lastStatus); } }
        }

        public void Pause(bool forgetChoice = true)
        {
            if (disposed) return;
            generation++;
            enabled = false;
            starting = false;
            timer.Stop();
            // With forgetChoice false, ResumeOnAccess is kept, so a later Enable(false) can resume
            // once access returns.
            bool remembered = !forgetChoice || Remember(false);
            Report(!remembered ? "Avisos pausados • não foi possível salvar a pausa" : Settings.ResumeOnAccess ? "Avisos aguardam ativação do acesso" : "Avisos pausados");
        }

        async void Poll(object sender, EventArgs args)
        {
            if (!enabled || busy) return;
            busy = true;
            int attempt = generation;
            try
            {
                var listener = Windows.UI.Notifications.Management.UserNotificationListener.Current;
                if (listener.GetAccessStatus() != Windows.UI.Notifications.Management.UserNotificationListenerAccessStatus.Allowed)
                {
                    // Keeps the resume choice, and the following Report replaces the pause message
                    // with the revocation message.
                    Pause(false);
                    Report("Permissão de notificações revogada no Windows");
                    return;
                }
                var notifications = await Await(listener.GetNotificationsAsync(Windows.UI.Notifications.NotificationKinds.Toast));
                if (!enabled || attempt != generation) return;
                var current = new HashSet<string>();
                foreach (var notification in notifications)
                {
                    // Combines the id and the creation ticks: id 7 at ticks 100 gives "7:100", so
                    // a reused id with a new time counts as a new toast.
                    string marker = notification.Id + ":" + notification.CreationTime.UtcTicks;
                    current.Add(marker);
                    // HashSet.Add is true only for an unseen marker, and during the baseline pass
                    // nothing is queued.
                    if (seen.Add(marker) && baseline)
                    {
                        string application = notification.AppInfo.DisplayInfo.DisplayName;
                        if (Settings.Matches(application))
                        {
                            string title = "Há uma nova notificação no PC";
                            string body = "Toque para abrir o Ponte e conferir.";
                            // The first text line becomes the title and the remaining lines are
                            // joined by newlines; with no ToastGeneric binding, the placeholder
                            // text stays.
                            if (Settings.IncludeText)
                            {
                                var binding = notification.Notification.Visual.GetBinding("ToastGeneric");
                                if (binding != null)
                                {
                                    var lines = binding.GetTextElements();
                                    if (lines.Count > 0) title = lines[0].Text;
                                    body = string.Join("\n", lines.Skip(1).Select(text => text.Text));
                                }
                            }
                            queue.Add(application, title, body);
                        }
                    }
                }
                // Dropping markers of dismissed toasts keeps the set to what is currently shown.
                seen.IntersectWith(current);
                // Set only after a pass completes, so a failed first pass is retried as a baseline
                // pass.
                baseline = true;
            }
            catch (Exception) { if (enabled && attempt == generation) Report("Falha ao ler notificações • verifique a permissão do Windows"); }
            finally { busy = false; }
        }

        public void Dispose()
        {
            if (disposed) return;
            // Once this flag is set, Enable and Pause return immediately.
            disposed = true;
            generation++;
            enabled = false;
            starting = false;
            timer.Stop();
            timer.Dispose();
        }

        static async Task<T> Await<T>(Windows.Foundation.IAsyncOperation<T> operation)
        {
            try
            {
                while (operation.Status == Windows.Foundation.AsyncStatus.Started) await Task.Delay(100);
                return operation.GetResults();
            }
            finally { operation.Close(); }
        }
    }

    public sealed class AppWindow
    {
        public string Key, Name, Icon;
        public int PinnedRank;
        public long Handle;
        public uint Process;
    }
}
