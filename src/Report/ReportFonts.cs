using System;
using System.Collections.Generic;
using KydlCore.Common;
using ValheimDiscordRelay.Core;
using UnityEngine;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// The game's own fonts, picked by keyword from a style sheet.
    /// A style says <c>-unity-font-definition: heading-bold;</c> and this maps it to the Valheim asset of that role.
    /// There is no keyword that takes a font by name: four roles are enough for a window (headings, body and their bold versions).
    ///
    /// <para><c>Resources.FindObjectsOfTypeAll</c> is used to find the fonts: it sees every Font asset the engine has loaded.</para>
    ///
    /// <para>Fonts are filled in on demand (<see cref="Get"/>) so a style sheet that does not use fonts never searches for them,
    /// and so does not warn that a game without the fonts has none.</para>
    /// </summary>
    internal static class ReportFonts
    {
        /// <summary>
        /// This is set at the start of every search, including one that finds nothing or throws, so
        /// the fonts are looked for only once until Reset.
        /// </summary>
        private static bool _searched;
        /// <summary>
        /// Reset does not clear this, so the missing-fonts warning is written at most once for the
        /// life of the process.
        /// </summary>
        private static bool _loggedMissing;

        // keyword -> Valheim Font asset name. Norse is Valheim's own headline font; Averia Serif Libre is its body text font.
        private static readonly Dictionary<string, string> AssetNames = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "heading", "Norse" },
            { "heading-bold", "Norsebold" },
            { "body", "AveriaSerifLibre-Regular" },
            { "body-bold", "AveriaSerifLibre-Bold" },
        };

        /// <summary>
        /// Holds only fonts that were found. A keyword with no entry here means its font was not
        /// found.
        /// </summary>
        private static readonly Dictionary<string, Font> Cache = new Dictionary<string, Font>(StringComparer.Ordinal);

        /// <summary>True for a keyword this class knows, whether or not the font was found in this game.</summary>
        internal static bool IsKeyword(string keyword)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ReportFonts.IsKeyword",
                    2.0, "ReportFonts.IsKeyword(keyword=" + keyword + ")");
            }

            // ContainsKey throws ArgumentNullException on a null key, so null is answered false
            // first.
            bool val = keyword != null && AssetNames.ContainsKey(keyword);

            if (RuleLog.IsOn())
            {
                ModLog.Every("ReportFonts.IsKeyword:39",
                    2.0, string.Format("ReportFonts.IsKeyword: returns {0} (line 39)", val));
            }

            return val;
        }

        /// <summary>Clears what was found, so the next <see cref="Get"/> looks again.</summary>
        internal static void Reset()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ReportFonts.Reset",
                    2.0, string.Format("ReportFonts.Reset: _searched={0}", _searched));
            }

            // Search only adds entries, so the cache is emptied here. Otherwise a font found by an
            // earlier search but not by the next one would still be returned.
            Cache.Clear();
            _searched = false;
        }

        /// <summary>
        /// The Valheim font for a keyword, or null when the keyword is unknown or the font was not found in this game.
        /// </summary>
        internal static Font Get(string keyword)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ReportFonts.Get",
                    2.0, "ReportFonts.Get(keyword=" + keyword + ")");
            }

            // An unknown keyword returns null without starting a search.
            if (!IsKeyword(keyword))
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ReportFonts.Get:55",
                        2.0, "ReportFonts.Get: returns null (line 55) - inputs (keyword=" + keyword + ")");
                }
                return null;
            }

            if (!_searched)
            {
                Search();
            }

            Font val = Cache.TryGetValue(keyword, out Font font) ? font : null;

            if (RuleLog.IsOn())
            {
                ModLog.Every("ReportFonts.Get:61",
                    2.0, string.Format("ReportFonts.Get: returns {0} (line 61)", val));
            }

            return val;
        }

        private static void Search()
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("ReportFonts.Search",
                    2.0, string.Format("ReportFonts.Search: _searched={0}, _loggedMissing={1}", _searched, _loggedMissing));
            }

            // This is set before the try, so a lookup that throws is not repeated on every Get.
            _searched = true;
            try
            {
                // This sees only fonts loaded at this moment. A font loaded later is not found
                // until Reset and the next Get.
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                foreach (KeyValuePair<string, string> entry in AssetNames)
                {
                    for (int i = 0; i < fonts.Length; i++)
                    {
                        // The first matching asset that is dynamic wins, and the loop breaks after
                        // it. A null entry is skipped.
                        if (fonts[i] == null || !string.Equals(fonts[i].name, entry.Value, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        if (!fonts[i].dynamic)
                        {
                            // A non-dynamic font has no size to pick; look on for another asset of that name.
                            RelayDiagnostics.Warning("[Report] The font '" + entry.Value + "' is not a dynamic font and is not used.");
                            continue;
                        }

                        Cache[entry.Key] = fonts[i];
                        break;
                    }
                }

                // For example, 3 of 4 found writes the warning; 4 of 4 writes nothing.
                if (Cache.Count < AssetNames.Count && !_loggedMissing)
                {
                    _loggedMissing = true;
                    RelayDiagnostics.Warning(
                        "[Report] Valheim fonts found: " + Cache.Count + " of " + AssetNames.Count +
                        ". Text that wants a missing font keeps the window's default font.");
                }
            }
            catch (Exception ex)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("ReportFonts.99: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
                // Fonts found before the exception stay in the cache and are still returned.
                RelayDiagnostics.Warning("[Report] Valheim's fonts could not be looked up: " + ex.Message);
            }
        }
    }
}
