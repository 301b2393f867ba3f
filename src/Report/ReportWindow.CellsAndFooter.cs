/*
 * Builds the report window's UI Toolkit pieces: table cells, spacer blocks, the footer, resize
 * grips and their corner marks. It also decides when the toggle hotkey counts as pressed and
 * whether the window may open. The cell helpers all start from MakeLabel and differ only in how
 * they set wrapping and width. CreateFooter and AddKeyHint store the status, hint and warning
 * labels, the key-hint row, the toggle key label and the Refresh button in instance fields. Each
 * grip sends its pointer events to the shared resize handlers. TryOpen checks game state and
 * server config before it calls SetOpen(true).
 */
using System;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    public sealed partial class ReportWindow : MonoBehaviour
    {
        /// <summary>
        /// Builds the cell on WrappedCell, then adds a minimum width. The name column can still
        /// grow with the row but never narrows below minWidth.
        /// </summary>
        private static Label WrappedNameCell(string text, string baseClass, string state, float minWidth)
        {
            // The RuleLog.IsOn() guard means the interpolated message is only built when logging
            // is on, so disabled tracing costs one call per method.
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.WrappedNameCell", 2, $"ReportWindow.WrappedNameCell(text={text}, baseClass={baseClass}, state={state}, minWidth={minWidth})");
            Label label = WrappedCell(text, baseClass, state);
            // A float assigned to a style length is read as pixels, so minWidth is in pixels.
            label.style.minWidth = minWidth;
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.WrappedNameCell:154", 2, $"ReportWindow.WrappedNameCell: returns {label} (line 154)");
            return label;
        }

        /// <summary>
        /// The vdr-wrap class plus normal white-space makes long text break onto extra lines inside
        /// a fixed pixel width instead of widening the cell.
        /// </summary>
        private static Label WrappedFixedCell(string text, string baseClass, bool right, float width, string state)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.WrappedFixedCell", 2, $"ReportWindow.WrappedFixedCell(text={text}, baseClass={baseClass}, right={right}, width={width}, state={state})");
            Label label = MakeLabel(text, baseClass, "vdr-wrap");
            if (right)
            {
                label.AddToClassList("vdr-right");
            }

            // A null or empty state adds no class, so callers can pass null for a plain cell.
            if (!string.IsNullOrEmpty(state))
            {
                label.AddToClassList(state);
            }

            IStyle style = label.style;
            style.whiteSpace = WhiteSpace.Normal;
            // Clip rather than an ellipsis, because with wrapping on, text should only be cut if
            // it overflows the label's height.
            style.textOverflow = TextOverflow.Clip;
            style.width = Pixels(width);
            // flexShrink 0 keeps the set width even when the row is narrower than the sum of its
            // cells.
            style.flexShrink = 0f;
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.WrappedFixedCell:177", 2, $"ReportWindow.WrappedFixedCell: returns {label} (line 177)");
            return label;
        }

        /// <summary>
        /// Same as WrappedFixedCell, except the width is a percentage of the parent. For example,
        /// percent 25 in a 400px row gives a 100px cell.
        /// </summary>
        private static Label WrappedPercentCell(string text, string baseClass, bool right, float percent, string state)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.WrappedPercentCell", 2, $"ReportWindow.WrappedPercentCell(text={text}, baseClass={baseClass}, right={right}, percent={percent}, state={state})");
            Label label = MakeLabel(text, baseClass, "vdr-wrap");
            if (right)
            {
                label.AddToClassList("vdr-right");
            }

            if (!string.IsNullOrEmpty(state))
            {
                label.AddToClassList(state);
            }

            IStyle style = label.style;
            style.whiteSpace = WhiteSpace.Normal;
            style.textOverflow = TextOverflow.Clip;
            style.width = Percent(percent);
            style.flexShrink = 0f;
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.WrappedPercentCell:200", 2, $"ReportWindow.WrappedPercentCell: returns {label} (line 200)");
            return label;
        }

        /// <summary>
        /// Fixed-height spacer. flexShrink 0 stops a column layout from squeezing it below the
        /// given height.
        /// </summary>
        private static VisualElement MakeBlock(float height)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeBlock", 2, $"ReportWindow.MakeBlock(height={height})");
            VisualElement element = new VisualElement();
            ResetBox(element);
            element.style.height = height;
            element.style.flexShrink = 0f;
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeBlock:210", 2, $"ReportWindow.MakeBlock: returns {element} (line 210)");
            return element;
        }

        /// <summary>
        /// Single-line cell, since it lacks the vdr-wrap class. A width above zero gives a fixed
        /// cell, in pixels or percent depending on widthIsPercent. A width of zero (the default) or
        /// below makes the cell flexible. For example, RowCell(t, c, true, 30f, true) gives a
        /// right-aligned cell at 30% of the row.
        /// </summary>
        private static Label RowCell(string text, string baseClass, bool right, float width = 0f, bool widthIsPercent = false, string state = null)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RowCell", 2, $"ReportWindow.RowCell(text={text}, baseClass={baseClass}, right={right}, width={width}, widthIsPercent={widthIsPercent}, state={state})");
            Label label = MakeLabel(text, baseClass);
            if (right)
            {
                label.AddToClassList("vdr-right");
            }

            if (!string.IsNullOrEmpty(state))
            {
                label.AddToClassList(state);
            }

            // The test is strictly greater than zero, so negative widths fall through to the
            // flexible branch as well.
            if (width > 0f)
            {
                label.style.width = widthIsPercent ? Percent(width) : Pixels(width);
                label.style.flexShrink = 0f;
            }
            else
            {
                label.style.flexGrow = 1f;
                label.style.flexShrink = 1f;
                // Without minWidth 0, a flex item will not shrink below its text's natural width,
                // so long text would push the neighbouring fixed cells out of the row.
                label.style.minWidth = 0f;
            }

            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.RowCell:240", 2, $"ReportWindow.RowCell: returns {label} (line 240)");
            return label;
        }

        /// <summary>
        /// Wraps a value as an explicit pixel Length for style properties that need a Length rather
        /// than a bare float.
        /// </summary>
        private static Length Pixels(float value)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Pixels", 2, $"ReportWindow.Pixels(value={value})");
            Length result = new Length(value, LengthUnit.Pixel);
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Pixels:246", 2, $"ReportWindow.Pixels: returns {result} (line 246)");
            return result;
        }

        /// <summary>
        /// Wraps a value as a percentage Length, resolved against the parent's size at layout time.
        /// </summary>
        private static Length Percent(float value)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Percent", 2, $"ReportWindow.Percent(value={value})");
            Length result = new Length(value, LengthUnit.Percent);
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.Percent:252", 2, $"ReportWindow.Percent: returns {result} (line 252)");
            return result;
        }

        /// <summary>
        /// The footer is a fixed-height column: a divider line on top, then a row. In that row a
        /// growing text column sits on the left and a fixed-size button column on the right.
        /// </summary>
        private VisualElement CreateFooter()
        {
            VisualElement footer = new VisualElement();
            ResetBox(footer);
            footer.style.height = FooterHeight;
            footer.style.flexShrink = 0f;
            footer.style.flexDirection = FlexDirection.Column;
            footer.style.paddingLeft = Pad;
            footer.style.paddingRight = Pad;

            // Horizontal margins are cleared so the line spans the footer's padded width exactly.
            VisualElement footerLine = CreateDivider("vdr-footer-line");
            footerLine.style.marginLeft = 0f;
            footerLine.style.marginRight = 0f;
            footer.Add(footerLine);

            VisualElement footerContent = new VisualElement();
            ResetBox(footerContent);
            footerContent.style.flexGrow = 1f;
            footerContent.style.flexDirection = FlexDirection.Row;

            VisualElement footerText = new VisualElement();
            ResetBox(footerText);
            footerText.style.flexGrow = 1f;
            footerText.style.flexShrink = 1f;
            // minWidth 0 lets the text column shrink when space is tight, so the buttons, which do
            // not shrink, keep their size.
            footerText.style.minWidth = 0f;
            footerText.style.marginRight = TableGap;
            footerText.style.flexDirection = FlexDirection.Column;

            _footerInfo = new VisualElement();
            ResetBox(_footerInfo);
            _footerInfo.style.flexDirection = FlexDirection.Column;

            // The status and hint labels start empty and get fixed heights, so changing their text
            // later does not move the rest of the footer.
            _statusLabel = MakeLabel(string.Empty, "vdr-status");
            _statusLabel.style.marginTop = 7f;
            _statusLabel.style.height = 18f;
            _footerInfo.Add(_statusLabel);

            _hintLabel = MakeLabel(string.Empty, "vdr-hint");
            _hintLabel.style.marginTop = 2f;
            _hintLabel.style.height = 18f;
            _footerInfo.Add(_hintLabel);

            footerText.Add(_footerInfo);

            // The key-hint row exists only in modern mode. Otherwise _keysRow, _toggleKeyGroup and
            // _toggleKeyLabel are not assigned here.
            if (_modern)
            {
                _keysRow = new VisualElement();
                ResetBox(_keysRow);
                _keysRow.style.flexDirection = FlexDirection.Row;
                _keysRow.style.alignItems = Align.Center;
                _keysRow.style.marginTop = 2f;
                _keysRow.style.height = 18f;
                AddKeyHint(_keysRow, "Drag", "to move", false);
                AddKeyHint(_keysRow, "Esc", "to close", false);
                // The toggle hint is created with empty key text. Because its flag is true,
                // AddKeyHint stores its key label in _toggleKeyLabel, and the returned group is
                // kept in _toggleKeyGroup.
                _toggleKeyGroup = AddKeyHint(_keysRow, string.Empty, "to toggle", true);
                _footerInfo.Add(_keysRow);
            }

            // The warning label starts with display None, so it takes no space until shown. It
            // sits under the info block in the text column and, unlike the status and hint labels,
            // can wrap within its fixed 46px height.
            _warnLabel = MakeLabel(string.Empty, "vdr-warn");
            _warnLabel.style.marginTop = 4f;
            _warnLabel.style.height = 46f;
            _warnLabel.style.whiteSpace = WhiteSpace.Normal;
            _warnLabel.style.textOverflow = TextOverflow.Clip;
            _warnLabel.style.display = DisplayStyle.None;
            footerText.Add(_warnLabel);

            footerContent.Add(footerText);

            VisualElement buttons = new VisualElement();
            ResetBox(buttons);
            buttons.style.flexShrink = 0f;
            buttons.style.flexDirection = FlexDirection.Row;
            // FlexStart with an 11px top margin keeps the buttons near the top of the footer,
            // whatever the text column's height.
            buttons.style.alignItems = Align.FlexStart;
            buttons.style.marginTop = 11f;

            // Refresh gets the extra primary class and an 8px gap before Close. Close is not kept
            // in a field.
            _refreshButton = MakeFooterButton("Refresh", OnRefreshClicked, "vdr-btn-primary");
            _refreshButton.Element.style.marginRight = 8f;
            buttons.Add(_refreshButton.Element);
            Btn close = MakeFooterButton("Close", OnCloseClicked);
            buttons.Add(close.Element);

            footerContent.Add(buttons);
            footer.Add(footerContent);
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.CreateFooter:105", 2, $"ReportWindow.CreateFooter: returns {footer} (line 105)");
            return footer;
        }

        /// <summary>
        /// Adds a key badge and its description as one non-shrinking group to the row, then returns
        /// the group. Only when keyIsConfigured is true does it also record the badge label in
        /// _toggleKeyLabel, overwriting any earlier one.
        /// </summary>
        private VisualElement AddKeyHint(VisualElement row, string key, string text, bool keyIsConfigured)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.AddKeyHint", 2, $"ReportWindow.AddKeyHint(row={row}, key={key}, text={text}, keyIsConfigured={keyIsConfigured})");
            VisualElement group = new VisualElement();
            ResetBox(group);
            group.style.flexDirection = FlexDirection.Row;
            group.style.alignItems = Align.Center;
            group.style.flexShrink = 0f;
            group.style.marginRight = TableGap;

            Label keyLabel = MakeLabel(key, "vdr-key");
            keyLabel.style.height = 16f;
            group.Add(keyLabel);

            Label textLabel = MakeLabel(text, "vdr-key-text");
            textLabel.style.marginLeft = 5f;
            textLabel.style.height = 16f;
            group.Add(textLabel);

            if (keyIsConfigured)
            {
                _toggleKeyLabel = keyLabel;
            }

            row.Add(group);
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.AddKeyHint:136", 2, $"ReportWindow.AddKeyHint: returns {group} (line 136)");
            return group;
        }

        /// <summary>
        /// Every click runs through Guard with the given action rather than calling it directly.
        /// All footer buttons share the vdr-btn and vdr-btn-footer classes, plus any extra classes
        /// passed in.
        /// </summary>
        private Btn MakeFooterButton(string text, Action onClick, params string[] extraClasses)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeFooterButton", 2, $"ReportWindow.MakeFooterButton(text={text}, onClick={onClick})");
            Btn button = new Btn(() => { Guard(onClick); }, "vdr-btn", "vdr-btn-footer");
            foreach (string cls in extraClasses) button.Element.AddToClassList(cls);
            // In modern mode, labels are upper-cased with the invariant culture, so "Refresh"
            // becomes "REFRESH" regardless of the player's locale.
            button.Element.text = _modern ? text.ToUpperInvariant() : text;
            button.Element.style.width = ButtonWidth;
            button.Element.style.height = 30f;
            button.Element.style.flexShrink = 0f;
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeFooterButton:152", 2, $"ReportWindow.MakeFooterButton: returns {button} (line 152)");
            return button;
        }

        /// <summary>
        /// GripCorner gives a square in the bottom-right corner with three drawn marks.
        /// GripBottomEdge gives a strip along the bottom that stops ResizeGrip short of the right
        /// edge, leaving the corner free. Any other kind gives a right-edge strip from below the
        /// title bar down to just above the corner.
        /// </summary>
        private VisualElement CreateGrip(int kind)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.CreateGrip", 2, $"ReportWindow.CreateGrip(kind={kind})");
            VisualElement grip = new VisualElement();
            ResetBox(grip);
            grip.style.position = Position.Absolute;
            if (kind == GripCorner)
            {
                grip.style.right = 0f;
                grip.style.bottom = 0f;
                grip.style.width = ResizeGrip;
                grip.style.height = ResizeGrip;
                grip.Add(MakeMark(5f, 10f, 6f, 1f));
                grip.Add(MakeMark(9f, 6f, 1f, 6f));
                grip.Add(MakeMark(4f, 12f, 7f, 1f));
            }
            else if (kind == GripBottomEdge)
            {
                grip.style.left = 0f;
                grip.style.right = ResizeGrip;
                grip.style.bottom = 0f;
                grip.style.height = ResizeEdge;
            }
            else
            {
                grip.style.top = TitleBarHeight;
                grip.style.right = 0f;
                grip.style.bottom = ResizeGrip;
                grip.style.width = ResizeEdge;
            }
            // All three grip kinds share the same pointer handlers.
            grip.RegisterCallback<PointerDownEvent>(OnGripPointerDown);
            grip.RegisterCallback<PointerMoveEvent>(OnGripPointerMove);
            grip.RegisterCallback<PointerUpEvent>(OnGripPointerUp);
            // Losing pointer capture also calls FinishResize, so a resize does not stay active
            // when no pointer-up arrives on the grip.
            grip.RegisterCallback<PointerCaptureOutEvent>(_ => { FinishResize(); });
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.CreateGrip:193", 2, $"ReportWindow.CreateGrip: returns {grip} (line 193)");
            return grip;
        }

        /// <summary>
        /// Positions a small absolutely placed bar inside a grip, using pixel offsets from the
        /// grip's top-left corner.
        /// </summary>
        private static VisualElement MakeMark(float left, float top, float width, float height)
        {
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeMark", 2, $"ReportWindow.MakeMark(left={left}, top={top}, width={width}, height={height})");
            VisualElement mark = new VisualElement();
            mark.AddToClassList("vdr-grip-mark");
            ResetBox(mark);
            mark.style.position = Position.Absolute;
            mark.style.left = left;
            mark.style.top = top;
            mark.style.width = width;
            mark.style.height = height;
            // Ignore makes hit testing skip the mark, so pointer events target the grip beneath
            // it.
            mark.pickingMode = PickingMode.Ignore;
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.MakeMark:208", 2, $"ReportWindow.MakeMark: returns {mark} (line 208)");
            return mark;
        }

        /// <summary>
        /// Returns true only on the frame the configured shortcut completes. The main key and every
        /// modifier must be held, and at least one of them must have gone down this frame. For
        /// example, with a modifier held and the main key pressed, the first frame returns true;
        /// later frames with both still held return false because nothing went down.
        /// </summary>
        private static bool HotkeyPressed()
        {
            var entry = ReportConfig.WindowKey;
            if (entry == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.HotkeyPressed:23", 2, $"ReportWindow.HotkeyPressed: returns false (line 23) - when entry == null: entry={entry}");
                return false;
            }
            var shortcut = entry.Value;
            KeyCode mainKey = shortcut.MainKey;
            // A missing config entry or an unset main key means no hotkey, so the method never
            // returns true.
            if (mainKey == KeyCode.None)
            {
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.HotkeyPressed:28", 2, $"ReportWindow.HotkeyPressed: returns false (line 28) - when mainKey == KeyCode.None: mainKey={mainKey}, KeyCode.None={KeyCode.None}");
                return false;
            }
            bool allHeld = Input.GetKey(mainKey);
            bool anyWentDown = Input.GetKeyDown(mainKey);
            // With no modifiers, the loop does nothing and only the main key's held and down state
            // counts.
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier)) allHeld = false;
                if (Input.GetKeyDown(modifier)) anyWentDown = true;
            }
            if (!allHeld || !anyWentDown)
            {
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.HotkeyPressed:44", 2, $"ReportWindow.HotkeyPressed: returns false (line 44) - when !allHeld || !anyWentDown: allHeld={allHeld}, anyWentDown={anyWentDown}");
                return false;
            }
            // Input is ignored while chat has focus or the console or a text input is visible, so
            // typing the key's character does not toggle the window.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.HotkeyPressed:48", 2, $"ReportWindow.HotkeyPressed: returns false (line 48) - when Chat.instance != null && Chat.instance.HasFocus(): Chat.instance={Chat.instance}");
                return false;
            }
            if (Console.IsVisible() || TextInput.IsVisible())
            {
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.HotkeyPressed:51", 2, $"ReportWindow.HotkeyPressed: returns false (line 51) - returns {false}");
                return false;
            }
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.HotkeyPressed:53", 2, $"ReportWindow.HotkeyPressed: returns true (line 53) - returns {true}");
            return true;
        }

        /// <summary>
        /// The window may stay open only while a local player exists and none of the game menu,
        /// inventory, store or map is showing.
        /// </summary>
        private static bool CanStayOpen()
        {
            if (Player.m_localPlayer == null)
            {
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.CanStayOpen:63", 2, $"ReportWindow.CanStayOpen: returns false (line 63) - when Player.m_localPlayer == null: Player.m_localPlayer={Player.m_localPlayer}");
                return false;
            }
            if (Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen())
            {
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.CanStayOpen:66", 2, $"ReportWindow.CanStayOpen: returns false (line 66) - returns {false}");
                return false;
            }
            if (RuleLog.IsOn()) ModLog.Every("ReportWindow.CanStayOpen:68", 2, $"ReportWindow.CanStayOpen: returns true (line 68) - returns {true}");
            return true;
        }

        private void TryOpen()
        {
            // With no network instance or a blocking game state, it returns silently without a
            // message.
            if (ZNet.instance == null || !CanStayOpen())
            {
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.TryOpen:75", 2, $"ReportWindow.TryOpen: returns (line 75) - when ZNet.instance == null || !CanStayOpen(): ZNet.instance={ZNet.instance}");
                return;
            }
            // The report-wide switch is checked before the window switch, so a server with both
            // off shows only the first message.
            if (!ReportConfig.On)
            {
                Notify("The weekly report is turned off on this server.");
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.TryOpen:80", 2, $"ReportWindow.TryOpen: returns (line 80) - when !ReportConfig.On: ReportConfig.On={ReportConfig.On}");
                return;
            }
            if (!ReportConfig.WindowOn)
            {
                Notify("The in-game weekly report is turned off on this server.");
                if (RuleLog.IsOn()) ModLog.Every("ReportWindow.TryOpen:86", 2, $"ReportWindow.TryOpen: returns (line 86) - when !ReportConfig.WindowOn: ReportConfig.WindowOn={ReportConfig.WindowOn}");
                return;
            }
            SetOpen(true);
        }
    }
}
