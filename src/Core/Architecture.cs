using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValheimDiscordRelay.Core
{
    internal static class Architecture
    {
        internal static readonly string Tag = "ValheimDiscordRelay-KYDL-SPEC-V1";
    }

    /// <summary>Routed debug logging. Sink and DebugOn are seeded by the host;
    /// until then the writers are inert.</summary>
    public static class RuleLog
    {
        /// <summary>Writes one line to the mod log; the host seeds it.</summary>
        public static System.Action<string> Sink { get; set; }
        /// <summary>True when debug logging is on; the host seeds it.</summary>
        public static System.Func<bool> DebugOn { get; set; }

        /// <summary>
        /// Both delegates must be set before anything is written; DebugOn is called on every check.
        /// </summary>
        public static bool On => Sink != null && DebugOn != null && DebugOn();

        /// <summary>Method-entry gate; the same as <see cref="On"/>.</summary>
        public static bool IsOn() => On;

        public static void Verbose(string message)
        {
            if (On) Sink(message);
        }

        /// <summary>
        /// Entries are never removed, so one timestamp per distinct key stays for the life of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Writes at most one line per key per interval. No-op
        /// before the sink is seeded.</summary>
        public static bool Every(string key, double seconds, string message)
        {
            // Checked before the lock, so while logging is off no lock is taken and no time is
            // recorded for the key.
            if (!On)
                return false;
            long now = Clock.ElapsedMilliseconds;
            lock (LastWritten)
            {
                long last;
                // With seconds = 2, last write at 1000 ms and a call at 2500 ms, 1500 < 2000 drops
                // the line; at 3000 ms it writes. The first call for a key always writes.
                if (LastWritten.TryGetValue(key, out last) && now - last < seconds * 1000d)
                    return false;
                LastWritten[key] = now;
            }
            // Called outside the lock, so a slow sink does not hold up other keys.
            Sink(message);
            return true;
        }

        /// <summary>
        /// One trace line, in four forms: (message), (format, args), (key, message) and
        /// (key, format, args). A key is told from a format by having no '{' while a string
        /// follows it; a keyed line is throttled like Every (2 s), an unkeyed one is written like
        /// Verbose. One params overload, so a format whose first argument is a string is never
        /// bound as (key, message). Nothing is formatted while RuleLog is off.
        /// </summary>
        public static void Trace(string first, params object[] rest)
        {
            if (!On || first == null)
                return;
            rest = rest ?? new object[0];
            bool keyed = rest.Length > 0 && rest[0] is string && first.IndexOf('{') < 0;
            string format = keyed ? (string)rest[0] : first;
            object[] args = rest;
            if (keyed) { args = new object[rest.Length - 1]; Array.Copy(rest, 1, args, 0, args.Length); }
            string text;
            try { text = args.Length == 0 ? format : string.Format(format, args); }
            catch (FormatException) { text = format + " [" + string.Join(", ", args) + "]"; }
            if (keyed) Every(first, 2.0, text);
            else Sink(text);
        }

        /// <summary>A value rendered for one line: null reads as "null",
        /// line breaks fold to " | ", a CHECK OFF marker folds to one token,
        /// and long text is cut with its full length shown.</summary>
        public static string Shown(object value)
        {
            var text = value == null ? "null" : value.ToString();
            // "\r\n" is replaced first, so a Windows line break folds to one " | " rather than
            // two.
            text = text.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ")
                .Replace("CHECK OFF", "CHECK_OFF");
            // A 200-character value becomes its first 160 characters followed by "... (200
            // chars)".
            return text.Length <= 160 ? text
                : text.Substring(0, 160) + "... (" + text.Length + " chars)";
        }
    }
}
