/*
 * Temporarily hides Valheim's HUD and, in one mode, the local player's renderers for a screenshot,
 * then puts both back. Apply always calls Restore first, so repeated calls never stack changes. It
 * saves the Hud's non-public m_userHidden flag before forcing it true, and records each renderer
 * it disables. Restore undoes only what was recorded: it writes back the saved flag and re-enables
 * just the renderers this instance turned off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Keeps the native HUD and, optionally, the local player out of a remote
    /// screenshot.
    /// </summary>
    internal sealed class ScreenshotSceneHider
    {
        /// <summary>
        /// Looked up once by reflection. When null, Apply returns false for every hiding mode and
        /// Restore leaves the HUD alone.
        /// </summary>
        private static readonly FieldInfo UserHiddenField = typeof(Hud).GetField(
            "m_userHidden",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Holds only renderers that were enabled before hiding, so renderers that were already off
        /// stay off after Restore.
        /// </summary>
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        private bool _hudChanged;
        /// <summary>
        /// The saved m_userHidden value, meaningful only while _hudChanged is true.
        /// </summary>
        private bool _hudWasUserHidden;

        /// <summary>
        /// True from a successful hiding Apply until the next Restore.
        /// </summary>
        internal bool Active { get; private set; }

        internal bool Apply(ScreenshotMode mode)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ScreenshotSceneHider.Apply", 2.0, $"ScreenshotSceneHider.Apply(mode={mode})");
            Restore();
            if (mode == ScreenshotMode.Normal)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ScreenshotSceneHider.Apply:50", 2.0, $"ScreenshotSceneHider.Apply: returns true (line 50) - inputs (mode={mode})");
                // Normal counts as success once the previous state is back.
                return true;
            }

            try
            {
                // Nothing has been changed at this point, so returning false leaves the scene as
                // it was.
                if (Hud.instance == null || UserHiddenField == null)
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ScreenshotSceneHider.Apply:55", 2.0, $"ScreenshotSceneHider.Apply: returns false (line 55) - inputs (mode={mode})");
                    return false;
                }
                // Read before writing so that a HUD the user had already hidden stays hidden after
                // Restore.
                _hudWasUserHidden = (bool)UserHiddenField.GetValue(Hud.instance);
                UserHiddenField.SetValue(Hud.instance, true);
                _hudChanged = true;
                Active = true;

                // Any other mode that is not Normal hides only the HUD.
                if (mode == ScreenshotMode.HudAndPlayerHidden)
                    HidePlayer();
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ScreenshotSceneHider.Apply:65", 2.0, $"ScreenshotSceneHider.Apply: returns true (line 65) - inputs (mode={mode})");
                return true;
            }
            catch (Exception ex) { if (RuleLog.IsOn()) RuleLog.Verbose("ScreenshotSceneHider.67: caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Error("Could not hide the HUD for a screenshot.", ex);
                // Undoes a partial change, for example the HUD flag already set when HidePlayer
                // throws.
                Restore();
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ScreenshotSceneHider.Apply:71", 2.0, $"ScreenshotSceneHider.Apply: returns false (line 71) - inputs (mode={mode})");
                return false;
            }
        }

        internal void Restore()
        {
            // Nothing is recorded, so there is nothing to undo; this keeps repeated Restore calls
            // cheap.
            if (!Active && !_hudChanged && _hiddenRenderers.Count == 0)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ScreenshotSceneHider.Restore:80", 2.0, $"ScreenshotSceneHider.Restore: returns (line 80) - when !Active && !_hudChanged && _hiddenRenderers.Count == 0: Active={Active}, _hudChanged={_hudChanged}, _hiddenRenderers.Count={_hiddenRenderers.Count}");
                return;
            }

            try
            {
                // A failure while writing the HUD flag back is logged, and the renderers below are
                // still re-enabled.
                if (_hudChanged && Hud.instance != null && UserHiddenField != null)
                    UserHiddenField.SetValue(Hud.instance, _hudWasUserHidden);
            }
            catch (Exception ex) { if (RuleLog.IsOn()) RuleLog.Verbose("ScreenshotSceneHider.87: caught " + ex.GetType().FullName + ": " + ex.Message);
                RelayDiagnostics.Error("Could not bring the HUD back after a screenshot.", ex);
            }

            foreach (var renderer in _hiddenRenderers)
            {
                // Unity's null check skips renderers destroyed since they were hidden.
                if (renderer != null)
                    renderer.enabled = true;
            }
            _hiddenRenderers.Clear();
            _hudChanged = false;
            Active = false;
        }

        private void HidePlayer()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("ScreenshotSceneHider.HidePlayer:109", 2.0, $"ScreenshotSceneHider.HidePlayer: returns (line 109) - when player == null: player={player}");
                return;
            }
            // Passing false excludes renderers on inactive objects. Renderers that are already
            // disabled are skipped, so they are never recorded or re-enabled.
            foreach (var renderer in player.GetComponentsInChildren<Renderer>(false))
            {
                if (renderer == null || !renderer.enabled)
                    continue;
                renderer.enabled = false;
                _hiddenRenderers.Add(renderer);
            }
        }
    }
}
