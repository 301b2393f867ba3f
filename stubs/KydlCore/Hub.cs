// Stand-in for KydlCore's KY hub (KydlCore.Features.Hub.Contracts): the in-game window where each
// mod has a title, tabs and panels on shared group pages. There is no drawing: the host reads it
// as text (Describe) and clicks its buttons by label (Press). Own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace KydlCore.Features.Hub.Contracts
{
    public abstract class KyRow
    {
    }

    public sealed class KyNoteRow : KyRow
    {
        public string Text { get; }
        public KyNoteRow(string text) { Text = text; }
    }

    public sealed class KyButtonRow : KyRow
    {
        public string Label { get; }
        public Action OnClick { get; }
        public KyButtonRow(string label, Action onClick) { Label = label; OnClick = onClick; }
    }

    public sealed class KySection
    {
        public string Title { get; }
        public List<KyRow> Rows { get; } = new List<KyRow>();

        public KySection(string title) { Title = title; }

        public KySection Note(string text) { Rows.Add(new KyNoteRow(text)); return this; }
        public KySection Button(string label, Action onClick) { Rows.Add(new KyButtonRow(label, onClick)); return this; }
    }

    /// <summary>One page of the hub. State is the builder's summary of what the page shows, so the
    /// hub can tell when to rebuild it.</summary>
    public sealed class KyPage
    {
        public string State { get; set; }
        public List<KySection> Sections { get; } = new List<KySection>();

        /// <summary>The section of that title, added when there is none yet.</summary>
        public KySection Section(string title)
        {
            KySection section = Sections.FirstOrDefault(s => s.Title == title);
            if (section == null)
                Sections.Add(section = new KySection(title));
            return section;
        }
    }

    public static class KyHub
    {
        sealed class Mod
        {
            public string Title, Subtitle;
            public readonly List<Tab> Tabs = new List<Tab>();
        }

        sealed class Tab
        {
            public string Id, Title;
            public Func<KyPage> Build;
            public int Order;
        }

        sealed class Panel
        {
            public string ModGuid, Group;
            public Func<KyPage> Build;
            public bool AtTop;
            public int Order;
        }

        static readonly ManualLogSource Log = Logger.CreateLogSource("KydlCore");
        // Kept in registration order; Describe sorts tabs and panels by their own order.
        static readonly List<KeyValuePair<string, Mod>> Mods = new List<KeyValuePair<string, Mod>>();
        static readonly List<Panel> Panels = new List<Panel>();

        /// <summary>True from the moment the player looks at the hub until Close.</summary>
        public static bool IsOpen { get; private set; }

        static Mod ModOf(string modGuid)
        {
            Mod mod = Mods.FirstOrDefault(m => m.Key == modGuid).Value;
            if (mod == null)
                Mods.Add(new KeyValuePair<string, Mod>(modGuid, mod = new Mod { Title = modGuid }));
            return mod;
        }

        public static void SetModTitle(string modGuid, string title, string subtitle)
        {
            Mod mod = ModOf(modGuid);
            mod.Title = string.IsNullOrEmpty(title) ? modGuid : title;
            mod.Subtitle = subtitle;
        }

        /// <summary>Adds the tab, or replaces the mod's tab of the same id.</summary>
        public static void AddTab(string modGuid, string tabId, string title, Func<KyPage> build, int order)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(tabId) || build == null)
                throw new ArgumentException("AddTab needs a mod, a tab id and a page builder");
            Mod mod = ModOf(modGuid);
            mod.Tabs.RemoveAll(t => t.Id == tabId);
            mod.Tabs.Add(new Tab { Id = tabId, Title = title ?? tabId, Build = build, Order = order });
        }

        public static bool HasTab(string modGuid, string tabId)
        {
            return Mods.Any(m => m.Key == modGuid && m.Value.Tabs.Any(t => t.Id == tabId));
        }

        public static bool RemoveTab(string modGuid, string tabId)
        {
            return Mods.Where(m => m.Key == modGuid).Sum(m => m.Value.Tabs.RemoveAll(t => t.Id == tabId)) > 0;
        }

        /// <summary>
        /// Puts the mod's panel on the shared page of that group (one panel per mod and group),
        /// at the top of the page or below the others, ordered by order. False when refused.
        /// </summary>
        public static bool SetGroupPage(string modGuid, string group, Func<KyPage> build, bool atTop, int order)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(group) || build == null)
                return false;
            ModOf(modGuid);
            RemoveGroupPanel(modGuid, group);
            Panels.Add(new Panel { ModGuid = modGuid, Group = group, Build = build, AtTop = atTop, Order = order });
            return true;
        }

        public static bool RemoveGroupPanel(string modGuid, string group)
        {
            return Panels.RemoveAll(p => p.ModGuid == modGuid && p.Group == group) > 0;
        }

        /// <summary>A page listing the file's settings, one section per config section.</summary>
        public static KyPage ConfigEntries(ConfigFile config)
        {
            var page = new KyPage();
            foreach (ConfigDefinition key in config.Keys)
                page.Section(key.Section).Note(key.Key + " = " + config[key].GetSerializedValue());
            page.State = string.Join("|", page.Sections.SelectMany(s => s.Rows).OfType<KyNoteRow>().Select(r => r.Text));
            return page;
        }

        public static void Close()
        {
            if (IsOpen)
                Log.LogInfo("KY hub closed");
            IsOpen = false;
        }

        static IEnumerable<Tab> TabsOf(Mod mod) { return mod.Tabs.OrderBy(t => t.Order); }

        static IEnumerable<IGrouping<string, Panel>> Groups()
        {
            return Panels.OrderBy(p => p.AtTop ? 0 : 1).ThenBy(p => p.Order).GroupBy(p => p.Group);
        }

        static KyPage Build(Func<KyPage> build, out string error)
        {
            error = null;
            try { return build() ?? new KyPage(); }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                Log.LogError("A hub page failed to build: " + ex);
                return new KyPage();
            }
        }

        /// <summary>The hub as the player sees it, one line per mod, tab, panel, section and row
        /// (each page built now). Opens the hub.</summary>
        public static string Describe()
        {
            IsOpen = true;
            var text = new StringBuilder("KY hub").AppendLine();
            foreach (var entry in Mods)
            {
                text.Append("mod ").Append(entry.Value.Title).Append(" (").Append(entry.Key).Append(')');
                if (!string.IsNullOrEmpty(entry.Value.Subtitle))
                    text.Append(" - ").Append(entry.Value.Subtitle);
                text.AppendLine();
                foreach (Tab tab in TabsOf(entry.Value))
                {
                    text.Append("  tab ").Append(tab.Title).Append(" [").Append(tab.Id).AppendLine("]");
                    AppendPage(text, Build(tab.Build, out string error), error, "    ");
                }
            }
            foreach (var group in Groups())
            {
                text.Append("group page ").AppendLine(group.Key);
                foreach (Panel panel in group)
                {
                    text.Append("  panel of ").Append(ModOf(panel.ModGuid).Title).Append(panel.AtTop ? " (top, order " : " (order ").Append(panel.Order).AppendLine(")");
                    AppendPage(text, Build(panel.Build, out string error), error, "    ");
                }
            }
            return text.ToString().TrimEnd();
        }

        static void AppendPage(StringBuilder text, KyPage page, string error, string indent)
        {
            if (error != null)
                text.Append(indent).Append("(page failed: ").Append(error).AppendLine(")");
            foreach (KySection section in page.Sections)
            {
                text.Append(indent).Append('[').Append(section.Title).AppendLine("]");
                foreach (KyRow row in section.Rows)
                {
                    if (row is KyButtonRow button) text.Append(indent).Append("  button: ").AppendLine(button.Label);
                    else if (row is KyNoteRow note) text.Append(indent).Append("  ").AppendLine(note.Text);
                }
            }
        }

        /// <summary>
        /// Clicks the button of that label (case ignored; else the first whose label starts with
        /// it), on any tab or group page. False when no page has such a button.
        /// </summary>
        public static bool Press(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
                return false;
            var pages = Mods.SelectMany(m => TabsOf(m.Value).Select(t => t.Build))
                .Concat(Groups().SelectMany(g => g.Select(p => p.Build)));
            var buttons = pages.SelectMany(build => Build(build, out _).Sections).SelectMany(s => s.Rows).OfType<KyButtonRow>().ToList();
            KyButtonRow hit = buttons.FirstOrDefault(b => string.Equals(b.Label, label, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(b => b.Label.StartsWith(label ?? "", StringComparison.OrdinalIgnoreCase));
            if (hit == null)
                return false;
            IsOpen = true;
            Log.LogInfo("KY hub: pressed \"" + hit.Label + "\"");
            try { hit.OnClick?.Invoke(); }
            catch (Exception ex) { Log.LogError("The hub button \"" + hit.Label + "\" failed: " + ex); }
            return true;
        }
    }
}
