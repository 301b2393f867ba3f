/*
 * Declares every setting of the chat, screenshot, clip, death, boss, notification and
 * weekly-report features against one BepInEx ConfigFile, and stores each returned ConfigEntry in a
 * static field of a feature class (ServerConfig, ClientConfig, ClipConfig, BossConfig,
 * PlayerNotificationConfig, ReportConfig, AdminConfig). Bind is the single entry point. It records
 * the file, binds the general entries, calls one helper per feature in a fixed order, and finally
 * hooks a log line to the master switch. Most entries go through c.Bind for this game's own file,
 * SyncedConfig.Bind, or ValheimDiscordRelay.Server.AdminOnly.Bind. Gamepad combos use
 * KyPadCombo.Bind and the lock uses SyncedConfig.BindLock. Until Bind has run every field here is
 * null, which the On and Verbose getters allow for.
 */
using System;
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;
using ValheimDiscordRelay.Client;
using ValheimDiscordRelay.Core;
using ValheimDiscordRelay.Report;
using ValheimDiscordRelay.Server;

namespace ValheimDiscordRelay
{
    /// <summary>
    /// The config file. Three scopes:
    ///   - Server (synced from the server or server-only): webhooks, text format, limits,
    ///     death/boss/notification settings.
    ///   - Everyone (synced): feature on/off switches + avatars.
    ///   - This game (client-only): this player's own keys, timings, quality and options.
    ///
    /// Renamed entries get the old value via ConfigMigration.Old.
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>
        /// The ConfigFile handed to the first Bind call. It is null before that call and is never
        /// replaced afterwards, because every later Bind call returns before reaching the
        /// assignment.
        /// </summary>
        internal static ConfigFile File;

        /// <summary>Master switch, first in the Config Manager. Off = the mod is fully inert: no chat relay, no
        /// screenshots/clips/death/boss videos, no notifications or weekly report, and no version check.</summary>
        internal static ConfigEntry<bool> EnableMod;

        /// <summary>
        /// Local entry in its own [DebugLog] section, bound with c.Bind, so each game decides for
        /// itself whether debug lines are written. Other code reads it through Verbose rather than
        /// directly.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;

        // True once the entries have been bound; later calls do nothing.
        static bool _bound;

        /// <summary>The mod is on in this game.</summary>
        internal static bool On { get => EnableMod == null || EnableMod.Value; }

        /// <summary>
        /// False both before Bind has run, while DebugLog is still null, and when the entry is off,
        /// so debug output defaults to off. On does the opposite and treats an unbound master
        /// switch as on.
        /// </summary>
        internal static bool Verbose { get => DebugLog != null && DebugLog.Value; }

        /// <summary>
        /// The first call wins: it stores c in File and binds everything into that file. Any later
        /// call, even with a different ConfigFile, is ignored, so every entry always lives in the
        /// first file. It must run before other code reads the static entries in the feature
        /// classes, which hold null until then.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Besides preventing duplicate bindings, this guard keeps the SettingChanged handler
            // at the end from being subscribed twice. A second subscription would log every
            // EnableMod change twice.
            if (_bound)
            {
                // The RuleLog.IsOn check comes first so that string.Format, which formats c
                // through its ToString, runs only while rule logging is on. Every Bind helper
                // below opens with the same guarded trace.
                if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.Bind: returns (line 40) - inputs (c={0})", c)); }
                return ;
            }
            // Set before any binding is done. If one of the bind calls below throws, any later
            // Bind call still returns early instead of starting over.
            _bound = true;
            File = c;

            // The default comes from ConfigMigration.Old, given the file and a list of section and
            // key names. BepInEx uses a default only when the key is not yet in the file, so once
            // "Enable Mod" has been written the migrated value no longer matters. Each feature's
            // "Enable ..." switch below is bound the same way.
            EnableMod = c.Bind("General", "Enable Mod", ConfigMigration.Old(c, new[] { "General", "Enable mod", "General", "EnableAll" }),
                ConfigOrder.First("Master switch. Off = the mod does nothing in this game: no chat relay, screenshots, clips, death or boss videos, notifications or weekly report, and no version check."));

            // The only entry bound through SyncedConfig.BindLock. It is bound ahead of every
            // SyncedConfig.Bind call in this class and is stored in AdminConfig next to
            // RequireSameVersion and LogSuccessfulSends.
            AdminConfig.LockConfiguration = SyncedConfig.BindLock("General", "Server - Lock Configuration", true,
                "When true, only players listed in the server's adminlist.txt can change the synced settings from their game; everyone else's edits are ignored. " +
                "Set to false to let ANY connected player change them (and have the server save it).");

            // General scope, clients don't need it.
            AdminConfig.RequireSameVersion = ValheimDiscordRelay.Server.AdminOnly.Bind("General", "Server - Require Same Version", true,
                new ConfigDescription("When true, the server refuses every player who does not run exactly the same version of this mod as the server: players without the mod, with an older version and with a newer version. They see Valheim's \"Incompatible version\" message; the server log says who was refused and why. Applies to a dedicated server and to a world hosted from the game's menu. Players who have the mod can still join other servers that do not have it. Set to false to let everybody in (only players with a matching version then relay chat, deaths, kills and so on)."));

            // Off by default. Although it sits in AdminConfig beside RequireSameVersion, it goes
            // through SyncedConfig.Bind rather than AdminOnly.Bind, matching its description,
            // under which uploads are logged in the uploading game as well as on the server.
            AdminConfig.LogSuccessfulSends = SyncedConfig.Bind("General", "Server - Log Successful Sends", false,
                "Log every successful Discord webhook delivery, from every category: chat, server notifications, player notifications, boss deaths and the weekly " +
                "report (logged by the server), and screenshot / death video / boss video uploads (logged in the log of the game that uploaded them).");

            // Plain c.Bind with no migration default, so the value is false unless the file
            // already holds one.
            DebugLog = c.Bind("DebugLog", "Enable", false,
                "Also write DEBUG lines (what was captured, queued, sent or skipped, and why) to the BepInEx log.");

            // The feature helpers run in this fixed order. Each one first binds its own "Enable
            // ..." switch in the [General] section, which puts all feature switches beside the
            // master switch and the lock. It then binds the entries of the feature's own section.
            BindChat(c);
            BindScreenshots(c);
            BindClips(c);
            BindPlayerDeaths(c);
            BindBossDeath(c);
            BindServerNotifications(c);
            BindPlayerNotifications(c);
            BindWeeklyReport(c);

            // Subscribed last, once every entry exists, and only on the first Bind because of the
            // _bound guard. The handler only logs. On reads EnableMod.Value on every access, so
            // callers see a run-time change on their next read without anything else being done
            // here.
            EnableMod.SettingChanged += (s, e) => ModLog.Info("Config: EnableMod = " + EnableMod.Value
                + (EnableMod.Value ? ", the mod is on" : ", the mod is inert"));
        }

        /// <summary>
        /// Chat is split across the three scopes. The switch, length limit, name format, prefixes,
        /// queue size and pacing are synced. The three webhook URLs go through AdminOnly.Bind. The
        /// player's own on/off switch and length limit are local c.Bind entries.
        /// </summary>
        static void BindChat(ConfigFile c)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.BindChat(c={0})", c)); }
            ServerConfig.Enabled = SyncedConfig.Bind("General", "Enable Chat",
                ConfigMigration.Old(c, new[] { "General", "Enable Chat", "Chat", "Enable" }),
                "Enable the Valheim chat -> Discord relay. Synced from the server. When off, nothing is posted to the chat webhooks.");
            // Of the three chat webhooks, each message kind uses its own URL (normal or shout),
            // and this fallback is used only when that one is empty. For example, with only this
            // URL set, both normal chat and shouts are posted here.
            ServerConfig.WebhookUrl = ValheimDiscordRelay.Server.AdminOnly.Bind("Chat", "Server - Webhook URL", "",
                "Fallback Discord webhook URL. Used only when the specific Normal/Shout webhook is empty. Server-side only: players never receive it.");
            ServerConfig.NormalWebhookUrl = ValheimDiscordRelay.Server.AdminOnly.Bind("Chat", "Server - Normal Webhook URL", "",
                "Discord webhook URL for normal chat. Server-side only: players never receive it.");
            ServerConfig.ShoutWebhookUrl = ValheimDiscordRelay.Server.AdminOnly.Bind("Chat", "Server - Shout Webhook URL", "",
                "Discord webhook URL for shouts. Server-side only: players never receive it.");
            // The 1800 default leaves 200 characters under Discord's 2000-character content limit
            // for the code-block wrapping and the prefix. Even the 1900 maximum leaves 100.
            ServerConfig.MaxMessageLength = SyncedConfig.Bind("Chat", "Server - Max Message Length", 1800,
                new ConfigDescription("Maximum message text sent to Discord. Discord content is additionally wrapped in an ANSI code block.", new AcceptableValueRange<int>(100, 1900)));
            // An enum setting, so the file holds the member name: NameOnly, NameWithNumber or
            // NameWithIdSuffix.
            ServerConfig.NameDisplay = SyncedConfig.Bind("Chat", "Server - Name Display", NameDisplayMode.NameOnly,
                "Discord webhook username format. NameOnly = Bjorn. NameWithNumber = Bjorn [1], Bjorn [2] for duplicate character names. NameWithIdSuffix = Bjorn [5678], using only the last 4 digits of the platform ID.");
            // Both prefixes are free text with no acceptable-value list, so this binding accepts
            // any string, including an empty one.
            ServerConfig.ShoutAnsi = SyncedConfig.Bind("Chat", "Server - Shout Prefix", "\u001b[2;31m",
                "ANSI escape sequence placed before a shout.");
            ServerConfig.NormalAnsi = SyncedConfig.Bind("Chat", "Server - Normal Prefix", "\u001b[2;36m",
                "ANSI escape sequence placed before normal chat.");
            // The range 10–1000 bounds how many chat messages can wait for delivery. The weekly
            // report's messages sit outside this count, as the description states.
            ServerConfig.QueueLimit = SyncedConfig.Bind("Chat", "Server - Queue Limit", 100,
                new ConfigDescription("Maximum queued Discord messages. Oldest messages are discarded if the queue is full. The weekly report's messages are not counted and never discarded.", new AcceptableValueRange<int>(10, 1000)));
            // The interval caps the request rate. The 250 ms default allows at most four webhook
            // requests per second, the 50 ms floor twenty, and the 5000 ms ceiling one every five
            // seconds.
            ServerConfig.SendIntervalMs = SyncedConfig.Bind("Chat", "Server - Minimum Send Interval Ms", 250,
                new ConfigDescription("Minimum delay between webhook requests. This is intentionally paced to avoid webhook rate-limit bursts.", new AcceptableValueRange<int>(50, 5000)));

            // Client
            ClientConfig.ChatEnabled = c.Bind("Chat", "Client - Enabled", true,
                "Send the chat you type in this game to the server so it can be relayed to Discord. Turn off to keep your own chat out of Discord. (The server must also have [Chat] Enable on.)");
            // Bound with c.Bind and an AcceptableValueRange, so BepInEx clamps whatever the file
            // holds. A value of 5000 reads back as 1000 and 0 reads back as 1. The server still
            // applies MaxMessageLength on its side.
            ClientConfig.ChatMaxMessageLength = c.Bind("Chat", "Client - Max Message Length", 1000,
                new ConfigDescription("Maximum characters sent by the client. The server applies its own limit too.", new AcceptableValueRange<int>(1, 1000)));
        }

        /// <summary>
        /// Screenshots come in three kinds: normal, without HUD, and without HUD and player. Each
        /// kind has a synced webhook, a local on/off switch, a key and a gamepad combo.
        /// ScreenshotEnabled switches all three kinds locally, and ScreenshotServerEnabled switches
        /// the feature for everyone.
        /// </summary>
        static void BindScreenshots(ConfigFile c)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.BindScreenshots(c={0})", c)); }
            // Synced: the whole feature. Client: what this player's game offers. Synced: the admin webhooks.
            // Client: per-player keys + screenshot options.
            ClientConfig.ScreenshotServerEnabled = SyncedConfig.Bind("General", "Enable Screenshots",
                ConfigMigration.Old(c, new[] { "General", "Enable Screenshots", "Screenshots", "Enable" }),
                "Allow manual screenshots to be sent to Discord. Synced from the server: turn off to disable the feature for every player. Only admins can change it while [General] Server - Lock Configuration is on.");

            // The global URL is the fallback for the two hidden-HUD kinds. For example, with only
            // this URL set, all three kinds post here. With the HUD Hidden URL also set, only the
            // screenshots without HUD move to that one.
            ClientConfig.ScreenshotWebhookUrl = SyncedConfig.Bind("Screenshots", "Server - Webhook URL", "",
                "GLOBAL screenshot webhook: the normal screenshots go here, and so do the screenshots without HUD (and without HUD and player) whose own webhook below is empty. Discord webhook URL used by clients for manual screenshots. Set by the server admin: the server's value is sent to every player, and only admins can change it while [General] Server - Lock Configuration is on. " +
                "Players' games receive this URL, so anyone who joins can read it: use a dedicated webhook/channel and delete the webhook in Discord if it leaks.");
            ClientConfig.ScreenshotHudHiddenWebhookUrl = SyncedConfig.Bind("Screenshots", "Server - HUD Hidden Webhook URL", "",
                "Discord webhook URL for the screenshots WITHOUT HUD. Empty = they go to [Screenshots] Server - Webhook URL. Synced like the global one: players' games receive it, so anyone who joins can read it. Only admins can change it while [General] Server - Lock Configuration is on.");
            ClientConfig.ScreenshotHudPlayerHiddenWebhookUrl = SyncedConfig.Bind("Screenshots", "Server - HUD And Player Hidden Webhook URL", "",
                "Discord webhook URL for the screenshots WITHOUT HUD and WITHOUT the player's character. Empty = they go to [Screenshots] Server - Webhook URL. Synced like the global one: players' games receive it, so anyone who joins can read it. Only admins can change it while [General] Server - Lock Configuration is on.");

            // Per-kind local switches. As the entry texts describe, a kind works only when its own
            // switch, Client - Enabled and the synced Enable Screenshots are all on.
            ClientConfig.ScreenshotNormalEnabled = c.Bind("Screenshots", "Client - Normal Enabled", true,
                "Allow the normal screenshot (HUD on) in this game. Off = its key does nothing and its button in the F6 hub is hidden. [Screenshots] Client - Enabled switches all three kinds.");
            ClientConfig.ScreenshotHudHiddenEnabled = c.Bind("Screenshots", "Client - HUD Hidden Enabled", true,
                "Allow the screenshot without HUD in this game. Off = its key does nothing and its button in the F6 hub is hidden.");
            ClientConfig.ScreenshotHudPlayerHiddenEnabled = c.Bind("Screenshots", "Client - HUD And Player Hidden Enabled", true,
                "Allow the screenshot without HUD and without your character in this game. Off = its key does nothing and its button in the F6 hub is hidden.");

            ClientConfig.ScreenshotEnabled = c.Bind("Screenshots", "Client - Enabled", true,
                "Allow screenshots in this game: off = none of the three kinds works. Turn off if you never want to send screenshots. (The server must also have [Screenshots] Enable on.)");
            // A KeyboardShortcut with a main key and no modifiers. Setting it to None in the file
            // turns the hotkey off, as its description says.
            ClientConfig.ScreenshotKey = c.Bind("Screenshots", "Client - Key", new KeyboardShortcut(KeyCode.PageUp),
                "Key that captures the current rendered Valheim screen and sends it to Discord. Set to None to disable the hotkey.");
            // The HUD Hidden key uses P alone. The HUD And Player Hidden key below uses the same P
            // with LeftAlt as a modifier, so the two defaults differ only by Alt.
            ClientConfig.ScreenshotHudHiddenKey = c.Bind("Screenshots", "Client - HUD Hidden Key", new KeyboardShortcut(KeyCode.P),
                "Key that hides the whole HUD (like Ctrl+F3), takes a screenshot and shows the HUD again. Does nothing while you type in the chat, the console or a text box. Set to None to disable.");
            ClientConfig.ScreenshotHudPlayerHiddenKey = c.Bind("Screenshots", "Client - HUD And Player Hidden Key", new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt),
                "Key that hides the HUD and your own character, takes a screenshot and brings both back. Does nothing while you type in the chat, the console or a text box. Set to None to disable.");
            // Gamepad combos are stored as "+"-joined button names and are bound through
            // KyPadCombo.Bind with the file. Every default holds LT and LB and differs in the last
            // button: D-pad up, right and left for the three screenshot kinds. Clips use D-pad
            // down and the report window uses Back, so no two defaults are the same.
            ClientConfig.ScreenshotPad = KyPadCombo.Bind(c, "Screenshots", "Client - Pad", "JoyLTrigger+JoyLBumper+JoyDPadUp",
                "Gamepad combo (hold LT + LB, press D-pad up): takes a screenshot and sends it to Discord (same as Client - Key). None = off.");
            ClientConfig.ScreenshotHudPad = KyPadCombo.Bind(c, "Screenshots", "Client - HUD Hidden Pad", "JoyLTrigger+JoyLBumper+JoyDPadRight",
                "Gamepad combo (hold LT + LB, press D-pad right): screenshot with the HUD hidden (same as Client - HUD Hidden Key). None = off.");
            ClientConfig.ScreenshotBarePad = KyPadCombo.Bind(c, "Screenshots", "Client - HUD And Player Hidden Pad", "JoyLTrigger+JoyLBumper+JoyDPadLeft",
                "Gamepad combo (hold LT + LB, press D-pad left): screenshot with the HUD and your character hidden (same as the matching key). None = off.");
            // Local only, so each player chooses whether their own screenshots carry their
            // character name.
            ClientConfig.IncludeScreenshotPlayerName = c.Bind("Screenshots", "Client - Include Player Name", true,
                "Use the local Valheim character name as the Discord webhook username for manual screenshots.");
        }

        /// <summary>
        /// The clip switch and webhook are synced. The player's switch, key, pad combo, name line
        /// and both durations are local c.Bind entries.
        /// </summary>
        static void BindClips(ConfigFile c)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.BindClips(c={0})", c)); }
            // Synced: clips on/off + the webhook, server-lockable. Client: this player's own keys + timing.
            ClipConfig.ServerEnabled = SyncedConfig.Bind("General", "Enable Clips",
                ConfigMigration.Old(c, new[] { "General", "Enable Clips", "Clips", "Enable" }),
                "Allow clips to be sent to Discord. Synced from the server: turn off to disable the feature for every player. Only admins can change it while [General] Server - Lock Configuration is on.");
            ClipConfig.WebhookUrl = SyncedConfig.Bind("Clips", "Server - Webhook URL", "",
                "Discord webhook URL used by clients for clips. Set by the server admin: the server's value is sent to every player, and only admins can change it while [General] Server - Lock Configuration is on. " +
                "Players' games receive this URL, so anyone who joins can read it: use a dedicated webhook/channel and delete the webhook in Discord if it leaks.");

            ClipConfig.ClientEnabled = c.Bind("Clips", "Client - Enabled", true,
                "Allow the clip hotkey in this game. Turn off if you never want to send clips. (The server must also have [Clips] Enable on.)");
            ClipConfig.Pad = KyPadCombo.Bind(c, "Clips", "Client - Pad", "JoyLTrigger+JoyLBumper+JoyDPadDown",
                "Gamepad combo (hold LT + LB, press D-pad down): saves a clip and sends it to Discord (same as Client - Key). None = off.");
            ClipConfig.Key = c.Bind("Clips", "Client - Key", new KeyboardShortcut(KeyCode.PageDown),
                "Key, or two keys pressed together, that save a clip and send it to Discord. Examples: PageDown, or F9 + LeftControl (hold both; the order you press them in does not matter). Other keys held at the same time are ignored. Set to None to disable the hotkey.");
            ClipConfig.IncludePlayerName = c.Bind("Clips", "Client - Include Player Name", true,
                "Add a line with your character name to the message that carries the clip, so the others can see who saved it. Discord always shows \"ValheimRelay Clips\" as the sender.");
            // Both durations are clamped by BepInEx into 2–4, so a clip spans between 4 s (2 + 2)
            // and 8 s (4 + 4). A file value of 6 reads back as 4.
            ClipConfig.PreDuration = c.Bind("Clips", "Client - Pre Duration", 4,
                new ConfigDescription("Seconds of footage before the key press that go into the clip. Allowed range is 2 to 4 (the frame buffer keeps about 4 seconds).", new AcceptableValueRange<int>(2, 4)));
            ClipConfig.PostDuration = c.Bind("Clips", "Client - Post Duration", 4,
                new ConfigDescription("Seconds of footage after the key press that go into the clip. Allowed range is 2 to 4. The clip is sent once this time has passed.", new AcceptableValueRange<int>(2, 4)));
        }

        /// <summary>
        /// The death switch and webhook are synced. Everything else is local: the announcement
        /// switch, the video switch and its FPS, resolution and durations, and the death camera
        /// settings.
        /// </summary>
        static void BindPlayerDeaths(ConfigFile c)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.BindPlayerDeaths(c={0})", c)); }
            ClientConfig.DeathServerEnabled = SyncedConfig.Bind("General", "Enable Player Deaths",
                ConfigMigration.Old(c, new[] { "General", "Enable Player Deaths", "Player Deaths", "Enable" }),
                "Enable player death messages (in-game shout and Discord message, with a video when videos are on). Synced from the server: turn off to disable the feature for every player. Only admins can change it while [General] Server - Lock Configuration is on.");
            ClientConfig.DeathVideoWebhookUrl = SyncedConfig.Bind("Player Deaths", "Server - Webhook URL", "",
                "Discord webhook URL used by clients for death videos and death messages. Set by the server admin: the server's value is sent to every player, and only admins can change it while [General] Server - Lock Configuration is on. " +
                "Players' games receive this URL, so anyone who joins can read it: use a dedicated webhook/channel and delete the webhook in Discord if it leaks.");

            ClientConfig.DeathEnabled = c.Bind("Player Deaths", "Client - Enabled", true,
                "Announce this player's deaths: the in-game death shout and the Discord death message. Turn off to keep your deaths out of chat and Discord. (The server must also have [Player Deaths] Enable on.)");
            ClientConfig.DeathVideoEnabled = c.Bind("Player Deaths", "Client - Video Enabled", true,
                "Create a short WebP video around the local player's death. Turn off to send only the death message, with no video. This also keeps the rolling frame buffer that boss death videos can reuse (see [Boss Death]).");
            // AcceptableValueList admits only 20 or 30. BepInEx replaces any other value with the
            // list's first entry, so 60 in the file reads back as 20. With the defaults of 30 fps
            // and 4 s before and after, one death video covers 8 s, or 240 frames.
            ClientConfig.DeathVideoFps = c.Bind("Player Deaths", "Client - Video FPS", 30,
                new ConfigDescription("Frames per second for death videos.", new AcceptableValueList<int>(20, 30)));
            // Also list-checked: an unlisted string such as "1920x1080" reads back as "480x270",
            // the first entry.
            ClientConfig.DeathVideoResolution = c.Bind("Player Deaths", "Client - Video Resolution", "960x540",
                new ConfigDescription("Death video resolution.", new AcceptableValueList<string>("480x270", "640x360", "960x540")));
            // Pre and post durations are each clamped into 2–4 s, the same range the clip
            // durations use.
            ClientConfig.DeathVideoPreDuration = c.Bind("Player Deaths", "Client - Video Pre Duration", 4,
                new ConfigDescription("Seconds captured before death. Allowed range is 2 to 4.", new AcceptableValueRange<int>(2, 4)));
            ClientConfig.DeathVideoPostDuration = c.Bind("Player Deaths", "Client - Video Post Duration", 4,
                new ConfigDescription("Seconds captured after death. Allowed range is 2 to 4.", new AcceptableValueRange<int>(2, 4)));
            // The camera move applies only while a death video is being recorded, per the
            // description, so it depends on Client - Video Enabled as well.
            ClientConfig.DeathCameraEnabled = c.Bind("Player Deaths", "Client - Death Camera", true,
                "After you die, smoothly lift the camera up and look down at your body, so the death video ends on a cinematic shot. It also moves your own view for those few seconds. Only used while a death video is being recorded.");
            // Clamped into 1–15 m. A file value of 20 reads back as 15, and 0.5 reads back as 1.
            ClientConfig.DeathCameraHeight = c.Bind("Player Deaths", "Client - Death Camera Height", 6f,
                new ConfigDescription("How many metres the death camera rises above where it was when you died. It stops short of ceilings and other obstacles.", new AcceptableValueRange<float>(1f, 15f)));
            ClientConfig.DeathCameraLookAtKiller = c.Bind("Player Deaths", "Client - Death Camera Look At Killer", true,
                "While rising, turn the camera from your body towards whatever killed you, as far as it can without losing your body from view. Has no effect for deaths without a killer (falling, drowning, ...).");
        }

        /// <summary>
        /// The boss switch, webhook, sender name and video source are synced. Taking part, the
        /// game-chat shout, the video switch and the video FPS, resolution and durations are local.
        /// </summary>
        static void BindBossDeath(ConfigFile c)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.BindBossDeath(c={0})", c)); }
            BossConfig.Enabled = SyncedConfig.Bind("General", "Enable Boss Death",
                ConfigMigration.Old(c, new[] { "General", "Enable Boss Death", "Boss Death", "Enable" }),
                "Announce boss deaths in Discord (embed) and, optionally, with a short video. Synced from the server: turn off to disable the feature for every player.");
            BossConfig.WebhookUrl = SyncedConfig.Bind("Boss Death", "Server - Webhook URL", "",
                "Discord webhook URL for boss death announcements. The server posts the embed to it; the player whose game owns the boss when it dies uploads the video to it. Set by the server admin: the server's value is sent to every player, and only admins can change it while [General] Server - Lock Configuration is on. " +
                "Players' games receive this URL, so anyone who joins can read it: use a dedicated webhook/channel and delete the webhook in Discord if it leaks.");
            BossConfig.WebhookUsername = SyncedConfig.Bind("Boss Death", "Server - Webhook Username", "Boss Death Announcement!",
                "Name shown as the sender of the embed and of the video. Synced from the server; only admins can change it while [General] Server - Lock Configuration is on.");
            // A synced string limited by its list to "Boss Owner" or "Last Attacker". The
            // description explains that with "Last Attacker" the recording player's own client
            // entries from this helper and from BindPlayerDeaths apply.
            BossConfig.VideoSource = SyncedConfig.Bind("Boss Death", "Server - Video Source", "Boss Owner",
                new ConfigDescription("Whose game records the boss death video. \"Boss Owner\" (default): the player whose game owns the boss when it dies. \"Last Attacker\": the player who landed the last hit, who is almost certainly facing the boss. " +
                    "NOTE for admins: with \"Last Attacker\" the video is recorded by that player's own game, so THEIR client settings apply: [Player Deaths] Client - Video FPS and Client - Video Resolution (and [Player Deaths] Client - Video Enabled must be on), " +
                    "plus their own [Boss Death] Client - Enabled, Client - Video Enabled and Client - Video Pre/Post Duration. Your settings and the boss owner's settings are not used. If the last attacker cannot record (mod missing, video off, busy, no reply), the boss owner's video is used instead. " +
                    "Synced from the server; only admins can change it while [General] Server - Lock Configuration is on.",
                    new AcceptableValueList<string>("Boss Owner", "Last Attacker")));

            BossConfig.ClientEnabled = c.Bind("Boss Death", "Client - Enabled", true,
                "Take part in boss death announcements from this game: measure the damage you deal to bosses and record the boss death video when asked. Turn off to opt out completely. (The server must also have [Boss Death] Enable on.)");
            BossConfig.GameChatEnabled = c.Bind("Boss Death", "Client - Game Chat Message", true,
                "Say the boss death in the in-game chat (a shout everybody on the server sees), even when no Discord webhook is set. Only the game that owns the boss when it dies sends it. Turn off to keep boss deaths out of the game chat.");
            BossConfig.VideoEnabled = c.Bind("Boss Death", "Client - Video Enabled", true,
                "Upload a short video of the moment the boss died. Turn off to post only the \"has fallen\" message, with no video. Only the client that records it (see Server - Video Source) needs this on.");
            // Boss FPS and resolution use the same lists as the death video and are read only when
            // the death video is off. Otherwise the boss video reuses the death video's frames,
            // FPS and resolution.
            BossConfig.VideoFps = c.Bind("Boss Death", "Client - Video FPS", 30,
                new ConfigDescription("Frames per second for the boss death video. Only used when [Player Deaths] Client - Video Enabled is off; otherwise the boss video reuses the death video frames and its FPS.", new AcceptableValueList<int>(20, 30)));
            BossConfig.VideoResolution = c.Bind("Boss Death", "Client - Video Resolution", "960x540",
                new ConfigDescription("Boss death video resolution. Only used when [Player Deaths] Client - Video Enabled is off; otherwise the boss video reuses the death video frames and its resolution.", new AcceptableValueList<string>("480x270", "640x360", "960x540")));
            // Same 2–4 s clamping as the death video durations. With the defaults, a boss video
            // covers 8 s.
            BossConfig.VideoPreDuration = c.Bind("Boss Death", "Client - Video Pre Duration", 4,
                new ConfigDescription("Seconds captured before the boss dies. Allowed range is 2 to 4.", new AcceptableValueRange<int>(2, 4)));
            BossConfig.VideoPostDuration = c.Bind("Boss Death", "Client - Video Post Duration", 4,
                new ConfigDescription("Seconds captured after the boss dies. Allowed range is 2 to 4.", new AcceptableValueRange<int>(2, 4)));
        }

        /// <summary>
        /// Server up, down and restart notifications. Every entry here goes through AdminOnly.Bind
        /// except UseDiscordWebhookName, which is synced.
        /// </summary>
        static void BindServerNotifications(ConfigFile c)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.BindServerNotifications(c={0})", c)); }
            // Server-only toggles + webhook.
            ServerConfig.ServerNotificationsEnabled = ValheimDiscordRelay.Server.AdminOnly.Bind("General", "Enable Server Notifications",
                                                                                                 ConfigMigration.Old(c, new[] { "General", "Enable Server Notifications",
                                                                                                                     "Server Notifications", "Enable" }),
                                                                                                 "Enable server up/down/restart notifications in a dedicated Discord channel/webhook. (Player join/leave messages have their own [Player Notifications] section.)");
            ServerConfig.ServerNotificationsWebhookUrl = ValheimDiscordRelay.Server.AdminOnly.Bind("Server Notifications", "Server - Webhook URL", "",
                                                                                                   "Discord webhook URL for server up/down/restart notifications. Server-side only: players never receive it.");
            ServerConfig.UseDiscordWebhookName = SyncedConfig.Bind("Server Notifications", "Server - Use Discord Webhook Name", false,
                                                                   "Unchecked: messages are sent with the username \"Server notifications\". Checked: no username is sent, so Discord shows the name that is set on the webhook itself (Channel settings > Integrations > Webhooks). Synced from the server; only admins can change it while [General] Server - Lock Configuration is on.");
            ServerConfig.ServerUpNotification = ValheimDiscordRelay.Server.AdminOnly.Bind("Server Notifications", "Server - Up Notification", true,
                                                                                          "Send a notification when the Valheim server starts. A start within Server - Restart Window Seconds of a clean shutdown is reported as a restart instead.");
            ServerConfig.ServerDownNotification = ValheimDiscordRelay.Server.AdminOnly.Bind("Server Notifications", "Server - Down Notification", true,
                                                                                            "Send a notification when the Valheim server shuts down cleanly.");
            ServerConfig.ServerRestartNotification = ValheimDiscordRelay.Server.AdminOnly.Bind("Server Notifications", "Server - Restart Notification", true,
                                                                                               "Send a notification when the server starts shortly after a clean shutdown (see Server - Restart Window Seconds).");
            // A start counts as a restart only within the window after a clean shutdown. For
            // example, with the default of 120 s, a start 90 s after the shutdown is reported as a
            // restart, and one 200 s after is reported as Server Up.
            ServerConfig.ServerRestartWindowSeconds = ValheimDiscordRelay.Server.AdminOnly.Bind("Server Notifications", "Server - Restart Window Seconds", 120,
                                                                                                new ConfigDescription("A startup counts as a restart only if it happens within this many seconds of the last clean shutdown. The time includes the server booting and loading the world. " +
                                                                                                                      "Later startups are reported as Server Up. Raise it if your server takes longer than this to come back during a real restart.", new AcceptableValueRange<int>(10, 3600)));
        }

        /// <summary>
        /// The switch and both avatar URLs are synced. The join/leave webhook goes through
        /// AdminOnly.Bind, so it stays with the server, as its description says.
        /// </summary>
        static void BindPlayerNotifications(ConfigFile c)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.BindPlayerNotifications(c={0})", c)); }
            PlayerNotificationConfig.Enabled = SyncedConfig.Bind("General", "Enable Player Notifications",
                ConfigMigration.Old(c, new[] { "General", "Enable Player Notifications", "Player Notifications", "Enable" }),
                "ON: Valheim's own arrival message (\"I have arrived!\") is intercepted and NOT sent to Discord. Instead the mod posts" +
                " \"<name> has joined the world. Population: <n>. Good luck!\" and \"<name> had to leave us. Hope they had fun. Population: <n>.\"" +
                " to this section's webhook. OFF: the game's arrival message is relayed like any other shout through the normal chat webhook," +
                " and no join/leave messages are posted. Synced from the server.");
            PlayerNotificationConfig.WebhookUrl = ValheimDiscordRelay.Server.AdminOnly.Bind("Player Notifications", "Server - Webhook URL", "",
                "Discord webhook URL for the join/leave messages. Messages are sent as \"Player notifications\". Server-side only: players never receive it.");
            // Avatar URLs are free text with no acceptable-value list. An empty value means the
            // webhook keeps its own icon.
            PlayerNotificationConfig.ArrivalAvatarUrl = SyncedConfig.Bind("Player Notifications", "Server - Arrival Avatar URL", "",
                "Image URL (http/https) used as the webhook icon for join messages. Leave empty to use the webhook's default Discord icon. Synced from the server; only admins can change it while Lock Configuration is on.");
            PlayerNotificationConfig.LeaveAvatarUrl = SyncedConfig.Bind("Player Notifications", "Server - Leave Avatar URL", "",
                "Image URL (http/https) used as the webhook icon for leave messages. Leave empty to use the webhook's default Discord icon. Synced from the server; only admins can change it while Lock Configuration is on.");
        }

        /// <summary>
        /// The switch, posting day and time, test trigger and window switch are synced, and the
        /// webhook goes through AdminOnly.Bind. The player's opt-in, window key and pad combo,
        /// scale, style and remembered size are local.
        /// </summary>
        static void BindWeeklyReport(ConfigFile c)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose(string.Format("ModSettings.BindWeeklyReport(c={0})", c)); }
            ReportConfig.Enabled = SyncedConfig.Bind("General", "Enable Weekly Report",
                ConfigMigration.Old(c, new[] { "General", "Enable Weekly Report", "Weekly Report", "Enable" }),
                "Collect weekly statistics (players joined, mob kills, deaths, boss kills, damage) and post them as one embed once a week. Synced from the server: turn off to disable the feature for every player.");
            ReportConfig.WebhookUrl = ValheimDiscordRelay.Server.AdminOnly.Bind("Weekly Report", "Server - Webhook URL", "",
                "Discord webhook URL for the weekly report. Messages are sent as \"Weekly report\". Server-side only: players never receive it.");
            // A DayOfWeek enum stored by name, for example Sunday.
            ReportConfig.ReportDay = SyncedConfig.Bind("Weekly Report", "Server - Report Day", DayOfWeek.Sunday,
                "Day of the week the report is posted. Synced from the server; only admins can change it while [General] Server - Lock Configuration is on.");
            // Bound as free text with no acceptable-value list, so this binding does not check the
            // 24-hour HH:mm form.
            ReportConfig.ReportTime = SyncedConfig.Bind("Weekly Report", "Server - Report Time", "20:00",
                "Time of day the report is posted, 24-hour HH:mm, in the SERVER's local time zone. Synced from the server; only admins can change it while [General] Server - Lock Configuration is on.");
            // A synced one-shot trigger that defaults to false. The description explains when it
            // fires and that it turns itself back to false afterwards.
            ReportConfig.SendTestReport = SyncedConfig.Bind("Weekly Report", "Server - Send Test Report", false,
                "Debug helper. Set to true to post the report as it stands right now to the webhook, marked as a test. Once set to true, the report is being sent and this option gets set to false instantly." +
                "It does not reset the statistics, and the setting turns itself back to false. It fires when the setting changes (an admin in the KY hub, or a live config reload on the server) or at the next server start. Synced from the server; only admins can trigger it while [General] Server - Lock Configuration is on.");
            ReportConfig.WindowEnabled = SyncedConfig.Bind("Weekly Report", "Server - Window Enabled", true,
                "Let players open the in-game weekly report window, which shows the same numbers as the Discord report as they stand right now. Synced from the server: turn off to disable the window for every player. It has no effect on the Discord report or on what is collected. Only admins can change it while [General] Server - Lock Configuration is on.");

            // Client
            ReportConfig.ClientEnabled = c.Bind("Weekly Report", "Client - Enabled", true,
                "Include this player in the weekly report: this game measures the kills and damage you deal and reports your deaths to the server. Turn off to opt out. (The server must also have [Weekly Report] Enable on.)");
            // LT + LB + Back, the only default combo that ends in Back.
            ReportConfig.WindowPad = KyPadCombo.Bind(c, "Weekly Report", "Client - Window Pad", "JoyLTrigger+JoyLBumper+JoyBack", "Gamepad combo (hold LT + LB, press Back): opens and closes the weekly report window (same as Client - Window Key). None = off.");
            ReportConfig.WindowKey = c.Bind("Weekly Report", "Client - Window Key", new KeyboardShortcut(KeyCode.Home),
                "Key, or two keys pressed together, that open and close the in-game weekly report window. Examples: Home, or F8 + LeftControl (hold both; the order you press them in does not matter). Set to None to disable the hotkey. Escape also closes the window.");
            // The range 0–2 lets 0 mean automatic sizing. BepInEx clamps values outside it, so -1
            // reads back as 0 and 3 reads back as 2.
            ReportConfig.WindowScale = c.Bind("Weekly Report", "Client - Window Scale", 0f,
                new ConfigDescription("Size of the in-game weekly report window. 0 = automatic (follows your screen height: normal size at 1080p, larger on taller screens). Otherwise " +
                    "0.7 to 2.0, where 1.0 is the normal size.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // An enum stored by name, either Classic or Modern. The description gives each style's
            // editable style-sheet file.
            ReportConfig.WindowStyle = c.Bind("Weekly Report", "Client - Window Style", ReportWindowStyle.Classic,
                "Look of the in-game weekly report window. Classic = the original flat look. Modern = rounded cards, pill-shaped tabs, a gold primary button, key hints in the footer and Valheim's own fonts. " +
                "Only the look changes: the same numbers, tabs, keys and window size. It applies the next time the window opens. Each style has its own style sheet in the config folder (ValheimDiscordRelay.report.uss for Classic, " +
                "ValheimDiscordRelay.report.modern.uss for Modern) that you can edit.");
            // Width and height are each clamped into 0–4000, with 0 meaning the default size. They
            // are measured before Client - Window Scale is applied, so a width of 800 at a scale
            // of 1.5 gives a window 1200 units wide.
            ReportConfig.WindowWidth = c.Bind("Weekly Report", "Client - Window Width", 0f,
                new ConfigDescription("Width of the in-game weekly report window, remembered between sessions. It is saved automatically when you drag the window's bottom-right corner, so there is normally no need to edit it. 0 = the default size. The window is never made narrower than its content needs. The unit is the window's own size before Client - Window Scale is applied.",
                    new AcceptableValueRange<float>(0f, 4000f)));
            // Height follows the same rules as width. Both are written back when the player
            // resizes the window, so values in the file change without manual edits.
            ReportConfig.WindowHeight = c.Bind("Weekly Report", "Client - Window Height", 0f,
                new ConfigDescription("Height of the in-game weekly report window, remembered between sessions. It is saved automatically when you drag the window's bottom-right corner, so there is normally no need to edit it. 0 = the default size. The window is never made lower than its content needs. The unit is the window's own size before Client - Window Scale is applied.",
                    new AcceptableValueRange<float>(0f, 4000f)));
        }
    }
}
