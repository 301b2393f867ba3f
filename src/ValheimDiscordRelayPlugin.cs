/*
 * Runs the BepInEx plugin that starts, ticks and stops the relay's modules from Unity callbacks.
 * Awake binds settings, initializes the report, server relay, boss and capture modules, runs the
 * installer, applies Harmony patches and logs which synced webhooks are set. Update re-runs the
 * installer once after setting changes, then ticks the notification, report and boss modules.
 * Except on a dedicated server, it also ticks the capture and tracking modules, each in its own
 * try block so one failure does not stop the rest. SendDeathShout posts to game chat while
 * SuppressChatRelay is raised. OnDestroy detaches the quit handler, uninstalls, shuts modules down
 * and unpatches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ValheimDiscordRelay.Bootstrap;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Server;
using BepInEx;
using HarmonyLib;
using ValheimDiscordRelay.Core;
using KydlCore.Common;
using UnityEngine;
using ValheimDiscordRelay.Report;
namespace ValheimDiscordRelay
{
	[BepInPlugin(ModGuid, ModName, ModVersion)]
	[BepInDependency("com.velvemex.KydlCore", "1.2.0")]
	// Entry point for ValheimDiscordRelay; it only wires modules together.
	public sealed class ValheimDiscordRelayPlugin : BaseUnityPlugin
	{
		public const string ModGuid = "com.velvemex.ValheimDiscordRelay";
		public const string ModName = "ValheimDiscordRelay";
		public const string ModVersion = "2.1.2";
		public const string BuildTag = "kydlcore-1";

		/// <summary>
		/// Static so the static quit handler can reach it; it stays null until Awake creates it.
		/// </summary>
		internal static ClientCaptureService CaptureService;
		/// <summary>
		/// True only while SendDeathShout is inside Chat.SendText; the finally block there resets
		/// it on every exit path.
		/// </summary>
		internal static bool SuppressChatRelay;

		private Harmony _harmony;
		private ModInstaller _installer;
		/// <summary>
		/// Raised by the SettingChanged handler and consumed in Update, so several changes within
		/// one frame lead to a single Refresh.
		/// </summary>
		private bool _refreshQueued;

		internal static string DescribeBuild()
		{
			try
			{
				// Assembly.Location can be an empty string, for example when the assembly was
				// loaded from bytes; that case and a missing file both produce "unknown".
				string dllPath = typeof(ValheimDiscordRelayPlugin).Assembly.Location;
				string modified = string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath)
					? "unknown"
					: File.GetLastWriteTimeUtc(dllPath).ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);

				string result0 = "build " + BuildTag + ", dll written " + modified;
				if (RuleLog.IsOn())
				{
					KydlCore.Common.ModLog.Verbose($"ValheimDiscordRelayPlugin.DescribeBuild: returns {result0} (line 61)");
				}

				return result0;
			}
			catch (Exception ex)
			{
				if (RuleLog.IsOn())
				{
					RuleLog.Verbose("Plugin.56: caught " + ex.GetType().FullName + ": " + ex.Message);
				}
				// Any failure while reading the file yields the same text as an unknown write
				// time.
				string result1 = "build " + BuildTag + ", dll written unknown";
				if (RuleLog.IsOn())
				{
					KydlCore.Common.ModLog.Verbose($"ValheimDiscordRelayPlugin.DescribeBuild: returns {result1} (line 61)");
				}

				return result1;
			}
		}

		private void Awake()
		{
			// The verbose flag is passed as a delegate because ModSettings is bound on the next
			// line, after the log already exists.
			ModLog.Init(Logger, ModName, () => ModSettings.Verbose);
			ModSettings.Bind(Config);
			ReportScheduler.Initialize();
			ServerRelay.Initialize();
			BossAnnouncer.Initialize();
			CaptureService = new ClientCaptureService(this);
			CaptureService.Initialize();
			_installer = new ModInstaller(Config, CaptureService, !Application.isBatchMode);
			// On a dedicated/batch server there is no game window, so the game GUI installers are skipped.
			if (!_installer.Install())
			{
				ModLog.Warn("ModInstaller did not finish; see the lines above (batch mode " + Application.isBatchMode + ").");
			}
			// Any setting change re-runs the installer on the next frame.
			Config.SettingChanged += (s, e) => { _refreshQueued = true; };
			// The Harmony ID is the plugin GUID, so UnpatchSelf in OnDestroy removes only patches
			// made under this ID.
			_harmony = new Harmony(ModGuid);
			VersionEnforcement.Initialize();
			PatchInstaller.ApplyRequired(_harmony);
			ReportWindow.Create(gameObject);
			PatchInstaller.ApplyOptional(_harmony);
			// HandleApplicationQuit is also reached through OnApplicationQuit.
			Application.quitting += HandleApplicationQuit;
			ModLog.Info($"ValheimDiscordRelay {ModVersion} loaded ({DescribeBuild()}). EnableMod=" + ModSettings.EnableMod.Value.ToString());
			// Route the shared diagnostics to the mod log, gated by the debug-log setting.
			RuleLog.Sink = ModLog.Verbose;
			// Checks for a null entry before reading Value.
			RuleLog.DebugOn = () => ModSettings.DebugLog != null && ModSettings.DebugLog.Value;
			WarnAboutSharedWebhooks();
			ModLog.Info("ServerSync active (webhook URLs only the server uses are never synced to players). Config lock: " + (AdminConfig.LockConfiguration.Value ? "ON - admins only." : "OFF - any player can change synced settings."));
		}

		// Logs which webhook URLs are synced to every player's game.
		private static void WarnAboutSharedWebhooks()
		{
			try
			{
				// Collects bracketed labels. With only the screenshot and clip URLs set, the log
				// lists "[Screenshots], [Clips]".
				List<string> shared = new List<string>();
				AddIfSet(shared, ClientConfig.ScreenshotWebhookUrl, "Screenshots");
				AddIfSet(shared, ClientConfig.DeathVideoWebhookUrl, "Player Deaths");
				AddIfSet(shared, BossConfig.WebhookUrl, "Boss Death");
				AddIfSet(shared, ClipConfig.WebhookUrl, "Clips");
				if (shared.Count > 0)
				{
					ModLog.Info("Webhook URL(s) sent to every player's game (not secret, use dedicated channels): " + String.Join(", ", shared.ToArray()) + ".");
				}
			}
			catch (Exception ex)
			{
				ModLog.Warn("Could not check the shared webhooks: " + ex.Message);
			}
		}

		private static void AddIfSet(List<String> names, BepInEx.Configuration.ConfigEntry<String> entry, String section)
		{
			if (RuleLog.IsOn())
			{
				KydlCore.Common.ModLog.Verbose($"ValheimDiscordRelayPlugin.AddIfSet(names={names}, entry={entry}, section={section})");
			}

			// A null entry or a value of only whitespace counts as unset.
			if (entry != null && !String.IsNullOrWhiteSpace(entry.Value)) { names.Add("[" + section + "]"); }
		}

		private void Update()
		{
			if (_refreshQueued)
			{
				// Cleared before Refresh, so a setting changed during Refresh queues another run
				// on the following frame.
				_refreshQueued = false;
				if (_installer != null)
				{
					_installer.Refresh();
				}
			}
			// Runs even when the mod is switched off, before the ModSettings.On check.
			AdminSettingsChannel.Tick();
			if (!ModSettings.On)
			{
				if (RuleLog.IsOn())
				{
					KydlCore.Common.ModLog.Every("ValheimDiscordRelayPlugin.Update:146", 2.0, $"ValheimDiscordRelayPlugin.Update: returns (line 146) - when !ModSettings.On: ModSettings.On={ModSettings.On}");
				}

				return;
			}
			// These still run on a dedicated server; only the capture, boss and report ticks
			// below are skipped there.
			PlayerNotifications.Tick();
			ReportScheduler.Tick();
			BossAnnouncer.Tick();
			try
			{
				// A null ZNet.instance is treated as not dedicated, so capture still ticks in that
				// case.
				if (ZNet.instance != null && ZNet.instance.IsDedicated())
				{
					if (RuleLog.IsOn())
					{
						KydlCore.Common.ModLog.Every("ValheimDiscordRelayPlugin.Update:156", 2.0, $"ValheimDiscordRelayPlugin.Update: returns (line 156) - when ZNet.instance != null && ZNet.instance.IsDedicated(): ZNet.instance={ZNet.instance}");
					}

					// Dedicated server: no per-frame capture or boss and report tracking.
					return;
				}
				// An exception here or in the dedicated check is logged, and the boss and report
				// ticks below still run.
				CaptureService.Tick();
			}
			catch (Exception ex)
			{
				ModLog.Error("Capture update failed. " + ex);
			}
			try
			{
				BossKillTracker.Tick();
			}
			catch (Exception ex)
			{
				ModLog.Error("Boss damage report update failed. " + ex);
			}
			try
			{
				ReportTracker.Tick();
			}
			catch (Exception ex)
			{
				ModLog.Error("[Report] Weekly report update failed. " + ex);
			}
		}

		internal static void SendDeathShout(string message)
		{
			// A null, empty or whitespace-only message sends nothing and leaves the flag
			// untouched.
			if (String.IsNullOrWhiteSpace(message))
			{
				if (RuleLog.IsOn())
				{
					KydlCore.Common.ModLog.Every("ValheimDiscordRelayPlugin.SendDeathShout:189", 2.0, "ValheimDiscordRelayPlugin.SendDeathShout: returns (line 189) - inputs (message=" + message + ")");
				}

				return;
			}
			try
			{
				if (Chat.instance == null)
				{
					if (RuleLog.IsOn())
					{
						KydlCore.Common.ModLog.Every("ValheimDiscordRelayPlugin.SendDeathShout:194", 2.0, "ValheimDiscordRelayPlugin.SendDeathShout: returns (line 194) - inputs (message=" + message + ")");
					}

					return;
				}
				// Raised just before SendText and cleared in finally, whether the send returns or
				// throws.
				SuppressChatRelay = true;
				Chat.instance.SendText(Talker.Type.Shout, message);
				return;
			}
			catch (Exception ex)
			{
				ModLog.Error("Could not send death message to game chat. " + ex);
				return;
			}
			finally
			{
				SuppressChatRelay = false;
			}
		}

		private void OnApplicationQuit()
		{
			if (RuleLog.IsOn())
			{
				KydlCore.Common.ModLog.Verbose($"ValheimDiscordRelayPlugin.OnApplicationQuit: capture service present={CaptureService != null}");
			}

			HandleApplicationQuit();
		}

		private static void HandleApplicationQuit()
		{
			try
			{
				if (CaptureService != null)
				{
					CaptureService.OnApplicationQuitting();
				}
			}
			catch (Exception ex)
			{
				ModLog.Error("Could not process the game quit. " + ex);
			}
		}

		private void OnDestroy()
		{
			if (RuleLog.IsOn())
			{
				KydlCore.Common.ModLog.Verbose($"ValheimDiscordRelayPlugin.OnDestroy: _installer={_installer}, _harmony={_harmony}");
			}

			// Detaches the static handler so it does not stay subscribed after this plugin object
			// is destroyed.
			Application.quitting -= HandleApplicationQuit;
			if (_installer != null)
			{
				// The installer is uninstalled first, before the module shutdowns and the Harmony
				// unpatch.
				_installer.Uninstall();
			}
			ReportScheduler.Shutdown();
			ServerRelay.Shutdown();
			if (CaptureService != null)
			{
				CaptureService.Dispose();
			}
			if (_harmony != null)
			{
				_harmony.UnpatchSelf();
			}
		}
	}
}
