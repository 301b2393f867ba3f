/*
 * Builds the UI Toolkit element tree for the weekly report window: a draggable title bar, an
 * empty-state body, and a report body stacking two subtitle lines, five stat tiles, two rows of
 * tab buttons, a legend, a table header and a scrolling list area. Each builder creates an
 * element, clears its box with ResetBox, sets inline sizes and flex rules, and keeps the parts
 * that change later in fields such as _tileValues, _tabButtons, _emptyLabel, _listMessage and
 * _scroll. The report body starts hidden, so other code must switch display between it and the
 * empty body. Most builders also write a keyed trace through ModLog.Every, but only while
 * RuleLog.IsOn() is true. The window's state fields, the Btn button wrapper and the ScrollPane
 * fields are declared here as well.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using ValheimDiscordRelay.Core;
using KydlCore.Common;

namespace ValheimDiscordRelay.Report;

public sealed partial class ReportWindow : MonoBehaviour
{
    /// <summary>
    /// Lays out one row: an optional badge, a title that grows into the free width, and a close
    /// button at the far right. flexShrink 0 keeps the bar at TitleBarHeight when the body below
    /// wants more space. The pointer callbacks on the bar drive window dragging, and the finished
    /// bar is stored in _titleBar.
    /// </summary>
    private VisualElement CreateTitleBar()
    {
        var titleBar = new VisualElement();
        titleBar.AddToClassList("vdr-title-bar");
        ResetBox(titleBar);
        titleBar.style.height = TitleBarHeight;
        titleBar.style.flexShrink = 0;
        titleBar.style.flexDirection = FlexDirection.Row;
        titleBar.style.alignItems = Align.Center;
        titleBar.style.paddingLeft = Pad;
        titleBar.style.paddingRight = Pad;
        titleBar.style.paddingTop = 3;

        // The badge is added only when _modern is set; otherwise the title starts right after the
        // left padding.
        if (_modern)
        {
            titleBar.Add(CreateBadge());
        }

        var title = MakeLabel("WEEKLY REPORT", "vdr-title");
        title.style.flexGrow = 1;
        title.style.height = 30;
        titleBar.Add(title);

        // The close click is wrapped in Guard, the same way the tab clicks are in AddTab.
        var close = new Btn(() => Guard(OnCloseClicked), "vdr-btn", "vdr-btn-close");
        close.Element.text = "X";
        close.Element.style.width = 28;
        close.Element.style.height = TabHeight;
        close.Element.style.flexShrink = 0;
        titleBar.Add(close.Element);

        titleBar.RegisterCallback<PointerDownEvent>(OnTitlePointerDown);
        titleBar.RegisterCallback<PointerMoveEvent>(OnTitlePointerMove);
        titleBar.RegisterCallback<PointerUpEvent>(OnTitlePointerUp);
        // Losing pointer capture clears _dragging, so the window stops following the pointer even
        // when no PointerUpEvent arrives.
        titleBar.RegisterCallback<PointerCaptureOutEvent>(_ => _dragging = false);

        _titleBar = titleBar;
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.CreateTitleBar:100", 2d, string.Format("ReportWindow.CreateTitleBar: returns {0} (line 100)", titleBar));
        }
        return titleBar;
    }

    /// <summary>
    /// Makes a 1-pixel horizontal rule inset by Pad on both sides, with its colour coming from the
    /// given cssClass. PickingMode.Ignore lets clicks pass through to whatever lies underneath.
    /// </summary>
    private static VisualElement CreateDivider(string cssClass)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.CreateDivider", 2d, "ReportWindow.CreateDivider(cssClass=" + cssClass + ")");
        }
        var divider = new VisualElement();
        divider.AddToClassList(cssClass);
        ResetBox(divider);
        divider.style.height = 1;
        divider.style.flexShrink = 0;
        divider.style.marginLeft = Pad;
        divider.style.marginRight = Pad;
        divider.pickingMode = PickingMode.Ignore;
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.CreateDivider:114", 2d, string.Format("ReportWindow.CreateDivider: returns {0} (line 114)", divider));
        }
        return divider;
    }

    /// <summary>
    /// Centres a 6x6 square turned 45 degrees on the given line. left 50% plus marginLeft -3 puts
    /// its centre on the line's midpoint, and top -2.5 puts its vertical centre at 0.5, the middle
    /// of a 1-pixel line.
    /// </summary>
    private static void AddDiamond(VisualElement line)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.AddDiamond", 2d, string.Format("ReportWindow.AddDiamond(line={0})", line));
        }
        var diamond = new VisualElement();
        diamond.AddToClassList("vdr-diamond");
        ResetBox(diamond);
        diamond.style.position = Position.Absolute;
        diamond.style.left = Percent(50f);
        diamond.style.marginLeft = -3f;
        diamond.style.top = -2.5f;
        diamond.style.width = 6f;
        diamond.style.height = 6f;
        diamond.style.rotate = new StyleRotate(new Rotate(45f));
        diamond.pickingMode = PickingMode.Ignore;
        line.Add(diamond);
    }

    /// <summary>
    /// Draws a 28x28 bordered box holding three rising bars as a small chart icon. Neither the box
    /// nor the bars take pointer input.
    /// </summary>
    private static VisualElement CreateBadge()
    {
        var badge = new VisualElement();
        badge.AddToClassList("vdr-badge");
        ResetBox(badge);
        SetBorderWidth(badge, 1f);
        badge.style.width = 28;
        badge.style.height = 28;
        badge.style.flexShrink = 0;
        badge.style.marginRight = 10;
        badge.pickingMode = PickingMode.Ignore;

        // Each bar sets top = 20 - height, so all three end at y = 20 and stand on a shared
        // baseline. Stepping left by 5 with width 3 leaves a 2 px gap: bar 0 at x 6, height 6, top
        // 14; bar 1 at x 11, height 10, top 10; bar 2 at x 16, height 14, top 6.
        float[] barHeights = { 6f, 10f, 14f };
        for (var i = 0; i < barHeights.Length; i++)
        {
            var bar = new VisualElement();
            bar.AddToClassList("vdr-badge-bar");
            ResetBox(bar);
            bar.style.position = Position.Absolute;
            bar.style.left = 6f + i * 5f;
            bar.style.width = 3;
            bar.style.height = barHeights[i];
            bar.style.top = 20f - barHeights[i];
            bar.pickingMode = PickingMode.Ignore;
            badge.Add(bar);
        }

        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.CreateBadge:168", 2d, string.Format("ReportWindow.CreateBadge: returns {0} (line 168)", badge));
        }
        return badge;
    }

    /// <summary>
    /// Builds a fixed-height column with one label whose text starts empty and is set later through
    /// _emptyLabel. The body is stored in _emptyBody so it can be shown or hidden.
    /// </summary>
    private VisualElement CreateEmptyBody()
    {
        var body = new VisualElement();
        ResetBox(body);
        body.style.marginTop = 55;
        body.style.marginLeft = 46;
        body.style.marginRight = 46;
        body.style.height = EmptyBodyHeight;
        body.style.flexShrink = 0;
        body.style.flexDirection = FlexDirection.Column;

        var label = MakeLabel(string.Empty, "vdr-empty-text");
        label.style.flexGrow = 1;
        // Normal wrapping with Clip lets long text run over several lines and simply cuts off
        // whatever goes past EmptyBodyHeight, with no ellipsis.
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.textOverflow = TextOverflow.Clip;
        body.Add(label);

        _emptyLabel = label;
        _emptyBody = body;
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.CreateEmptyBody:191", 2d, string.Format("ReportWindow.CreateEmptyBody: returns {0} (line 191)", body));
        }
        return body;
    }

    /// <summary>
    /// Children are added in display order, top to bottom: subtitle, next-report line, tiles, tabs,
    /// legend, table header, list host. The labels and containers are kept in fields so the text
    /// and rows can be updated without rebuilding the tree.
    /// </summary>
    private VisualElement CreateReportBody()
    {
        var body = new VisualElement();
        ResetBox(body);
        body.style.flexGrow = 1;
        body.style.flexShrink = 1;
        // minHeight 0 lets this flex child shrink below its content height, so overflow ends up in
        // the scrolling list host and not in the window.
        body.style.minHeight = 0;
        body.style.paddingLeft = Pad;
        body.style.paddingRight = Pad;
        body.style.flexDirection = FlexDirection.Column;
        // Starts hidden; only the empty body is visible until display is switched elsewhere.
        body.style.display = DisplayStyle.None;

        _subtitleLabel = MakeLabel(string.Empty, "vdr-subtitle");
        _subtitleLabel.style.marginTop = SubtitleGap;
        _subtitleLabel.style.height = SubtitleHeight;
        body.Add(_subtitleLabel);

        _nextReportLabel = MakeLabel(string.Empty, "vdr-subtitle");
        _nextReportLabel.style.height = SubtitleHeight;
        body.Add(_nextReportLabel);

        body.Add(CreateTiles());
        body.Add(CreateTabs());

        _legendLabel = MakeLabel(string.Empty, "vdr-legend");
        _legendLabel.style.marginTop = LegendGap;
        _legendLabel.style.height = LegendHeight;
        body.Add(_legendLabel);

        _tableHeader = new VisualElement();
        _tableHeader.AddToClassList("vdr-table-header");
        ResetBox(_tableHeader);
        _tableHeader.style.marginTop = HeaderGap;
        _tableHeader.style.height = HeaderHeight;
        _tableHeader.style.flexShrink = 0;
        _tableHeader.style.flexDirection = FlexDirection.Row;
        // The right padding equals ScrollbarWidth, so the header columns line up with list rows
        // that lose that width to the scroll pane's scrollbar.
        _tableHeader.style.paddingRight = ScrollbarWidth;
        body.Add(_tableHeader);

        _listHost = new VisualElement();
        ResetBox(_listHost);
        _listHost.style.flexGrow = 1;
        _listHost.style.flexShrink = 1;
        _listHost.style.minHeight = 0;

        // _scroll and _listMessage both fill _listHost and lie on top of each other. The message
        // starts hidden, so at first only the list shows.
        _scroll = new ScrollPane();
        FillParent(_scroll);
        _listHost.Add(_scroll);

        _listMessage = MakeLabel(string.Empty, "vdr-list-message");
        FillParent(_listMessage);
        _listMessage.style.whiteSpace = WhiteSpace.Normal;
        _listMessage.style.textOverflow = TextOverflow.Clip;
        _listMessage.style.display = DisplayStyle.None;
        _listHost.Add(_listMessage);

        body.Add(_listHost);

        _reportBody = body;
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.CreateReportBody:255", 2d, string.Format("ReportWindow.CreateReportBody: returns {0} (line 255)", body));
        }
        return body;
    }

    /// <summary>
    /// Builds five tiles in one row. The first four have a fixed TileSmall width followed by
    /// TileGap, and the fifth grows and may shrink to zero width, taking whatever width is left.
    /// </summary>
    private VisualElement CreateTiles()
    {
        var tiles = new VisualElement();
        ResetBox(tiles);
        tiles.style.marginTop = TilesGap;
        tiles.style.height = TileHeight;
        tiles.style.flexShrink = 0;
        tiles.style.flexDirection = FlexDirection.Row;

        string[] captions = { "Players joined", "Mob kills", "Deaths", "Bosses defeated", "Top damage" };
        // The loop count of 5 matches the captions array and the 5-slot _tileValues and
        // _tileCaptions arrays.
        for (var i = 0; i < 5; i++)
        {
            var tile = new VisualElement();
            tile.AddToClassList("vdr-tile");
            ResetBox(tile);
            tile.style.height = TileHeight;
            tile.style.flexDirection = FlexDirection.Column;
            if (i < 4)
            {
                tile.style.width = TileSmall;
                tile.style.flexShrink = 0;
                tile.style.marginRight = TileGap;
            }
            else
            {
                tile.style.flexGrow = 1;
                tile.style.flexShrink = 1;
                tile.style.minWidth = 0;
            }

            // Index 2 is the Deaths tile, and its value label gets an extra death class for its
            // own styling.
            var value = i == 2
                ? MakeLabel("0", "vdr-tile-value", "vdr-tile-value-death")
                : MakeLabel("0", "vdr-tile-value");
            value.style.marginTop = 6;
            value.style.height = 28;
            tile.Add(value);

            var caption = MakeLabel(captions[i], "vdr-tile-caption");
            caption.style.marginTop = 1;
            caption.style.height = 18;
            tile.Add(caption);

            // Tiles are stored by index, so later code reaches a tile's value or caption by
            // position: 0 joined, 1 kills, 2 deaths, 3 bosses, 4 top damage.
            _tileValues[i] = value;
            _tileCaptions[i] = caption;
            tiles.Add(tile);
        }

        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.CreateTiles:309", 2d, string.Format("ReportWindow.CreateTiles: returns {0} (line 309)", tiles));
        }
        return tiles;
    }

    /// <summary>
    /// Makes two rows of three tab buttons. gapAfter is false for the last tab in each row, so no
    /// margin trails at the right edge.
    /// </summary>
    private VisualElement CreateTabs()
    {
        var tabs = new VisualElement();
        ResetBox(tabs);
        tabs.style.flexShrink = 0;
        tabs.style.flexDirection = FlexDirection.Column;

        var firstRow = MakeTabRow(TabsGap);
        AddTab(firstRow, TabPlayers, "Players", true);
        AddTab(firstRow, TabBosses, "Bosses", true);
        AddTab(firstRow, TabMobsKilled, "Mobs killed", false);
        tabs.Add(firstRow);

        var secondRow = MakeTabRow(TabRowGap);
        AddTab(secondRow, TabKillerMobs, "Killer mobs", true);
        AddTab(secondRow, TabDeathCauses, "Death causes", true);
        AddTab(secondRow, TabHighestHits, "Highest hits", false);
        tabs.Add(secondRow);

        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.CreateTabs:333", 2d, string.Format("ReportWindow.CreateTabs: returns {0} (line 333)", tabs));
        }
        return tabs;
    }

    /// <summary>
    /// Makes a fixed-height row of TabHeight, set marginTop pixels below the item above it.
    /// </summary>
    private static VisualElement MakeTabRow(float marginTop)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.MakeTabRow", 2d, string.Format("ReportWindow.MakeTabRow(marginTop={0})", marginTop));
        }
        var row = new VisualElement();
        ResetBox(row);
        row.style.marginTop = marginTop;
        row.style.height = TabHeight;
        row.style.flexShrink = 0;
        row.style.flexDirection = FlexDirection.Row;
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.MakeTabRow:345", 2d, string.Format("ReportWindow.MakeTabRow: returns {0} (line 345)", row));
        }
        return row;
    }

    /// <summary>
    /// Every AddTab call captures its own tab value in the lambda, so each button reports its own
    /// index through Guard to OnTabClicked. flexBasis 0 with flexGrow 1 gives every tab in a row
    /// the same width whatever its text, and minWidth 0 lets long text be clipped rather than widen
    /// the row. tab must be below TabCount, because it indexes _tabButtons.
    /// </summary>
    private void AddTab(VisualElement row, int tab, string text, bool gapAfter)
    {
        if (RuleLog.IsOn())
        {
            ModLog.Every("ReportWindow.AddTab", 2d, string.Format("ReportWindow.AddTab(row={0}, tab={1}, text={2}, gapAfter={3})", row, tab, text, gapAfter));
        }
        var button = new Btn(() => Guard(() => OnTabClicked(tab)), "vdr-tab");
        button.Element.text = text;
        button.Element.style.flexGrow = 1;
        button.Element.style.flexShrink = 1;
        button.Element.style.flexBasis = 0;
        button.Element.style.minWidth = 0;
        if (gapAfter)
        {
            button.Element.style.marginRight = 6;
        }
        _tabButtons[tab] = button;
        row.Add(button.Element);
    }

    private readonly List<ReportPlayer> _rows = new();
    private readonly List<ReportBossKill> _bossRows = new();
    private readonly List<ReportPlayer> _hitRows = new();

    private readonly List<ReportPlayer> _killPlayers = new();
    private readonly List<ReportPlayer> _killerPlayers = new();
    private readonly List<ReportPlayer> _deathPlayers = new();

    /// <summary>
    /// Player names are matched ignoring case, so "Bob" and "bob" share one boss-kill count.
    /// </summary>
    private readonly Dictionary<string, int> _bossKillsByPlayer = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The keys are dictionary instances. Dictionary does not override Equals, so a lookup hits
    /// only for the very same instance, never for another dictionary with equal contents.
    /// </summary>
    private readonly Dictionary<Dictionary<string, int>, KeyValuePair<string, int>[]> _topCache = new();

    /// <summary>
    /// Sorting starts on the kills column in descending order.
    /// </summary>
    private int _sortColumn = ColKills;
    private bool _sortDesc = true;

    // Per-tab list scroll offset.
    private readonly float[] _scrollOffsets = new float[TabCount];

    /// <summary>
    /// -1 matches no tab index, so it never equals a real tab.
    /// </summary>
    private int _builtTab = -1;

    private float _lastRequestTime = -1000f;

    /// <summary>
    /// Cached display strings hold the values to show before any report data exists. The default
    /// top tile caption matches the caption CreateTiles gives the fifth tile.
    /// </summary>
    private string _subtitleText = string.Empty;
    private string _nextReportText = string.Empty;
    private string _updatedText = string.Empty;
    private string _tileJoined = "0";
    private string _tileKills = "0";
    private string _tileDeaths = "0";
    private string _tileBosses = "0";
    private string _tileTopValue = "-";
    private string _tileTopCaption = "Top damage";
    private string _tabPlayersLabel = "Players";
    private string _tabBossesLabel = "Bosses";

    private string _hdrName = "Player";

    private string _hdrKills = "Mobs Killed";
    private string _hdrBosses = "Bosses killed";
    private string _hdrDeaths = "Deaths";
    private string _hdrDamage = "Total Damage";

    private string _localName = string.Empty;
    /// <summary>
    /// Online names are matched ignoring case, like _bossKillsByPlayer.
    /// </summary>
    private readonly HashSet<string> _online = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The window starts at (100, 100) with the default size, which also seeds the preferred width
    /// and height.
    /// </summary>
    private Rect _rect = new(100, 100, DefaultWidth, DefaultHeight);
    private float _appliedScale = -1f;
    private float _prefWidth = DefaultWidth;
    private float _prefHeight = DefaultHeight;

    /// <summary>
    /// The invariant culture keeps number and date formatting the same on every system locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly Label[] _tileValues = new Label[5];   // value label inside each of the 5 tiles
    private readonly Label[] _tileCaptions = new Label[5]; // caption label inside each of the 5 tiles
    /// <summary>
    /// Indexed by tab id and filled by AddTab. _tabStyledActive runs in parallel with one flag per
    /// tab.
    /// </summary>
    private readonly Btn[] _tabButtons = new Btn[TabCount];
    private readonly bool[] _tabStyledActive = new bool[TabCount];

    private DateTime _styleStamp = DateTime.MinValue;

    // UIElements.Button whose native Clicked callback invokes onClick. Focusable=false so clicking
    // never steals focus from the game.
    private sealed class Btn
    {
        /// <summary>
        /// Holds the underlying button that builders add to the tree and style.
        /// </summary>
        public readonly Button Element;
        /// <summary>
        /// Starts true to match the enabled state of a newly created Button.
        /// </summary>
        private bool _enabled = true;

        /// <summary>
        /// Applies each CSS class, turns off wrapping and clips overflowing text. focusable false
        /// keeps clicks from taking keyboard focus away from the game.
        /// </summary>
        public Btn(Action onClick, params string[] classes)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("Btn.Btn", 2d, string.Format("Btn.Btn(onClick={0})", onClick));
            }
            Element = new Button();
            ResetBox(Element);
            foreach (var cssClass in classes)
            {
                Element.AddToClassList(cssClass);
            }
            var style = Element.style;
            style.whiteSpace = WhiteSpace.NoWrap;
            style.overflow = Overflow.Hidden;
            style.textOverflow = TextOverflow.Clip;
            Element.focusable = false;
            Element.clicked += onClick;
        }

        /// <summary>
        /// Returns true only when the state actually changes. Repeated calls with the same value
        /// return false and skip Element.SetEnabled, so callers can use the result to see whether
        /// anything changed.
        /// </summary>
        public bool SetEnabled(bool enabled)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("Btn.SetEnabled", 2d, string.Format("Btn.SetEnabled(enabled={0})", enabled));
            }
            if (_enabled == enabled)
            {
                if (RuleLog.IsOn())
                {
                    ModLog.Every("Btn.SetEnabled:52", 2d, string.Format("Btn.SetEnabled: returns false (line 52) - inputs (enabled={0})", enabled));
                }
                return false;
            }
            _enabled = enabled;
            Element.SetEnabled(enabled);
            if (RuleLog.IsOn())
            {
                ModLog.Every("Btn.SetEnabled:56", 2d, string.Format("Btn.SetEnabled: returns true (line 56) - inputs (enabled={0})", enabled));
            }
            return true;
        }
    }

    private sealed partial class ScrollPane : VisualElement
    {
        private const float WheelStep = 66f; // mouse-wheel pixel step
        private const float MinThumb = 24f;  // thumb min height floor

        /// <summary>
        /// Rows go into Content, which sits inside _viewport and is moved by _offset, while _track
        /// and _thumb draw the scrollbar.
        /// </summary>
        public readonly VisualElement Content;
        private readonly VisualElement _viewport;
        private readonly VisualElement _track;
        private readonly VisualElement _thumb;

        /// <summary>
        /// Current scroll distance of the content within the viewport.
        /// </summary>
        private float _offset;

        // Thumb drag state.
        private bool _thumbDown;
        /// <summary>
        /// The pointer's Y position and the scroll offset at the moment the thumb was pressed, kept
        /// so a drag can be measured from where it started.
        /// </summary>
        private float _downPointerY;
        private float _downOffset;
    }
}
