using BepInEx.Configuration;
using KydlCore.Common;
using System.Collections;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay
{
	/// <summary>
	/// Represents migration of previous configuration entries useful to provide migration path for older versions.
	/// </summary>
	internal static class ConfigMigration
	{
		/// <summary>
		/// Reads previous boolean configuration setting and returns its value, or true when none is found.
		/// </summary>
		/// <param name="c">A config entry loader.</param>
		/// <param name="sectionAndKey">A [section, key] tuples that holds previous config location to look for.</param>
		internal static bool Old(ConfigFile c, params string[] sectionAndKey)
		{
			if (RuleLog.IsOn()) ModLog.Verbose($"ConfigMigration.Old(c={c})");
#pragma warning disable IDE0019
			// Read by reflection, public or not; if it is absent or not an IDictionary, the result
			// is true.
			var orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries", System.Reflection.BindingFlags.Instance
				| System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic)?.GetValue(c, null) as IDictionary;
			// Section and key pairs are tried in order; the first one that parses wins, and an odd
			// trailing item is ignored.
			for (var i = 0; orphaned != null && (i + 1) < sectionAndKey.Length; i += 2)
			{
				var entry = new ConfigDefinition(sectionAndKey[i], sectionAndKey[i + 1]);
				if (orphaned.Contains(entry))
				{
					// A non-string or unparseable value moves on to the next pair.
					var text = ((orphaned[entry] as string) ?? "").Trim();
					if (bool.TryParse(text, out var value))
					{
						{ var __ret0 = value; if (RuleLog.IsOn()) ModLog.Verbose($"ConfigMigration.Old: returns {__ret0} (line 86)"); return __ret0; }
					}
				}
			}
#pragma warning restore IDE0019
		{ if (RuleLog.IsOn()) ModLog.Verbose($"ConfigMigration.Old: returns true (line 90) - inputs (c={c})"); return true; }
		}
	}
}
