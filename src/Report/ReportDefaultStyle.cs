/*
 * Holds the report window's built-in style text for two looks, the default one and a modern skin,
 * together with the name and content of an optional style-sheet file in the plugin folder for each
 * look. BuiltInText picks the rules the window applies first. FileNameFor and FileTextFor pick the
 * file whose rules are applied after them. The default file is put together from the explanatory
 * header and the same default rules that BuiltInText returns. Each of the three methods takes a
 * ReportWindowStyle, where Modern selects the modern variant and any other value selects the
 * default look; each writes trace entries only while RuleLog is on.
 */
using KydlCore.Common;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// The style sheet of the report window, as text that can be written into the plugin folder as ValheimDiscordRelay.report.uss.
    /// The window applies its built-in look first and the rules of that file after it, so what a player writes there wins.
    /// </summary>
    internal static class ReportDefaultStyle
    {
        /// <summary>File name in the plugin folder for the default look's own style sheet.</summary>
        internal const string FileName = "ValheimDiscordRelay.report.uss";

        /// <summary>The part of the file that explains itself, written above the rules.</summary>
        internal const string FileHeader =
            "/*\r\n" +
            "  Valheim Discord Relay - style sheet of the in-game weekly report window.\r\n" +
            "\r\n" +
            "  This file is read when the window opens (so: edit, close the window, open it again - no game restart needed).\r\n" +
            "  The built-in look is applied first and the rules below come after it, so what is written here wins.\r\n" +
            "  Delete this file to get the original back (it is written again with the default rules). If you only want to change a\r\n" +
            "  few things, you can delete everything except those rules.\r\n" +
            "\r\n" +
            "  It is a subset of Unity's USS (CSS for UI Toolkit):\r\n" +
            "    - selectors: .class  #name  Label  Button  *  (combined: Label.vdr-cell), descendant (a b) and child (a > b),\r\n" +
            "      comma lists, and the pseudo-classes :hover :active :disabled :enabled\r\n" +
            "    - variables: --name: value;  inside :root { }  and used as var(--name)\r\n" +
            "    - values: #rgb #rrggbb #rrggbbaa rgb(r, g, b) rgba(r, g, b, a), 12px, 50%, numbers, keywords, initial\r\n" +
            "    - properties: color, background-color, font-size, -unity-font-style (normal | bold | italic | bold-and-italic),\r\n" +
            "      -unity-text-align (upper-left ... middle-center ... lower-right), opacity, margin, padding, border-width,\r\n" +
            "      border-color, border-radius and most other USS properties\r\n" +
            "  Not supported: @import and other @rules, url(), transitions, the flex and border shorthands. Lines that are not\r\n" +
            "  understood are skipped and listed as warnings in the BepInEx log with their line number.\r\n" +
            "  Fonts: -unity-font-definition: heading | heading-bold | body | body-bold selects one of Valheim's own fonts (Norse and\r\n" +
            "  Averia Serif); nothing else can be used as a font. Heights of rows, tiles and tabs are fixed in the mod: a much larger\r\n" +
            "  font-size will be cut off.\r\n" +
            "*/\r\n\r\n";

        /// <summary>
        /// The default look's rules, shared by the written file (through FileText) and the built-in
        /// look (through BuiltInText). Lines end in CRLF to match FileHeader, and the text opens
        /// with a blank line that FileText trims away and BuiltInText keeps. Colours are only named
        /// once, as custom properties in :root, and the rules reach them through var(), so renaming
        /// a property means changing every var() that uses it. Compound selectors carry the
        /// exceptions. For example, a cell with both vdr-cell and vdr-right gets middle-right
        /// alignment with padding 0 on the left and 10px on the right, instead of 8px and 4px. The
        /// head-cell and sort-button variants use the same 10px, so a right-aligned heading ends as
        /// far from its edge as the numbers under it. The selected tab has its own rule for the
        /// hover and pressed states, placed after the plain tab's state rules, so it stays gold
        /// while hovered or pressed.
        /// </summary>
        internal const string Text =
            "\r\n:root {\r\n" +
            "    --vdr-panel: rgba(19, 16, 13, 0.97);\r\n" +
            "    --vdr-tile: #221D17;\r\n" +
            "    --vdr-header: #2B241A;\r\n" +
            "    --vdr-header-hover: #42331F;\r\n" +
            "    --vdr-border: #8C6B33;\r\n" +
            "    --vdr-dim-line: rgba(255, 255, 255, 0.10);\r\n" +
            "    --vdr-gold: #FFC759;\r\n" +
            "    --vdr-text: #EDE6D6;\r\n" +
            "    --vdr-muted: #A39985;\r\n" +
            "    --vdr-online: #8CE080;\r\n" +
            "    --vdr-death: #F28575;\r\n" +
            "    --vdr-warn: #FFA84D;\r\n" +
            "    --vdr-row-alt: rgba(255, 255, 255, 0.035);\r\n" +
            "    --vdr-row-you: rgba(255, 199, 89, 0.14);\r\n" +
            "    --vdr-btn: #382B1C;\r\n" +
            "    --vdr-btn-hover: #574226;\r\n" +
            "    --vdr-btn-pressed: #75572B;\r\n" +
            "    --vdr-close: #57261F;\r\n" +
            "    --vdr-close-hover: #8C3326;\r\n" +
            "    --vdr-tab: #1F1A14;\r\n" +
            "    --vdr-tab-hover: #33291C;\r\n" +
            "    --vdr-tab-active: #4D381C;\r\n" +
            "    --vdr-scroll-track: rgba(255, 255, 255, 0.05);\r\n" +
            "    --vdr-scroll-thumb: rgba(140, 107, 51, 0.85);\r\n" +
            "    --vdr-scroll-thumb-hover: #BF9447;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* The window itself: panel colour and frame colour. */\r\n" +
            ".vdr-window {\r\n" +
            "    background-color: var(--vdr-panel);\r\n" +
            "    border-color: var(--vdr-border);\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* The line under the title, the line above the footer, and the marks of the resize corner. */\r\n" +
            ".vdr-divider { background-color: var(--vdr-border); }\r\n" +
            ".vdr-footer-line { background-color: var(--vdr-dim-line); }\r\n" +
            ".vdr-grip-mark { background-color: var(--vdr-border); }\r\n" +
            "\r\n" +
            ".vdr-title {\r\n" +
            "    color: var(--vdr-gold);\r\n" +
            "    font-size: 20px;\r\n" +
            "    -unity-font-style: bold;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* Buttons: the X, Refresh and Close. */\r\n" +
            ".vdr-btn {\r\n" +
            "    color: var(--vdr-text);\r\n" +
            "    font-size: 13px;\r\n" +
            "    -unity-font-style: bold;\r\n" +
            "    -unity-text-align: middle-center;\r\n" +
            "    padding-left: 6px;\r\n" +
            "    padding-right: 6px;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-btn-footer { background-color: var(--vdr-btn); }\r\n" +
            ".vdr-btn-footer:hover { background-color: var(--vdr-btn-hover); }\r\n" +
            ".vdr-btn-footer:active { background-color: var(--vdr-btn-pressed); }\r\n" +
            "\r\n" +
            ".vdr-btn-close { background-color: var(--vdr-close); }\r\n" +
            ".vdr-btn-close:hover { background-color: var(--vdr-close-hover); }\r\n" +
            ".vdr-btn-close:active { background-color: var(--vdr-close-hover); }\r\n" +
            "\r\n" +
            "/* A button that cannot be used right now (Refresh while loading). */\r\n" +
            ".vdr-btn:disabled {\r\n" +
            "    background-color: var(--vdr-btn);\r\n" +
            "    opacity: 0.5;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* Texts above the tabs. */\r\n" +
            ".vdr-subtitle {\r\n" +
            "    color: var(--vdr-muted);\r\n" +
            "    font-size: 12px;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-empty-text, .vdr-list-message {\r\n" +
            "    color: var(--vdr-muted);\r\n" +
            "    font-size: 14px;\r\n" +
            "    -unity-text-align: middle-center;\r\n" +
            "    padding-left: 8px;\r\n" +
            "    padding-right: 8px;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* The five summary tiles. */\r\n" +
            ".vdr-tile { background-color: var(--vdr-tile); }\r\n" +
            "\r\n" +
            ".vdr-tile-value {\r\n" +
            "    color: var(--vdr-text);\r\n" +
            "    font-size: 22px;\r\n" +
            "    -unity-font-style: bold;\r\n" +
            "    -unity-text-align: middle-center;\r\n" +
            "    padding-left: 2px;\r\n" +
            "    padding-right: 2px;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-tile-value-death { color: var(--vdr-death); }\r\n" +
            "\r\n" +
            ".vdr-tile-caption {\r\n" +
            "    color: var(--vdr-muted);\r\n" +
            "    font-size: 11px;\r\n" +
            "    -unity-text-align: middle-center;\r\n" +
            "    padding-left: 2px;\r\n" +
            "    padding-right: 2px;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* The tabs. vdr-tab-active is added to the selected one. */\r\n" +
            ".vdr-tab {\r\n" +
            "    background-color: var(--vdr-tab);\r\n" +
            "    color: var(--vdr-muted);\r\n" +
            "    font-size: 13px;\r\n" +
            "    -unity-font-style: normal;\r\n" +
            "    -unity-text-align: middle-center;\r\n" +
            "    padding-left: 6px;\r\n" +
            "    padding-right: 6px;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-tab:hover {\r\n" +
            "    background-color: var(--vdr-tab-hover);\r\n" +
            "    color: var(--vdr-text);\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-tab:active { background-color: var(--vdr-tab-active); }\r\n" +
            "\r\n" +
            ".vdr-tab.vdr-tab-active,\r\n" +
            ".vdr-tab.vdr-tab-active:hover,\r\n" +
            ".vdr-tab.vdr-tab-active:active {\r\n" +
            "    background-color: var(--vdr-tab-active);\r\n" +
            "    color: var(--vdr-gold);\r\n" +
            "    -unity-font-style: bold;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-legend {\r\n" +
            "    color: var(--vdr-muted);\r\n" +
            "    font-size: 11px;\r\n" +
            "    -unity-text-align: middle-right;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* The column header of the tables. The Players header cells are buttons (click to sort). */\r\n" +
            ".vdr-table-header { background-color: var(--vdr-header); }\r\n" +
            "\r\n" +
            ".vdr-head-cell {\r\n" +
            "    color: var(--vdr-gold);\r\n" +
            "    font-size: 12px;\r\n" +
            "    -unity-font-style: bold;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "    padding-left: 8px;\r\n" +
            "    padding-right: 0;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-head-cell.vdr-right {\r\n" +
            "    -unity-text-align: middle-right;\r\n" +
            "    padding-left: 0;\r\n" +
            "    padding-right: 10px;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-sort-btn {\r\n" +
            "    background-color: var(--vdr-header);\r\n" +
            "    color: var(--vdr-gold);\r\n" +
            "    font-size: 12px;\r\n" +
            "    -unity-font-style: bold;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "    padding-left: 8px;\r\n" +
            "    padding-right: 0;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-sort-btn.vdr-right {\r\n" +
            "    -unity-text-align: middle-right;\r\n" +
            "    padding-left: 0;\r\n" +
            "    padding-right: 10px;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-sort-btn:hover {\r\n" +
            "    background-color: var(--vdr-header-hover);\r\n" +
            "    color: var(--vdr-text);\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-sort-btn:active { background-color: var(--vdr-header-hover); }\r\n" +
            "\r\n" +
            "/* Table rows: every second row, and the row of the player looking at the window. */\r\n" +
            ".vdr-row-alt { background-color: var(--vdr-row-alt); }\r\n" +
            ".vdr-row-you { background-color: var(--vdr-row-you); }\r\n" +
            "\r\n" +
            "/* Table cells. vdr-right is added to right-aligned (number) cells. */\r\n" +
            ".vdr-cell {\r\n" +
            "    color: var(--vdr-text);\r\n" +
            "    font-size: 13px;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "    padding-left: 8px;\r\n" +
            "    padding-right: 4px;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-cell.vdr-right {\r\n" +
            "    -unity-text-align: middle-right;\r\n" +
            "    padding-left: 0;\r\n" +
            "    padding-right: 10px;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* A cell whose text may wrap onto a second line (player names): a little air above and below. */\r\n" +
            ".vdr-wrap {\r\n" +
            "    padding-top: 2px;\r\n" +
            "    padding-bottom: 2px;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-cell.vdr-online { color: var(--vdr-online); }\r\n" +
            ".vdr-cell.vdr-death { color: var(--vdr-death); }\r\n" +
            "\r\n" +
            ".vdr-cell.vdr-you {\r\n" +
            "    color: var(--vdr-gold);\r\n" +
            "    -unity-font-style: bold;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* Mobs killed (table headings), Killer mobs and Death causes: the headings and the ranked lines. */\r\n" +
            ".vdr-heading {\r\n" +
            "    color: var(--vdr-gold);\r\n" +
            "    font-size: 12px;\r\n" +
            "    -unity-font-style: bold;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "    padding-left: 8px;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-rank-line {\r\n" +
            "    color: var(--vdr-text);\r\n" +
            "    font-size: 13px;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "    padding-left: 8px;\r\n" +
            "    padding-right: 4px;\r\n" +
            "}\r\n" +
            "\r\n" +
            "/* The scrollbar. */\r\n" +
            ".vdr-scroll-track { background-color: var(--vdr-scroll-track); }\r\n" +
            ".vdr-scroll-thumb { background-color: var(--vdr-scroll-thumb); }\r\n" +
            ".vdr-scroll-thumb:hover { background-color: var(--vdr-scroll-thumb-hover); }\r\n" +
            ".vdr-scroll-thumb:active { background-color: var(--vdr-scroll-thumb-hover); }\r\n" +
            "\r\n" +
            "/* The footer: status line, hint line, and the warning that replaces them when a refresh failed. */\r\n" +
            ".vdr-status {\r\n" +
            "    color: var(--vdr-text);\r\n" +
            "    font-size: 12px;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-hint {\r\n" +
            "    color: var(--vdr-muted);\r\n" +
            "    font-size: 11px;\r\n" +
            "    -unity-text-align: middle-left;\r\n" +
            "}\r\n" +
            "\r\n" +
            ".vdr-warn {\r\n" +
            "    color: var(--vdr-warn);\r\n" +
            "    font-size: 12px;\r\n" +
            "    -unity-text-align: upper-left;\r\n" +
            "}\r\n";

        /// <summary>What the file should contain right now: the explanation, then the rules.</summary>
        internal static string FileText
        {
            get { return FileHeader + Text.TrimStart(); }
        }

        /// <summary>The built-in rules of a style: the modern skin's, or those of the default look.</summary>
        internal static string BuiltInText(ReportWindowStyle style)
        {
            // The format string and the boxing of the enum are only built while rule logging is
            // on. With it off, this method does nothing but choose and return.
            if (RuleLog.IsOn())
            {
                // The style is formatted with string.Format, so a defined enum value is logged by
                // its name and an undefined one by its number. The key and the 2.0 are passed to
                // ModLog.Every unchanged.
                ModLog.Every("ReportDefaultStyle.BuiltInText",
                    2.0, string.Format("ReportDefaultStyle.BuiltInText(style={0})", style));
            }

            // Only ReportWindowStyle.Modern gets the inline modern rules; every other value,
            // including ones not defined in the enum, gets the default look's Text. The modern
            // rules use LF line endings, while Text uses CRLF and starts with a blank line. The
            // modern rules define their own :root set (for example --vdr-line, --vdr-card and
            // --vdr-accent in place of --vdr-border and --vdr-btn). They also style classes the
            // default rules leave alone: the title bar, badge, diamond, primary button and key
            // hints. Two rules, the title and the footer buttons, ask for the "heading" font
            // keyword, which ReportFonts.Get maps to the asset named Norse; the default rules name
            // no font keyword at all. The last rule sits inside a comment and so has no effect
            // here.
            string val = style == ReportWindowStyle.Modern
                ? "\n:root {\n" +
                  "    --vdr-panel: rgba(24, 19, 15, 0.98);\n" +
                  "    --vdr-band: #1F1812;\n" +
                  "    --vdr-inset: #130F0B;\n" +
                  "    --vdr-card: #261E17;\n" +
                  "    --vdr-card-hover: #32271C;\n" +
                  "    --vdr-line: #3B2E20;\n" +
                  "    --vdr-line-soft: rgba(255, 255, 255, 0.07);\n" +
                  "    --vdr-gold: #EDB868;\n" +
                  "    --vdr-accent: #E0A458;\n" +
                  "    --vdr-accent-hover: #EEB86E;\n" +
                  "    --vdr-accent-pressed: #C48E47;\n" +
                  "    --vdr-on-accent: #1B1309;\n" +
                  "    --vdr-text: #EDE3CF;\n" +
                  "    --vdr-muted: #A39580;\n" +
                  "    --vdr-online: #86C96B;\n" +
                  "    --vdr-death: #EA7461;\n" +
                  "    --vdr-warn: #F2A94E;\n" +
                  "    --vdr-row-you: rgba(237, 184, 104, 0.13);\n" +
                  "    --vdr-key-bg: #130F0B;\n" +
                  "    --vdr-scroll-thumb: rgba(237, 184, 104, 0.40);\n" +
                  "    --vdr-scroll-thumb-hover: rgba(237, 184, 104, 0.85);\n" +
                  "}\n" +
                  "\n" +
                  "/* The window: rounded, with a thin warm frame. */\n" +
                  ".vdr-window {\n" +
                  "    background-color: var(--vdr-panel);\n" +
                  "    border-color: var(--vdr-line);\n" +
                  "    border-radius: 12px;\n" +
                  "}\n" +
                  "\n" +
                  "/* Title bar: a slightly lighter band, the round icon, the title in Valheim's rune font, a quiet X. */\n" +
                  ".vdr-title-bar { background-color: var(--vdr-band); }\n" +
                  "\n" +
                  ".vdr-badge {\n" +
                  "    background-color: rgba(237, 184, 104, 0.10);\n" +
                  "    border-color: var(--vdr-accent);\n" +
                  "    border-radius: 14px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-badge-bar {\n" +
                  "    background-color: var(--vdr-gold);\n" +
                  "    border-radius: 1px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-title {\n" +
                  "    -unity-font-definition: heading;\n" +
                  "    color: var(--vdr-gold);\n" +
                  "    font-size: 22px;\n" +
                  "    letter-spacing: 1px;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-divider { background-color: var(--vdr-line); }\n" +
                  ".vdr-diamond { background-color: var(--vdr-accent); }\n" +
                  ".vdr-footer-line { background-color: var(--vdr-line-soft); }\n" +
                  ".vdr-grip-mark { background-color: var(--vdr-line); }\n" +
                  "\n" +
                  "/* Buttons: X, Refresh, Close. Refresh carries vdr-btn-primary (gold); Close is the quiet one. */\n" +
                  ".vdr-btn {\n" +
                  "    color: var(--vdr-text);\n" +
                  "    font-size: 13px;\n" +
                  "    -unity-font-style: bold;\n" +
                  "    -unity-text-align: middle-center;\n" +
                  "    padding-left: 6px;\n" +
                  "    padding-right: 6px;\n" +
                  "    border-radius: 7px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-btn-close {\n" +
                  "    background-color: rgba(0, 0, 0, 0);\n" +
                  "    color: var(--vdr-muted);\n" +
                  "}\n" +
                  ".vdr-btn-close:hover {\n" +
                  "    background-color: rgba(234, 116, 97, 0.20);\n" +
                  "    color: var(--vdr-death);\n" +
                  "}\n" +
                  ".vdr-btn-close:active { background-color: rgba(234, 116, 97, 0.32); }\n" +
                  "\n" +
                  ".vdr-btn-footer {\n" +
                  "    -unity-font-definition: heading;\n" +
                  "    font-size: 19px;\n" +
                  "    letter-spacing: 0.5px;\n" +
                  "    -unity-font-style: bold;\n" +
                  "    background-color: var(--vdr-inset);\n" +
                  "    border-width: 1px;\n" +
                  "    border-color: var(--vdr-line);\n" +
                  "}\n" +
                  ".vdr-btn-footer:hover { background-color: var(--vdr-card-hover); }\n" +
                  ".vdr-btn-footer:active { background-color: var(--vdr-card); }\n" +
                  "\n" +
                  ".vdr-btn-primary {\n" +
                  "    background-color: var(--vdr-accent);\n" +
                  "    border-color: var(--vdr-accent);\n" +
                  "    color: var(--vdr-on-accent);\n" +
                  "}\n" +
                  ".vdr-btn-primary:hover {\n" +
                  "    background-color: var(--vdr-accent-hover);\n" +
                  "    border-color: var(--vdr-accent-hover);\n" +
                  "}\n" +
                  ".vdr-btn-primary:active {\n" +
                  "    background-color: var(--vdr-accent-pressed);\n" +
                  "    border-color: var(--vdr-accent-pressed);\n" +
                  "}\n" +
                  "\n" +
                  "/* A button that cannot be used right now (Refresh while loading). */\n" +
                  ".vdr-btn:disabled { opacity: 0.45; }\n" +
                  ".vdr-btn-footer:disabled { background-color: var(--vdr-inset); }\n" +
                  ".vdr-btn-primary:disabled {\n" +
                  "    background-color: var(--vdr-accent);\n" +
                  "    border-color: var(--vdr-accent);\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-subtitle {\n" +
                  "    color: var(--vdr-muted);\n" +
                  "    font-size: 12px;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-empty-text, .vdr-list-message {\n" +
                  "    color: var(--vdr-muted);\n" +
                  "    font-size: 14px;\n" +
                  "    -unity-text-align: middle-center;\n" +
                  "    padding-left: 8px;\n" +
                  "    padding-right: 8px;\n" +
                  "}\n" +
                  "\n" +
                  "/* The five summary tiles are rounded cards. */\n" +
                  ".vdr-tile {\n" +
                  "    background-color: var(--vdr-card);\n" +
                  "    border-width: 1px;\n" +
                  "    border-color: var(--vdr-line);\n" +
                  "    border-radius: 10px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-tile-value {\n" +
                  "    color: var(--vdr-text);\n" +
                  "    font-size: 22px;\n" +
                  "    -unity-font-style: bold;\n" +
                  "    -unity-text-align: middle-center;\n" +
                  "    padding-left: 2px;\n" +
                  "    padding-right: 2px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-tile-value-death { color: var(--vdr-death); }\n" +
                  "\n" +
                  ".vdr-tile-caption {\n" +
                  "    color: var(--vdr-muted);\n" +
                  "    font-size: 11px;\n" +
                  "    -unity-text-align: middle-center;\n" +
                  "    padding-left: 2px;\n" +
                  "    padding-right: 2px;\n" +
                  "}\n" +
                  "\n" +
                  "/* The tabs are pills; the selected one is filled gold (vdr-tab-active is added to it). */\n" +
                  ".vdr-tab {\n" +
                  "    background-color: rgba(0, 0, 0, 0);\n" +
                  "    border-width: 1px;\n" +
                  "    border-color: var(--vdr-line);\n" +
                  "    border-radius: 13px;\n" +
                  "    color: var(--vdr-muted);\n" +
                  "    font-size: 13px;\n" +
                  "    -unity-font-style: normal;\n" +
                  "    -unity-text-align: middle-center;\n" +
                  "    padding-left: 6px;\n" +
                  "    padding-right: 6px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-tab:hover {\n" +
                  "    background-color: var(--vdr-card-hover);\n" +
                  "    color: var(--vdr-text);\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-tab:active { background-color: var(--vdr-card); }\n" +
                  "\n" +
                  ".vdr-tab.vdr-tab-active,\n" +
                  ".vdr-tab.vdr-tab-active:hover,\n" +
                  ".vdr-tab.vdr-tab-active:active {\n" +
                  "    background-color: var(--vdr-accent);\n" +
                  "    border-color: var(--vdr-accent);\n" +
                  "    color: var(--vdr-on-accent);\n" +
                  "    -unity-font-style: bold;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-legend {\n" +
                  "    color: var(--vdr-muted);\n" +
                  "    font-size: 11px;\n" +
                  "    -unity-text-align: middle-right;\n" +
                  "}\n" +
                  "\n" +
                  "/* The column header of the tables: a dark inset bar. The Players header cells are buttons (click to sort). */\n" +
                  ".vdr-table-header {\n" +
                  "    background-color: var(--vdr-inset);\n" +
                  "    border-radius: 7px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-head-cell {\n" +
                  "    color: var(--vdr-gold);\n" +
                  "    font-size: 12px;\n" +
                  "    -unity-font-style: bold;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "    padding-left: 8px;\n" +
                  "    padding-right: 0;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-head-cell.vdr-right {\n" +
                  "    -unity-text-align: middle-right;\n" +
                  "    padding-left: 0;\n" +
                  "    padding-right: 10px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-sort-btn {\n" +
                  "    background-color: rgba(0, 0, 0, 0);\n" +
                  "    border-radius: 7px;\n" +
                  "    color: var(--vdr-gold);\n" +
                  "    font-size: 12px;\n" +
                  "    -unity-font-style: bold;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "    padding-left: 8px;\n" +
                  "    padding-right: 0;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-sort-btn.vdr-right {\n" +
                  "    -unity-text-align: middle-right;\n" +
                  "    padding-left: 0;\n" +
                  "    padding-right: 10px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-sort-btn:hover {\n" +
                  "    background-color: var(--vdr-card-hover);\n" +
                  "    color: var(--vdr-text);\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-sort-btn:active { background-color: var(--vdr-card); }\n" +
                  "\n" +
                  "/* Table rows: every second row is a rounded card; your own row has a gold edge. */\n" +
                  ".vdr-row-alt {\n" +
                  "    background-color: var(--vdr-card);\n" +
                  "    border-radius: 6px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-row-you {\n" +
                  "    background-color: var(--vdr-row-you);\n" +
                  "    border-left-width: 2px;\n" +
                  "    border-left-color: var(--vdr-gold);\n" +
                  "    border-radius: 6px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-cell {\n" +
                  "    color: var(--vdr-text);\n" +
                  "    font-size: 13px;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "    padding-left: 8px;\n" +
                  "    padding-right: 4px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-cell.vdr-right {\n" +
                  "    -unity-text-align: middle-right;\n" +
                  "    padding-left: 0;\n" +
                  "    padding-right: 10px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-wrap {\n" +
                  "    padding-top: 2px;\n" +
                  "    padding-bottom: 2px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-cell.vdr-online { color: var(--vdr-online); }\n" +
                  ".vdr-cell.vdr-death { color: var(--vdr-death); }\n" +
                  "\n" +
                  ".vdr-cell.vdr-you {\n" +
                  "    color: var(--vdr-gold);\n" +
                  "    -unity-font-style: bold;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-heading {\n" +
                  "    color: var(--vdr-gold);\n" +
                  "    font-size: 13px;\n" +
                  "    -unity-font-style: bold;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "    padding-left: 8px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-rank-line {\n" +
                  "    color: var(--vdr-text);\n" +
                  "    font-size: 13px;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "    padding-left: 8px;\n" +
                  "    padding-right: 4px;\n" +
                  "}\n" +
                  "\n" +
                  "/* A thin, rounded scrollbar thumb on an invisible track. left and right are the space on both sides of the thumb. */\n" +
                  ".vdr-scroll-track { background-color: rgba(0, 0, 0, 0); }\n" +
                  "\n" +
                  ".vdr-scroll-thumb {\n" +
                  "    background-color: var(--vdr-scroll-thumb);\n" +
                  "    border-radius: 3px;\n" +
                  "    left: 5px;\n" +
                  "    right: 5px;\n" +
                  "}\n" +
                  ".vdr-scroll-thumb:hover { background-color: var(--vdr-scroll-thumb-hover); }\n" +
                  ".vdr-scroll-thumb:active { background-color: var(--vdr-scroll-thumb-hover); }\n" +
                  "\n" +
                  "/* The footer: status line, key hints (or the opt-out note), and the warning that replaces them when a refresh failed. */\n" +
                  ".vdr-status {\n" +
                  "    color: var(--vdr-text);\n" +
                  "    font-size: 12px;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-hint {\n" +
                  "    color: var(--vdr-muted);\n" +
                  "    font-size: 11px;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-key {\n" +
                  "    background-color: var(--vdr-key-bg);\n" +
                  "    border-width: 1px;\n" +
                  "    border-color: var(--vdr-line);\n" +
                  "    border-radius: 4px;\n" +
                  "    color: var(--vdr-muted);\n" +
                  "    font-size: 10px;\n" +
                  "    -unity-font-style: bold;\n" +
                  "    -unity-text-align: middle-center;\n" +
                  "    padding-left: 6px;\n" +
                  "    padding-right: 6px;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-key-text {\n" +
                  "    color: var(--vdr-muted);\n" +
                  "    font-size: 11px;\n" +
                  "    -unity-text-align: middle-left;\n" +
                  "}\n" +
                  "\n" +
                  ".vdr-warn {\n" +
                  "    color: var(--vdr-warn);\n" +
                  "    font-size: 12px;\n" +
                  "    -unity-text-align: upper-left;\n" +
                  "}\n" +
                  "\n" +
                  "/*\n" +
                  "  To use Valheim's serif text font for everything, remove the comment marks around the next rule. Player names with\n" +
                  "  characters the game's fonts do not have may then show as boxes.\n" +
                  "\n" +
                  ".vdr-window { -unity-font-definition: body; }\n" +
                  "*/\n"
                : Text;

            // A second guard, so the exit trace costs nothing when logging is off. The check is
            // repeated rather than kept in a local, so a switch of RuleLog during the call is
            // seen.
            if (RuleLog.IsOn())
            {
                // The entry carries the whole chosen style sheet, many lines of rules, as part of
                // one log message.
                ModLog.Every("ReportDefaultStyle.BuiltInText:313",
                    2.0, "ReportDefaultStyle.BuiltInText: returns " + val + " (line 313)");
            }

            // The text is returned straight from the constants and the literal above; nothing is
            // read from or written to disk here.
            return val;
        }

        /// <summary>The optional style-sheet file for a style: the default look's own file, or the modern skin's own file.</summary>
        internal static string FileNameFor(ReportWindowStyle style)
        {
            // Same logging pattern as BuiltInText: an entry trace with the argument, then an exit
            // trace with the result, both only while RuleLog is on.
            if (RuleLog.IsOn())
            {
                // Logs the requested style by name (or by number for a value the enum does not
                // define), under the key "ReportDefaultStyle.FileNameFor".
                ModLog.Every("ReportDefaultStyle.FileNameFor",
                    2.0, string.Format("ReportDefaultStyle.FileNameFor(style={0})", style));
            }

            // Modern gets its own file, "ValheimDiscordRelay.report.modern.uss", written as a
            // literal here rather than as a constant; any other style uses FileName. The two looks
            // therefore keep separate override files, so rules written for one look are not
            // applied to the other.
            string val = style == ReportWindowStyle.Modern ? "ValheimDiscordRelay.report.modern.uss" : FileName;

            // Exit trace, built only while logging is on.
            if (RuleLog.IsOn())
            {
                // The logged value is just the chosen file name, without any folder.
                ModLog.Every("ReportDefaultStyle.FileNameFor:320",
                    2.0, "ReportDefaultStyle.FileNameFor: returns " + val + " (line 320)");
            }

            // Only a name is returned; where it is placed in the plugin folder, and whether the
            // file exists, is left to the caller.
            return val;
        }

        /// <summary>The text of the optional style-sheet file for a style.</summary>
        internal static string FileTextFor(ReportWindowStyle style)
        {
            // Entry trace for FileTextFor, built only while RuleLog is on.
            if (RuleLog.IsOn())
            {
                // Logs the requested style by name, or by number for an undefined value, under the
                // key "ReportDefaultStyle.FileTextFor".
                ModLog.Every("ReportDefaultStyle.FileTextFor",
                    2.0, string.Format("ReportDefaultStyle.FileTextFor(style={0})", style));
            }

            // Modern takes its file text from ReportModernStyle.FileText, not from the modern
            // string in BuiltInText. Any other style gets FileText, the header followed by the
            // trimmed default rules, rebuilt on each call. The style chosen here matches
            // FileNameFor for the same argument, so a caller that pairs the two writes the modern
            // text to the modern file name and the default text to FileName.
            string val = style == ReportWindowStyle.Modern ? ReportModernStyle.FileText : FileText;

            // Exit trace, built only while logging is on.
            if (RuleLog.IsOn())
            {
                // As with BuiltInText, the entry carries the whole file text, header included, in
                // one log message.
                ModLog.Every("ReportDefaultStyle.FileTextFor:327",
                    2.0, "ReportDefaultStyle.FileTextFor: returns " + val + " (line 327)");
            }

            // Returns text only; writing it into the plugin folder is up to the caller.
            return val;
        }
    }
}
