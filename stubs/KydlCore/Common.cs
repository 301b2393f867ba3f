// Stand-in for the maker's core plug-in KydlCore (com.velvemex.KydlCore): the plug-in itself,
// KydlCore.Common's ModLog, Functions, TextLimit and KyPadCombo, and KydlCore.Core's IFeature.
// Written from the callers in src/; own code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace KydlCore
{
    /// <summary>The core plug-in that other mods name in [BepInDependency("com.velvemex.KydlCore")].</summary>
    [BepInPlugin("com.velvemex.KydlCore", "KydlCore", "1.2.0")]
    public sealed class KydlCorePlugin : BaseUnityPlugin
    {
    }
}

namespace KydlCore.Core
{
    /// <summary>A part of a mod that is started when its switches turn on and stopped when they turn off.</summary>
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }
}

namespace KydlCore.Common
{
    /// <summary>A mod's log: Info/Warn/Error always, Verbose and Every only while the mod's
    /// verbose switch (given to Init) is on.</summary>
    public static class ModLog
    {
        static ManualLogSource _log = Logger.CreateLogSource("KydlCore");
        static Func<bool> _verbose = () => false;
        static readonly Dictionary<string, long> LastEvery = new Dictionary<string, long>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>verbose is asked on every Verbose/Every call, so it may read settings bound later.</summary>
        public static void Init(ManualLogSource log, string modName, Func<bool> verbose)
        {
            _log = log ?? Logger.CreateLogSource(modName);
            _verbose = verbose ?? (() => false);
        }

        public static bool IsVerbose
        {
            get
            {
                try { return _verbose(); }
                catch (Exception) { return false; }
            }
        }

        public static void Info(string message) { _log.LogInfo(message); }
        public static void Warn(string message) { _log.LogWarning(message); }
        public static void Error(string message) { _log.LogError(message); }

        public static void Verbose(string message)
        {
            if (IsVerbose)
                _log.LogDebug(message);
        }

        /// <summary>A verbose line that is written at most once per `seconds` for each key.</summary>
        public static void Every(string key, double seconds, string message)
        {
            if (!IsVerbose)
                return;
            long now = Clock.ElapsedMilliseconds;
            lock (LastEvery)
            {
                if (LastEvery.TryGetValue(key ?? "", out long last) && now - last < seconds * 1000.0)
                    return;
                if (LastEvery.Count > 4096)
                    LastEvery.Clear();
                LastEvery[key ?? ""] = now;
            }
            _log.LogDebug(message);
        }

        /// <summary>Self-test line: logs whether actual is within tolerance of expected, and returns it.</summary>
        public static bool Check(string what, double actual, double expected, double tolerance, string unit)
        {
            bool ok = Math.Abs(actual - expected) <= tolerance;
            string line = string.Format(CultureInfo.InvariantCulture, "[Check] {0}: {1:0.###} {4} (expected {2:0.###} +/- {3:0.###} {4}): {5}",
                what, actual, expected, tolerance, unit, ok ? "OK" : "FAIL");
            if (ok) Info(line);
            else Warn(line);
            return ok;
        }
    }

    public static class Functions
    {
        /// <summary>True when every switch is on (a mod switch and a feature switch, say).</summary>
        public static bool IsOn(params bool[] switches) { return switches.All(on => on); }
    }

    public static class TextLimit
    {
        /// <summary>text cut to at most max characters, ending in "…" when it was cut.</summary>
        public static string WithEllipsis(string text, int max)
        {
            if (text == null || max < 0 || text.Length <= max)
                return text;
            if (max == 0)
                return "";
            int keep = max - 1;
            // A surrogate pair is not split.
            if (keep > 0 && char.IsHighSurrogate(text[keep - 1]))
                keep--;
            return text.Substring(0, keep) + "…";
        }
    }

    /// <summary>
    /// A gamepad combo bound as a string setting of ZInput button names joined by '+',
    /// e.g. "JoyLTrigger+JoyLBumper+JoyDPadUp"; "None" or empty turns it off.
    /// </summary>
    public sealed class KyPadCombo
    {
        string _parsedFrom;
        string[] _buttons = new string[0];

        public ConfigEntry<string> Entry { get; }

        KyPadCombo(ConfigEntry<string> entry) { Entry = entry; }

        public static KyPadCombo Bind(ConfigFile config, string section, string key, string defaultCombo, string description)
        {
            return new KyPadCombo(config.Bind(section, key, defaultCombo, description));
        }

        public string[] Buttons
        {
            get
            {
                string text = Entry.Value ?? "";
                if (text != _parsedFrom)
                {
                    _buttons = text.Trim().Equals("None", StringComparison.OrdinalIgnoreCase) ? new string[0]
                        : text.Split('+').Select(b => b.Trim()).Where(b => b.Length > 0).ToArray();
                    _parsedFrom = text;
                }
                return _buttons;
            }
        }

        /// <summary>True on the frame the combo is completed: every button held and at least one
        /// of them pressed this frame.</summary>
        public bool Down()
        {
            string[] buttons = Buttons;
            if (buttons.Length == 0)
                return false;
            bool pressedNow = false;
            foreach (string button in buttons)
            {
                if (!ZInput.GetButton(button))
                    return false;
                pressedNow |= ZInput.GetButtonDown(button);
            }
            return pressedNow;
        }

        public override string ToString() { return Entry.Value; }
    }
}
