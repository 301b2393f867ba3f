using System;
using UnityEngine;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// What is known about an attacker at the moment of its hit. It is a copy, so the death
    /// message and the death camera can still name and find the killer after it despawned.
    /// </summary>
    internal sealed class AttackerInfo
    {
        internal string Name;
        /// <summary>The creature's name key ($enemy_troll); the player name for a player.</summary>
        internal string NameKey;
        internal string PrefabName;
        internal int Level;
        /// <summary>A boss by the game's flag or by the boss catalog.</summary>
        internal bool IsBoss;
        /// <summary>A boss by the game's own flag with a verified instance key in ObjectKey.</summary>
        internal bool IsGameBoss;
        internal bool IsPlayer;
        /// <summary>The boss instance key the weekly report files the boss's kills under.</summary>
        internal string ObjectKey;
        internal bool HasPosition;
        internal Vector3 Position;
        internal ZDOID AttackerId;

        internal static AttackerInfo FromCharacter(Character attacker, ZDOID attackerId)
        {
            if (attacker == null)
            {
                return null;
            }
            AttackerInfo info = new AttackerInfo { AttackerId = attackerId, Level = 1 };
            Player player = attacker as Player;
            if (player != null)
            {
                info.IsPlayer = true;
                info.Name = ClientTextUtils.SanitizeUsername(player.GetPlayerName());
                info.NameKey = info.Name;
            }
            else
            {
                info.NameKey = attacker.m_name;
                info.PrefabName = BossCatalog.CleanPrefabName(attacker.gameObject.name);
                info.Level = Math.Max(1, attacker.GetLevel());
                BossInfo boss;
                bool catalogued = BossCatalog.TryGet(info.PrefabName, out boss);
                info.Name = catalogued ? boss.DisplayName : EnglishNames.CreatureFromGame(attacker.m_name, info.PrefabName);
                info.IsBoss = catalogued;
                if (attacker.IsBoss())
                {
                    info.IsBoss = true;
                    string key, prefab;
                    long user, id;
                    if (BossIdentity.TryGetIdentity(attacker, out key, out user, out id, out prefab))
                    {
                        info.ObjectKey = BossCatalog.InstanceKey(prefab, key);
                        info.IsGameBoss = true;
                    }
                }
            }
            try
            {
                info.Position = attacker.GetCenterPoint();
                info.HasPosition = true;
            }
            catch (Exception)
            {
                // A killer without a position is still named; the death camera just does not turn to it.
            }
            return info;
        }
    }
}
