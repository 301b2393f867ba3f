using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimDiscordRelay
{
    /// <summary>A catalogued boss: the name the game shows for it.</summary>
    internal sealed class BossInfo
    {
        public readonly string DisplayName;

        internal BossInfo(string displayName) { DisplayName = displayName; }
    }

    /// <summary>
    /// The game's bosses by prefab, and the name helpers the boss and report code share.
    /// </summary>
    internal static class BossCatalog
    {
        private static readonly Dictionary<string, BossInfo> Bosses = new Dictionary<string, BossInfo>(StringComparer.OrdinalIgnoreCase)
        {
            { "Eikthyr", new BossInfo("Eikthyr") }, { "gd_king", new BossInfo("The Elder") },
            { "Bonemass", new BossInfo("Bonemass") }, { "Dragon", new BossInfo("Moder") },
            { "GoblinKing", new BossInfo("Yagluth") }, { "SeekerQueen", new BossInfo("The Queen") },
            { "Fader", new BossInfo("Fader") }
        };

        // Unity rich-text tags such as <b>, </color> or <size=20>; a lone "<" in text is kept.
        private static readonly Regex Tags = new Regex("</?[A-Za-z]+(=[^<>]*)?>", RegexOptions.CultureInvariant);

        internal static bool TryGet(string prefab, out BossInfo info)
        {
            info = null;
            string clean = CleanPrefabName(prefab);
            return clean.Length > 0 && Bosses.TryGetValue(clean, out info);
        }

        /// <summary>"Eikthyr(Clone)" gives "Eikthyr"; null gives "".</summary>
        internal static string CleanPrefabName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return name.Replace("(Clone)", string.Empty).Trim();
        }

        internal static string StripTags(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : Tags.Replace(text, string.Empty);
        }

        internal static string CapitalizeFirst(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>A backslash before each markdown character, so names show literally.</summary>
        internal static string EscapeDiscordMarkdown(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                if ("\\*_~`|>[]#".IndexOf(c) >= 0) sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// One key per boss instance: the prefab and the boss's object key (BossAnnouncer.MakeKey),
        /// so "Eikthyr@123:45". ReportStats finds an instance by the "@key" ending.
        /// </summary>
        internal static string InstanceKey(string bossPrefab, string zdoKey)
        {
            if (string.IsNullOrEmpty(zdoKey)) return null;
            return CleanPrefabName(bossPrefab) + "@" + zdoKey;
        }

        /// <summary>
        /// True for a creature whose death only ends one phase of a boss fight. Every catalogued
        /// boss dies once, as itself, so no prefab of the game is a phase today.
        /// </summary>
        internal static bool IsIntermediatePhase(string prefab)
        {
            return false;
        }
    }
}
