using System;
using HarmonyLib;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Builds the local player's death message: a plain line for the game's chat and the same
    /// words for Discord, where a world hazard also gets its name as a coloured footer.
    /// </summary>
    internal static class DeathMessageBuilder
    {
        private const string FooterColour = "\u001b[2;31m";
        private const string ColourReset = "\u001b[0m";

        /// <summary>The game keeps the last hit a character took here.</summary>
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        internal static DeathMessage GetDeathMessage(HitData hit, string playerName, AttackerInfo lastAttacker)
        {
            string player = string.IsNullOrWhiteSpace(playerName) ? "Valheim Player" : playerName;
            hit = WithCause(hit);
            string hazard = DeathCauseNames.ResolveEnvironmentalDeath(hit, player);
            if (hazard != null)
            {
                string cause = DeathCauseNames.EnvironmentalCauseName(hit.m_hitType);
                string discord = cause == null ? hazard : hazard + "\n" + FooterColour + cause + ColourReset;
                return new DeathMessage(DeathCauseNames.SanitizePlainText(hazard), discord) { CauseName = cause };
            }
            // The attacker of this very hit wins; the snapshot covers a killer that is gone by now.
            AttackerInfo killer = AttackerOf(hit) ?? lastAttacker;
            string text;
            if (killer == null)
            {
                text = player + " got killed by Unknown.";
            }
            else if (killer.IsPlayer)
            {
                text = player + " was slain by " + killer.Name + ".";
            }
            else if (killer.IsBoss)
            {
                text = BossKillerQuotes.Pool.Pick().Replace("{Creature.name}", killer.Name)
                    .Replace("{level}", Stars(killer.Level)).Replace("{Player.name}", player);
            }
            else
            {
                text = player + " got killed by " + killer.Name + Stars(killer.Level) + ".";
            }
            return new DeathMessage(DeathCauseNames.SanitizePlainText(text), text) { Killer = killer };
        }

        /// <summary>Records the killing hit's damage and its main damage type.</summary>
        internal static void AttachFinishingHit(DeathMessage message, HitData hit)
        {
            hit = WithCause(hit);
            if (message == null || hit == null)
            {
                return;
            }
            float total = hit.GetTotalDamage();
            message.FinishingDamage = float.IsNaN(total) || total < 0f ? 0f : total;
            HitData.DamageTypes damage = hit.m_damage;
            float[] amounts = { damage.m_damage, damage.m_blunt, damage.m_slash, damage.m_pierce, damage.m_fire, damage.m_frost, damage.m_lightning, damage.m_poison, damage.m_spirit };
            string[] names = { "Damage", "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit" };
            int best = -1;
            for (int i = 0; i < amounts.Length; i++)
            {
                if (amounts[i] > 0f && (best < 0 || amounts[i] > amounts[best]))
                {
                    best = i;
                }
            }
            message.FinishingType = best < 0 ? null : names[best];
        }

        /// <summary>
        /// Puts the text in an ANSI code block, as the chat relay's Discord lines are. Null or
        /// blank text is returned unchanged.
        /// </summary>
        internal static string WrapForDiscord(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            // A backtick inside would end the code block early.
            return "```ansi\n" + text.Replace("`", "'").Trim() + "\n```";
        }

        /// <summary>
        /// A hit with neither a hit type nor an attacker says nothing about the death; the local
        /// player's own last hit is used instead when it has one.
        /// </summary>
        private static HitData WithCause(HitData hit)
        {
            if (hit != null && (hit.m_hitType != default(HitData.HitType) || hit.HaveAttacker()))
            {
                return hit;
            }
            try
            {
                Player player = Player.m_localPlayer;
                HitData own = player != null ? LastHit(player) : null;
                return own ?? hit;
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Debug("[Death] Could not read the player's last hit: " + ex.Message);
                return hit;
            }
        }

        private static AttackerInfo AttackerOf(HitData hit)
        {
            try
            {
                if (hit == null || !hit.HaveAttacker() || ZNetScene.instance == null)
                {
                    return null;
                }
                Character attacker = hit.GetAttacker();
                return attacker == null || attacker == Player.m_localPlayer ? null : AttackerInfo.FromCharacter(attacker, hit.m_attacker);
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Debug("[Death] Could not read the attacker of the killing hit: " + ex.Message);
                return null;
            }
        }

        /// <summary>Valheim shows a creature's level above 1 as stars.</summary>
        private static string Stars(int level)
        {
            return level > 1 ? " " + new string('★', level - 1) : string.Empty;
        }
    }
}
