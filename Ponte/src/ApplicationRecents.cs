/*
 * Keeps a recency-ordered registry of the platform's open windows and gives each one a random
 * 32-character hex id. Snapshot syncs the registry with the current window list, credits the
 * foreground window, and returns exactly three slots. Slot 0 holds the top pinned window, and
 * slots 1 and 2 hold the most recent unpinned windows with distinct names. Activate accepts only
 * ids that a snapshot has handed out, and an id is withdrawn once its window disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ponte
{
    public sealed class ApplicationRecents
    {
        private readonly IApplicationWindows platform;
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private readonly HashSet<string> allowed = new HashSet<string>();
        /// <summary>
        /// Monotonic use counter; a higher Used value means the window was foregrounded or
        /// activated more recently.
        /// </summary>
        private long serial;

        private sealed class Entry
        {
            public AppWindow Window;
            public string Id;
            public long Used;
        }

        public ApplicationRecents(IApplicationWindows platform)
        {
            this.platform = platform;
        }

        public void Observe()
        {
            var key = platform.Foreground();
            Entry entry;
            // A foreground window with no entry yet is ignored here; it only gains an entry on the
            // next Reconcile.
            if (key != null && entries.TryGetValue(key, out entry)) entry.Used = ++serial;
        }

        private void Reconcile()
        {
            var observed = platform.Open().Take(64).ToArray();
            var keys = new HashSet<string>(observed.Select(w => w.Key));
            foreach (var key in entries.Keys.Where(k => !keys.Contains(k)).ToArray()) { allowed.Remove(entries[key].Id); entries.Remove(key); }
            int ordinal = 0;
            foreach (var window in observed)
            {
                Entry entry;
                if (!entries.TryGetValue(window.Key, out entry))
                {
                    // Newly seen windows get negative ranks (-1, -2, ...) in enumeration order, so
                    // they sort below every window that has been observed or activated.
                    entry = new Entry { Id = Guid.NewGuid().ToString("N"), Used = -(++ordinal) };
                    entries.Add(window.Key, entry);
                }
                entry.Window = window;
            }
        }

        public RemoteApplication[] Snapshot()
        {
            Reconcile();
            Observe();
            var ordered = entries.Values.OrderByDescending(e => e.Used).ToArray();
            var pinned = ordered.Where(e => e.Window.PinnedRank > 0)
                .OrderByDescending(e => e.Window.PinnedRank).ThenByDescending(e => e.Used).FirstOrDefault();
            // Slot 0 is reserved for the pinned window even when there is none. Because ordered is
            // newest first, each case-insensitive name group contributes its most recent window.
            // The list is then padded with nulls to three slots.
            var slots = new List<Entry> { pinned };
            slots.AddRange(ordered.Where(e => e.Window.PinnedRank == 0)
                .GroupBy(e => e.Window.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).Take(2));
            while (slots.Count < 3) slots.Add(null);
            foreach (var slot in slots) if (slot != null) allowed.Add(slot.Id);
            return slots.Select((e, i) => e != null
                ? new RemoteApplication { id = e.Id, name = i == 0 ? "Codex" : e.Window.Name, icon = e.Window.Icon ?? "" }
                : new RemoteApplication { id = "", name = i == 0 ? "Codex" : "", icon = "" }).ToArray();
        }

        public bool Activate(string id)
        {
            if (id == null || id.Length != 32 || !allowed.Contains(id)) return false;
            var requested = entries.Values.FirstOrDefault(e => e.Id == id);
            if (requested == null) return false;
            Reconcile();
            Entry entry;
            // The entry is looked up again after Reconcile, so a window that closed since the
            // snapshot fails here instead of being activated.
            if (!entries.TryGetValue(requested.Window.Key, out entry)) return false;
            if (!platform.Activate(entry.Window)) return false;
            entry.Used = ++serial;
            return true;
        }

        public void Clear()
        {
            entries.Clear();
            allowed.Clear();
            serial = 0;
        }
    }
}
