/*
 * Holds the plain data for one report period: per-player stats, boss kills and server-wide
 * tallies, bounded by StartUtc and EndUtc. The totals and the top-damage lookup rescan the Players
 * list on every call, so they reflect what is in the list at that moment. Every string-keyed tally
 * dictionary compares keys ordinally and ignores case, so "Troll" and "troll" add to one entry.
 */
namespace ValheimDiscordRelay.Report
{
	using System;
	using System.Collections.Generic;




	internal sealed class DeathReport
	{
		public string PlayerName { get; set; }
		public string KillerPrefab { get; set; }
		public string KillerNameKey { get; set; }
		public string DeathText { get; set; }
		public bool KilledByPlayer { get; set; }
		public string KillerObjectKey { get; set; }
		public float FinishingDamage { get; set; }
		public string FinishingType { get; set; }
		public string EnvironmentCause { get; set; }
	}

	internal sealed class ReportMobHit
	{
		public string By = string.Empty;
		public double Damage;
	}

	internal sealed class ReportDeathHit
	{
		public string Type = string.Empty;
		public double Damage;
	}

	internal sealed class ReportPlayer
	{
		public string Name;
		public bool Joined;
		public int MobKills;
		public int Deaths;
		public double Damage;
		public double HighestHitDamage;
		public int BossesKilled;


		public string HighestHitWeapon = string.Empty;
		public string HighestHitEnemy = string.Empty;

		public readonly Dictionary<string, int> MobKillsByType =
			new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public readonly Dictionary<string, int> DeathsByMob =
			new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public readonly Dictionary<string, int> DeathCauses =
			new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public readonly Dictionary<string, double> MobBestHits =
			new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

		public readonly Dictionary<string, ReportDeathHit> DeathCauseHits =
			new Dictionary<string, ReportDeathHit>(StringComparer.OrdinalIgnoreCase);
	}

	internal sealed class ReportBossKill
	{
		public string Boss;
		public string Killer;
		public DateTime TimeUtc;
		public int PlayerKills;
		public double HighestHit;

		public string InstanceKey = string.Empty;
		public string HighestHitBy = string.Empty;
		public string HighestHitWeapon = string.Empty;
	}

	internal sealed class ReportSnapshot
	{
		public DateTime StartUtc;
		public DateTime EndUtc;

		public readonly List<ReportPlayer> Players =
			new List<ReportPlayer>();

		public readonly List<ReportBossKill> BossKills =
			new List<ReportBossKill>();

		public readonly Dictionary<string, int> MobKillsByType =
			new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public readonly Dictionary<string, int> DeathsByMob =
			new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		public readonly Dictionary<string, int> DeathCauses =
			new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Counts only players whose Joined flag is set. The count is taken again on each read and
		/// is never stored.
		/// </summary>
		public int JoinedCount
		{
			get
			{
				var n = 0;
				foreach (var p in Players)
					if (p.Joined) n++;
				return n;
			}
		}

		/// <summary>
		/// Sums each player's MobKills field. It does not use the snapshot-level MobKillsByType
		/// dictionary, so the two can differ if they are filled separately.
		/// </summary>
		public int TotalMobKills
		{
			get
			{
				var n = 0;
				foreach (var p in Players)
					n += p.MobKills;
				return n;
			}
		}

		public int TotalDeaths
		{
			get
			{
				var n = 0;
				foreach (var p in Players)
					n += p.Deaths;
				return n;
			}
		}

		/// <summary>
		/// Returns the player with the largest positive Damage, or null when Players is empty or no
		/// one has dealt more than zero. Because the comparison is strictly greater-than, a tie
		/// keeps the earlier player: damages 0, 50, 50 pick the second entry.
		/// </summary>
		public ReportPlayer TopDamage()
		{
			ReportPlayer best = null;

			foreach (var p in Players)
			{
				// Skipping zero or negative damage lets an all-zero list return null instead of an
				// arbitrary player.
				if (p.Damage <= 0)
					continue;

				if (best == null || p.Damage > best.Damage)
					best = p;
			}
			{ var __rv = best; if (ValheimDiscordRelay.Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("ReportSnapshot.TopDamage:148", 2d, string.Format("ReportSnapshot.TopDamage: returns {0} (line 148)", __rv)); }; return __rv; }
		}
	}
}
