/*
 * Shows the server's activity report in a Unity UI Toolkit window, kept as a single MonoBehaviour
 * instance that a hotkey or pad input opens and closes. Create attaches the component to a host
 * object, and Awake records it as the static instance that Close and Receive forward to. While the
 * window is open, Update ticks it and redraws it each frame, and closes it after three frames in a
 * row throw. RefreshPresence and RebuildRows refill the online-name set and the sorted row lists
 * from the last report, then set _listDirty so the list is drawn again. The static helpers at the
 * end build labels and rows with zeroed box styles.
 */
using System;
using System.Collections.Generic;
using ValheimDiscordRelay.Core;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;

namespace ValheimDiscordRelay.Report
{
    public sealed partial class ReportWindow : MonoBehaviour
    {
        /// <summary>
        /// Outline and grip sizes for the window frame and its resize handles, in panel units.
        /// </summary>
        private const float Frame = 1f;
        private const float ResizeGrip = 14f;
        private const float ResizeEdge = 10f;
        private const float ScrollbarWidth = 14f;
        private const float PanelSortingOrder = 1000f;

        /// <summary>
        /// Three distinct integer ids for the resize handles, numbered 0 to 2.
        /// </summary>
        private const int GripCorner = 0;
        private const int GripRightEdge = 1;
        private const int GripBottomEdge = 2;

        /// <summary>
        /// Size limits for the window; the list area keeps at least MinListHeight.
        /// </summary>
        private const float TileLastMin = 168f;
        private const float MinWidth = 642f;
        private const float DefaultWidth = 722f;
        private const float MinListHeight = 66f;
        private const float MaxRequiredListHeight = 220f;
        private const float DefaultHeight = 538f;
        private const float EmptyBodyTop = 100f;
        private const float EmptyBodyHeight = 160f;

        /// <summary>
        /// Fixed vertical layout. ListTop minus HeaderTop is 258 - 234 = 24, which equals
        /// HeaderHeight, so the list begins right under the column header.
        /// </summary>
        private const float Pad = 16f;
        private const float TitleBarHeight = 44f;
        private const float SubtitleGap = 5f;
        private const float SubtitleHeight = 18f;
        private const float TilesGap = 8f;
        private const float TileHeight = 58f;
        private const float TileGap = 6f;
        private const float TileSmall = 104f;
        private const float TabsGap = 2f;
        private const float TabRowGap = 4f;
        private const float TabHeight = 26f;
        private const float LegendGap = 2f;
        private const float LegendHeight = 18f;
        private const float HeaderGap = 4f;
        private const float HeaderHeight = 24f;
        private const float FooterHeight = 54f;
        private const float RowHeight = 22f;
        private const float ButtonWidth = 112f;
        private const float HeaderTop = 234f;
        private const float ListTop = 258f;

        /// <summary>
        /// Fixed column widths for the tables on each tab.
        /// </summary>
        private const float ColMobsWidth = 108f;
        private const float ColBossesWidth = 124f;
        private const float ColDeathsWidth = 76f;
        private const float ColDamageWidth = 120f;
        private const float ColKillerWidth = 128f;
        private const float ColBossHitWidth = 196f;
        private const float ColBossKillsWidth = 56f;
        private const float ColWhenWidth = 124f;
        private const float BossRowHeight = 40f;
        private const float MobsNameMinWidthCap = 200f;
        private const float MobsNameMinWidthFloor = 90f;
        private const float MobsAmountWidth = 70f;
        private const float MobsHitWidth = 96f;
        private const float MobsByWhoWidth = 130f;
        private const float MobsMostDeathsWidth = 150f;
        private const float DeathHitWidth = 112f;
        private const float DeathByWhoWidth = 150f;
        private const float TableHeadingHeight = 22f;
        private const float TableGap = 12f;
        /// <summary>
        /// Rough text-width estimate without measuring: at these values a 10-character cell comes
        /// to 10 × 7.2 + 16 = 88.
        /// </summary>
        private const float EstimatedCharWidth = 7.2f;
        private const float EstimatedCellPadding = 16f;

        /// <summary>
        /// Timings in seconds. RefreshPresence and RebuildTexts compare their schedule fields
        /// against Time.unscaledTime, so pausing or slowing game time does not delay them.
        /// </summary>
        private const float AutoRefreshSeconds = 30f;
        private const float RefreshCooldownSeconds = 3f;
        private const float ReplyTimeoutSeconds = 8f;
        private const float AcceptReplyWithinSeconds = 30f;
        private const float PresenceRefreshSeconds = 5f;

        /// <summary>
        /// Tab indices run from 0 to 5, and TabCount (6) is one past the last index.
        /// </summary>
        private const int TabPlayers = 0;
        private const int TabBosses = 1;
        private const int TabMobsKilled = 2;
        private const int TabKillerMobs = 3;
        private const int TabDeathCauses = 4;
        private const int TabHighestHits = 5;
        private const int TabCount = 6;

        /// <summary>
        /// Sort column ids read by RebuildRows. Any value the switch does not list, ColName
        /// included, falls back to comparing names.
        /// </summary>
        private const int ColName = 0;
        private const int ColKills = 1;
        private const int ColDeaths = 2;
        private const int ColDamage = 3;
        private const int ColBosses = 4;

        /// <summary>
        /// Texts shown to the user when the server sends no reply or a reply that cannot be read.
        /// </summary>
        private const string NoAnswerText = "No answer from the server. Is Valheim Discord Relay (this version or newer) installed on the server?";
        private const string BadReplyText = "The server's answer could not be read. The mod on the server may be a different version.";

        /// <summary>
        /// The one live window. Awake sets it, and OnDestroy clears it only while it still points
        /// to that component.
        /// </summary>
        private static ReportWindow _instance;
        private bool _open;
        private bool _rectPlaced;
        private float _lastHeight;
        /// <summary>
        /// Gesture state: the pointer position and window rectangle captured when a resize or drag
        /// starts.
        /// </summary>
        private bool _resizing;
        private Vector2 _resizeStartPointer;
        private Rect _resizeStartRect;
        private bool _dragging;
        private Vector2 _dragStartPointer;
        private Rect _dragStartRect;
        /// <summary>
        /// The last report received. RebuildRows and RebuildTexts treat null as "no report yet".
        /// </summary>
        private ReportWindowData _data;
        private int _tab;
        /// <summary>
        /// Set whenever rows, presence or header texts change, so the visible list is rebuilt.
        /// </summary>
        private bool _listDirty;
        private bool _awaiting;
        /// <summary>
        /// Absolute deadlines on the Time.unscaledTime clock.
        /// </summary>
        private float _nextAutoRefresh;
        private float _nextPresenceRefresh;
        private float _nextTextRebuild;
        private string _message;
        /// <summary>
        /// Counts frames in a row that threw while the window was open. A frame that completes
        /// resets it to 0.
        /// </summary>
        private int _failures;
        private float _nextFailureLog;
        private Font _font;
        private PanelSettings _panelSettings;
        private GameObject _uiObject;
        private UIDocument _document;
        private VisualElement _window;
        private VisualElement _titleBar;
        private VisualElement _emptyBody;
        private Label _emptyLabel;
        private VisualElement _reportBody;
        private Label _subtitleLabel;
        private Label _nextReportLabel;
        private Label _legendLabel;
        private VisualElement _tableHeader;
        private VisualElement _listHost;
        private ScrollPane _scroll;
        private Label _listMessage;
        private VisualElement _footerInfo;
        private Label _statusLabel;
        private Label _hintLabel;
        private Label _warnLabel;
        private Btn _refreshButton;
        private VisualElement _keysRow;
        private VisualElement _toggleKeyGroup;
        private Label _toggleKeyLabel;
        private ReportWindowStyle _builtStyle;
        private bool _modern;
        private ReportStyleSheet _styles;

        /// <summary>
        /// Is false when no window component exists.
        /// </summary>
        internal static bool IsOpen => _instance != null && _instance._open;

        /// <summary>
        /// Adds the component only when there is no instance yet and host is not null, so repeated
        /// calls do nothing. The new component's Awake then fills _instance.
        /// </summary>
        internal static void Create(GameObject host)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Create", 2.0, $"ReportWindow.Create(host={host})");
            if (_instance != null || host == null) { if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Create:295", 2.0, $"ReportWindow.Create: returns (line 295) - inputs (host={host})"); return; }
            host.AddComponent<ReportWindow>();
        }

        /// <summary>
        /// Does nothing when no window exists.
        /// </summary>
        internal static void Close()
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Close", 2.0, $"ReportWindow.Close: _instance={_instance}");
            ReportWindow window = _instance;
            if (window != null) window.SetOpen(false);
        }

        /// <summary>
        /// Hands the report to the live window. If there is no window, the data is dropped.
        /// </summary>
        internal static void Receive(ReportWindowData data)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Receive", 2.0, $"ReportWindow.Receive(data={data})");
            ReportWindow window = _instance;
            if (window != null) window.OnData(data);
        }

        private void Awake()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ReportWindow.Awake: _instance={_instance}");
            // Overwrites _instance without checking, so a component added directly instead of
            // through Create replaces the earlier one.
            _instance = this;
        }

        private void OnDestroy()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ReportWindow.OnDestroy: _instance={_instance}, _open={_open}");
            // The ReferenceEquals check stops a destroyed older component from clearing a newer
            // instance.
            if (ReferenceEquals(_instance, this)) _instance = null;
            _open = false;
            DestroyUi();
        }

        private void Update()
        {
            try
            {
                ZNet znet = ZNet.instance;
                // A dedicated server has no local screen, so the whole frame is skipped, hotkey
                // handling included.
                if (znet != null && znet.IsDedicated()) { if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Update:345", 2.0, $"ReportWindow.Update: returns (line 345) - when znet != null && znet.IsDedicated(): znet={znet}"); return; }
                if (_open)
                {
                    // CanStayOpen is checked before any work, and a failed check closes the window
                    // instead of ticking it.
                    if (!CanStayOpen()) SetOpen(false);
                    else
                    {
                        TickOpen();
                        UpdateUi();
                        // Reached only when TickOpen and UpdateUi both finish. Only failures on
                        // consecutive frames build toward the limit.
                        _failures = 0;
                    }
                }
                // The toggle reads _open after the frame's own work, so it acts on whatever state
                // that work left.
                if (HotkeyPressed() || ReportConfig.WindowPad.Down())
                {
                    if (_open) SetOpen(false);
                    else TryOpen();
                }
            }
            catch (Exception ex)
            {
                if (RuleLog.IsOn()) RuleLog.Verbose("ReportWindow.368: caught " + ex.GetType().FullName + ": " + ex.Message);
                // Every exception is reported. Only exceptions raised while the window is open
                // count toward closing it. For example, throwing on three frames in a row closes
                // the window on the third, while throw, success, throw leaves the count at 1.
                ReportFailure(ex);
                if (_open)
                {
                    _failures++;
                    if (_failures >= 3) { _failures = 0; SetOpen(false); }
                }
            }
        }

        /// <summary>
        /// Collects the normalized names of the local player and of everyone in the player list,
        /// then stores them only if something changed.
        /// </summary>
        private void RefreshPresence()
        {
            // The next poll is scheduled first, so a lookup that throws still waits
            // PresenceRefreshSeconds before it runs again.
            _nextPresenceRefresh = Time.unscaledTime + PresenceRefreshSeconds;
            HashSet<string> fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string localName = string.Empty;
            try
            {
                Player player = Player.m_localPlayer;
                // With no local player, or when NormalizeName gives null, the local name becomes
                // empty rather than null.
                localName = player != null ? ReportStats.NormalizeName(player.GetPlayerName()) ?? string.Empty : string.Empty;

                ZNet znet = ZNet.instance;
                if (znet != null)
                {
                    foreach (ZNet.PlayerInfo info in znet.GetPlayerList())
                    {
                        string name = ReportStats.NormalizeName(info.m_name);
                        // Names that normalize to null are skipped. The set ignores case, so names
                        // differing only in case are stored once.
                        if (name != null) fresh.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception the names gathered so far are still compared and stored
                // below.
                if (RuleLog.IsOn()) RuleLog.Verbose("ReportWindow.Data.45: caught " + ex.GetType().FullName + ": " + ex.Message);
            }

            // Nothing changes and nothing redraws when the online set and the local name are the
            // same as before. The set comparison ignores case, but the local name comparison is
            // ordinal.
            if (fresh.SetEquals(_online) && string.Equals(localName, _localName, StringComparison.Ordinal)) { if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RefreshPresence:52", 2.0, $"ReportWindow.RefreshPresence: returns (line 52) - when fresh.SetEquals(_online) && string.Equals(localName, _localName, StringCompariso: _online={_online}, localName={localName}, _localName={_localName}, StringComparison.Ordinal={StringComparison.Ordinal}"); return; }

            // Refills the existing _online set in place instead of assigning the new set.
            _online.Clear();
            foreach (string name in fresh) _online.Add(name);
            _localName = localName;
            _listDirty = true;
        }

        /// <summary>
        /// Every derived list and cache is cleared and the list is marked dirty before the null
        /// check, so a missing report still leads to an empty redraw.
        /// </summary>
        private void RebuildRows()
        {
            _rows.Clear();
            _bossRows.Clear();
            _hitRows.Clear();
            _killPlayers.Clear();
            _killerPlayers.Clear();
            _deathPlayers.Clear();
            _bossKillsByPlayer.Clear();
            _topCache.Clear();
            _listDirty = true;

            if (_data == null) { if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RebuildRows:76", 2.0, $"ReportWindow.RebuildRows: returns (line 76) - when _data == null: _data={_data}"); return; }

            _rows.AddRange(_data.Players);

            // Boss kills per player come from one of two sources. With boss details, each player's
            // BossesKilled total above zero is used. Without them, kill records are counted by
            // Killer and records with an empty killer are skipped; killers A, A, B give A=2 and
            // B=1.
            if (_data.HasBossDetails)
            {
                foreach (ReportPlayer player in _data.Players)
                {
                    if (player.BossesKilled > 0) _bossKillsByPlayer[player.Name] = player.BossesKilled;
                }
            }
            else
            {
                foreach (ReportBossKill kill in _data.BossKills)
                {
                    if (string.IsNullOrEmpty(kill.Killer)) continue;
                    int count;
                    _bossKillsByPlayer.TryGetValue(kill.Killer, out count);
                    _bossKillsByPlayer[kill.Killer] = count + 1;
                }
            }

            foreach (ReportPlayer player in _data.Players)
            {
                // One player can be added to several of these lists; each list needs a nonzero
                // value of its own.
                if (player.HighestHitDamage > 0d) _hitRows.Add(player);
                if (player.MobKillsByType.Count > 0) _killPlayers.Add(player);
                if (player.DeathsByMob.Count > 0) _killerPlayers.Add(player);
                if (player.DeathCauses.Count > 0) _deathPlayers.Add(player);
            }
            // Killer mobs and death causes are both ordered by the player's total Deaths, highest
            // first, with ties broken by name ignoring case.
            _killerPlayers.Sort((a, b) =>
            {
                int byDeaths = b.Deaths.CompareTo(a.Deaths);
                int r_1 = byDeaths != 0 ? byDeaths : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RebuildRows:125", 2.0, $"ReportWindow.RebuildRows: returns {r_1} (line 125)");
                return r_1;
            });
            _deathPlayers.Sort((a, b) =>
            {
                int byCount = b.Deaths.CompareTo(a.Deaths);
                int r_1 = byCount != 0 ? byCount : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RebuildRows:132", 2.0, $"ReportWindow.RebuildRows: returns {r_1} (line 132)");
                return r_1;
            });
            // Highest single hit comes first, with ties ordered by name.
            _hitRows.Sort((a, b) =>
            {
                int byDamage = b.HighestHitDamage.CompareTo(a.HighestHitDamage);
                int r_1 = byDamage != 0 ? byDamage : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RebuildRows:138", 2.0, $"ReportWindow.RebuildRows: returns {r_1} (line 138)");
                return r_1;
            });

            // The sort settings are copied into locals, so the comparer uses the values in force
            // when the sort starts.
            int column = _sortColumn;
            bool descending = _sortDesc;
            _rows.Sort((a, b) =>
            {
                int by;
                switch (column)
                {
                    case ColKills: by = a.MobKills.CompareTo(b.MobKills); break;
                    // BossesKilledBy reads the _bossKillsByPlayer map filled above, so this sort
                    // must run after that block.
                    case ColBosses: by = BossesKilledBy(a.Name).CompareTo(BossesKilledBy(b.Name)); break;
                    case ColDeaths: by = a.Deaths.CompareTo(b.Deaths); break;
                    case ColDamage: by = a.Damage.CompareTo(b.Damage); break;
                    default: by = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); break;
                }
                // Descending order flips only the column comparison; the name tie-break stays
                // ascending. Two players with 5 kills each, sorted descending, still come out as
                // "ann" before "Bob".
                if (descending) by = -by;
                if (by != 0) { if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RebuildRows:170", 2.0, $"ReportWindow.RebuildRows: returns {by} (line 170)"); return by; }
                int r_1 = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RebuildRows:172", 2.0, $"ReportWindow.RebuildRows: returns {r_1} (line 172)");
                return r_1;
            });

            // The boss kill list is reversed, so the last entry received is shown first.
            for (int index = _data.BossKills.Count - 1; index >= 0; index--) _bossRows.Add(_data.BossKills[index]);
        }

        /// <summary>
        /// Only the active sort column gets a direction mark. Changing the header texts marks the
        /// list dirty so the header redraws.
        /// </summary>
        private void UpdateHeaderLabels()
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.UpdateHeaderLabels", 2.0, $"ReportWindow.UpdateHeaderLabels: _hdrName={_hdrName}, _hdrKills={_hdrKills}");
            _hdrName = "Player" + SortMark(ColName);
            _hdrKills = "Mobs Killed" + SortMark(ColKills);
            _hdrBosses = "Bosses killed" + SortMark(ColBosses);
            _hdrDeaths = "Deaths" + SortMark(ColDeaths);
            _hdrDamage = "Total Damage" + SortMark(ColDamage);
            _listDirty = true;
        }

        private string SortMark(int column)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.SortMark", 2.0, $"ReportWindow.SortMark(column={column})");
            string r_1;
            // Returns an empty string for inactive columns, "  v" for descending and "  ^" for
            // ascending. The two leading spaces separate the mark from the title.
            if (column != _sortColumn) { r_1 = string.Empty; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.SortMark:195", 2.0, "ReportWindow.SortMark: returns " + r_1 + " (line 195)"); return r_1; }
            r_1 = _sortDesc ? "  v" : "  ^"; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.SortMark:197", 2.0, "ReportWindow.SortMark: returns " + r_1 + " (line 197)"); return r_1;
        }

        /// <summary>
        /// Schedules the next rebuild one second ahead, which keeps the countdown text current.
        /// </summary>
        private void RebuildTexts()
        {
            _nextTextRebuild = Time.unscaledTime + 1.0f;
            ReportWindowData data = _data;
            if (data == null) { _subtitleText = string.Empty; _nextReportText = string.Empty; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RebuildTexts:213", 2.0, $"ReportWindow.RebuildTexts: returns (line 213) - when data == null: data={data}"); return; }
            string server = string.IsNullOrEmpty(data.ServerName) ? "Valheim Server" : data.ServerName;
            // Dates are converted to local time, and only the end date shows the year, e.g. "3 Mar
            // - 10 Mar 2024".
            string range = data.StartUtc.ToLocalTime().ToString("d MMM", Inv) + " - " + data.EndUtc.ToLocalTime().ToString("d MMM yyyy", Inv);
            _subtitleText = server + "   |   " + range;
            TimeSpan left = data.NextDueUtc - DateTime.UtcNow;
            // When the due time is now or already past, a fixed text replaces the countdown. The
            // subtitle has been set by this point.
            if (left <= TimeSpan.Zero) { _nextReportText = "Next report: any moment now"; return; }
            _nextReportText = "Next report: " + data.NextDueUtc.ToLocalTime().ToString("ddd d MMM, HH:mm", Inv) +
                              " your time (in " + FormatSpan(left) + ")";
        }

        /// <summary>
        /// Shows the two largest units and truncates the rest: 1 day 5 h 30 m gives "1d 5h", 2 h 7
        /// m gives "2h 7m", and 59.9 minutes gives "59m". Anything under a minute shows as "1m"
        /// because of Math.Max.
        /// </summary>
        private static string FormatSpan(TimeSpan span)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.FormatSpan", 2.0, $"ReportWindow.FormatSpan(span={span})");
            string r_1;
            if (span.TotalDays >= 1d) { r_1 = ((int)span.TotalDays).ToString(Inv) + "d " + span.Hours.ToString(Inv) + "h"; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.FormatSpan:239", 2.0, "ReportWindow.FormatSpan: returns " + r_1 + " (line 239)"); return r_1; }
            if (span.TotalHours >= 1d) { r_1 = span.Hours.ToString(Inv) + "h " + span.Minutes.ToString(Inv) + "m"; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.FormatSpan:242", 2.0, "ReportWindow.FormatSpan: returns " + r_1 + " (line 242)"); return r_1; }
            r_1 = Math.Max(1, span.Minutes).ToString(Inv) + "m"; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.FormatSpan:244", 2.0, "ReportWindow.FormatSpan: returns " + r_1 + " (line 244)"); return r_1;
        }

        /// <summary>
        /// Null or empty text becomes "?". Longer text is cut so the result, "..." included, is
        /// exactly maxChars long: "Greydwarf" with maxChars 8 gives "Greyd...".
        /// </summary>
        private static string Truncate(string text, int maxChars)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Truncate", 2.0, $"ReportWindow.Truncate(text={text}, maxChars={maxChars})");
            if (string.IsNullOrEmpty(text)) { if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Truncate:251", 2.0, $"ReportWindow.Truncate: returns \"?\" (line 251) - inputs (text={text}, maxChars={maxChars})"); return "?"; }
            string r_1;
            if (text.Length <= maxChars) { r_1 = text; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Truncate:254", 2.0, "ReportWindow.Truncate: returns " + r_1 + " (line 254)"); return r_1; }
            r_1 = text.Substring(0, maxChars - 3) + "..."; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Truncate:256", 2.0, "ReportWindow.Truncate: returns " + r_1 + " (line 256)"); return r_1;
        }

        /// <summary>
        /// Sets margins, padding, border widths and corner radii to zero as inline styles, which
        /// take precedence over stylesheet values, so only sizes set in code shape the layout.
        /// </summary>
        private static void ResetBox(VisualElement element)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.ResetBox", 2.0, $"ReportWindow.ResetBox(element={element})");
            IStyle style = element.style;
            style.marginLeft = 0f; style.marginRight = 0f; style.marginTop = 0f; style.marginBottom = 0f;
            style.paddingLeft = 0f; style.paddingRight = 0f; style.paddingTop = 0f; style.paddingBottom = 0f;
            style.borderLeftWidth = 0f; style.borderRightWidth = 0f; style.borderTopWidth = 0f; style.borderBottomWidth = 0f;
            style.borderTopLeftRadius = 0f; style.borderTopRightRadius = 0f;
            style.borderBottomLeftRadius = 0f; style.borderBottomRightRadius = 0f;
        }

        /// <summary>
        /// Applies one width to all four borders.
        /// </summary>
        private static void SetBorderWidth(VisualElement element, float width)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.SetBorderWidth", 2.0, $"ReportWindow.SetBorderWidth(element={element}, width={width})");
            IStyle style = element.style;
            style.borderLeftWidth = width; style.borderRightWidth = width;
            style.borderTopWidth = width; style.borderBottomWidth = width;
        }

        /// <summary>
        /// Takes the element out of flex flow and pins all four edges to its parent's edges.
        /// </summary>
        private static void FillParent(VisualElement element)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.FillParent", 2.0, $"ReportWindow.FillParent(element={element})");
            IStyle style = element.style;
            style.position = Position.Absolute;
            style.left = 0f; style.right = 0f; style.top = 0f; style.bottom = 0f;
        }

        /// <summary>
        /// Gives a single-line label that hides overflow behind an ellipsis, keeps its size instead
        /// of shrinking, and lets pointer events pass through to the elements beneath it. Each
        /// class in the list is added in order.
        /// </summary>
        private static Label MakeLabel(string text, params string[] classes)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeLabel", 2.0, "ReportWindow.MakeLabel(text=" + text + ")");
            Label label = new Label(text);
            ResetBox(label);
            foreach (string cls in classes) label.AddToClassList(cls);
            IStyle style = label.style;
            style.whiteSpace = WhiteSpace.NoWrap;
            style.overflow = Overflow.Hidden;
            style.textOverflow = TextOverflow.Ellipsis;
            style.flexShrink = 0f;
            label.pickingMode = PickingMode.Ignore;
            { Label r_1 = label; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeLabel:86", 2.0, $"ReportWindow.MakeLabel: returns {r_1} (line 86)"); return r_1; }
        }

        /// <summary>
        /// Builds a row with a fixed RowHeight of 22 that does not shrink and lays its children out
        /// left to right.
        /// </summary>
        private static VisualElement MakeRow(string cssClass = null)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeRow", 2.0, "ReportWindow.MakeRow(cssClass=" + cssClass + ")");
            VisualElement element = new VisualElement();
            ResetBox(element);
            element.style.height = RowHeight;
            element.style.flexShrink = 0f;
            element.style.flexDirection = FlexDirection.Row;
            if (!string.IsNullOrEmpty(cssClass)) element.AddToClassList(cssClass);
            { VisualElement r_1 = element; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeRow:102", 2.0, $"ReportWindow.MakeRow: returns {r_1} (line 102)"); return r_1; }
        }

        /// <summary>
        /// Same as MakeRow, but RowHeight is only a minimum, so cells that wrap can make the row
        /// taller.
        /// </summary>
        private static VisualElement MakeFlexRow(string cssClass)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeFlexRow", 2.0, "ReportWindow.MakeFlexRow(cssClass=" + cssClass + ")");
            VisualElement element = new VisualElement();
            ResetBox(element);
            element.style.minHeight = RowHeight;
            element.style.flexShrink = 0f;
            element.style.flexDirection = FlexDirection.Row;
            if (!string.IsNullOrEmpty(cssClass)) element.AddToClassList(cssClass);
            { VisualElement r_1 = element; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeFlexRow:120", 2.0, $"ReportWindow.MakeFlexRow: returns {r_1} (line 120)"); return r_1; }
        }

        /// <summary>
        /// Undoes MakeLabel's single-line settings: the text wraps, and with a zero flex basis and
        /// zero minimum width, wrapped cells in one row split the leftover width equally and may
        /// shrink below their text width. The state class is added only when one is given.
        /// </summary>
        private static Label WrappedCell(string text, string baseClass, string state)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.WrappedCell", 2.0, "ReportWindow.WrappedCell(text=" + text + ", baseClass=" + baseClass + ", state=" + state + ")");
            Label label = MakeLabel(text, baseClass, "vdr-wrap");
            if (!string.IsNullOrEmpty(state)) label.AddToClassList(state);
            IStyle style = label.style;
            style.whiteSpace = WhiteSpace.Normal;
            style.textOverflow = TextOverflow.Clip;
            style.flexGrow = 1f;
            style.flexShrink = 1f;
            style.flexBasis = 0f;
            style.minWidth = 0f;
            { Label r_1 = label; if (RuleLog.IsOn()) ModLog.Every("ReportWindow.WrappedCell:142", 2.0, $"ReportWindow.WrappedCell: returns {r_1} (line 142)"); return r_1; }
        }
    }
}
