/*
 * Holds client-side text helpers: one reports whether the player is typing into chat, the console
 * or a text input box, one builds the local player's display name, and one reduces text to a
 * fragment usable in a file name. GetLocalPlayerName hands a readable name to SanitizeUsername.
 * Both fall back to the literal "Valheim Player" when no usable name exists. All methods are
 * static and keep no state.
 */
using System;
using System.IO;
using System.Text;
using KydlCore.Common;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    internal static class ClientTextUtils
    {
        /// <summary>
        /// Returns true as soon as any of the three inputs holds focus or is visible. If querying
        /// the UI throws, the exception is logged and the answer is false.
        /// </summary>
        internal static bool IsTypingInGame()
        {
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus())
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ClientTextUtils.IsTypingInGame:24", 2d, string.Format("ClientTextUtils.IsTypingInGame: returns true (line 24) - when Chat.instance != null && Chat.instance.HasFocus(): Chat.instance={0}", Chat.instance));
                    }
                    return true;
                }
                if (Console.IsVisible())
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ClientTextUtils.IsTypingInGame:27", 2d, string.Format("ClientTextUtils.IsTypingInGame: returns true (line 27) - returns {0}", true));
                    }
                    return true;
                }
                if (TextInput.IsVisible())
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ClientTextUtils.IsTypingInGame:30", 2d, string.Format("ClientTextUtils.IsTypingInGame: returns true (line 30) - returns {0}", true));
                    }
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("ClientTextUtils.31: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClientTextUtils.IsTypingInGame:37", 2d, string.Format("ClientTextUtils.IsTypingInGame: returns false (line 37) - returns {0}", false));
            }
            return false;
        }

        /// <summary>
        /// Falls back to "Valheim Player" in three cases: there is no local player, the name is
        /// blank, or reading the name throws.
        /// </summary>
        internal static string GetLocalPlayerName()
        {
            if (Player.m_localPlayer == null)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClientTextUtils.GetLocalPlayerName:44", 2d, string.Format("ClientTextUtils.GetLocalPlayerName: returns \"Valheim Player\" (line 44) - when Player.m_localPlayer == null: Player.m_localPlayer={0}", Player.m_localPlayer));
                }
                return "Valheim Player";
            }
            try
            {
                // The read sits inside the try, so a throwing GetPlayerName falls through to the
                // default instead of propagating.
                string name = Player.m_localPlayer.GetPlayerName();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    string sanitized = SanitizeUsername(name);
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ClientTextUtils.GetLocalPlayerName:50", 2d, "ClientTextUtils.GetLocalPlayerName: returns " + sanitized + " (line 50)");
                    }
                    return sanitized;
                }
            }
            catch (System.Exception ex)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClientTextUtils.GetLocalPlayerName:catch", 2d, "ClientTextUtils.GetLocalPlayerName: name not readable: " + ex.GetType().FullName + ": " + ex.Message);
                }
            }
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClientTextUtils.GetLocalPlayerName:54", 2d, string.Format("ClientTextUtils.GetLocalPlayerName: returns \"Valheim Player\" (line 54) - the name was empty or not readable (player present={0})", Player.m_localPlayer != null));
            }
            return "Valheim Player";
        }

        /// <summary>
        /// Blank or null input returns the default name before any replacement is made.
        /// </summary>
        internal static string SanitizeUsername(string value)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClientTextUtils.SanitizeUsername", 2d, "ClientTextUtils.SanitizeUsername(value=" + value + ")");
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClientTextUtils.SanitizeUsername:61", 2d, "ClientTextUtils.SanitizeUsername: returns \"Valheim Player\" (line 61) - inputs (value=" + value + ")");
                }
                return "Valheim Player";
            }

            // Line breaks become spaces so the name stays on one line. A zero-width space after
            // the @ keeps Discord from reading @everyone or @here as a mass mention while the text
            // looks the same. The trim runs last, so "\nBob\r" becomes " Bob " and then "Bob".
            string cleaned = value
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("@everyone", "@\u200beveryone")
                .Replace("@here", "@\u200bhere")
                .Trim();

            string result = TextLimit.WithEllipsis(cleaned, 80);
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClientTextUtils.SanitizeUsername:68", 2d, "ClientTextUtils.SanitizeUsername: returns " + result + " (line 68)");
            }
            return result;
        }

        /// <summary>
        /// Reduces text to a safe fragment for a file name on any platform: the OS's
        /// forbidden characters, control characters and the characters that Windows
        /// forbids in file names are replaced by "_", and the result is trimmed, cut to
        /// <paramref name="maxChars" /> and stripped of trailing dots and spaces.
        /// Returns <paramref name="fallback" /> when nothing is left to use (empty,
        /// whitespace, only dots/underscores/spaces).
        /// </summary>
        internal static string SafeFileNamePart(string value, string fallback, int maxChars)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClientTextUtils.SafeFileNamePart", 2d, string.Format("ClientTextUtils.SafeFileNamePart(value={0}, fallback={1}, maxChars={2})", value, fallback, maxChars));
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ClientTextUtils.SafeFileNamePart:83", 2d, "ClientTextUtils.SafeFileNamePart: returns " + fallback + " (line 83)");
                }
                return fallback;
            }

            // The leading trim comes before the cut, so leading spaces don't use up any of
            // maxChars.
            value = value.Trim();
            char[] invalid = Path.GetInvalidFileNameChars();
            // Capacity is at least 1 even when maxChars is zero or negative. In that case the loop
            // stops before the first character, the builder stays empty and the fallback is
            // returned.
            StringBuilder sb = new StringBuilder(Math.Min(value.Length, Math.Max(1, maxChars)));
            foreach (char c in value)
            {
                // Each input character yields exactly one output character, so this check before
                // appending caps the result at maxChars characters.
                if (sb.Length >= maxChars) break;
                // Example: "Base: 2?" becomes "Base_ 2_", with the space kept.
                bool replace = char.IsControl(c) || "\\/:*?\"<>|".IndexOf(c) >= 0
                    || Array.IndexOf(invalid, c) >= 0;
                sb.Append(replace ? '_' : c);
            }
            if (sb.Length > 0 && char.IsHighSurrogate(sb[sb.Length - 1]))
            {
                // The cut came in the middle of a surrogate pair, which would leave
                // half of the pair; drop it.
                sb.Length--;
            }

            // The second trim removes spaces exposed by the cut. Example: "My World." becomes "My
            // World", and "..." becomes empty and so takes the fallback.
            string sanitized = sb.ToString().Trim().TrimEnd('.', ' ');
            // Trim('_') is only a test: "???" turns into "___" and yields the fallback, while
            // "_a_" is returned with its underscores kept.
            string result = sanitized.Trim('_').Length == 0 ? fallback : sanitized;
            if (RuleLog.IsOn())
            {
                ModLog.Every("ClientTextUtils.SafeFileNamePart:106", 2d, "ClientTextUtils.SafeFileNamePart: returns " + result + " (line 106)");
            }
            return result;
        }
    }
}
