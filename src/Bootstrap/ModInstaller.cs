using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using KydlCore.Core;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Presentation.Hub.Registration;

namespace ValheimDiscordRelay.Bootstrap
{
    /// <summary>
    /// Sets the mod's features going and, in a game with a window, puts its page into the KY
    /// hub. Refresh runs after every setting change; Uninstall undoes Install.
    /// </summary>
    internal sealed class ModInstaller
    {
        /// <summary>The last installer made; null before the plug-in's Awake and after Uninstall.</summary>
        internal static ModInstaller Current { get; private set; }

        internal FeatureHost Features { get; } = new FeatureHost(
            new ScreenshotsFeature(), new ServerNotificationsFeature(), new WeeklyReportFeature());

        private readonly ConfigFile _config;
        private readonly ClientCaptureService _captureService;
        private readonly bool _installGameGui;
        private bool _pageRegistered;

        internal ModInstaller(ConfigFile config, ClientCaptureService captureService, bool installGameGui)
        {
            _config = config;
            _captureService = captureService;
            _installGameGui = installGameGui;
            Current = this;
        }

        /// <summary>False when a feature could not be switched or the hub page is missing.</summary>
        internal bool Install()
        {
            bool ok = Features.Apply();
            // A dedicated/batch server has no game window, so it gets no hub page.
            if (_installGameGui && !_pageRegistered)
            {
                try
                {
                    _pageRegistered = HubTabs.RegisterModPage(_config, _captureService);
                    if (!_pageRegistered) RelayDiagnostics.Warning("The KY hub page was not registered.");
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Error("Could not register the KY hub page.", ex);
                }
                ok &= _pageRegistered;
            }
            return ok;
        }

        /// <summary>Starts the features that turned on and stops those that turned off.</summary>
        internal void Refresh()
        {
            Features.Apply();
        }

        internal void Uninstall()
        {
            Features.StopAll();
            if (_pageRegistered)
            {
                try { HubTabs.UnregisterModPage(); }
                catch (Exception ex) { RelayDiagnostics.Error("Could not remove the KY hub page.", ex); }
                _pageRegistered = false;
            }
            if (Current == this) Current = null;
        }

        /// <summary>Owns the features and runs each exactly while its IsEnabled() is true.</summary>
        internal sealed class FeatureHost
        {
            private readonly IFeature[] _features;
            private readonly HashSet<string> _running = new HashSet<string>();

            internal FeatureHost(params IFeature[] features) { _features = features; }

            internal bool IsRunning(string id) { return id != null && _running.Contains(id); }

            /// <summary>Starts or stops each feature whose switch changed; false when one failed.</summary>
            internal bool Apply()
            {
                bool ok = true;
                foreach (IFeature feature in _features)
                {
                    try
                    {
                        bool wanted = feature.IsEnabled();
                        if (wanted == _running.Contains(feature.Id)) continue;
                        if (!(wanted ? feature.Start() : feature.Stop()))
                        {
                            RelayDiagnostics.Warning("Feature '" + feature.Id + "' did not " + (wanted ? "start." : "stop."));
                            ok = false;
                            continue;
                        }
                        if (wanted) _running.Add(feature.Id);
                        else _running.Remove(feature.Id);
                    }
                    catch (Exception ex)
                    {
                        RelayDiagnostics.Error("Feature '" + feature.Id + "' could not be switched.", ex);
                        ok = false;
                    }
                }
                return ok;
            }

            internal void StopAll()
            {
                foreach (IFeature feature in _features)
                {
                    if (!_running.Remove(feature.Id)) continue;
                    try { feature.Stop(); }
                    catch (Exception ex) { RelayDiagnostics.Error("Feature '" + feature.Id + "' could not be stopped.", ex); }
                }
            }
        }
    }
}
