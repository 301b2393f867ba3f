/*
 * Builds, styles and places the UI Toolkit panel that hosts the weekly report window. EnsureUi
 * builds lazily through BuildUi, which creates a PanelSettings asset, a child GameObject with a
 * UIDocument and the window tree, then loads the style sheet and skins the tree. If any step
 * fails, DestroyUi removes it all, so the next call starts again from nothing. Styles come from
 * built-in text plus a per-style file next to the config file; that file is written when missing
 * and reloaded when its write time changes. Window geometry lives in _rect in unscaled panel
 * units: PositionWindow applies the configured size, centres the window once and keeps it on
 * screen through ClampRect, and the title-bar pointer handlers move _rect while the title bar
 * holds pointer capture.
 */
using System;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UIElements;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Report
{
    /// <summary>
    /// The weekly report window.
    /// </summary>
    public sealed partial class ReportWindow : MonoBehaviour
    {
        /// <summary>
        /// The row's key is only shown when a key is configured; with the
        /// key deleted (None) the row collapses to nothing.
        /// </summary>
        private void UpdateToggleKeyHint()
        {
            // Both elements belong to the window tree, so they are null before BuildUi and after
            // DestroyUi, and then there is nothing to update.
            if (_toggleKeyLabel == null || _toggleKeyGroup == null)
            {
                return;
            }

            // An unbound config entry is treated like an empty shortcut, which hides the hint.
            KeyboardShortcut key = ReportConfig.WindowKey != null
                ? ReportConfig.WindowKey.Value
                : KeyboardShortcut.Empty;
            // Only MainKey decides visibility, so a shortcut with modifiers but no main key still
            // hides the row.
            bool visible = key.MainKey != KeyCode.None;
            SetDisplay(_toggleKeyGroup, visible);
            if (visible)
            {
                _toggleKeyLabel.text = key.ToString();
            }
        }

        private static void SetDisplay(VisualElement element, bool visible)
        {
            // DisplayStyle.None takes the element out of layout, not just out of sight, so a
            // hidden row leaves no gap.
            element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Build the tree on first open (and after a style switch). Returns
        /// false when UI Toolkit cannot provide a panel in this process, in
        /// which case the window simply stays closed.
        /// </summary>
        private bool EnsureUi()
        {
            // Both references must be set; if either is null, the UI is treated as missing and
            // rebuilt in full.
            if (_window != null && _document != null)
            {
                return true;
            }

            try
            {
                BuildUi();
                return true;
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error(
                    "[Report] Could not create the weekly report window (UI Toolkit).", ex);
                // BuildUi may throw partway through, so DestroyUi clears whatever it had created
                // and the next open retries from scratch instead of using a half-built panel.
                DestroyUi();
                return false;
            }
        }

        /// <summary>
        /// The style the tree is drawn with.
        /// </summary>
        private static ReportWindowStyle CurrentStyle()
        {
            // Classic is used when the config entry is not bound.
            return ReportConfig.WindowStyle != null
                ? ReportConfig.WindowStyle.Value
                : ReportWindowStyle.Classic;
        }

        private void BuildUi()
        {
            // The built style is kept separately from the config, so StylePath and LoadStyles
            // follow the style of the existing tree even if the setting changes later.
            _builtStyle = CurrentStyle();
            _modern = _builtStyle == ReportWindowStyle.Modern;

            _font = LoadFont();

            _panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            // HideAndDontSave keeps this runtime asset out of the hierarchy and out of saved data,
            // which is why DestroyUi has to destroy it explicitly.
            _panelSettings.hideFlags = HideFlags.HideAndDontSave;
            _panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            // With ConstantPixelSize the panel size depends only on this scale; _appliedScale
            // records the value in use, and DestroyUi sets it to -1, which no real scale matches.
            _appliedScale = GetScale();
            _panelSettings.scale = _appliedScale;
            _panelSettings.sortingOrder = PanelSortingOrder;
            // Without clearing, the panel draws over the game image rather than wiping it first.
            _panelSettings.clearColor = false;
            _panelSettings.targetDisplay = 0;

            _uiObject = new GameObject("ValheimDiscordRelay.ReportWindow");
            // Passing false keeps local transform values, and parenting ties the UI object's
            // lifetime to this component's GameObject.
            _uiObject.transform.SetParent(transform, false);
            _document = _uiObject.AddComponent<UIDocument>();
            _document.panelSettings = _panelSettings;

            VisualElement root = _document.rootVisualElement;
            if (root == null)
            {
                // This exception lands in EnsureUi's catch, which logs it and tears the partial UI
                // down.
                throw new InvalidOperationException("The UI document has no root element.");
            }

            // The full-screen root ignores picking, so clicks outside the window reach the game
            // and only the window tree receives pointer events.
            root.pickingMode = PickingMode.Ignore;
            _window = CreateWindowTree();
            root.Add(_window);

            // Styles are loaded after the tree is attached, so SkinTree works on the complete
            // tree.
            LoadStyles();
            SkinTree(_window);

            RelayDiagnostics.Info(
                "[Report] The weekly report window uses UI Toolkit (" + _builtStyle.ToString() +
                " style, font: " + (_font != null ? _font.name : "Unity default") + ", " +
                (_styles != null
                    ? _styles.RuleCount.ToString(Inv) + " style rules"
                    : "emergency colours") + ").");
        }

        private void DestroyUi()
        {
            if (_uiObject != null)
            {
                // Object.Destroy only takes effect at the end of the frame, but the fields below
                // are cleared now, so EnsureUi sees the UI as gone straight away.
                UnityEngine.Object.Destroy(_uiObject);
            }
            if (_panelSettings != null)
            {
                UnityEngine.Object.Destroy(_panelSettings);
            }

            _uiObject = null;
            _panelSettings = null;
            _document = null;
            _window = null;
            _titleBar = null;
            _keysRow = null;
            _toggleKeyGroup = null;
            _toggleKeyLabel = null;
            _scroll = null;

            // The cached style and tab state is reset, so a rebuilt window does not inherit flags
            // or a file stamp from the destroyed one.
            _styles = null;
            _styleStamp = DateTime.MinValue;
            _builtTab = -1;
            _appliedScale = -1f;
            Array.Clear(_tabStyledActive, 0, _tabStyledActive.Length);
        }

        /// <summary>
        /// Unity's built-in font first, a dynamic OS font as the fallback.
        /// </summary>
        private static Font LoadFont()
        {
            Font font = null;
            try
            {
                // A failure here is logged only when verbose rule logging is on, and the OS
                // fallback is then tried.
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            catch (Exception ex)
            {
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("LoadFont: Resources.GetBuiltinResource failed: " + ex.Message + ".");
                }
            }

            if (font == null)
            {
                try
                {
                    // This asks the OS for the first installed family from the list, at size 16;
                    // if it also fails, null is returned and UI Toolkit keeps its default font, as
                    // the BuildUi log line reports.
                    font = Font.CreateDynamicFontFromOSFont(
                        new[] { "Segoe UI", "Arial", "Liberation Sans", "DejaVu Sans" },
                        16);
                }
                catch (Exception ex)
                {
                    if (RuleLog.IsOn())
                    {
                        RuleLog.Verbose("LoadFont: Font.CreateDynamicFontFromOSFont failed: " + ex.Message + ".");
                    }
                }
            }

            return font;
        }

        private string StylePath()
        {
            // The style file sits in the config file's directory under a name chosen by the built
            // style; with no config file or directory the result is null and only built-in rules
            // are used.
            string file = ModSettings.File != null ? ModSettings.File.ConfigFilePath : null;
            string dir = string.IsNullOrEmpty(file) ? null : Path.GetDirectoryName(file);
            return string.IsNullOrEmpty(dir)
                ? null
                : Path.Combine(dir, ReportDefaultStyle.FileNameFor(_builtStyle));
        }

        /// <summary>
        /// Built-in rules first, then the file on top.
        /// </summary>
        private void LoadStyles()
        {
            // Each load starts a new sheet, so a reload never keeps rules from the previous file
            // contents.
            ReportStyleSheet sheet = new ReportStyleSheet();
            _styleStamp = DateTime.MinValue;
            ReportFonts.Reset();

            try
            {
                // If the built-in text cannot be read, the error is logged and the user file can
                // still supply all the rules.
                sheet.AddSource(ReportDefaultStyle.BuiltInText(_builtStyle), "(built in, " + _builtStyle.ToString() + ")");
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("[Report] The built-in style sheet could not be read.", ex);
            }

            string path = StylePath();
            if (path != null)
            {
                try
                {
                    // A missing file is created from the default text for the built style, without
                    // a byte order mark, so there is a file to edit; if the write throws, the
                    // catch below leaves only the built-in rules.
                    if (!File.Exists(path))
                    {
                        File.WriteAllText(
                            path,
                            ReportDefaultStyle.FileTextFor(_builtStyle),
                            new UTF8Encoding(false));
                    }

                    if (File.Exists(path))
                    {
                        // The stamp is taken before the read, so an edit made during this load
                        // shows up as a different stamp on the next poll and triggers one more
                        // reload.
                        _styleStamp = File.GetLastWriteTimeUtc(path);
                        sheet.AddSource(File.ReadAllText(path, Encoding.UTF8), ReportDefaultStyle.FileNameFor(_builtStyle));
                    }
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Warning(
                        "[Report] The style sheet " + path + " could not be used: " + ex.Message);
                }
            }

            // A sheet with no rules is dropped, so SkinTree falls back to EmergencySkin.
            _styles = sheet.RuleCount > 0 ? sheet : null;
        }

        /// <summary>
        /// Picks up edits to the style file: when its time stamp changes the
        /// sheet is reloaded and the existing widgets are restyled in place.
        /// </summary>
        private void ReloadStylesIfChanged()
        {
            if (_window == null)
            {
                return;
            }

            // The file checks are guarded so that an I/O error while polling just skips this
            // round.
            try
            {
                string path = StylePath();
                if (path == null)
                {
                    return;
                }
                DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                // The check uses equality, not order, so restoring an older file also reloads; a
                // deleted file reads as MinValue, which differs from a loaded stamp, so LoadStyles
                // writes the default file again.
                if (stamp == _styleStamp)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            LoadStyles();
            SkinTree(_window);
            // The list is flagged dirty so its content is redone after the restyle.
            _listDirty = true;
        }

        private void SkinTree(VisualElement root)
        {
            if (root == null)
            {
                return;
            }

            if (_styles == null)
            {
                EmergencySkin(root);
                return;
            }

            try
            {
                _styles.Apply(root);
            }
            catch (Exception ex)
            {
                // A styling error is reported instead of thrown, so a bad rule does not stop the
                // window from working.
                ReportFailure(ex);
            }
        }

        private void SkinElement(VisualElement element)
        {
            // Without a sheet a single element is left as it is; emergency colours are only
            // applied to whole trees through SkinTree.
            if (_styles == null)
            {
                return;
            }

            try
            {
                _styles.Refresh(element);
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }

        /// <summary>
        /// Last-resort colours when no style sheet could be applied at all.
        /// </summary>
        private static void EmergencySkin(VisualElement element)
        {
            // Only the element with the vdr-window class gets a background and border colours;
            // labels and buttons get a text colour, and buttons also get a background.
            if (element.ClassListContains("vdr-window"))
            {
                element.style.backgroundColor = new Color(0.075f, 0.062f, 0.050f, 0.97f);
                element.style.borderLeftColor = new Color(0.55f, 0.42f, 0.20f, 1f);
                element.style.borderRightColor = new Color(0.55f, 0.42f, 0.20f, 1f);
                element.style.borderTopColor = new Color(0.55f, 0.42f, 0.20f, 1f);
                element.style.borderBottomColor = new Color(0.55f, 0.42f, 0.20f, 1f);
            }

            if (element is Label || element is Button)
            {
                element.style.color = new Color(0.93f, 0.90f, 0.84f, 1f);
            }

            if (element is Button)
            {
                element.style.backgroundColor = new Color(0.22f, 0.17f, 0.11f, 1f);
            }

            // The recursion reaches every descendant, so one call on the window root colours the
            // whole tree.
            foreach (VisualElement child in element.Children())
            {
                EmergencySkin(child);
            }
        }

        private void PositionWindow()
        {
            LoadPreferredSize();

            float scale = GetScale();
            float logicalW = Screen.width / scale;
            float logicalH = Screen.height / scale;
            // Drag, resize and _lastHeight are reset so ClampRect takes the preferred size and
            // skips the bottom-edge shift on this pass.
            _resizing = false;
            _dragging = false;
            _lastHeight = 0f;
            // The first clamp fixes the size before centring; the second keeps the centred
            // position in bounds. At scale 1 on a 1920-wide screen, an 800-wide window gets x =
            // (1920 - 800) / 2 = 560.
            ClampRect(scale);

            // Centring happens only once, so later opens keep the last position.
            if (!_rectPlaced)
            {
                _rect.x = (logicalW - _rect.width) * 0.5f;
                _rect.y = (logicalH - _rect.height) * 0.5f;
                _rectPlaced = true;
            }
            ClampRect(scale);
        }

        private void LoadPreferredSize()
        {
            float width = ReportConfig.WindowWidth != null ? ReportConfig.WindowWidth.Value : 0f;
            float height = ReportConfig.WindowHeight != null ? ReportConfig.WindowHeight.Value : 0f;
            // Values below 1, including the 0 used for unbound entries, fall back to the defaults.
            _prefWidth = width >= 1f ? width : DefaultWidth;
            _prefHeight = height >= 1f ? height : DefaultHeight;
        }

        private void SavePreferredSize()
        {
            try
            {
                ConfigEntry<float> widthEntry = ReportConfig.WindowWidth;
                ConfigEntry<float> heightEntry = ReportConfig.WindowHeight;
                if (widthEntry == null || heightEntry == null)
                {
                    return;
                }
                // The entries hold whole pixels.
                float width = Mathf.Round(_prefWidth);
                float height = Mathf.Round(_prefHeight);
                // If both rounded sizes already match, nothing is written, which avoids rewriting
                // the config file for no change.
                if (Mathf.Approximately(widthEntry.Value, width) &&
                    Mathf.Approximately(heightEntry.Value, height))
                {
                    return;
                }

                ConfigFile file = ModSettings.File;
                // Auto-save is switched off so that the two assignments cause a single Save
                // instead of one write each; finally restores the previous setting even if an
                // assignment throws.
                bool save = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                try
                {
                    widthEntry.Value = width;
                    heightEntry.Value = height;
                }
                finally
                {
                    file.SaveOnConfigSet = save;
                }

                file.Save();
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }

        private bool TabIsRankings()
        {
            // These three tabs use HeaderTop instead of ListTop in RequiredHeight.
            return _tab == TabMobsKilled || _tab == TabKillerMobs || _tab == TabDeathCauses;
        }

        private float ContentHeight()
        {
            if (_data == null)
            {
                return 0f;
            }

            switch (_tab)
            {
                case TabBosses: return _bossRows.Count * BossRowHeight;
                case TabMobsKilled: return MobsKilledContentHeight();
                case TabKillerMobs: return KillerMobsContentHeight();
                case TabDeathCauses: return DeathCausesContentHeight();
                case TabHighestHits: return _hitRows.Count * RowHeight;
                // The default tab adds one extra row when players are hidden; for example, 5 rows
                // with hidden players give 6 * RowHeight.
                default: return _rows.Count * RowHeight + (_data.HiddenPlayers > 0 ? RowHeight : 0f);
            }
        }

        private float RequiredHeight()
        {
            if (_data == null)
            {
                return 320f;
            }

            float header = TabIsRankings() ? HeaderTop : ListTop;
            // The list part is held between MinListHeight and MaxRequiredListHeight, then the
            // header, footer and 6 extra units are added.
            float listHeight = Mathf.Clamp(ContentHeight(), MinListHeight, MaxRequiredListHeight);
            return header + listHeight + FooterHeight + 4f + 2f;
        }

        private void ClampRect(float scale)
        {
            float screenW = Screen.width / scale;
            float screenH = Screen.height / scale;
            // The window keeps a 24-unit margin; Max(1) keeps the limits positive on tiny screens.
            // The minimums are capped by the maximums, so Clamp never receives a minimum above its
            // maximum. At scale 2 on a 1280x720 screen, the logical height is 360, so maxH is 336.
            float maxW = Mathf.Max(1f, screenW - 24f);
            float maxH = Mathf.Max(1f, screenH - 24f);
            float minW = Mathf.Min(MinWidth, maxW);
            float minH = Mathf.Min(RequiredHeight(), maxH);

            // Outside a resize the preferred size drives the rect; during a resize the user's size
            // is kept and only clamped.
            if (!_resizing)
            {
                _rect.width = _prefWidth;
                _rect.height = _prefHeight;
            }

            _rect.width = Mathf.Clamp(_rect.width, minW, maxW);
            _rect.height = Mathf.Clamp(_rect.height, minH, maxH);

            // If the window grew since the last clamp and its bottom comes within 12 units of the
            // screen bottom, it is moved up to sit 12 units above the bottom, but never above the
            // top.
            if (!_resizing && _lastHeight > 0f &&
                _rect.height > _lastHeight + 0.5f &&
                _rect.yMax > screenH - 12f)
            {
                _rect.y = Mathf.Max(0f, screenH - 12f - _rect.height);
            }
            _lastHeight = _rect.height;

            // At least 80 units of width stay on screen at either side, and the top edge stays
            // between 0 and the screen height minus the title bar, so the bar can always be
            // grabbed.
            _rect.x = Mathf.Clamp(_rect.x, 80f - _rect.width, screenW - 80f);
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, screenH - TitleBarHeight));
        }

        /// <summary>
        /// Size multiplier, applied by scaling the whole UI Toolkit panel.
        /// </summary>
        private static float GetScale()
        {
            float scale = ReportConfig.WindowScale != null ? ReportConfig.WindowScale.Value : 0f;
            // A value at or below 0.01 means automatic: a height of 1440 gives 1.333, while 720
            // gives 0.667, which is raised to 0.85. Explicit values are held between 0.7 and 2.
            if (scale <= 0.01f)
            {
                return Mathf.Clamp(Screen.height / 1080f, 0.85f, 2f);
            }
            return Mathf.Clamp(scale, 0.7f, 2f);
        }

        private void OnTitlePointerDown(PointerDownEvent evt)
        {
            // Only the primary button starts a drag, and presses on title-bar buttons are ignored
            // so those buttons still get their click.
            if (evt.button != 0 ||
                IsInsideButton(evt.target as VisualElement))
            {
                return;
            }

            _dragging = true;
            // The start pointer and rect are recorded so moves apply as offsets from them; capture
            // keeps move events coming after the pointer leaves the title bar.
            _dragStartPointer = evt.position;
            _dragStartRect = _rect;
            _titleBar.CapturePointer(evt.pointerId);
            evt.StopPropagation();
        }

        private void OnTitlePointerMove(PointerMoveEvent evt)
        {
            if (!_dragging || !_titleBar.HasPointerCapture(evt.pointerId))
            {
                return;
            }

            Vector2 pointer = evt.position;
            // Pointer positions are panel coordinates, already divided by the panel scale, so they
            // share units with _rect.
            _rect.x = _dragStartRect.x + (pointer.x - _dragStartPointer.x);
            _rect.y = _dragStartRect.y + (pointer.y - _dragStartPointer.y);
            evt.StopPropagation();
        }

        private void OnTitlePointerUp(PointerUpEvent evt)
        {
            // Capture is released only if still held, but dragging stops in either case.
            if (_titleBar.HasPointerCapture(evt.pointerId))
            {
                _titleBar.ReleasePointer(evt.pointerId);
            }
            _dragging = false;
        }

        /// <summary>
        /// Buttons in the title bar must be clickable without starting a
        /// window drag.
        /// </summary>
        private bool IsInsideButton(VisualElement element)
        {
            // The walk goes up from the event target and stops at the title bar; a Button anywhere
            // on that path counts, and reaching null returns false.
            while (element != null && element != _titleBar)
            {
                if (element is Button)
                {
                    return true;
                }
                element = element.parent;
            }
            return false;
        }
    }
}
