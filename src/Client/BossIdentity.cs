/*
 * Decides which characters this process should track as bosses, builds a network identity for a
 * tracked boss, and resolves the player who landed a hit into a cleaned display name.
 * IsTrackableBoss is the gate. TryGetIdentity turns the boss's networked object id into a key
 * through BossAnnouncer.MakeKey. ResolvePlayerAttacker and CleanPlayerName turn a HitData into a
 * sanitized name. The methods share no state. Each one logs its inputs and results only while
 * RuleLog.IsOn() is true, and catches exceptions from game calls by returning false or null rather
 * than throwing.
 */
using System;
using KydlCore.Common;
using ValheimDiscordRelay.Core;
using ValheimDiscordRelay.Server;



namespace ValheimDiscordRelay.Client
{
    internal static class BossIdentity
    {
        /// <summary>
        /// Returns true only for a non-null, non-player character that is a boss, is owned by this
        /// peer and is still alive, and only when both BossConfig.ClientOn and BossConfig.On are
        /// set. The IsOwner check makes peers that do not own the boss's network object skip it.
        /// </summary>
        internal static bool IsTrackableBoss(Character character)
        {
            if (RuleLog.IsOn()) ModLog.Every("HitState.IsTrackableBoss", 2, string.Format("HitState.IsTrackableBoss(character={0})", (object)character));
            // Null and player inputs are rejected before any config is read, so they return false
            // even with tracking enabled.
            if (character == null || character is Player) {
                if (RuleLog.IsOn()) ModLog.Every("HitState.IsTrackableBoss:256", 2, string.Format("HitState.IsTrackableBoss: returns false (line 256) - inputs (character={0})", (object)character));
                return false;
            }
            if (!BossConfig.ClientOn || !BossConfig.On) {
                if (RuleLog.IsOn()) ModLog.Every("HitState.IsTrackableBoss:259", 2, string.Format("HitState.IsTrackableBoss: returns false (line 259) - inputs (character={0})", (object)character));
                return false;
            }

            // Any exception from the game checks is treated as not trackable.
            try { bool _r = character.IsBoss() && character.IsOwner() && !character.IsDead(); if (RuleLog.IsOn()) ModLog.Every("HitState.IsTrackableBoss:263", 2, string.Format("HitState.IsTrackableBoss: returns {0} (line 263)", (object)_r)); return _r; }
            catch (Exception ex) { if (RuleLog.IsOn()) RuleLog.Verbose("BossIdentity.264: caught " + ex.GetType().FullName + ": " + ex.Message); if (RuleLog.IsOn()) ModLog.Every("HitState.IsTrackableBoss:267", 2, string.Format("HitState.IsTrackableBoss: returns false (line 267) - inputs (character={0})", (object)character)); return false; }
        }

        /// <summary>
        /// Returns false when no ZNet instance exists yet, as well as on a plain client.
        /// </summary>
        internal static bool IsServerProcess()
        {
            bool _r = ZNet.instance != null && ZNet.instance.IsServer(); if (RuleLog.IsOn()) ModLog.Every("HitState.IsServerProcess:274", 2, string.Format("HitState.IsServerProcess: returns {0} (line 274)", (object)_r)); return _r;
        }

        /// <summary>
        /// Fills the out values from the boss's ZDO and returns true, or returns false with every
        /// out value reset.
        /// </summary>
        internal static bool TryGetIdentity(Character boss, out string key, out long user, out long id, out string prefab)
        {
            if (RuleLog.IsOn()) ModLog.Every("HitState.TryGetIdentity", 2, string.Format("HitState.TryGetIdentity(boss={0})", (object)boss));
            // The outputs are cleared first so that every false return leaves key and prefab null
            // and user and id zero.
            key = null;
            user = 0L;
            id = 0L;
            prefab = null;

            try
            {
                ZNetView view = boss.GetComponent<ZNetView>();
                // A missing or invalid ZNetView means the object has no usable network state, so
                // there is no identity to read.
                if (view == null || !view.IsValid()) { if (RuleLog.IsOn()) ModLog.Every("HitState.TryGetIdentity:289", 2, string.Format("HitState.TryGetIdentity: returns false (line 289) - inputs (boss={0})", (object)boss)); return false; }

                ZDO zdo = view.GetZDO();
                if (zdo == null) { if (RuleLog.IsOn()) ModLog.Every("HitState.TryGetIdentity:293", 2, string.Format("HitState.TryGetIdentity: returns false (line 293) - inputs (boss={0})", (object)boss)); return false; }

                // The ZDOID's UserID and ID pair names the networked object rather than the local
                // Unity instance, so the key built from it is the same wherever that object is
                // seen.
                ZDOID uid = zdo.m_uid;
                user = uid.UserID;
                id = uid.ID;
                // The prefab name is derived from the GameObject name through
                // BossCatalog.CleanPrefabName, separately from the key.
                prefab = BossCatalog.CleanPrefabName(boss.gameObject.name);
                key = BossAnnouncer.MakeKey(user, id);
                if (RuleLog.IsOn()) ModLog.Every("HitState.TryGetIdentity:300", 2, string.Format("HitState.TryGetIdentity: returns true (line 300) - inputs (boss={0})", (object)boss));
                return true;
            }
            catch (Exception ex)
            {
                if (RuleLog.IsOn()) RuleLog.Verbose("BossIdentity.301: caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Debug("Could not read boss identity: " + ex.Message);
                if (RuleLog.IsOn()) ModLog.Every("HitState.TryGetIdentity:305", 2, string.Format("HitState.TryGetIdentity: returns false (line 305) - inputs (boss={0})", (object)boss));
                return false;
            }
        }

        /// <summary>
        /// Returns a cleaned player name, or null when the hit is null, has no attacker, or the
        /// name cannot be found or is blank after cleaning.
        /// </summary>
        internal static string ResolvePlayerAttacker(HitData hit)
        {
            if (RuleLog.IsOn()) ModLog.Every("HitState.ResolvePlayerAttacker", 2, string.Format("HitState.ResolvePlayerAttacker(hit={0})", (object)hit));
            if (hit == null) { if (RuleLog.IsOn()) ModLog.Every("HitState.ResolvePlayerAttacker:316", 2, string.Format("HitState.ResolvePlayerAttacker: returns null (line 316) - inputs (hit={0})", (object)hit)); return null; }

            try
            {
                if (!hit.HaveAttacker()) { if (RuleLog.IsOn()) ModLog.Every("HitState.ResolvePlayerAttacker:321", 2, string.Format("HitState.ResolvePlayerAttacker: returns null (line 321) - inputs (hit={0})", (object)hit)); return null; }

                // The direct cast succeeds only when the attacker resolves to a Player instance on
                // this peer.
                Player player = hit.GetAttacker() as Player;
                if (player != null) { var _r = CleanPlayerName(player.GetPlayerName()); if (RuleLog.IsOn()) ModLog.Every("HitState.ResolvePlayerAttacker:325", 2, "HitState.ResolvePlayerAttacker: returns " + _r + " (line 325)"); return _r; }

                // Fallback path: the player name is read from the attacker's ZDO. An attacker with
                // no stored name yields an empty string, which CleanPlayerName turns into null.
                ZDOMan zdoMan = ZDOMan.instance;
                if (zdoMan == null) { if (RuleLog.IsOn()) ModLog.Every("HitState.ResolvePlayerAttacker:330", 2, string.Format("HitState.ResolvePlayerAttacker: returns null (line 330) - inputs (hit={0})", (object)hit)); return null; }

                ZDO attackerZdo = zdoMan.GetZDO(hit.m_attacker);
                if (attackerZdo == null) { if (RuleLog.IsOn()) ModLog.Every("HitState.ResolvePlayerAttacker:334", 2, string.Format("HitState.ResolvePlayerAttacker: returns null (line 334) - inputs (hit={0})", (object)hit)); return null; }

                string name = attackerZdo.GetString(ZDOVars.s_playerName, string.Empty);
                string _rn = CleanPlayerName(name); if (RuleLog.IsOn()) ModLog.Every("HitState.ResolvePlayerAttacker:336", 2, "HitState.ResolvePlayerAttacker: returns " + _rn + " (line 336)"); return _rn;
            }
            catch (Exception ex)
            {
                if (RuleLog.IsOn()) RuleLog.Verbose("BossIdentity.338: caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Debug("Could not resolve boss attacker: " + ex.Message);
                if (RuleLog.IsOn()) ModLog.Every("HitState.ResolvePlayerAttacker:341", 2, string.Format("HitState.ResolvePlayerAttacker: returns null (line 341) - inputs (hit={0})", (object)hit));
                return null;
            }
        }

        /// <summary>
        /// Tags are stripped with BossCatalog.StripTags before ClientTextUtils.SanitizeUsername
        /// runs. Blank input and blank output both become null, so callers only need to test for
        /// null. For example, "   " returns null before any sanitizing happens.
        /// </summary>
        internal static string CleanPlayerName(string name)
        {
            if (RuleLog.IsOn()) ModLog.Every("HitState.CleanPlayerName", 2, "HitState.CleanPlayerName(name=" + name + ")");
            if (string.IsNullOrWhiteSpace(name)) { if (RuleLog.IsOn()) ModLog.Every("HitState.CleanPlayerName:349", 2, "HitState.CleanPlayerName: returns null (line 349) - inputs (name=" + name + ")"); return null; }

            string clean = ClientTextUtils.SanitizeUsername(BossCatalog.StripTags(name));
            string _r = string.IsNullOrWhiteSpace(clean) ? null : clean; if (RuleLog.IsOn()) ModLog.Every("HitState.CleanPlayerName:352", 2, "HitState.CleanPlayerName: returns " + _r + " (line 352)"); return _r;
        }
    }
}
