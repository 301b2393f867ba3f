/*
 * Turns the hit type of a lethal hit that did not come from an entity into text for death
 * announcements, and carries the result. ResolveEnvironmentalDeath first asks QuoteKindOf for a
 * dedicated quote bundle and passes it to DeathQuotes.PickKind. For ten further hazard types it
 * instead passes a lowercase phrase from DescribeCause to DeathQuotes.PickEnvironmental, and any
 * other type yields null. EnvironmentalCauseName gives a capitalized short label for the same
 * twenty-two hit types that ResolveEnvironmentalDeath can resolve, so the two agree on which hits
 * count as environmental. SanitizePlainText flattens any text to a single bounded chat line, and
 * DeathMessage pairs an in-game line with a Discord line plus optional killer details.
 */
using KydlCore.Common;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client {
    /// <summary>
    /// Pure English phrases for non-PvP deaths. The Discord embed still uses
    /// the full quotes + damage name; the in-game chat line uses the same words
    /// without attacker damage bonuses or HitData enum codes.
    /// </summary>
    internal static class DeathCauseNames {
        /// <summary>Returns the quotes bundle key for a lethal hit from the world.</summary>
        internal static DeathQuoteKind? QuoteKindOf(HitData.HitType type) {
            // Every method here opens with the same trace pattern. RuleLog.IsOn() is tested first,
            // so the interpolated message is built only when that check passes. The key given to
            // ModLog.Every is a fixed label for each call site, and 2.0 is passed unchanged on
            // every call.
            if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf", 2.0, $"DeathCauseNames.QuoteKindOf(type={type})");
            // Only world hazards with a dedicated quote bundle are mapped here. Drowning and Water
            // share Swimming. All other types return null, including the ten that
            // ResolveEnvironmentalDeath phrases through DescribeCause.
            switch (type) {
                // Each mapped case copies its DeathQuoteKind into a local so the trace prints the
                // exact value returned. A type added to this switch is picked up by
                // ResolveEnvironmentalDeath with no other change, because that method consults
                // this switch before anything else.
                case HitData.HitType.Tree: {
                    var zz_r = DeathQuoteKind.Tree;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:405", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 405)");
                    return zz_r;
                }
                case HitData.HitType.Cart: {
                    var zz_r = DeathQuoteKind.Cart;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:406", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 406)");
                    return zz_r;
                }
                case HitData.HitType.Boat: {
                    var zz_r = DeathQuoteKind.Boat;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:407", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 407)");
                    return zz_r;
                }
                case HitData.HitType.Structural: {
                    var zz_r = DeathQuoteKind.Structure;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:408", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 408)");
                    return zz_r;
                }
                case HitData.HitType.Stalagtite: {
                    var zz_r = DeathQuoteKind.Stalagmite;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:409", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 409)");
                    return zz_r;
                }
                case HitData.HitType.DrawBridge: {
                    var zz_r = DeathQuoteKind.DrawBridge;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:410", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 410)");
                    return zz_r;
                }
                case HitData.HitType.Turret: {
                    var zz_r = DeathQuoteKind.Turret;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:411", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 411)");
                    return zz_r;
                }
                case HitData.HitType.Catapult: {
                    var zz_r = DeathQuoteKind.Catapult;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:412", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 412)");
                    return zz_r;
                }
                case HitData.HitType.Impact: {
                    var zz_r = DeathQuoteKind.Impact;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:413", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 413)");
                    return zz_r;
                }
                case HitData.HitType.Drowning:
                case HitData.HitType.Water: {
                    var zz_r = DeathQuoteKind.Swimming;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:416", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 416)");
                    return zz_r;
                }
                // AshlandsOcean gets its own bundle rather than Swimming. Lethal Ashlands sea hits
                // therefore never draw from the Swimming quotes, even though they are water
                // hazards too.
                case HitData.HitType.AshlandsOcean: {
                    var zz_r = DeathQuoteKind.AshlandsSea;
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:417", 2.0, $"DeathCauseNames.QuoteKindOf: returns {zz_r} (line 417)");
                    return zz_r;
                }
                // Returning null, not a default kind, is what tells ResolveEnvironmentalDeath to
                // fall through to its second switch. This trace includes the input type, so
                // unmapped hits can be identified in the log.
                default: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.QuoteKindOf:418", 2.0, $"DeathCauseNames.QuoteKindOf: returns null (line 418) - inputs (type={type})");
                    return null;
                }
            }
        }

        /// <summary>
        /// Resolve a lethal environmental hit (non-entity) to a death line.
        /// Returns null for other hit types.
        /// </summary>
        internal static string ResolveEnvironmentalDeath(HitData hit, string player) {
            // Resolution order matters. The quote-bundle lookup runs before the phrase switch, so
            // if a type were ever both mapped by QuoteKindOf and listed below, the bundle would
            // win and DescribeCause would not be used for it.
            if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.ResolveEnvironmentalDeath", 2.0, $"DeathCauseNames.ResolveEnvironmentalDeath(hit={hit}, player={player})");
            // A null hit yields null, the same result as an unsupported hit type, so callers
            // cannot tell the two apart from the return value alone.
            if (hit == null) {
                if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.ResolveEnvironmentalDeath:426", 2.0, $"DeathCauseNames.ResolveEnvironmentalDeath: returns null (line 426) - inputs (hit={hit}, player={player})");
                return null;
            }
            // m_hitType is the only part of the hit this method reads. Damage amounts and any
            // other fields of the hit do not influence the chosen line; only the hit type and the
            // player name do.
            var kind = QuoteKindOf(hit.m_hitType);
            if (kind != null) {
                // kind.Value is read only inside the non-null branch, so it cannot throw. The
                // player string goes to DeathQuotes as given, and this method does no sanitizing
                // of it.
                var zz_r = DeathQuotes.PickKind(player, kind.Value);
                if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.ResolveEnvironmentalDeath:430", 2.0, $"DeathCauseNames.ResolveEnvironmentalDeath: returns {zz_r} (line 430)");
                return zz_r;
            }
            // The ten labels below act as an allow-list of types with no quote bundle that still
            // count as environmental. For example, Fall matches no case in QuoteKindOf, matches
            // here, and ends as PickEnvironmental(player, "falling"). A type absent from both
            // switches returns null.
            switch (hit.m_hitType) {
                case HitData.HitType.Fall:
                case HitData.HitType.Burning:
                case HitData.HitType.Freezing:
                case HitData.HitType.Poisoned:
                case HitData.HitType.Smoke:
                case HitData.HitType.EdgeOfWorld:
                case HitData.HitType.Self:
                case HitData.HitType.CinderFire:
                case HitData.HitType.AshlandsLava:
                case HitData.HitType.Incinerator:
                    break;
                // Anything reaching this default had no quote bundle and is not on the allow-list.
                // The null result leaves the caller to build the death line some other way.
                default: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.ResolveEnvironmentalDeath:447", 2.0, $"DeathCauseNames.ResolveEnvironmentalDeath: returns null (line 447) - inputs (hit={hit}, player={player})");
                    return null;
                }
            }
            // Every type that gets past the switch has its own case in DescribeCause, so the "the
            // elements" fallback is never used on this path. For AshlandsLava, for example, the
            // phrase handed to PickEnvironmental is "taking a dip in lava".
            var zz_r2 = DeathQuotes.PickEnvironmental(player, DescribeCause(hit.m_hitType));
            if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.ResolveEnvironmentalDeath:444", 2.0, $"DeathCauseNames.ResolveEnvironmentalDeath: returns {zz_r2} (line 444)");
            return zz_r2;
        }

        /// <summary>
        /// Short human name for the colored destruction footer on Discord
        /// ("Collapsing structure", "Falling tree", ...). Null for causes
        /// handled elsewhere (attacker damage, plain environmental death).
        /// </summary>
        internal static string EnvironmentalCauseName(HitData.HitType type) {
            // These labels are capitalized nouns for display, unlike the lowercase phrases from
            // DescribeCause. The same hit type can therefore read "Fall damage" here and "falling"
            // there.
            if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName", 2.0, $"DeathCauseNames.EnvironmentalCauseName(type={type})");
            // The twenty-two cases are the twelve types QuoteKindOf maps plus the ten on
            // ResolveEnvironmentalDeath's allow-list. For a non-null hit, this method returns a
            // label exactly when that method returns a line, so keep both in step when adding a
            // hit type. Drowning and Water share one quote bundle but get different labels here,
            // "Drowning" and "Water damage".
            switch (type) {
                case HitData.HitType.Drowning: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:462", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Drowning\" (line 462) - inputs (type={type})");
                    return "Drowning";
                }
                case HitData.HitType.Burning: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:463", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Burning\" (line 463) - inputs (type={type})");
                    return "Burning";
                }
                case HitData.HitType.Freezing: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:464", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Freezing\" (line 464) - inputs (type={type})");
                    return "Freezing";
                }
                case HitData.HitType.Poisoned: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:465", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Poison\" (line 465) - inputs (type={type})");
                    return "Poison";
                }
                case HitData.HitType.Water: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:466", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Water damage\" (line 466) - inputs (type={type})");
                    return "Water damage";
                }
                case HitData.HitType.Smoke: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:467", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Smoke\" (line 467) - inputs (type={type})");
                    return "Smoke";
                }
                case HitData.HitType.EdgeOfWorld: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:468", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Edge of the world\" (line 468) - inputs (type={type})");
                    return "Edge of the world";
                }
                case HitData.HitType.CinderFire: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:469", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Cinder fire\" (line 469) - inputs (type={type})");
                    return "Cinder fire";
                }
                case HitData.HitType.AshlandsOcean: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:470", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Ashlands ocean\" (line 470) - inputs (type={type})");
                    return "Ashlands ocean";
                }
                case HitData.HitType.AshlandsLava: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:471", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Lava\" (line 471) - inputs (type={type})");
                    return "Lava";
                }
                case HitData.HitType.Incinerator: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:472", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Incinerator\" (line 472) - inputs (type={type})");
                    return "Incinerator";
                }
                case HitData.HitType.Fall: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:473", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Fall damage\" (line 473) - inputs (type={type})");
                    return "Fall damage";
                }
                case HitData.HitType.Self: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:474", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Self-inflicted damage\" (line 474) - inputs (type={type})");
                    return "Self-inflicted damage";
                }
                case HitData.HitType.Tree: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:475", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Falling tree\" (line 475) - inputs (type={type})");
                    return "Falling tree";
                }
                case HitData.HitType.Cart: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:476", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Cart\" (line 476) - inputs (type={type})");
                    return "Cart";
                }
                case HitData.HitType.Boat: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:477", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Boat\" (line 477) - inputs (type={type})");
                    return "Boat";
                }
                case HitData.HitType.Structural: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:478", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Collapsing structure\" (line 478) - inputs (type={type})");
                    return "Collapsing structure";
                }
                case HitData.HitType.Stalagtite: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:479", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Falling stalactite\" (line 479) - inputs (type={type})");
                    return "Falling stalactite";
                }
                case HitData.HitType.DrawBridge: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:480", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Drawbridge\" (line 480) - inputs (type={type})");
                    return "Drawbridge";
                }
                case HitData.HitType.Turret: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:481", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Turret\" (line 481) - inputs (type={type})");
                    return "Turret";
                }
                case HitData.HitType.Catapult: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:482", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Catapult\" (line 482) - inputs (type={type})");
                    return "Catapult";
                }
                case HitData.HitType.Impact: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:483", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns \"Impact damage\" (line 483) - inputs (type={type})");
                    return "Impact damage";
                }
                // Null lets a caller skip the cause footer. Unlike DescribeCause, this method has
                // no generic fallback label.
                default: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.EnvironmentalCauseName:484", 2.0, $"DeathCauseNames.EnvironmentalCauseName: returns null (line 484) - inputs (type={type})");
                    return null;
                }
            }
        }

        /// <summary>
        /// Natural English phrase for a damage source ("the elements", etc.).
        /// </summary>
        internal static string DescribeCause(HitData.HitType type) {
            // Returns lowercase phrases, in contrast to the capitalized labels of
            // EnvironmentalCauseName. Explicit cases exist only for the ten allow-listed types
            // from ResolveEnvironmentalDeath.
            if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause", 2.0, $"DeathCauseNames.DescribeCause(type={type})");
            switch (type) {
                case HitData.HitType.Burning: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:497", 2.0, $"DeathCauseNames.DescribeCause: returns \"burning\" (line 497) - inputs (type={type})");
                    return "burning";
                }
                case HitData.HitType.Freezing: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:498", 2.0, $"DeathCauseNames.DescribeCause: returns \"freezing\" (line 498) - inputs (type={type})");
                    return "freezing";
                }
                case HitData.HitType.Poisoned: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:499", 2.0, $"DeathCauseNames.DescribeCause: returns \"poisoning\" (line 499) - inputs (type={type})");
                    return "poisoning";
                }
                case HitData.HitType.Smoke: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:500", 2.0, $"DeathCauseNames.DescribeCause: returns \"smoke inhalation\" (line 500) - inputs (type={type})");
                    return "smoke inhalation";
                }
                case HitData.HitType.EdgeOfWorld: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:501", 2.0, $"DeathCauseNames.DescribeCause: returns \"the edge of the world\" (line 501) - inputs (type={type})");
                    return "the edge of the world";
                }
                case HitData.HitType.CinderFire: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:502", 2.0, $"DeathCauseNames.DescribeCause: returns \"cinder fire\" (line 502) - inputs (type={type})");
                    return "cinder fire";
                }
                case HitData.HitType.AshlandsLava: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:503", 2.0, $"DeathCauseNames.DescribeCause: returns \"taking a dip in lava\" (line 503) - inputs (type={type})");
                    return "taking a dip in lava";
                }
                case HitData.HitType.Incinerator: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:504", 2.0, $"DeathCauseNames.DescribeCause: returns \"getting incinerated\" (line 504) - inputs (type={type})");
                    return "getting incinerated";
                }
                case HitData.HitType.Fall: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:505", 2.0, $"DeathCauseNames.DescribeCause: returns \"falling\" (line 505) - inputs (type={type})");
                    return "falling";
                }
                case HitData.HitType.Self: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:506", 2.0, $"DeathCauseNames.DescribeCause: returns \"self-inflicted damage\" (line 506) - inputs (type={type})");
                    return "self-inflicted damage";
                }
                // Any other type, including quote-bundle types such as Tree or Water, gets this
                // generic phrase. A direct caller therefore never receives null from this method.
                default: {
                    if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.DescribeCause:507", 2.0, $"DeathCauseNames.DescribeCause: returns \"the elements\" (line 507) - inputs (type={type})");
                    return "the elements";
                }
            }
        }

        /// <summary>
        /// Best-effort plain text for chat: a single trimmed line,
        /// truncated to 120 characters.
        /// </summary>
        internal static string SanitizePlainText(string value) {
            // The trace prints the raw value before sanitizing, so the logged text may still
            // contain line breaks or exceed the length limit.
            if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.SanitizePlainText", 2.0, $"DeathCauseNames.SanitizePlainText(value={value})");
            // Null, empty and whitespace-only input all return "Unknown", so callers always get a
            // non-empty string back.
            if (string.IsNullOrWhiteSpace(value)) {
                if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.SanitizePlainText:515", 2.0, $"DeathCauseNames.SanitizePlainText: returns \"Unknown\" (line 515) - inputs (value={value})");
                return "Unknown";
            }
            // Each carriage return and each line feed becomes its own space, so "\r\n" leaves two
            // spaces. Runs of whitespace inside the text are kept and only the ends are trimmed.
            // Trimming happens before the length check, so leading or trailing blanks do not count
            // toward the limit.
            var line = value.Replace("\r", " ").Replace("\n", " ").Trim();
            // The cut keeps 119 characters and appends a single ellipsis character, making the
            // result exactly 120 long. For example, a 150-character line becomes its first 119
            // characters plus "…", while a line of exactly 120 is returned untouched.
            if (line.Length > 120) line = line.Substring(0, 119) + "…";
            var zz_r = line;
            if (RuleLog.IsOn()) ModLog.Every("DeathCauseNames.SanitizePlainText:520", 2.0, $"DeathCauseNames.SanitizePlainText: returns {zz_r} (line 520)");
            return zz_r;
        }
    }

    /// <summary>
    /// Two phrasings of the same death event. <see cref="Game"/> is a pure English
    /// sentence for Valheim's in-game chat bubble (no HitData enum codes). <see cref="Discord"/> keeps
    /// the flavor quote + damage name (used only by embeds).
    /// </summary>
    internal sealed class DeathMessage {
        /// <summary>
        /// Game and Discord are set only by the constructor in the shown code. Both are mutable
        /// fields, so either text can be replaced after construction.
        /// </summary>
        internal string Game;
        internal string Discord;
        /// <summary>
        /// Killer, FinishingDamage, FinishingType and CauseName are not set by the constructor or
        /// by Same. They keep their defaults (null, or 0f for FinishingDamage) until assigned, and
        /// readers must handle those defaults.
        /// </summary>
        internal AttackerInfo Killer;
        internal float FinishingDamage;
        internal string FinishingType;
        internal string CauseName;

        /// <summary>
        /// Neither argument is checked, so a null game or discord string is stored as is.
        /// </summary>
        internal DeathMessage(string game, string discord) {
            if (RuleLog.IsOn()) ModLog.Every("DeathMessage.DeathMessage", 2.0, $"DeathMessage.DeathMessage(game={game}, discord={discord})");
            Game = game;
            Discord = discord;
        }

        /// <summary>
        /// Builds a message whose two outputs read the same: the one string goes into both Game and
        /// Discord, and the killer and cause fields stay at their defaults.
        /// </summary>
        internal static DeathMessage Same(string text) {
            if (RuleLog.IsOn()) ModLog.Every("DeathMessage.Same", 2.0, $"DeathMessage.Same(text={text})");
            var zz_r = new DeathMessage(text, text);
            if (RuleLog.IsOn()) ModLog.Every("DeathMessage.Same:52", 2.0, $"DeathMessage.Same: returns {zz_r} (line 52)");
            return zz_r;
        }
    }
}
