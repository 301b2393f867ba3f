/*
 * Holds shared pieces of the relay: three feature toggles whose Start and Stop flip a static
 * Running flag, a patch installer, an English-name resolver, a one-time TLS 1.2 switch for
 * outgoing requests, and thin wrappers over ModLog. The patch installer applies the required
 * Harmony patch classes with no error handling and the optional ones one at a time, logging each
 * failure. Name resolution strips tags and treats a leading '$' as a localisation key. It asks the
 * game's Localization only while the selected language is English and caches those answers per
 * language. Failing that, it falls back to fixed creature and boss tables, then to word formatting
 * of the raw name. In PatchInstaller, EnglishNames and HttpSecurity, the entry and return tracing
 * is wrapped in RuleLog.IsOn() checks, so no message strings are built while it is off.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using HarmonyLib;
using KydlCore.Common;

namespace ValheimDiscordRelay
{
    /// <summary>
    /// A feature toggle whose enabled state is read from the client's ScreenshotServerEnabled
    /// entry; Start and Stop do no work beyond setting Running and logging it.
    /// </summary>
    internal sealed class ScreenshotsFeature : KydlCore.Core.IFeature
    {
        internal const string FeatureId = "screenshots";
        /// <summary>
        /// Static, so every instance of this class shares one flag, and other code can read it
        /// without holding the instance; only Start and Stop change it.
        /// </summary>
        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }
        public bool IsEnabled()
        {
            // The null test makes an unbound config entry count as off instead of throwing; that
            // result is passed to Functions.IsOn together with ModSettings.On.
            return Functions.IsOn(ModSettings.On,
                   ValheimDiscordRelay.Client.ClientConfig.ScreenshotServerEnabled != null &&
                   ValheimDiscordRelay.Client.ClientConfig.ScreenshotServerEnabled.Value);
        }
        public bool Start()
        {
            Running = true;
            ModLog.Verbose("ScreenshotsFeature.Start: started, running=" + Running);
            // Returns the flag just set, so Start reports true.
            return Running;
        }
        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("ScreenshotsFeature.Stop: stopped, running=" + Running);
            // Returns !Running, which is true right after the flag has been cleared, so Stop
            // reports success.
            return !Running;
        }
    }


    /// <summary>
    /// The same toggle pattern, driven by the server's ServerNotificationsEnabled entry; its static
    /// Running is separate from the other features' flags.
    /// </summary>
    internal sealed class ServerNotificationsFeature : KydlCore.Core.IFeature
    {
        internal const string FeatureId = "servernotifications";
        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }
        public bool IsEnabled()
        {
            // As in the screenshots toggle, a missing config entry counts as off.
            return Functions.IsOn(ModSettings.On,
                   ValheimDiscordRelay.Server.ServerConfig.ServerNotificationsEnabled != null &&
                   ValheimDiscordRelay.Server.ServerConfig.ServerNotificationsEnabled.Value);
        }
        public bool Start()
        {
            Running = true;
            ModLog.Verbose("ServerNotificationsFeature.Start: started, running=" + Running);
            return Running;
        }
        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("ServerNotificationsFeature.Stop: stopped, running=" + Running);
            return !Running;
        }
    }


    /// <summary>
    /// The same toggle pattern for the entry ReportConfig.Enabled, with its own static Running
    /// flag.
    /// </summary>
    internal sealed class WeeklyReportFeature : KydlCore.Core.IFeature
    {
        internal const string FeatureId = "weeklyreport";
        internal static bool Running { get; private set; }

        public string Id { get { return FeatureId; } }
        public bool IsEnabled()
        {
            // A null Enabled entry counts as off before Functions.IsOn sees it.
            return Functions.IsOn(ModSettings.On,
                   ValheimDiscordRelay.Report.ReportConfig.Enabled != null &&
                   ValheimDiscordRelay.Report.ReportConfig.Enabled.Value);
        }
        public bool Start()
        {
            Running = true;
            ModLog.Verbose("WeeklyReportFeature.Start: started, running=" + Running);
            return Running;
        }
        public bool Stop()
        {
            Running = false;
            ModLog.Verbose("WeeklyReportFeature.Stop: stopped, running=" + Running);
            return !Running;
        }
    }

    /// Defensive patch installation.
    internal static class PatchInstaller
    {
        /// <summary>
        /// Applies each required patch class in the listed order with no exception handling, so a
        /// failure in any PatchAll call propagates to the caller and the classes after it stay
        /// unpatched.
        /// </summary>
        internal static void ApplyRequired(Harmony harmony)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Verbose("PatchInstaller.ApplyRequired(harmony=" + harmony + ")");
            }
            harmony.PatchAll(typeof(ValheimDiscordRelay.Server.GameStartPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Server.GameShutdownPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Server.GameLogoutPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Server.ZNetDisconnectPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Server.ZNetShutdownPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Server.AdminSettingsRegistrationPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Server.ZNetAwakePatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.ChatSendTextPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.PlayerDamagePatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.PlayerDeathStatePatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.PlayerOnDeathPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.GameCameraDeathPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.GameSessionShutdownPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.BossDamagePatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.BossOnDeathPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Client.BossVideoRpcRegistrationPatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Report.ReportDamagePatch));
            harmony.PatchAll(typeof(ValheimDiscordRelay.Report.ReportCharacterDeathPatch));
        }

        /// <summary>
        /// Each class here goes through Optional, so one class that fails to patch is logged and
        /// the remaining classes are still tried.
        /// </summary>
        internal static void ApplyOptional(Harmony harmony)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Verbose("PatchInstaller.ApplyOptional(harmony=" + harmony + ")");
            }
            Optional(harmony, typeof(ValheimDiscordRelay.Report.ReportWindowRpcRegistrationPatch));
            Optional(harmony, typeof(ValheimDiscordRelay.Report.ReportWindowBlockControllerPatch));
            Optional(harmony, typeof(ValheimDiscordRelay.Report.ReportWindowBlockPlayerPatch));
            Optional(harmony, typeof(ValheimDiscordRelay.Report.ReportWindowCursorPatch));
            Optional(harmony, typeof(ValheimDiscordRelay.Report.ReportWindowEscapePatch));
            Optional(harmony, typeof(ValheimDiscordRelay.Report.ReportWindowScrollPatch));
        }

        /// <summary>
        /// Logs the class name and the full exception, then returns normally; the caller gets no
        /// signal that this class was skipped.
        /// </summary>
        private static void Optional(Harmony harmony, Type patchClass)
        {
            try { harmony.PatchAll(patchClass); }
            catch (Exception ex)
            {
                KydlCore.Common.ModLog.Error("PatchInstaller: could not apply the optional patch " + patchClass.Name + ". " + ex);
            }
        }
    }

    /// English names for game data.
    internal static class EnglishNames
    {
        /// <summary>
        /// Compared with ordinal equality against words FromWords has already lowercased, so the
        /// entries must stay lowercase. When one of them is the last word of an item name, it moves
        /// to the front: 'Sword_iron' -&gt; 'sword iron' -&gt; 'Iron sword'.
        /// </summary>
        private static readonly string[] MaterialWords =
        {
            "wood", "flint", "stone", "bone", "antler", "bronze", "copper", "iron",
            "silver", "blackmetal", "chitin", "crystal", "obsidian", "elderbark",
            "ancientbark", "flametal"
        };

        /// <summary>
        /// Two zero-width split points: a lowercase letter or digit followed by a capital
        /// ('BarrelFruit' -&gt; 'Barrel Fruit'), and the last capital of an uppercase run that
        /// begins a capitalised word ('ABCWord' -&gt; 'ABC Word'). Replace puts a space at each.
        /// </summary>
        private static readonly Regex CamelBoundary = new Regex(
            "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Localisation is used only when the selected language equals this name, ignoring case.
        /// </summary>
        private const string English = "English";
        /// <summary>
        /// The language string the cache was filled under; when the selected language differs from
        /// it (ordinal comparison), GameCache is emptied first.
        /// </summary>
        private static string _cacheLanguage;
        /// <summary>
        /// Maps a key to its English text, or to null for a key known not to resolve, so failed
        /// lookups are not repeated; TryGameEnglish stops adding keys once 512 are stored.
        /// </summary>
        private static readonly Dictionary<string, string> GameCache = new Dictionary<string, string>(StringComparer.Ordinal);

        // prefab -> the common English name (firmer than a generic prefab-name fallback).
        private static readonly Dictionary<string, string> CreatureByPrefab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boar", "Boar" }, { "Boar_piggy", "Piglet" }, { "Neck", "Neck" },
            { "Greyling", "Greyling" }, { "Deer", "Deer" }, { "Greydwarf", "Greydwarf" },
            { "Greydwarf_Elite", "Greydwarf Brute" }, { "Greydwarf_Shaman", "Greydwarf Shaman" },
            { "Troll", "Troll" }, { "Skeleton", "Skeleton" }, { "Skeleton_NoArcher", "Skeleton" },
            { "Skeleton_Poison", "Rancid Remains" }, { "Ghost", "Ghost" }, { "Surtling", "Surtling" },
            { "Draugr", "Draugr" }, { "Draugr_Elite", "Draugr Elite" }, { "Draugr_Ranged", "Draugr Archer" },
            { "Blob", "Blob" }, { "BlobElite", "Oozer" }, { "BlobTar", "Growth" },
            { "Leech", "Leech" }, { "Wraith", "Wraith" }, { "Abomination", "Abomination" },
            { "Serpent", "Serpent" }, { "Wolf", "Wolf" }, { "Hatchling", "Drake" },
            { "Fenring", "Fenring" }, { "StoneGolem", "Stone Golem" }, { "Bat", "Bat" },
            { "Goblin", "Fuling" }, { "GoblinArcher", "Fuling Archer" },
            { "GoblinBrute", "Fuling Berserker" }, { "GoblinShaman", "Fuling Shaman" },
            { "Lox", "Lox" }, { "Deathsquito", "Deathsquito" }, { "Hare", "Hare" },
            { "Volture", "Vulture" }, { "Seeker", "Seeker" }, { "SeekerBrute", "Seeker Soldier" },
            { "SeekerBrood", "Seeker Brood" }, { "Tick", "Tick" }, { "Gjall", "Gjall" },
            { "Dverger", "Dverger" }, { "Charred_Melee", "Charred Warrior" },
            { "Charred_Archer", "Charred Archer" }, { "Charred_Mage", "Charred Mage" },
            { "Asksvin", "Asksvin" }, { "Morgen", "Morgen" }, { "FallenValkyrie", "Fallen Valkyrie" }
        };

        /// <summary>
        /// FromWords tests these in order on creature names and removes only the first one that
        /// matches.
        /// </summary>
        private static readonly string[] CreatureKeyPrefixes = { "enemy_", "animal_", "npc_", "boss_" };

        /// <summary>
        /// Resolves a general shared name. If nothing is left after tag stripping, it falls back to
        /// ToEnglish of the prefab. A plain name is returned as given. A '$' key becomes the game's
        /// English text, or the key itself, '$' included, when none resolves; ToEnglish would
        /// instead format an unresolved key.
        /// </summary>
        internal static string FromGame(string sharedName, string prefabName)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.FromGame", 2.0, "EnglishNames.FromGame(sharedName=" + sharedName + ", prefabName=" + prefabName + ")");
            }
            string raw = BossCatalog.StripTags(sharedName);
            if (raw.Length == 0)
            {
                var __r_0 = ToEnglish(prefabName);
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.FromGame:68", 2.0, "EnglishNames.FromGame: returns " + __r_0 + " (line 68)");
                }
                return __r_0;
            }
            if (!IsKey(raw))
            {
                var __r_1 = raw;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.FromGame:71", 2.0, "EnglishNames.FromGame: returns " + __r_1 + " (line 71)");
                }
                return __r_1;
            }
            string english = TryGameEnglish(raw);
            var __r_2 = english != null ? english : raw;
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.FromGame:74", 2.0, "EnglishNames.FromGame: returns " + __r_2 + " (line 74)");
            }
            return __r_2;
        }

        /// Single source of truth for "clean a prefab/English name into readable English":
        /// tags stripped, underscores as spaces, CamelCase split, a short uppercase acronym
        /// kept -> "Firecracker_drop_01"->"Firecracker drop 01", "BarrelFruit"->"Barrel
        /// fruit", "AncientSeed"->"Ancient seed". A readable English name passes through
        /// unchanged; a key ($key) resolves through the game's English text when available.
        /// Items pass item:=true, which strips a leading "item_".
        internal static string ToEnglish(string name)
        {
            // The key test must run before LooksLikePrefabName, because that method rejects any
            // '$' as a non-letter. An unresolved key is formatted with item rules: in a
            // non-English client '$item_sword_iron' -> 'sword_iron' -> 'Iron sword'.
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.ToEnglish", 2.0, "EnglishNames.ToEnglish(name=" + name + ")");
            }
            string raw = BossCatalog.StripTags(name);
            if (raw.Length == 0)
            {
                var __r_3 = string.Empty;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.ToEnglish:88", 2.0, "EnglishNames.ToEnglish: returns " + __r_3 + " (line 88)");
                }
                return __r_3;
            }
            if (IsKey(raw))
            {
                string english = TryGameEnglish(raw);
                var __r_4 = english != null ? english : FromWords(raw, true);
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.ToEnglish:91", 2.0, "EnglishNames.ToEnglish: returns " + __r_4 + " (line 91)");
                }
                return __r_4;
            }
            if (LooksLikePrefabName(raw))
            {
                var __r_p = FromWords(raw, true);
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.ToEnglish:94", 2.0, "EnglishNames.ToEnglish: returns " + __r_p + " (line 94)");
                }
                return __r_p;
            }
            // Readable text, meaning anything with spaces or punctuation, or with no underscore or
            // CamelCase join, comes back unchanged apart from tag stripping.
            var __r_ = raw;
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.ToEnglish:96", 2.0, "EnglishNames.ToEnglish: returns " + __r_ + " (line 96)");
            }
            return __r_;
        }

        /// A creature's name in the game's own wording. The name a creature carries is
        /// a key ($enemy_skeleton_poison) or a prefab, and the English shown is the
        /// common name ("Skeleton_Poison" -> "Rancid Remains").
        internal static string CreatureFromGame(string nameKey, string prefabName)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.CreatureFromGame", 2.0, "EnglishNames.CreatureFromGame(nameKey=" + nameKey + ", prefabName=" + prefabName + ")");
            }
            // The key decides the path; the cleaned prefab is used only when there is no key, or
            // as the table fallback for an unresolved one.
            string raw = BossCatalog.StripTags(nameKey);
            string prefab = BossCatalog.CleanPrefabName(prefabName);
            if (raw.Length == 0)
            {
                // With no key, the prefab itself becomes the name for CreatureToEnglish, so no
                // separate prefab is passed.
                var __r_5 = CreatureToEnglish(prefab, null);
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.CreatureFromGame:178", 2.0, "EnglishNames.CreatureFromGame: returns " + __r_5 + " (line 178)");
                }
                return __r_5;
            }
            if (!IsKey(raw))
            {
                var __r_6 = raw;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.CreatureFromGame:181", 2.0, "EnglishNames.CreatureFromGame: returns " + __r_6 + " (line 181)");
                }
                return __r_6;
            }
            // A localisation that yields actual English wins; otherwise the prefab table,
            // and the raw key last.
            string english = TryGameEnglish(raw);
            // Localised text wins even when the prefab is also in the creature table.
            if (english != null)
            {
                var __r_7 = english;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.CreatureFromGame:185", 2.0, "EnglishNames.CreatureFromGame: returns " + __r_7 + " (line 185)");
                }
                return __r_7;
            }
            // Unlike CreatureToEnglish, an unmatched key is returned raw, '$' included, rather
            // than formatted.
            var __r_8 = FromCreatureTable(prefab) ?? raw;
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.CreatureFromGame:188", 2.0, "EnglishNames.CreatureFromGame: returns " + __r_8 + " (line 188)");
            }
            return __r_8;
        }

        /// A creature name -> English, prefab-first. A known prefab resolves to its common
        /// name ("GoblinBrute"->"Fuling Berserker") and an unmapped one is formatted;
        /// a name already in English passes.
        internal static string CreatureToEnglish(string name, string prefabName)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.CreatureToEnglish", 2.0, "EnglishNames.CreatureToEnglish(name=" + name + ", prefabName=" + prefabName + ")");
            }
            // The name is passed through CleanPrefabName before its tags are stripped, and that
            // result drives every branch below.
            string raw = BossCatalog.StripTags(BossCatalog.CleanPrefabName(name));
            if (raw.Length == 0)
            {
                var __r_9 = string.Empty;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.CreatureToEnglish:204", 2.0, "EnglishNames.CreatureToEnglish: returns " + __r_9 + " (line 204)");
                }
                return __r_9;
            }
            // A key tries localisation first, then the table looked up by the separate prefabName
            // (not by the key), then creature formatting. For example, '$enemy_skeleton_poison'
            // with no English text and no table hit -> 'skeleton_poison' -> 'Skeleton Poison'.
            if (IsKey(raw))
            {
                string english = TryGameEnglish(raw);
                if (english != null)
                {
                    var __r_10 = english;
                    if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                    {
                        KydlCore.Common.ModLog.Every("EnglishNames.CreatureToEnglish:210", 2.0, "EnglishNames.CreatureToEnglish: returns " + __r_10 + " (line 210)");
                    }
                    return __r_10;
                }
                var __r_11 = FromCreatureTable(BossCatalog.CleanPrefabName(prefabName)) ?? FromWords(raw, false);
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.CreatureToEnglish:213", 2.0, "EnglishNames.CreatureToEnglish: returns " + __r_11 + " (line 213)");
                }
                return __r_11;
            }
            // A name that is not a key is treated as a prefab and looked up before any formatting,
            // so 'GoblinBrute' -> 'Fuling Berserker'.
            string known = FromCreatureTable(raw);
            if (known != null)
            {
                var __r_12 = known;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.CreatureToEnglish:218", 2.0, "EnglishNames.CreatureToEnglish: returns " + __r_12 + " (line 218)");
                }
                return __r_12;
            }
            // When neither table knows the name, creature formatting capitalises every word:
            // 'Troll_Ranged' -> 'Troll Ranged'.
            if (LooksLikePrefabName(raw))
            {
                var __r_13 = FromWords(raw, false);
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.CreatureToEnglish:221", 2.0, "EnglishNames.CreatureToEnglish: returns " + __r_13 + " (line 221)");
                }
                return __r_13;
            }
            var __r_13b = raw;
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.CreatureToEnglish:223", 2.0, "EnglishNames.CreatureToEnglish: returns " + __r_13b + " (line 223)");
            }
            return __r_13b;
        }

        /// <summary>
        /// Returns null for an empty prefab or one that neither table knows, which lets callers
        /// chain ?? fallbacks.
        /// </summary>
        private static string FromCreatureTable(string prefab)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.FromCreatureTable", 2.0, "EnglishNames.FromCreatureTable(prefab=" + prefab + ")");
            }
            if (string.IsNullOrEmpty(prefab))
            {
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.FromCreatureTable:230", 2.0, "EnglishNames.FromCreatureTable: returns null (line 230) - inputs (prefab=" + prefab + ")");
                }
                return null;
            }
            string english;
            // CreatureByPrefab compares keys ignoring case, so 'goblinbrute' matches too.
            if (CreatureByPrefab.TryGetValue(prefab, out english))
            {
                var __r_14 = english;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.FromCreatureTable:234", 2.0, "EnglishNames.FromCreatureTable: returns " + __r_14 + " (line 234)");
                }
                return __r_14;
            }
            BossInfo boss;
            // Bosses come from BossCatalog rather than CreatureByPrefab; their DisplayName is used
            // as is.
            if (BossCatalog.TryGet(prefab, out boss))
            {
                var __r_15 = boss.DisplayName;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.FromCreatureTable:238", 2.0, "EnglishNames.FromCreatureTable: returns " + __r_15 + " (line 238)");
                }
                return __r_15;
            }
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.FromCreatureTable:240", 2.0, "EnglishNames.FromCreatureTable: returns null (line 240) - inputs (prefab=" + prefab + ")");
            }
            return null;
        }

        /// A "$key" resolved against the game's own language, but ONLY when that language
        /// is English, so a non-English client never mixes untranslated text into the
        /// English relay. The result is cached per key. Returns null when no English name
        /// is available; the caller then formats the key.
        private static string TryGameEnglish(string key)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.TryGameEnglish", 2.0, "EnglishNames.TryGameEnglish(key=" + key + ")");
            }
            // The cache access sits inside the try as well, so any exception here yields null and
            // the caller falls back to its own formatting.
            try
            {
                Localization loc = Localization.instance;
                if (loc == null)
                {
                    if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                    {
                        KydlCore.Common.ModLog.Every("EnglishNames.TryGameEnglish:255", 2.0, "EnglishNames.TryGameEnglish: returns null (line 255) - inputs (key=" + key + ")");
                    }
                    return null;
                }
                string language = loc.GetSelectedLanguage();
                if (!string.Equals(language, English, StringComparison.OrdinalIgnoreCase))
                {
                    if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                    {
                        KydlCore.Common.ModLog.Every("EnglishNames.TryGameEnglish:259", 2.0, "EnglishNames.TryGameEnglish: returns null (line 259) - inputs (key=" + key + ")");
                    }
                    return null;
                }
                // Both 'English' and 'english' pass the check above, but they differ ordinally, so
                // a switch between them also clears the cache.
                if (!string.Equals(_cacheLanguage, language, StringComparison.Ordinal))
                {
                    GameCache.Clear();
                    _cacheLanguage = language;
                }
                string cached;
                if (GameCache.TryGetValue(key, out cached))
                {
                    var __r_16 = cached;
                    if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                    {
                        KydlCore.Common.ModLog.Every("EnglishNames.TryGameEnglish:269", 2.0, "EnglishNames.TryGameEnglish: returns " + __r_16 + " (line 269)");
                    }
                    return __r_16;
                }
                string localized = BossCatalog.StripTags(loc.Localize(key));
                // Localize's output counts as English only if it is non-empty, does not start with
                // '$' or '[', and is not the key itself, ignoring case; anything else is treated
                // as a missing translation.
                bool resolved = localized.Length > 0 && localized[0] != '$' && localized[0] != '[' && !string.Equals(localized, key, StringComparison.OrdinalIgnoreCase);
                cached = resolved ? localized : null;
                // Null results are stored too. Once 512 keys are held, new keys are still resolved
                // each time but no longer remembered, while the existing entries stay.
                if (GameCache.Count < 512) { GameCache[key] = cached; }
                var __r_17 = cached;
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.TryGameEnglish:284", 2.0, "EnglishNames.TryGameEnglish: returns " + __r_17 + " (line 284)");
                }
                return __r_17;
            }
            catch (Exception ex)
            {
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    ValheimDiscordRelay.Core.RuleLog.Verbose("EnglishNames.286: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
                if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                {
                    KydlCore.Common.ModLog.Every("EnglishNames.TryGameEnglish:289", 2.0, "EnglishNames.TryGameEnglish: returns null (line 289) - inputs (key=" + key + ")");
                }
                return null;
            }
        }

        private static bool IsKey(string text)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.IsKey", 2.0, "EnglishNames.IsKey(text=" + text + ")");
            }
            // A lone '$' is not a key; at least one character must follow it.
            var __r_18 = text.Length > 1 && text[0] == '$';
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.IsKey:298", 2.0, "EnglishNames.IsKey: returns " + __r_18 + " (line 298)");
            }
            return __r_18;
        }

        /// True for a raw asset name (a prefab such as "charred_melee"), false for readable
        /// text. The trigger is a word-boundary signal that only a name carries: an
        /// underscore or a CamelCase join, never produced by normal prose, so a
        /// readable English name stays exactly as the game spells it.
        private static bool LooksLikePrefabName(string text)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.LooksLikePrefabName", 2.0, "EnglishNames.LooksLikePrefabName(text=" + text + ")");
            }
            // Names under four characters never count as prefab-like, so a short name such as
            // 'Bat' passes through unchanged.
            if (text.Length < 4) { if (ValheimDiscordRelay.Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("EnglishNames.LooksLikePrefabName:309", 2.0, "EnglishNames.LooksLikePrefabName: returns false (line 309) - inputs (text=" + text + ")"); } return false; }
            bool camelJoin = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Characters are checked left to right, so an underscore counts only if no space
                // or punctuation comes before it: 'Fire drake_x' returns false at the space.
                if (c == '_') { if (ValheimDiscordRelay.Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("EnglishNames.LooksLikePrefabName:316", 2.0, "EnglishNames.LooksLikePrefabName: returns true (line 316) - inputs (text=" + text + ")"); } return true; }
                if (!char.IsLetterOrDigit(c)) { if (ValheimDiscordRelay.Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("EnglishNames.LooksLikePrefabName:319", 2.0, "EnglishNames.LooksLikePrefabName: returns false (line 319) - inputs (text=" + text + ")"); } return false; }
                // A join is a capital after a non-capital at any index but 0. An all-caps run such
                // as 'TROLL' sets nothing, but 'Item2X' does, since a digit is not uppercase.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(text[i - 1])) { camelJoin = true; }
            }
            var __r_19 = camelJoin;
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.LooksLikePrefabName:325", 2.0, "EnglishNames.LooksLikePrefabName: returns " + __r_19 + " (line 325)");
            }
            return __r_19;
        }

        /// A prefab name and the game's own "$key" become readable English: underscores
        /// and CamelCase turned into spaces ("Firecracker_drop_01" -> "Firecracker drop
        /// 01", "BarrelFruit" -> "Barrel fruit", "CavePuffball" -> "Cave puffball"); an
        /// uppercase word of up to 3 characters keeps its case; for items a trailing
        /// material word is carried to the front. Localisation still wins over this in
        /// the caller.
        private static string FromWords(string text, bool item)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.FromWords", 2.0, string.Format("EnglishNames.FromWords(text={0}, item={1})", text, item));
            }
            // Every leading '$' is trimmed, so a key and a prefab with the same words format
            // alike.
            string value = text.Trim().TrimStart('$');
            if (item)
            {
                if (value.StartsWith("item_", StringComparison.OrdinalIgnoreCase))
                {
                    value = value.Substring(5);
                }
            }
            else
            {
                // A creature name starts with a family prefix (enemy_, animal_, ...);
                // stripping it keeps a formatted creature name from leading with "enemy".
                foreach (string prefix in CreatureKeyPrefixes)
                {
                    if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        value = value.Substring(prefix.Length);
                        break;
                    }
                }
            }
            // Camel boundaries are spaced before underscores turn into spaces; the split with
            // RemoveEmptyEntries then drops the empty pieces left by doubled separators.
            value = CamelBoundary.Replace(value, " ").Replace('_', ' ');
            List<string> words = new List<string>();
            foreach (string raw in value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Longer uppercase runs (TROLLHIDE) are lowercased so the output reads "Trollhide".
                bool acronym = raw.Length <= 3 && raw == raw.ToUpperInvariant();
                // Words of up to three all-uppercase characters, digit-only words such as '01'
                // among them, keep their case; every other word is lowercased here and capitalised
                // below.
                words.Add(acronym ? raw : raw.ToLowerInvariant());
            }
            // Input made only of separators, such as '____', leaves no words and yields an empty
            // string.
            if (words.Count == 0) { var __r_20 = string.Empty; if (ValheimDiscordRelay.Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("EnglishNames.FromWords:369", 2.0, "EnglishNames.FromWords: returns " + __r_20 + " (line 369)"); } return __r_20; }
            // The material move needs at least two words, so a lone 'iron' stays as it is.
            if (item && words.Count >= 2 && IsMaterial(words[words.Count - 1]))
            {
                string material = words[words.Count - 1];
                words.RemoveAt(words.Count - 1);
                words.Insert(0, material);
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length + 2);
            for (int i = 0; i < words.Count; i++)
            {
                if (i > 0) { sb.Append(' '); }
                string word = words[i];
                // Items capitalise only the first word; an uppercase acronym keeps its run.
                if ((!item || i == 0) && word.Length > 0 && word != word.ToUpperInvariant())
                {
                    char head = char.ToUpperInvariant(word[0]);
                    word = head + word.Substring(1);
                }
                sb.Append(word);
            }
            if (item && sb.Length > 0) { sb[0] = char.ToUpperInvariant(sb[0]); }
            var __r = sb.ToString();
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.FromWords:396", 2.0, "EnglishNames.FromWords: returns " + __r + " (line 396)");
            }
            return __r;
        }

        /// <summary>
        /// An exact ordinal match against the lowercase MaterialWords; the word must already be
        /// lowercased.
        /// </summary>
        private static bool IsMaterial(string word)
        {
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.IsMaterial", 2.0, "EnglishNames.IsMaterial(word=" + word + ")");
            }
            foreach (string material in MaterialWords)
            {
                if (string.Equals(word, material, StringComparison.Ordinal))
                {
                    if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                    {
                        KydlCore.Common.ModLog.Every("EnglishNames.IsMaterial:405", 2.0, "EnglishNames.IsMaterial: returns true (line 405) - inputs (word=" + word + ")");
                    }
                    return true;
                }
            }
            if (ValheimDiscordRelay.Core.RuleLog.IsOn())
            {
                KydlCore.Common.ModLog.Every("EnglishNames.IsMaterial:408", 2.0, "EnglishNames.IsMaterial: returns false (line 408) - inputs (word=" + word + ")");
            }
            return false;
        }
    }

    /// <summary>
    /// Adds TLS 1.2 to the process-wide ServicePointManager protocol set, which applies to requests
    /// made through that stack.
    /// </summary>
    internal static class HttpSecurity
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Set after the first attempt whether or not it succeeded, so a failure is warned about
        /// once and never retried; volatile makes the unlocked read see the value written under the
        /// lock.
        /// </summary>
        private static volatile bool _done;

        // Cheap fast path after the first run; once per process otherwise.
        internal static void EnsureTls12()
        {
            if (_done) { if (ValheimDiscordRelay.Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("HttpSecurity.EnsureTls12:26", 2.0, "HttpSecurity.EnsureTls12: returns (line 26) - when _done: _done=" + _done); } return; }
            lock (Sync)
            {
                // Checked again under the lock, so a thread that waited here does not repeat the
                // work once another thread has finished it.
                if (_done) { if (ValheimDiscordRelay.Core.RuleLog.IsOn()) { KydlCore.Common.ModLog.Every("HttpSecurity.EnsureTls12:31", 2.0, "HttpSecurity.EnsureTls12: returns (line 31) - when _done: _done=" + _done); } return; }
                try
                {
                    SecurityProtocolType before = ServicePointManager.SecurityProtocol;
                    // ORs TLS 1.2 into the existing flags rather than replacing them, so protocols
                    // already enabled stay enabled; when TLS 1.2 is already present, the setter is
                    // not called.
                    if ((before & SecurityProtocolType.Tls12) == 0)
                    {
                        ServicePointManager.SecurityProtocol = before | SecurityProtocolType.Tls12;
                    }
                }
                catch (Exception ex)
                {
                    if (ValheimDiscordRelay.Core.RuleLog.IsOn())
                    {
                        ValheimDiscordRelay.Core.RuleLog.Verbose("HttpSecurity.38: caught " + ex.GetType().FullName + ": " + ex.Message);
                    }
                    RelayDiagnostics.Warning("Could not enable TLS 1.2 for Discord requests: " + ex.Message);
                }
                _done = true;
            }
        }
    }

    /// Central logging helpers.
    /// Routes mod diagnostics through KydlCore's ModLog, which owns the Verbose enable
    /// flag and prefixes every line.
    internal static class RelayDiagnostics
    {
        /// <summary>
        /// Debug goes to ModLog.Verbose, so its output follows ModLog's verbose switch; Warning
        /// maps to ModLog.Warn.
        /// </summary>
        internal static void Debug(string message) { ModLog.Verbose(message); }
        internal static void Info(string message) { ModLog.Info(message); }
        internal static void Warning(string message) { ModLog.Warn(message); }
        internal static void Error(string message) { ModLog.Error(message); }
        /// <summary>
        /// Appends the exception on a new line; string concatenation calls Exception.ToString, so
        /// the type, message and stack trace are included.
        /// </summary>
        internal static void Error(string message, Exception ex) { ModLog.Error(message + Environment.NewLine + ex); }

        // Self-test: checks one value against the value it must have, within a tolerance.
        internal static bool Check(string what, double actual, double expected, double tolerance, string unit)
        {
            // The result comes straight from ModLog.Check, unchanged.
            return ModLog.Check(what, actual, expected, tolerance, unit);
        }
    }
}
