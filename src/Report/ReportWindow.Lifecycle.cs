/*
 * Runs the weekly report window from opening to closing. It sends snapshot requests to the server,
 * decides which replies to keep, and turns a kept reply into the strings and rows the panel shows.
 * SetOpen builds or rebuilds the UI and sends the first request. While the window is open,
 * TickOpen handles timeouts and timed refreshes, and OnData fills fields that UpdateUi later
 * copies into labels. These methods share state: _awaiting, _lastRequestTime, _data, _message and
 * _listDirty. The list itself is rebuilt only inside UpdateUi, and only when _listDirty is set.
 */
using System;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    public sealed partial class ReportWindow
    {
        /// <summary>
        /// Opening may first destroy and rebuild the panel. Closing only hides it, so the built UI
        /// is reused the next time the window opens.
        /// </summary>
        private void SetOpen(bool open)
        {
            // Repeating the current state does nothing, so drag, resize and message state are not
            // reset by a redundant call.
            if (open == _open) return;

            // The skin is baked into the panel chrome when it is built, so a themes file edited since
            // then needs a fresh look.
            if (open && _window != null && _builtStyle != CurrentStyle())
            {
                DestroyUi();
            }

            // On failure this returns before _open is set, so the window counts as closed and a
            // later open tries to build it again.
            if (open && !EnsureUi())
            {
                Notify("The weekly report window could not be created. See the BepInEx log.");
                return;
            }
            _open = open;
            // Any drag or resize in progress is dropped, so a gesture from before the toggle
            // cannot carry on afterwards.
            _resizing = false;
            _dragging = false;

            if (!open)
            {
                // Closing drops the pending-request flag. A reply that arrives later is then
                // discarded by OnData's !_open check.
                _awaiting = false;
                if (_window != null) _window.style.display = DisplayStyle.None;
                return;
            }

            // The message must be cleared before RequestNow, because RequestNow may set "Not
            // connected to a server." and that must not be wiped.
            _message = null;
            PositionWindow();
            RefreshPresence();
            RequestNow();
            RebuildTexts();
            ReloadStylesIfChanged();
            _window.style.display = DisplayStyle.Flex;
            // Forces UpdateUi, on the next line, to rebuild the list for the current tab.
            _listDirty = true;
            UpdateUi();
        }

        /// <summary>
        /// Uses unscaled time, so game time scaling does not affect the timers. After a timeout
        /// with no earlier data, the empty view shows NoAnswerText. If data was already shown, it
        /// is kept and only a stale-data warning is set.
        /// </summary>
        private void TickOpen()
        {
            float now = Time.unscaledTime;
            if (_awaiting && now - _lastRequestTime > ReplyTimeoutSeconds)
            {
                _awaiting = false;
                _message = _data == null
                    ? NoAnswerText
                    : "The server did not answer the last refresh. The numbers shown may be out of date.";
            }

            // Auto refresh waits while a request is pending. RequestNow pushed _nextAutoRefresh
            // forward, so after a timeout the next attempt still waits for that scheduled time.
            if (!_awaiting && now >= _nextAutoRefresh) RequestNow();
            if (now >= _nextPresenceRefresh) RefreshPresence();
            if (now >= _nextTextRebuild) RebuildTexts();
        }

        private void RequestNow()
        {
            // Every request, even one that cannot be sent, stamps the request time and schedules
            // the next auto refresh. An unsent request therefore also waits a full
            // AutoRefreshSeconds before retrying and starts the refresh cooldown.
            float now = Time.unscaledTime;
            _lastRequestTime = now;
            _nextAutoRefresh = now + AutoRefreshSeconds;
            _awaiting = true;
            if (!ReportWindowRpc.RequestSnapshot())
            {
                // The RPC could not be sent, so nothing is pending. Clearing the flag stops
                // TickOpen from reporting a timeout for a request that was never made.
                _awaiting = false;
                _message = "Not connected to a server.";
            }
        }

        private void OnData(ReportWindowData data)
        {
            // Replies are ignored while closed. A reply is also ignored if it comes more than
            // AcceptReplyWithinSeconds after the latest request. For example, a request at t=100
            // followed by a reply at t=100+AcceptReplyWithinSeconds+1 is dropped.
            if (!_open) return;
            // A reply to a request older than the refresh interval must not overwrite a fresher one.
            if (Time.unscaledTime - _lastRequestTime > AcceptReplyWithinSeconds) return;

            _awaiting = false;
            // A null reply and a nonzero status both discard any earlier data through ClearData,
            // so the window never mixes an error with old numbers.
            if (data == null)
            {
                ClearData(BadReplyText);
                return;
            }
            if (data.Status != 0)
            {
                ClearData(StatusText(data.Status));
                return;
            }

            _data = data;
            _message = null;

            // The time shown is the client's local clock when the reply was accepted, not a time
            // sent by the server.
            _updatedText = "Updated " + DateTime.Now.ToString("HH:mm:ss", Inv);
            _tileJoined = data.JoinedTotal.ToString("N0", Inv);
            _tileKills = data.KillsTotal.ToString("N0", Inv);
            _tileDeaths = data.DeathsTotal.ToString("N0", Inv);
            _tileBosses = data.BossTotal.ToString("N0", Inv);
            // Zero or negative top damage shows "-" with a caption that has no name.
            if (data.TopDamage > 0)
            {
                _tileTopValue = Math.Round(data.TopDamage).ToString("N0", Inv);
                // The name is passed through Truncate with a limit of 14, so a long name cannot
                // widen the tile.
                _tileTopCaption = "Top damage: " + Truncate(data.TopDamageName, 14);
            }
            else
            {
                _tileTopValue = "-";
                _tileTopCaption = "Top damage";
            }
            // The tab count includes players the server left out of the list. For example, 20
            // listed plus 5 hidden gives "Players (25)".
            int displayed = data.Players.Count + data.HiddenPlayers;
            _tabPlayersLabel = "Players (" + displayed.ToString(Inv) + ")";
            _tabBossesLabel = "Bosses (" + data.BossTotal.ToString(Inv) + ")";

            // The rows are rebuilt from the new _data before the header labels and texts are
            // refreshed.
            RebuildRows();
            UpdateHeaderLabels();
            RebuildTexts();
        }

        /// <summary>
        /// Empties every derived collection so no row from an earlier snapshot survives. _listDirty
        /// makes the next UpdateUi rebuild the now empty list.
        /// </summary>
        private void ClearData(string message)
        {
            _data = null;
            _message = message;
            _rows.Clear();
            _bossRows.Clear();
            _hitRows.Clear();
            _killPlayers.Clear();
            _killerPlayers.Clear();
            _deathPlayers.Clear();
            _bossKillsByPlayer.Clear();
            _topCache.Clear();
            _listDirty = true;
            RebuildTexts();
        }

        /// <summary>
        /// Only status codes 1 and 2 have their own text. Any other nonzero code is shown as a bad
        /// reply.
        /// </summary>
        private static string StatusText(int status)
        {
            if (status == 1) return "The weekly report is turned off on this server.";
            if (status == 2) return "The server admin has turned off the in-game weekly report.";
            return BadReplyText;
        }

        /// <summary>
        /// Without a HUD instance nothing is shown. Any exception is logged verbosely and
        /// swallowed, so a notice never interrupts the caller.
        /// </summary>
        private static void Notify(string text)
        {
            try
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
                }
            }
            catch (Exception ex) { RuleLog.Verbose($"ReportWindow.Lifecycle.264: caught {ex.GetType().FullName}: {ex.Message}"); }
        }

        /// <summary>
        /// Logs the failure with its stack trace at most once every 30 seconds, so a failure that repeats
        /// every frame does not flood the BepInEx log.
        /// </summary>
        private void ReportFailure(Exception ex)
        {
            float now = Time.unscaledTime;
            // For example, a failure logged at t=10 blocks further logs until t=40. Failures in
            // between are dropped.
            if (now < _nextFailureLog) return;
            _nextFailureLog = now + 30f;
            RelayDiagnostics.Error("[Report] The in-game weekly report window failed.", ex);
        }

        /// <summary>
        /// Runs the action and swallows any exception. Every exception gets a verbose line, but the
        /// detailed error goes through ReportFailure's 30-second limit.
        /// </summary>
        private void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { RuleLog.Verbose($"ReportWindow.Lifecycle.293: caught {ex.GetType().FullName}: {ex.Message}"); ReportFailure(ex); }
        }

        // ----- Handlers -----

        private void OnTabClicked(int tab)
        {
            // Switching tabs only marks the list dirty. The rebuild happens in the next UpdateUi.
            if (_tab == tab) return;
            _tab = tab;
            _listDirty = true;
        }

        private void OnSortClicked(int column)
        {
            // Clicking the same column flips the direction. A new column starts descending, except
            // the name column, which starts ascending.
            if (column == _sortColumn) _sortDesc = !_sortDesc;
            else { _sortColumn = column; _sortDesc = column != ColName; }
            RebuildRows();
            UpdateHeaderLabels();
        }

        private void OnRefreshClicked()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ReportWindow.OnRefreshClicked: _awaiting={_awaiting}, _lastRequestTime={_lastRequestTime}");
            // The same two conditions decide whether UpdateUi enables the refresh button, so a
            // click is ignored exactly when the button is disabled.
            if (!_awaiting && Time.unscaledTime - _lastRequestTime >= RefreshCooldownSeconds) RequestNow();
        }

        private void OnCloseClicked()
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"ReportWindow.OnCloseClicked: window present={_window != null}");
            SetOpen(false);
        }

        // ----- Per-frame work -----

        /// <summary>Builds only the rows the open tab shows.</summary>
        private void RebuildList()
        {
            // Runs only from UpdateUi when _listDirty is set. Clearing the flag first means a
            // rebuild that throws is not retried every frame.
            _listDirty = false;
            // _builtTab is negative before the first build, so no offset is saved then.
            if (_builtTab >= 0) _scrollOffsets[_builtTab] = _scroll.Offset;  // remembered where the page was left
            _builtTab = _tab;
            _tableHeader.Clear();
            _scroll.Content.Clear();

            bool rankings = TabIsRankings();
            SetDisplay(_tableHeader, !rankings);     // the ranking lists draw their own header
            _listHost.style.marginTop = rankings ? HeaderGap : 0f;
            bool rows;
            string empty = string.Empty;
            // With no data there are no rows and no list message. UpdateChrome shows the empty
            // body in that case instead.
            if (_data != null)
            {
                switch (_tab)
                {
                    case TabBosses: rows = BuildBossesTab(); empty = "No bosses have been defeated this week."; break;
                    case TabMobsKilled: rows = BuildMobsKilled(); empty = "No mobs have been killed this week."; break;
                    case TabKillerMobs: rows = BuildKillerMobs(); empty = "No player has been killed by a mob this week."; break;
                    case TabDeathCauses: rows = BuildDeathCauses(); empty = "No player has died this week."; break;
                    case TabHighestHits: rows = BuildHighestHits(); empty = "No single-hit damage has been recorded this week."; break;
                    default: rows = BuildPlayersTab(); empty = "No players have been active this week."; break;
                }
            }
            else rows = false;

            SetDisplay(_scroll, rows);
            SetDisplay(_listMessage, !rows && _data != null);
            // The text is set even while the message is hidden. With no data it stays empty.
            _listMessage.text = empty;

            // Each tab keeps its own scroll position.
            _scroll.Offset = _scrollOffsets[_tab];

            // Skin every cell NOW, so the rows under the pointer are painted by the time the player drags.
            SkinTree(_tableHeader);
            SkinTree(_scroll.Content);
        }

        private bool BuildPlayersTab()
        {
            // The sortable header is built even when there are no rows, so the column headings
            // still show above the empty message.
            _tableHeader.Add(MakeSortHeader(_hdrName, ColName, false, 0f));
            _tableHeader.Add(MakeSortHeader(_hdrKills, ColKills, true, ColMobsWidth));
            _tableHeader.Add(MakeSortHeader(_hdrBosses, ColBosses, true, ColBossesWidth));
            _tableHeader.Add(MakeSortHeader(_hdrDeaths, ColDeaths, true, ColDeathsWidth));
            _tableHeader.Add(MakeSortHeader(_hdrDamage, ColDamage, true, ColDamageWidth));

            int count = _rows.Count;
            if (count == 0) return false;

            for (int i = 0; i < count; i++) _scroll.Content.Add(MakePlayerRow(i, _rows[i]));

            // Players the server left out appear only as a count in a trailing row, not as
            // individual rows.
            if (_data != null && _data.HiddenPlayers > 0)
            {
                var more = MakeRow();
                more.Add(RowCell("...and " + _data.HiddenPlayers.ToString("N0", Inv) + " more not shown", "vdr-cell", false));
                _scroll.Content.Add(more);
            }
            return true;
        }

        private VisualElement MakePlayerRow(int index, ReportPlayer player)
        {
            bool you = IsYou(player.Name);
            bool online = _online.Contains(player.Name);

            // Your own row gets its highlight. Other rows at even indexes (0, 2, 4...) get the
            // alternate shading.
            var row = MakeFlexRow(you ? "vdr-row-you" : (index & 1) == 0 ? "vdr-row-alt" : null);
            string name = you ? player.Name + "  (you)" : player.Name;
            // Gold for you outranks green for online: your own name is always the one you look for.
            string nameClass = you ? "vdr-you" : online ? "vdr-online" : null;
            row.Add(WrappedCell(name, "vdr-cell", nameClass));

            row.Add(RowCell(player.MobKills.ToString("N0", Inv), "vdr-cell", true, ColMobsWidth));
            row.Add(RowCell(BossesKilledBy(player.Name).ToString("N0", Inv), "vdr-cell", true, ColBossesWidth));
            // The deaths cell gets the death class only when the count is above zero.
            row.Add(RowCell(player.Deaths.ToString("N0", Inv), "vdr-cell", true, ColDeathsWidth, false,
                player.Deaths > 0 ? "vdr-death" : null));
            row.Add(RowCell(Math.Round(player.Damage).ToString("N0", Inv), "vdr-cell", true, ColDamageWidth));
            return row;
        }

        private bool BuildBossesTab()
        {
            _tableHeader.Add(RowCell("Boss", "vdr-head-cell", false));
            _tableHeader.Add(RowCell("Killing blow", "vdr-head-cell", false, ColKillerWidth));
            _tableHeader.Add(RowCell("Highest hit received", "vdr-head-cell", false, ColBossHitWidth));
            _tableHeader.Add(RowCell("Kills", "vdr-head-cell", true, ColBossKillsWidth));
            _tableHeader.Add(RowCell("When", "vdr-head-cell", false, ColWhenWidth));

            int count = _bossRows.Count;
            if (count == 0) return false;

            // Servers without boss details leave the hit and kill columns blank, so they show "-".
            bool hits = _data != null && _data.HasBossDetails;

            for (int i = 0; i < count; i++)
            {
                ReportBossKill kill = _bossRows[i];
                var row = MakeFlexRow((i & 1) == 0 ? "vdr-row-alt" : null);
                // An empty killer is shown as "-". IsYou still receives the raw value.
                string killer = string.IsNullOrEmpty(kill.Killer) ? "-" : kill.Killer;
                bool you = IsYou(kill.Killer);
                string hit = hits ? FormatBossHit(kill) : "-";
                string kills = hits ? kill.PlayerKills.ToString("N0", Inv) : "-";

                row.Add(WrappedCell(kill.Boss, "vdr-cell", null));
                row.Add(WrappedFixedCell(killer, "vdr-cell", false, ColKillerWidth, you ? "vdr-you" : null));
                row.Add(WrappedFixedCell(hit, "vdr-cell", false, ColBossHitWidth, null));
                row.Add(WrappedFixedCell(kills, "vdr-cell", true, ColBossKillsWidth, hits && kill.PlayerKills > 0 ? "vdr-death" : null));
                // The kill time is converted from UTC to the viewer's local time and formatted
                // with the invariant culture.
                row.Add(WrappedFixedCell(kill.TimeUtc.ToLocalTime().ToString("ddd d MMM HH:mm", Inv),
                    "vdr-cell", false, ColWhenWidth, null));
                _scroll.Content.Add(row);
            }
            return true;
        }

        /// <summary>
        /// The biggest single hit recorded on the boss, with who dealt it and their weapon when known.
        /// </summary>
        private static string FormatBossHit(ReportBossKill kill)
        {
            // For example, HighestHit 1234.6 with a name and a weapon gives "1,235 — name
            // (weapon)". With only a weapon it gives "1,235 (weapon)".
            if (kill.HighestHit <= 0) return "-";
            string damage = Math.Round(kill.HighestHit).ToString("N0", Inv);
            bool by = !string.IsNullOrEmpty(kill.HighestHitBy);
            bool weapon = !string.IsNullOrEmpty(kill.HighestHitWeapon);
            if (by && weapon) return damage + " — " + kill.HighestHitBy + " (" + kill.HighestHitWeapon + ")";
            if (by) return damage + " — " + kill.HighestHitBy;
            return weapon ? damage + " (" + kill.HighestHitWeapon + ")" : damage;
        }

        private bool BuildHighestHits()
        {
            // The first three columns take 26, 12 and 30 percent, and the enemy column takes what
            // is left.
            _tableHeader.Add(RowCell("Player", "vdr-head-cell", false, 26f, true));
            _tableHeader.Add(RowCell("Damage", "vdr-head-cell", true, 12f, true));
            _tableHeader.Add(RowCell("Weapon", "vdr-head-cell", false, 30f, true));
            _tableHeader.Add(RowCell("Enemy", "vdr-head-cell", false, 0f, false));

            int count = _hitRows.Count;
            if (count == 0) return false;

            for (int i = 0; i < count; i++)
            {
                ReportPlayer player = _hitRows[i];
                bool you = IsYou(player.Name);
                var row = MakeFlexRow(you ? "vdr-row-you" : (i & 1) == 0 ? "vdr-row-alt" : null);
                // A missing weapon or enemy gets placeholder text instead of an empty cell.
                string weapon = string.IsNullOrEmpty(player.HighestHitWeapon) ? "Unknown weapon" : player.HighestHitWeapon;
                string enemy = string.IsNullOrEmpty(player.HighestHitEnemy) ? "Unknown enemy" : player.HighestHitEnemy;
                row.Add(WrappedPercentCell(player.Name, "vdr-cell", false, 26f, you ? "vdr-you" : null));
                row.Add(WrappedPercentCell(Math.Round(player.HighestHitDamage).ToString("N0", Inv), "vdr-cell", true, 12f, null));
                row.Add(WrappedPercentCell(weapon, "vdr-cell", false, 30f, null));
                row.Add(WrappedCell(enemy, "vdr-cell", null));
                _scroll.Content.Add(row);
            }
            return true;
        }

        private void UpdateUi()
        {
            // Does nothing until the panel has been built.
            if (_window == null) return;

            // The game ignores UI_SCALE while it draws in overlay mode, so the window scales itself.
            float scale = GetScale();
            // The scale is written to the panel settings only when it changes, not on every call.
            if (!Mathf.Approximately(scale, _appliedScale))
            {
                _panelSettings.scale = scale;
                _appliedScale = scale;
            }

            // The rect is clamped with the current scale before it is applied, so the window is
            // sized against the scale just set.
            ClampRect(scale);
            ApplyRect();
            UpdateChrome();
            if (_listDirty) RebuildList();
        }

        private void ApplyRect()
        {
            // Copies the clamped rect into the window's inline style.
            IStyle style = _window.style;
            style.left = _rect.x;
            style.top = _rect.y;
            style.width = _rect.width;
            style.height = _rect.height;
        }

        private void UpdateChrome()
        {
            bool hasData = _data != null;
            SetDisplay(_emptyBody, !hasData);
            SetDisplay(_reportBody, hasData);

            if (!hasData)
            {
                // While a request is pending, the loading text takes priority over any stored
                // message.
                _emptyLabel.text = _awaiting
                    ? "Loading the weekly report..."
                    : string.IsNullOrEmpty(_message) ? "No data yet." : _message;
            }
            else
            {
                _subtitleLabel.text = _subtitleText;
                _nextReportLabel.text = _nextReportText;
                _tileValues[0].text = _tileJoined;
                _tileValues[1].text = _tileKills;
                _tileValues[2].text = _tileDeaths;
                _tileValues[3].text = _tileBosses;
                _tileValues[4].text = _tileTopValue;
                _tileCaptions[4].text = _tileTopCaption;
                _tabButtons[TabPlayers].Element.text = _tabPlayersLabel;
                _tabButtons[TabBosses].Element.text = _tabBossesLabel;

                for (int i = 0; i < TabCount; i++)
                {
                    bool active = _tab == i;
                    // The class toggle and reskin run only when a tab's active state changes, not
                    // on every frame.
                    if (_tabStyledActive[i] != active)
                    {
                        _tabButtons[i].Element.EnableInClassList("vdr-tab-active", active);
                        _tabStyledActive[i] = active;
                        SkinElement(_tabButtons[i].Element);
                    }
                }

                _legendLabel.text =
                    _tab == TabPlayers ? "Green = online    Gold = you"
                    : _tab == TabBosses ? "Kills = players this boss killed    Gold = you"
                    : _tab == TabMobsKilled ? "Highest hit = biggest single hit on that kind of mob    Gold = you"
                    : _tab == TabKillerMobs ? "Most deaths by whom = who died to that mob most (bosses included)    Gold = you"
                    : _tab == TabDeathCauses ? "Finishing hit/damage = the hit that killed the player (the biggest one per cause)    Gold = you"
                    : string.Empty;
            }

            // The warning replaces the footer only when data is shown, a message is set and no
            // request is pending. An example is TickOpen's stale-refresh notice.
            bool warn = hasData && !string.IsNullOrEmpty(_message) && !_awaiting;
            SetDisplay(_warnLabel, warn);
            SetDisplay(_footerInfo, !warn);
            if (warn)
            {
                _warnLabel.text = _message;
            }
            else
            {
                // Counts as opted out only when the config entry exists and is false.
                bool optedOut = ReportConfig.ClientEnabled != null && !ReportConfig.ClientEnabled.Value;
                _statusLabel.text = _awaiting ? "Refreshing..." : _updatedText;
                _hintLabel.text = optedOut
                    ? "You opted out of the report: your kills and deaths are not counted."
                    : "Mob kills and damage are counted for players running the mod.";
                // When the keys row exists, opted-out players see the hint and everyone else sees
                // the keys row.
                if (_keysRow != null)
                {
                    SetDisplay(_hintLabel, optedOut);
                    SetDisplay(_keysRow, !optedOut);
                    UpdateToggleKeyHint();
                }
            }

            // The button is enabled under the same rule OnRefreshClicked checks. It is reskinned
            // only when SetEnabled returns true.
            if (_refreshButton.SetEnabled(!_awaiting && Time.unscaledTime - _lastRequestTime >= RefreshCooldownSeconds))
            {
                SkinElement(_refreshButton.Element);
            }
        }
    }
}
