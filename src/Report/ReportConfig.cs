using System;
using BepInEx.Configuration;
using KydlCore.Common;

namespace ValheimDiscordRelay.Report
{
    /// <summary>Weekly report settings; ModSettings binds them.</summary>
    internal static class ReportConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> WebhookUrl;
        internal static ConfigEntry<DayOfWeek> ReportDay;
        internal static ConfigEntry<string> ReportTime;
        internal static ConfigEntry<bool> SendTestReport;
        internal static ConfigEntry<bool> WindowEnabled;
        internal static ConfigEntry<bool> ClientEnabled;
        internal static KyPadCombo WindowPad;
        internal static ConfigEntry<KeyboardShortcut> WindowKey;
        internal static ConfigEntry<float> WindowScale;
        internal static ConfigEntry<ReportWindowStyle> WindowStyle;
        internal static ConfigEntry<float> WindowWidth;
        internal static ConfigEntry<float> WindowHeight;

        /// <summary>The mod is on and the synced [General] Enable Weekly Report is on; a null entry counts as off,
        /// as in WeeklyReportFeature.</summary>
        internal static bool On
        {
            get { return ModSettings.On && Enabled != null && Enabled.Value; }
        }

        /// <summary>This player takes part ([Weekly Report] Client - Enabled); an unset entry counts as not opted out.</summary>
        internal static bool ClientOn
        {
            get { return ModSettings.On && (ClientEnabled == null || ClientEnabled.Value); }
        }

        /// <summary>The report is on and the synced Server - Window Enabled lets players open the window.</summary>
        internal static bool WindowOn
        {
            get { return On && WindowEnabled != null && WindowEnabled.Value; }
        }
    }
}
