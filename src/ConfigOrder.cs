using BepInEx.Configuration;
using KydlCore.Common;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay
{
	//Sort mod config options in the Configuration Manager.
	internal static class ConfigOrder
	{
		/// <summary>
		/// Larger order values are listed earlier, so 1000 puts an option ahead of any option with
		/// a lower hint.
		/// </summary>
		public const int FirstOrder = 1000;
		/// <summary>
		/// Negative, so it lists after hints of zero or above; only options hinted below -1000 list
		/// later.
		/// </summary>
		public const int LastOrder = -1000;

		/// <returns>Config description with order hint that places option in the beginning.</returns>
		public static ConfigDescription First(string description) { if (RuleLog.IsOn()) ModLog.Every($"ConfigOrder.First", 2, $"ConfigOrder.First(description={description})");
			{ var __ret1 = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder }); if (RuleLog.IsOn()) ModLog.Every($"ConfigOrder.First:24", 2, $"ConfigOrder.First: returns {__ret1} (line 24)"); return __ret1; } }

		/// <returns>Config description with order hint that places option in the end.</returns>
		public static ConfigDescription Last(string description) { if (RuleLog.IsOn()) ModLog.Verbose($"ConfigOrder.Last(description={description})");
			{ var __ret2 = new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder }); if (RuleLog.IsOn()) ModLog.Verbose($"ConfigOrder.Last: returns {__ret2} (line 30)"); return __ret2; } }
	}
}
