/*
 * Builds a vertical scroll container from plain VisualElements: a clipping viewport that holds an
 * absolutely positioned Content column, and a side track with a draggable thumb. Scrolling is one
 * value, _offset, which is applied by shifting Content's top to minus the offset. Wheel, track
 * clicks and thumb drags all set Offset, whose setter clamps at zero and calls Refresh; Refresh
 * clamps the upper end and places the thumb. Refresh also runs on geometry changes of the
 * viewport, Content and track, so the clamp and the thumb follow layout. ReportWindowData is a
 * plain holder of report totals, lists and per-name tallies.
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
        private sealed partial class ScrollPane : VisualElement
        {
            public ScrollPane()
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ScrollPane.ScrollPane", 2.0, "ScrollPane.ScrollPane: " +
                      $"_viewport={_viewport}, _track={_track}");
                }

                ResetBox(this);
                style.flexDirection = FlexDirection.Row;

                // The viewport takes the remaining row width; minWidth 0 lets it shrink below
                // Content's width, and the hidden overflow shows only the visible slice of
                // Content.
                _viewport = new VisualElement();
                ResetBox(_viewport);
                _viewport.style.flexGrow = 1f;
                _viewport.style.flexShrink = 1f;
                _viewport.style.minWidth = 0f;
                _viewport.style.overflow = Overflow.Hidden;

                // Left and right at 0 make Content's width follow the viewport while its height
                // stays its natural height; Refresh scrolls by moving top.
                Content = new VisualElement();
                ResetBox(Content);
                Content.style.position = Position.Absolute;
                Content.style.left = 0f;
                Content.style.right = 0f;
                Content.style.top = 0f;
                Content.style.flexDirection = FlexDirection.Column;
                _viewport.Add(Content);

                // The track has a fixed width and does not shrink, so width changes fall on the
                // viewport.
                _track = new VisualElement();
                _track.AddToClassList("vdr-scroll-track");
                ResetBox(_track);
                _track.style.width = ScrollbarWidth;
                _track.style.flexShrink = 0f;

                _thumb = new VisualElement();
                _thumb.AddToClassList("vdr-scroll-thumb");
                ResetBox(_thumb);
                _thumb.style.position = Position.Absolute;
                _thumb.style.left = 2f;
                _thumb.style.right = 2f;
                _thumb.style.top = 0f;
                _thumb.style.height = MinThumb;
                // The thumb starts hidden; Refresh shows it only once the layout is measured and
                // Content overflows.
                _thumb.style.display = DisplayStyle.None;
                _track.Add(_thumb);

                Add(_viewport);
                Add(_track);
                // The wheel handler sits on the pane itself, so wheel input over either the
                // viewport or the track scrolls.
                RegisterCallback<WheelEvent>(OnWheel);
                _viewport.RegisterCallback<GeometryChangedEvent>(_ => Refresh());
                Content.RegisterCallback<GeometryChangedEvent>(_ => Refresh());
                _track.RegisterCallback<GeometryChangedEvent>(_ => Refresh());
                _track.RegisterCallback<PointerDownEvent>(OnTrackPointerDown);
                _thumb.RegisterCallback<PointerDownEvent>(OnThumbPointerDown);
                _thumb.RegisterCallback<PointerMoveEvent>(OnThumbPointerMove);
                _thumb.RegisterCallback<PointerUpEvent>(OnThumbPointerUp);
                // If capture is lost without a pointer-up, clearing the flag makes later moves be
                // ignored.
                _thumb.RegisterCallback<PointerCaptureOutEvent>(_ => _thumbDown = false);
            }

            public float Offset
            {
                get { return _offset; }
                set
                {
                    // Only the lower bound is clamped here; the upper bound depends on layout and
                    // is applied in Refresh. Setting -30 stores 0.
                    _offset = Mathf.Max(0f, value);
                    Refresh();
                }
            }

            private void OnWheel(WheelEvent evt)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"ScrollPane.OnWheel(evt={evt})");
                }

                // Clamping to [-1, 1] moves at most WheelStep per event whatever the device delta
                // is: a delta y of 3 becomes 1, so the offset grows by WheelStep.
                float delta = Mathf.Clamp(evt.delta.y, -1f, 1f);
                if (Mathf.Abs(delta) < 0.001f)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("ScrollPane.OnWheel: " + $"returns (line 160) - inputs (evt={evt})");
                    }

                    // A near-zero vertical delta returns without stopping propagation, so
                    // enclosing elements still get the event.
                    return;
                }

                Offset = _offset + delta * WheelStep;
                evt.StopPropagation();
            }

            private void OnTrackPointerDown(PointerDownEvent evt)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"ScrollPane.OnTrackPointerDown(evt={evt})");
                }

                // Only the primary button counts, and only presses on the track itself; presses on
                // the thumb go to its own handler.
                if (evt.button != 0 || evt.target != _track)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("ScrollPane.OnTrackPointerDown: " + $"returns (line 171) - inputs (evt={evt})");
                    }

                    return;
                }

                // A page is 90% of the viewport height with a floor of 22: a viewport of 200 pages
                // by 180, and one of 20 pages by 22.
                float page = Mathf.Max(22f, _viewport.layout.height * 0.9f);
                float y = evt.localPosition.y;
                // A click above the thumb's top pages up; any other spot on the track pages down.
                Offset = _offset + (y < _thumb.layout.y ? -page : page);
                evt.StopPropagation();
            }

            private void OnThumbPointerDown(PointerDownEvent evt)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"ScrollPane.OnThumbPointerDown(evt={evt})");
                }

                if (evt.button != 0)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("ScrollPane.OnThumbPointerDown: " + $"returns (line 183) - inputs (evt={evt})");
                    }

                    return;
                }

                _thumbDown = true;
                // The press position and offset are kept so each move is computed from the drag
                // start and small errors do not build up.
                _downPointerY = evt.position.y;
                _downOffset = _offset;
                // Capture keeps move events coming to the thumb after the pointer leaves it.
                PointerCaptureHelper.CapturePointer(_thumb, evt.pointerId);
                evt.StopPropagation();
            }

            private void OnThumbPointerMove(PointerMoveEvent evt)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"ScrollPane.OnThumbPointerMove(evt={evt})");
                }

                if (!_thumbDown || !PointerCaptureHelper.HasPointerCapture(
                      _thumb, evt.pointerId))
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("ScrollPane.OnThumbPointerMove: " + $"returns (line 196) - inputs (evt={evt})");
                    }

                    return;
                }

                float trackRange = _track.layout.height - _thumb.layout.height;
                float contentRange = Content.layout.height - _viewport.layout.height;
                // Before layout the heights are NaN, and a range of half a pixel or less gives no
                // usable mapping; it would also mean dividing by almost zero.
                if (float.IsNaN(trackRange) || float.IsNaN(contentRange) ||
                    trackRange <= 0.5f || contentRange <= 0.5f)
                {
                    if (RuleLog.IsOn())
                    {
                        ModLog.Verbose("ScrollPane.OnThumbPointerMove: " + $"returns (line 201) - inputs (evt={evt})");
                    }

                    return;
                }

                float delta = evt.position.y - _downPointerY;
                // Pixels on the track are scaled to content pixels: a track of 300 and a thumb of
                // 60 give 240, and content of 1000 in a viewport of 200 gives 800, so a 30px drag
                // adds 100 to the offset.
                Offset = _downOffset + delta * contentRange / trackRange;
                evt.StopPropagation();
            }

            private void OnThumbPointerUp(PointerUpEvent evt)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Verbose($"ScrollPane.OnThumbPointerUp(evt={evt})");
                }

                if (PointerCaptureHelper.HasPointerCapture(_thumb, evt.pointerId))
                {
                    PointerCaptureHelper.ReleasePointer(_thumb, evt.pointerId);
                }

                // The drag flag is cleared even when this pointer held no capture.
                _thumbDown = false;
            }

            private void Refresh()
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("ScrollPane.Refresh", 2.0, "ScrollPane.Refresh: " +
                      $"_viewport={_viewport}, _offset={_offset}");
                }

                float viewportHeight = _viewport.layout.height;
                float contentHeight = Content.layout.height;
                // The sizes count as known only when both heights are measured and the viewport is
                // taller than zero. Until then max is float.MaxValue, so an offset set early
                // survives until layout exists.
                bool known = !float.IsNaN(
                      viewportHeight) && !float.IsNaN(contentHeight) && viewportHeight > 0f;
                float max = known ? Mathf.Max(0f, contentHeight - viewportHeight) : float.MaxValue;
                if (_offset > max)
                {
                    _offset = max;
                }

                // The offset is applied even when the sizes are unknown.
                Content.style.top = -_offset;
                // If Content overflows by half a pixel or less, the thumb is hidden.
                if (!known || max <= 0.5f)
                {
                    _thumb.style.display = DisplayStyle.None;
                    if (RuleLog.IsOn())
                    {
                        ModLog.Every("ScrollPane.Refresh:237", 2.0, "ScrollPane.Refresh: " +
                          $"returns (line 237) - when !known || max <= 0.5f: known={known}, max={max}");
                    }

                    return;
                }

                float trackHeight = _track.layout.height;
                if (float.IsNaN(trackHeight) || trackHeight <= 0f)
                {
                    // If the track has no measured height yet, the viewport height is used
                    // instead.
                    trackHeight = viewportHeight;
                }

                // The thumb height is proportional to the visible fraction: a track of 300, a
                // viewport of 200 and content of 1000 give 60, kept between MinThumb and the track
                // height.
                float thumb = Mathf.Clamp(trackHeight * viewportHeight / contentHeight,
                  MinThumb, trackHeight);
                _thumb.style.display = DisplayStyle.Flex;
                _thumb.style.height = thumb;
                // The thumb top follows offset over max: an offset of 400 with a max of 800 puts
                // it at (300-60)*0.5 = 120, which matches the drag mapping.
                _thumb.style.top = (trackHeight - thumb) * (_offset / max);
            }
        }
    }

    /// <summary>
    /// Report values for the window. String fields start empty, not null. The dictionaries use
    /// ordinal case-insensitive keys, so "Troll" and "troll" share one entry, and the readonly
    /// collections can still have their contents changed.
    /// </summary>
    internal sealed class ReportWindowData
    {
        public int Status;
        public string ServerName = string.Empty;
        public DateTime StartUtc;
        public DateTime EndUtc;
        public DateTime NextDueUtc;
        public int JoinedTotal;
        public int KillsTotal;
        public int DeathsTotal;
        public int BossTotal;
        public int HiddenPlayers;
        public double TopDamage;
        public string TopDamageName = string.Empty;
        public bool HasBossDetails;
        public bool HasMobHitDetails;
        public bool HasKillerMobDetails;
        public bool HasDeathCauseDetails;
        public readonly List<ReportPlayer> Players = new List<ReportPlayer>();
        public readonly List<ReportBossKill> BossKills = new List<ReportBossKill>();
        public readonly Dictionary<string, int> MobKillsByType = new Dictionary<string, int>(
          StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> DeathsByMob = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> DeathCauses = new Dictionary<string, int>(
          StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, ReportMobHit> MobBestHits = new Dictionary<string, ReportMobHit>(
          StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> MobMostDeaths = new Dictionary<string, string>(
          StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, ReportDeathHit> DeathCauseHits =
          new Dictionary<string, ReportDeathHit>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> DeathCauseMostBy = new Dictionary<string, string>(
          StringComparer.OrdinalIgnoreCase);
    }
}
