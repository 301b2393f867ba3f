/*
 * Implements part of the report window: pointer-driven resizing through grip elements, three
 * ranking sections, their estimated heights, small widget helpers and the construction of the
 * window's element tree. A resize begins on a left-button press on a grip, which records the start
 * pointer and rect in shared fields and captures the pointer. Each move clamps a new size against
 * the screen. Release ends the resize, and the size is saved only if it changed. Each Build method
 * ranks a dictionary through GetTopFive, which caches per dictionary in _topCache. It then appends
 * a server table and one table per player to _scroll.Content, and a matching ContentHeight method
 * estimates the height of those same tables. CreateWindowTree builds a hidden root holding the
 * title bar, divider, body, footer and three grips.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    public sealed partial class ReportWindow : MonoBehaviour
    {
        // ── Resizing ───────────────────────────────────────────────────────────
        // Hand-rolled: UIElements 1.0 defines no resize manipulator.

        private void OnGripPointerDown(PointerDownEvent evt)
        {
            // Log text is built only when RuleLog reports logging on, so the string concatenation
            // costs nothing otherwise; the same gate wraps every log call below.
            if (RuleLog.IsOn())
                ModLog.Verbose("ReportWindow.OnGripPointerDown(evt=" + evt + ")");

            // currentTarget is the element the handler is registered on, the grip, not whatever
            // child was hit; the cast gives null for a non-VisualElement target.
            var grip = evt.currentTarget as VisualElement;
            // Only the left button starts a resize; any other press returns without capturing the
            // pointer or stopping propagation, so it still reaches ancestors.
            if (evt.button != (int)MouseButton.LeftMouse || grip == null)
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("ReportWindow.OnGripPointerDown: returns (line 263) - inputs (evt=" + evt + ")");
                return;
            }

            // The start pointer and rect are snapshotted so every move computes its size from the
            // start instead of adding per-event deltas, which keeps rounding from drifting.
            _resizing           = true;
            _resizeStartPointer = evt.position;
            _resizeStartRect    = _rect;
            // Capture routes later move and up events to this grip even when the pointer leaves
            // it; the move handler relies on holding this capture.
            grip.CapturePointer(evt.pointerId);
            // Stops the press here so ancestors do not also react to it.
            evt.StopPropagation();
        }

        private void OnGripPointerMove(PointerMoveEvent evt)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("ReportWindow.OnGripPointerMove(evt=" + evt + ")");

            var grip = evt.currentTarget as VisualElement;
            // Moves are ignored unless a resize is active and this grip holds the capture, so
            // plain hovering over a grip changes nothing.
            if (!_resizing || grip == null || !grip.HasPointerCapture(evt.pointerId))
            {
                if (RuleLog.IsOn())
                    ModLog.Verbose("ReportWindow.OnGripPointerMove: returns (line 277) - inputs (evt=" + evt + ")");
                return;
            }

            // Deltas are measured from the press position, e.g. a press at x 500 and a pointer now
            // at 560 gives deltaX 60.
            Vector2 pos     = evt.position;
            float   deltaX  = pos.x - _resizeStartPointer.x;
            float   deltaY  = pos.y - _resizeStartPointer.y;
            // The scale is floored at 0.01 so the divisions below never divide by zero or by a
            // negative value.
            float   uiScale = Mathf.Max(0.01f, GetScale());
            // Converts the screen size from pixels to UI units: `screenW` holds the screen width
            // and `screenH` the screen height. For example, 1920 px at a scale of 1.5 gives 1280
            // units.
            float   screenW = Screen.width / uiScale;
            float   screenH = Screen.height / uiScale;
            // The width floor is MinWidth, but on a screen narrower than MinWidth + 24
            // it drops to the screen width minus 24, and never below 1.
            float   minW    = Mathf.Min(MinWidth, Mathf.Max(1f, screenW - 24f));
            // The height floor comes from RequiredHeight, which this method does not cap to the
            // screen.
            float   minH    = RequiredHeight();
            // This is the room between the window's left edge and the right screen edge, minus
            // 12. It is raised to minW so the Clamp range is never inverted. At 1280 units
            // with x = 900, the room is 380 minus 12. If minW is larger, minW wins and the
            // window can extend past the edge.
            float   maxW    = Mathf.Max(minW, screenW - _resizeStartRect.x - 12f);
            // Same room rule vertically: screen height minus the window's top and a 12-unit
            // margin, raised to minH.
            float   maxH    = Mathf.Max(minH, screenH - _resizeStartRect.y - 12f);

            // Both axes update on every move from the same deltas, e.g. start width 600 plus
            // deltaX 60 with minW 400 and maxW 900 gives 660, while deltaX 400 clamps to 900.
            _rect.width  = Mathf.Clamp(_resizeStartRect.width  + deltaX, minW, maxW);
            _rect.height = Mathf.Clamp(_resizeStartRect.height + deltaY, minH, maxH);
            evt.StopPropagation();
        }

        /// <summary>
        /// Release frees the capture if this grip still holds it, then always calls FinishResize,
        /// which does nothing when no resize is active.
        /// </summary>
        private void OnGripPointerUp(PointerUpEvent evt)
        {
            if (RuleLog.IsOn())
                ModLog.Verbose("ReportWindow.OnGripPointerUp(evt=" + evt + ")");

            var grip = evt.currentTarget as VisualElement;
            if (grip != null && grip.HasPointerCapture(evt.pointerId))
                grip.ReleasePointer(evt.pointerId);

            FinishResize();
        }

        private void FinishResize()
        {
            if (!_resizing)
            {
                if (RuleLog.IsOn())
                    ModLog.Every("ReportWindow.FinishResize:313", 2.0,
                                 "ReportWindow.FinishResize: returns (line 313) - when !_resizing: _resizing=" + _resizing);
                return;
            }

            // The flag is cleared before the size check, so even a press that changed nothing ends
            // the resize.
            _resizing = false;
            // A change of at most half a unit on both axes counts as a plain click and is not
            // saved, e.g. 600 to 600.4 wide with unchanged height.
            if (Mathf.Abs(_rect.width  - _resizeStartRect.width)  <= 0.5f
                && Mathf.Abs(_rect.height - _resizeStartRect.height) <= 0.5f)
                return;

            // The final size becomes the preferred size and is persisted by SavePreferredSize.
            _prefWidth  = _rect.width;
            _prefHeight = _rect.height;
            SavePreferredSize();
        }

        // ── Mobs killed ────────────────────────────────────────────────────────

        private bool BuildMobsKilled()
        {
            var  content = _scroll.Content;
            // When the data has no mob hit details, every hit cell in every table shows "-".
            bool details = _data.HasMobHitDetails;

            // The server table passes serverTable true, which adds the By who column, and uses the
            // server-wide best hits.
            AddMobsKilledTable(content, "Top 5 most mobs killed on the server",
                               GetTopFive(_data.MobKillsByType), _data.MobBestHits, true, details);

            // One table follows per player in _killPlayers order.
            foreach (ReportPlayer player in _killPlayers)
            {
                // The per-player hit dictionary uses a slightly different value
                // type — adapt it.
                var hits = new Dictionary<string, ReportMobHit>(StringComparer.OrdinalIgnoreCase);
                // Keys compare case-insensitively, and every entry gets this player as By, since
                // the per-player values hold only the damage.
                foreach (var kv in player.MobBestHits)
                    hits[kv.Key] = new ReportMobHit { Damage = kv.Value, By = player.Name };

                // Adds the "(you)" marker when the player's name matches the local player's name.
                string title = "Top 5 most mobs killed by " + player.Name
                               + (IsYou(player.Name) ? "  (you)" : string.Empty);
                AddMobsKilledTable(content, title,
                                   GetTopFive(player.MobKillsByType), hits, false, details);
            }
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.BuildMobsKilled:41", 2.0, "ReportWindow.BuildMobsKilled: returns true (line 41) - returns " + true);
            return true;
        }

        // One ranking table. The name cell grows to fit the longest mob name
        // (capped at MobsNameMinWidthCap — beyond that it wraps); the data
        // columns stay at fixed widths. `serverTable` adds the "By who"
        // column; an unknown hit shows "-".
        private void AddMobsKilledTable(VisualElement content, string title,
                                        KeyValuePair<string, int>[] top,
                                        Dictionary<string, ReportMobHit> hits,
                                        bool serverTable, bool details)
        {
            var heading = MakeHeading(title);
            heading.style.whiteSpace   = WhiteSpace.Normal;   // heading wraps on narrow windows
            heading.style.textOverflow = TextOverflow.Clip;   // ...and never draws over the border
            heading.style.minHeight    = TableHeadingHeight;
            content.Add(heading);

            // The name column starts at the floor, widens to the longest estimated name in the
            // table and is then capped, so a 20-character name needs 20 × EstimatedCharWidth +
            // EstimatedCellPadding.
            float nameMinWidth = MobsNameMinWidthFloor;
            for (int i = 0; i < top.Length; i++)
                nameMinWidth = Mathf.Max(nameMinWidth, EstimateTextWidth(top[i].Key));
            nameMinWidth = Mathf.Min(nameMinWidth, MobsNameMinWidthCap);

            var headerRow = MakeFlexRow("vdr-table-header");
            headerRow.style.minHeight = HeaderHeight;
            headerRow.Add(WrappedNameCell("Name of mob", "vdr-head-cell", null, nameMinWidth));
            headerRow.Add(WrappedFixedCell("Amount", "vdr-head-cell", true, MobsAmountWidth, null));
            headerRow.Add(WrappedFixedCell("Highest hit received", "vdr-head-cell", true, MobsHitWidth, null));
            if (serverTable)
                headerRow.Add(WrappedFixedCell("By who", "vdr-head-cell", false, MobsByWhoWidth, null));
            content.Add(headerRow);

            // An empty ranking gets one message row; the loop below then runs zero times and the
            // gap is still added, as the height estimate assumes.
            if (top.Length == 0)
            {
                var emptyRow = MakeFlexRow(null);
                emptyRow.Add(WrappedCell("No mobs have been killed yet.", "vdr-cell", null));
                content.Add(emptyRow);
            }
            for (int i = 0; i < top.Length; i++)
            {
                // (i & 1) == 0 picks even indexes, so the first, third and fifth rows get the
                // alternate row class.
                var row = MakeFlexRow((i & 1) == 0 ? "vdr-row-alt" : null);
                ReportMobHit hit = null;
                // A hit counts as known only if details exist, the map has the mob, the entry is
                // not null and its damage is positive; otherwise the cell shows "-".
                bool known = details && hits != null
                             && hits.TryGetValue(top[i].Key, out hit) && hit != null && hit.Damage > 0;
                // The damage is rounded to a whole number and formatted with N0, e.g. 1234.6
                // becomes 1235 with a group separator.
                string hitText = known ? Math.Round(hit.Damage).ToString("N0", Inv) : "-";
                row.Add(WrappedNameCell(top[i].Key, "vdr-cell", null, nameMinWidth));
                row.Add(WrappedFixedCell(top[i].Value.ToString("N0", Inv), "vdr-cell", true, MobsAmountWidth, null));
                row.Add(WrappedFixedCell(hitText, "vdr-cell", true, MobsHitWidth, null));
                if (serverTable)
                {
                    // The By cell needs a known hit with a non-empty name, and it is marked
                    // vdr-you when that name is the local player.
                    bool byKnown = known && !string.IsNullOrEmpty(hit.By);
                    row.Add(WrappedFixedCell(byKnown ? hit.By : "-", "vdr-cell", false, MobsByWhoWidth,
                                            byKnown && IsYou(hit.By) ? "vdr-you" : null));
                }
                content.Add(row);
            }

            // The trailing gap block is part of each table's height in MobsTableHeight.
            content.Add(MakeBlock(TableGap));
        }

        // Estimated content height: the server table plus one table per player,
        // each a heading (22), a header row (24), one 22px row per entry (the
        // empty message counts as one) and the trailing gap.
        private float MobsKilledContentHeight()
        {
            // Sums one estimate per table in the same order BuildMobsKilled adds them: the server
            // table first, then each player in _killPlayers.
            float height = MobsTableHeight(GetTopFive(_data.MobKillsByType).Length);
            foreach (ReportPlayer player in _killPlayers)
                height += MobsTableHeight(GetTopFive(player.MobKillsByType).Length);
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.MobsKilledContentHeight:110", 2.0, "ReportWindow.MobsKilledContentHeight: returns " + height + " (line 110)");
            return height;
        }

        private static float MobsTableHeight(int rows)
        {
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.MobsTableHeight", 2.0, "ReportWindow.MobsTableHeight(rows=" + rows + ")");
            // Max(1, rows) reserves one row for the empty message, so with the 22/24/22 figures
            // above, 0 rows and 1 row both give 68 plus TableGap, and 5 rows give 156 plus
            // TableGap.
            float _Result = TableHeadingHeight + HeaderHeight + Mathf.Max(1, rows) * RowHeight + TableGap;
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.MobsTableHeight:116", 2.0, "ReportWindow.MobsTableHeight: returns " + _Result + " (line 116)");
            return _Result;
        }

        private static float EstimateTextWidth(string text)
        {
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.EstimateTextWidth", 2.0, "ReportWindow.EstimateTextWidth(text=" + text + ")");
            // The width is estimated from the character count alone; null counts as zero
            // characters, which leaves only the padding.
            float _Result = ((text == null ? 0 : text.Length) * EstimatedCharWidth) + EstimatedCellPadding;
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.EstimateTextWidth:122", 2.0, "ReportWindow.EstimateTextWidth: returns " + _Result + " (line 122)");
            return _Result;
        }

        // ── Deaths by mobs ─────────────────────────────────────────────────────

        private bool BuildKillerMobs()
        {
            var content = _scroll.Content;

            // The server table ranks DeathsByMob and, with serverTable true, adds the most-deaths
            // column.
            AddKillerMobsTable(content, "Top 5 mobs that killed players on the server",
                               GetTopFive(_data.DeathsByMob), true);

            // One table follows per player in _killerPlayers, which KillerMobsContentHeight walks
            // in the same way.
            foreach (ReportPlayer player in _killerPlayers)
            {
                string title = "Top 5 mobs that killed " + player.Name
                               + (IsYou(player.Name) ? "  (you)" : string.Empty);
                AddKillerMobsTable(content, title, GetTopFive(player.DeathsByMob), false);
            }
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.BuildKillerMobs:144", 2.0, "ReportWindow.BuildKillerMobs: returns true (line 144) - returns " + true);
            return true;
        }

        // Killer-mob ranking table: mob name sizes to fit (up to the cap),
        // Amount fixed; the server table adds "Most deaths by whom",
        // including the "(you)" marker per player.
        private void AddKillerMobsTable(VisualElement content, string title,
                                        KeyValuePair<string, int>[] top, bool serverTable)
        {
            // Logs all four arguments; the array argument prints as its type name, not its
            // contents.
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.AddKillerMobsTable", 2.0, "ReportWindow.AddKillerMobsTable(content=" + content + ", title=" + title + ", top=" + top + ", serverTable=" + serverTable + ")");
            var heading = MakeHeading(title);
            heading.style.whiteSpace   = WhiteSpace.Normal;
            heading.style.textOverflow = TextOverflow.Clip;
            heading.style.minHeight    = TableHeadingHeight;
            content.Add(heading);

            // The same width rule as the mobs-killed table: floor, widest estimate, then cap.
            float nameMinWidth = MobsNameMinWidthFloor;
            for (int i = 0; i < top.Length; i++)
                nameMinWidth = Mathf.Max(nameMinWidth, EstimateTextWidth(top[i].Key));
            nameMinWidth = Mathf.Min(nameMinWidth, MobsNameMinWidthCap);

            var headerRow = MakeFlexRow("vdr-table-header");
            headerRow.style.minHeight = HeaderHeight;
            headerRow.Add(WrappedNameCell("Name of mob", "vdr-head-cell", null, nameMinWidth));
            headerRow.Add(WrappedFixedCell("Amount", "vdr-head-cell", true, MobsAmountWidth, null));
            if (serverTable)
                headerRow.Add(WrappedFixedCell("Most deaths by whom", "vdr-head-cell", false, MobsMostDeathsWidth, null));
            content.Add(headerRow);
            
            // An empty ranking gets the message row instead of data rows; the gap is still
            // appended afterwards.
            if (top.Length == 0)
            {
                var emptyRow = MakeFlexRow(null);
                emptyRow.Add(WrappedCell("No player has been killed by a mob yet.", "vdr-cell", null));
                content.Add(emptyRow);
            }

            // Unlike the mobs-killed table, this also guards against _data being null before
            // reading the details flag.
            bool hasDetails = _data != null && _data.HasKillerMobDetails;
            for (int i = 0; i < top.Length; i++)
            {
                var row = MakeFlexRow((i & 1) == 0 ? "vdr-row-alt" : null);
                row.Add(WrappedNameCell(top[i].Key, "vdr-cell", null, nameMinWidth));
                row.Add(WrappedFixedCell(top[i].Value.ToString("N0", Inv), "vdr-cell", true, MobsAmountWidth, null));
                if (serverTable)
                {
                    string most = null;
                    // The player named must be non-empty; a missing or empty entry shows "-".
                    bool known  = hasDetails
                                  && _data.MobMostDeaths.TryGetValue(top[i].Key, out most)
                                  && !string.IsNullOrEmpty(most);
                    // The most-deaths cell is highlighted with vdr-you only when that name is the
                    // local player.
                    row.Add(WrappedFixedCell(known ? most : "-", "vdr-cell", false, MobsMostDeathsWidth,
                                            known && IsYou(most) ? "vdr-you" : null));
                }
                content.Add(row);
            }

            content.Add(MakeBlock(TableGap));
        }

        // Same height math as MobsKilledContentHeight (see the note there) —
        // killer-mob tables are one column narrower, so near enough.
        private float KillerMobsContentHeight()
        {
            // Walks _killerPlayers to match BuildKillerMobs table for table.
            float height = MobsTableHeight(GetTopFive(_data.DeathsByMob).Length);
            foreach (ReportPlayer player in _killerPlayers)
                height += MobsTableHeight(GetTopFive(player.DeathsByMob).Length);
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.KillerMobsContentHeight:207", 2.0, "ReportWindow.KillerMobsContentHeight: returns " + height + " (line 207)");
            return height;
        }

        // ── Death causes ───────────────────────────────────────────────────────

        private bool BuildDeathCauses()
        {
            var content = _scroll.Content;
            // The server table uses DeathCauseHits for the finishing-hit column and adds the
            // Highest amount by who column.
            AddDeathCausesTable(content, "Most common death causes on the server",
                               GetTopFive(_data.DeathCauses), _data.DeathCauseHits, true);
            // One table follows per player in _deathPlayers, each with that player's own hits.
            foreach (ReportPlayer player in _deathPlayers)
            {
                string title = "Most common death causes by player " + player.Name
                               + (IsYou(player.Name) ? "  (you)" : string.Empty);
                AddDeathCausesTable(content, title, GetTopFive(player.DeathCauses),
                                    player.DeathCauseHits, false);
            }
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.BuildDeathCauses:229", 2.0, "ReportWindow.BuildDeathCauses: returns true (line 229) - returns " + true);
            return true;
        }

        // Death-cause ranking: cause name sizes to fit (up to the cap); the
        // 112px finishing hit/damage cell shows the damage and its type; the
        // server table adds "Highest amount by who" with the "(you)" marker.
        private void AddDeathCausesTable(VisualElement content, string title,
                                         KeyValuePair<string, int>[] top,
                                         Dictionary<string, ReportDeathHit> hits, bool serverTable)
        {
            var heading = MakeHeading(title);
            heading.style.whiteSpace   = WhiteSpace.Normal;
            heading.style.textOverflow = TextOverflow.Clip;
            heading.style.minHeight    = TableHeadingHeight;
            content.Add(heading);

            // The same name-width rule as the other rankings.
            float nameMinWidth = MobsNameMinWidthFloor;
            for (int i = 0; i < top.Length; i++)
                nameMinWidth = Mathf.Max(nameMinWidth, EstimateTextWidth(top[i].Key));
            nameMinWidth = Mathf.Min(nameMinWidth, MobsNameMinWidthCap);

            var headerRow = MakeFlexRow("vdr-table-header");
            headerRow.style.minHeight = HeaderHeight;
            headerRow.Add(WrappedNameCell("Cause name", "vdr-head-cell", null, nameMinWidth));
            headerRow.Add(WrappedFixedCell("Finishing hit/damage", "vdr-head-cell", true, DeathHitWidth, null));
            headerRow.Add(WrappedFixedCell("Amount", "vdr-head-cell", true, MobsAmountWidth, null));
            if (serverTable)
                headerRow.Add(WrappedFixedCell("Highest amount by who", "vdr-head-cell", false, DeathByWhoWidth, null));
            content.Add(headerRow);

            // An empty ranking shows the no-deaths message as a single row.
            if (top.Length == 0)
            {
                var emptyRow = MakeFlexRow(null);
                emptyRow.Add(WrappedCell("No player has died yet.", "vdr-cell", null));
                content.Add(emptyRow);
            }

            // Details are checked once per table; without them every hit and by-who cell shows
            // "-".
            bool hasDetails = _data != null && _data.HasDeathCauseDetails;
            for (int i = 0; i < top.Length; i++)
            {
                var row = MakeFlexRow((i & 1) == 0 ? "vdr-row-alt" : null);
                ReportDeathHit hit = null;
                // A known hit shows its rounded damage with the type appended after a space when
                // the type is non-empty, e.g. damage 87.4 with a type gives "87", a space and the
                // type; zero or negative damage shows "-".
                string hitText = hasDetails && hits != null
                                 && hits.TryGetValue(top[i].Key, out hit) && hit != null
                                 && hit.Damage > 0
                    ? Math.Round(hit.Damage).ToString("N0", Inv)
                      + (string.IsNullOrEmpty(hit.Type) ? string.Empty : " " + hit.Type)
                    : "-";
                row.Add(WrappedNameCell(top[i].Key, "vdr-cell", null, nameMinWidth));
                row.Add(WrappedFixedCell(hitText, "vdr-cell", true, DeathHitWidth, null));
                // In this table the hit column comes before Amount, unlike the mobs-killed table.
                row.Add(WrappedFixedCell(top[i].Value.ToString("N0", Inv), "vdr-cell", true, MobsAmountWidth, null));
                if (serverTable)
                {
                    string most = null;
                    // The name is read from DeathCauseMostBy; a missing or empty value shows "-".
                    bool known  = hasDetails
                                  && _data.DeathCauseMostBy.TryGetValue(top[i].Key, out most)
                                  && !string.IsNullOrEmpty(most);
                    row.Add(WrappedFixedCell(known ? most : "-", "vdr-cell", false, DeathByWhoWidth,
                                            known && IsYou(most) ? "vdr-you" : null));
                }
                content.Add(row);
            }

            content.Add(MakeBlock(TableGap));
        }

        // Same height math as MobsKilledContentHeight (see the note there).
        private float DeathCausesContentHeight()
        {
            // Walks the same tables as BuildDeathCauses: the server table first, then each player
            // in _deathPlayers.
            float height = MobsTableHeight(GetTopFive(_data.DeathCauses).Length);
            foreach (ReportPlayer player in _deathPlayers)
                height += MobsTableHeight(GetTopFive(player.DeathCauses).Length);
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.DeathCausesContentHeight:298", 2.0, "ReportWindow.DeathCausesContentHeight: returns " + height + " (line 298)");
            return height;
        }

        // ── Widgets ────────────────────────────────────────────────────────────

        private static Label MakeHeading(string text)
        {
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.MakeHeading", 2.0, "ReportWindow.MakeHeading(text=" + text + ")");
            // A heading is a label carrying the vdr-heading class; the callers then set its
            // wrapping and minimum height.
            var _Result = MakeLabel(text, "vdr-heading");
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.MakeHeading:304", 2.0, "ReportWindow.MakeHeading: returns " + _Result + " (line 304)");
            return _Result;
        }

        // Ranking sorted by count desc; ties broken by name for stable display.
        // Cached per dictionary instance.
        private KeyValuePair<string, int>[] GetTopFive(Dictionary<string, int> counts)
        {
            // Rankings are stored per counts dictionary in _topCache, so a second call with the
            // same dictionary returns the stored array without sorting again.
            if (_topCache.TryGetValue(counts, out var cached))
                return cached;

            // The pairs are copied into a list so they can be sorted; the dictionary itself is not
            // changed.
            var list = new List<KeyValuePair<string, int>>(counts);
            list.Sort((a, b) =>
            {
                // Higher counts come first, and ties go to case-insensitive name order, e.g.
                // {Troll: 3, boar: 5, Deer: 5} ranks boar, Deer, Troll.
                int byCount = b.Value.CompareTo(a.Value);
                return byCount != 0 ? byCount : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            // The array holds at most five entries; fewer pairs give a shorter array, and an empty
            // dictionary gives an empty one, which the tables show as their empty message.
            var result = new KeyValuePair<string, int>[Math.Min(5, list.Count)];
            for (int i = 0; i < result.Length; i++)
                result[i] = list[i];
            _topCache[counts] = result;
            return result;
        }

        private int BossesKilledBy(string name)
        {
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.BossesKilledBy", 2.0, "ReportWindow.BossesKilledBy(name=" + name + ")");
            // A null name or a name missing from _bossKillsByPlayer gives 0.
            var _Result = name != null && _bossKillsByPlayer.TryGetValue(name, out int count) ? count : 0;
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.BossesKilledBy:332", 2.0, "ReportWindow.BossesKilledBy: returns " + _Result + " (line 332)");
            return _Result;
        }

        private bool IsYou(string name)
        {
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.IsYou", 2.0, "ReportWindow.IsYou(name=" + name + ")");
            // An empty local name never matches anyone; otherwise the names are compared ignoring
            // case.
            var _Result = _localName.Length > 0 && string.Equals(name, _localName, StringComparison.OrdinalIgnoreCase);
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.IsYou:338", 2.0, "ReportWindow.IsYou: returns " + _Result + " (line 338)");
            return _Result;
        }

        private VisualElement MakeSortHeader(string text, int column, bool right, float width)
        {
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.MakeSortHeader", 2.0, "ReportWindow.MakeSortHeader(text=" + text + ", column=" + column + ", right=" + right + ", width=" + width + ")");
            // Each button captures its own column, and the click runs through Guard before
            // OnSortClicked.
            var btn = new Btn(() => Guard(() => OnSortClicked(column)), "vdr-sort-btn");
            btn.Element.text = text;
            if (right)
                btn.Element.AddToClassList("vdr-right");

            IStyle style = btn.Element.style;
            // A positive width fixes the header at that width with no shrinking; zero or less
            // makes it fill the leftover space, and minWidth 0 lets it shrink below its text.
            if (width > 0f)
            {
                style.width      = width;
                style.flexShrink = 0f;
            }
            else
            {
                style.flexGrow   = 1f;
                style.flexShrink = 1f;
                style.minWidth   = 0f;
            }
            {
                var _Result = btn.Element;
                if (RuleLog.IsOn())
                    ModLog.Every("ReportWindow.MakeSortHeader:364", 2.0, "ReportWindow.MakeSortHeader: returns " + (object)_Result + " (line 364)");
                return _Result;
            }
        }

        // ── Tree ───────────────────────────────────────────────────────────────

        private VisualElement CreateWindowTree()
        {
            // The root is named and given the window class, then has its box reset and its border
            // set to Frame.
            var root = new VisualElement { name = "vdr-report-window" };
            root.AddToClassList("vdr-window");
            ResetBox(root);
            SetBorderWidth(root, Frame);

            IStyle style = root.style;
            style.position      = Position.Absolute;
            style.flexDirection = FlexDirection.Column;
            // Overflow is hidden so children are clipped to the window, and display None keeps the
            // window hidden when the tree is built.
            style.overflow      = Overflow.Hidden;
            style.display       = DisplayStyle.None;

            // A font is applied only when _font is set; otherwise the panel's own font is used.
            if (_font != null)
                style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(_font));

            root.Add(CreateTitleBar());

            var divider = CreateDivider("vdr-divider");
            // The diamond ornament is added to the divider only in the modern style.
            if (_modern)
                AddDiamond(divider);
            root.Add(divider);

            var body = new VisualElement();
            ResetBox(body);
            // The body takes the space between the divider and the footer; minHeight 0 lets it
            // shrink below its content inside the column.
            body.style.flexGrow      = 1f;
            body.style.flexShrink    = 1f;
            body.style.minHeight     = 0f;
            body.style.marginBottom  = 4f;
            body.style.flexDirection = FlexDirection.Column;
            // The empty-state body and the report body are added side by side as children of the
            // same container.
            body.Add(CreateEmptyBody());
            body.Add(CreateReportBody());
            root.Add(body);
            root.Add(CreateFooter());

            // The three grips are added last, so they draw above the earlier children and can
            // receive presses at the edges.
            root.Add(CreateGrip(GripRightEdge));
            root.Add(CreateGrip(GripBottomEdge));
            root.Add(CreateGrip(GripCorner));
            VisualElement _Result = root;
            if (RuleLog.IsOn())
                ModLog.Every("ReportWindow.CreateWindowTree:61", 2.0, "ReportWindow.CreateWindowTree: returns " + _Result + " (line 61)");
            return _Result;
        }
    }
}
