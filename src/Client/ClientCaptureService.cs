/*
 * Records short animated WebP videos and screenshots on the game client and posts them to Discord
 * webhooks. On every Tick it keeps a rolling buffer of JPEG frames, plus a separate boss buffer
 * while a boss fight is recent and boss videos do not share the death frames. It also watches the
 * local player for death and reads the clip and screenshot hotkeys. A death, a boss kill or a clip
 * picks a time window of buffered frames on the main thread; a thread-pool worker then stages
 * those frames to disk, encodes them with WebPTool at falling quality until the file fits the
 * upload limit, and uploads it with retries. The main thread and the workers share state through
 * _sync, _bossSync, UploadSync and volatile flags, and a quit cancels encodes and uploads for
 * good. Screenshots try several GPU readback strategies in turn and remember the one that worked
 * on the current graphics device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ValheimDiscordRelay.Report;
using Object = UnityEngine.Object;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// The host MonoBehaviour runs this class's coroutines. Initialize has to run before the first
    /// Tick that starts a rolling capture, because Initialize creates _capturePipeline and
    /// CaptureRollingFrame calls it without a null check. Dispose releases the pipelines and encode
    /// textures and clears the buffers.
    /// </summary>
    internal sealed class ClientCaptureService : IDisposable
    {
        /// <summary>
        /// Each NoteBossEngaged call pushes the boss capture window to 45 s after that call. While
        /// the window is open, and boss videos do not share the death frames, TickBossVideo keeps
        /// filling _bossFrames.
        /// </summary>
        private const float BossEngagedSeconds = 45f;
        /// <summary>
        /// Guards _bossFrames and the job fields that BeginBossVideo writes and FinishBossRecording
        /// reads: the avatar URL, the announce key and the remote owner.
        /// </summary>
        private readonly object _bossSync = new object();
        /// <summary>
        /// JPEG frames used by boss videos only when they do not share the rolling death buffer.
        /// While no boss video is recording, this list is trimmed to the pre-death duration plus
        /// 0.1 s.
        /// </summary>
        private readonly List<FrameEntry> _bossFrames = new List<FrameEntry>();
        /// <summary>
        /// Created on the first CaptureBossFrame and disposed by DisposeBossVideo.
        /// </summary>
        private ScreenCapturePipeline _bossPipeline;
        /// <summary>
        /// Reused from frame to frame. EnsureBossEncodeTexture replaces it only when the readback
        /// size changes, and the width and height fields below record the current size.
        /// </summary>
        private Texture2D _bossEncodeTexture;
        private int _bossEncodeWidth;
        private int _bossEncodeHeight;
        /// <summary>
        /// Unscaled time at which BeginBossVideo accepted the kill. Both the pre-death and the
        /// post-death windows are measured from it.
        /// </summary>
        private float _bossDeathTime;
        private string _bossVideoAvatarUrl;
        // Remembers that a webhook-empty warning was already printed once this session, so a boss
        // that dies after [Boss Death] was left empty does not repeat it on every boss death.
        private bool _warnedBossWebhookEmpty;
        /// <summary>
        /// Set from BeginBossVideo until the post-death window ends. While it is set, boss frames
        /// are not pruned and TickBossVideo keeps the frame source chosen at the start.
        /// </summary>
        private volatile bool _bossRecording;
        /// <summary>
        /// Set from the end of the recording window until the worker finishes or fails. Together
        /// with _bossRecording, it makes BeginBossVideo refuse a second boss video.
        /// </summary>
        private volatile bool _bossProcessing;
        /// <summary>
        /// Key under which BossKillTracker tracks this kill's announcement. It is used for the
        /// remote-reply wait, the takeover check, the remote-cancel checks and ReleaseDeath.
        /// </summary>
        private string _bossAnnounceKey;
        /// <summary>
        /// Snapshot of UsesSharedDeathFrames taken when the video begins. A config change during
        /// the recording therefore cannot switch the frames from one buffer to the other halfway
        /// through.
        /// </summary>
        private volatile bool _bossUsesSharedFrames;
        /// <summary>
        /// Zero for a boss video this game started on its own. A non-zero owner requires shared
        /// death frames that are already buffered, skips the remote-reply wait, and is checked
        /// against BossKillTracker's remote-cancel flag before encoding and before uploading.
        /// </summary>
        private long _bossRemoteOwner;
        /// <summary>
        /// Starts at -1, so Time.unscaledTime &lt; _bossEngagedUntil is false until NoteBossEngaged
        /// is first called.
        /// </summary>
        private float _bossEngagedUntil = -1f;
        /// <summary>
        /// Limits how many boss frame readbacks can be in flight at once. Each capture frees its
        /// slot through the release closure made by CreateSlotRelease.
        /// </summary>
        private readonly CaptureScheduler _bossScheduler = new CaptureScheduler(CaptureScheduler.DefaultMaxInFlight);

        /// <summary>
        /// After the post-death window of an own kill that has an announce key, the code waits up
        /// to this long for BossKillTracker's pending remote reply before deciding whether another
        /// game took the video over.
        /// </summary>
        private const float RemoteReplyGraceSeconds = 1.5f;
        // Discord (and webhook proxies) reject attachments beyond this size outright, and every
        // hosted webhook upload has a hard request-body limit - a WebP over it is useless. The
        // per-clip retry re-encodes smaller until a file fits.
        private const int MaxUploadBytes = 20 * 1024 * 1024;
        /// <summary>
        /// Clip state. _clipRecording runs from BeginClip to the end of the window, and
        /// _clipProcessing runs from there until the worker finishes. ClipBusy reports either one.
        /// </summary>
        private volatile bool _clipRecording;
        private volatile bool _clipProcessing;
        /// <summary>
        /// Window set when the clip starts. A press at t = 100 s with a 3 s pre and 2 s post
        /// duration selects rolling frames stamped 97 to 102 s.
        /// </summary>
        private float _clipStart;
        private float _clipEnd;
        private string _clipPlayerName;
        private bool _warnedClipWebhookEmpty;
        /// <summary>
        /// Written by worker threads with Interlocked.Exchange and shown on the next TickClip, so
        /// the worker never touches the in-game HUD itself. A newer notice replaces one that has
        /// not been shown yet.
        /// </summary>
        private string _pendingClipNotice;

        // Receivers can reject a webhook sender name (HTTP 400 has been seen for usernames like
        // "ValheimRelay Clips"); clips fall back to a plainer sender name once and stick with it.
        private static volatile bool _clipSenderNameRejected;

        /// <summary>
        /// Allowed gap between the measured footage span and the requested window in the
        /// PlanFrameDurations check. A 6 s window passes with a span from 5 to 7 s.
        /// </summary>
        private const double FootageLengthToleranceSeconds = 1d;
        /// <summary>
        /// When no death, boss or clip recording is running, rolling frames older than this are
        /// pruned. 4.1 s covers the largest pre-duration the code allows, which is 4 s after
        /// clamping, plus 0.1 s.
        /// </summary>
        private const float RollingBufferSeconds = 4.1f;
        /// <summary>
        /// Delay before the death shout goes to in-game chat in SendDeathShoutDelayed.
        /// </summary>
        private const float DeathShoutDelaySeconds = 5f;
        /// <summary>
        /// Each screenshot strategy gets this long to report Done. After that the attempt is marked
        /// Abandoned and the next strategy is tried.
        /// </summary>
        private const float ScreenshotAttemptTimeoutSeconds = 3f;
        /// <summary>
        /// After a screenshot finishes, the screenshot pipeline's render textures are released if
        /// no other screenshot starts within 60 s.
        /// </summary>
        private const float ScreenshotIdleReleaseSeconds = 60f;
        /// <summary>
        /// The buffered-frame screenshot fallback rejects a newest rolling frame older than this.
        /// </summary>
        private const float BufferedFrameMaxAgeSeconds = 3f;
        /// <summary>
        /// File under the BepInEx cache path that records the strategy that worked, together with
        /// the graphics device it worked on.
        /// </summary>
        private const string ScreenshotStrategyFileName = "ValheimDiscordRelay.ScreenshotStrategy.txt";
        private ScreenCapturePipeline _screenshotPipeline;
        private ScreenshotStrategy _screenshotStrategy;
        private float _screenshotIdleReleaseAt;
        /// <summary>
        /// Frames waited after hiding the HUD or player before the capture starts, for the HUD-free
        /// modes only.
        /// </summary>
        private const int HiddenSettleFrames = 2;
        /// <summary>
        /// Set by CaptureRequestedScreenshot for one request and reset in its finally block.
        /// CaptureManualScreenshot and StartScreenshotAttempt read it to pick the webhook, the file
        /// suffix and whether buffered frames may be used.
        /// </summary>
        private ScreenshotMode _screenshotMode;
        private readonly MonoBehaviour _host;
        private readonly ScreenshotSceneHider _sceneHider = new ScreenshotSceneHider();
        /// <summary>
        /// _rootDirectory lives under the BepInEx cache and holds DeathFrames.
        /// _encodingRootDirectory lives under the system temp folder and holds the DeathEncoding
        /// staging folders.
        /// </summary>
        private string _rootDirectory;
        private string _encodingRootDirectory;
        private string _frameDirectory;
        /// <summary>
        /// Set for the whole screenshot request, including any delay. While it is set, hotkeys and
        /// RequestScreenshot ignore new requests and the scene hider is not restored by Tick.
        /// </summary>
        private bool _screenshotInProgress;
        /// <summary>
        /// _deathRecording lasts until the post-death window ends, and _deathProcessing lasts until
        /// the worker finishes. Either flag turns a new death into a message-only report and tells
        /// OnApplicationQuitting that a death video is pending.
        /// </summary>
        private volatile bool _deathRecording;
        private volatile bool _deathProcessing;
        private float _deathTime;
        private string _deathPlayer;
        private string _deathMessage;
        private string _deathQuote;
        /// <summary>
        /// Claimed with Interlocked operations, so the uploaded video, the text fallback and the
        /// quit message can never both report the same death.
        /// </summary>
        private int _deathDelivery; // 0 = undecided, 1 = delivered (video or message-only)
        /// <summary>
        /// Read through QuitRequested with Volatile.Read, so workers on other threads see the
        /// change.
        /// </summary>
        private int _quitState; // 0 = running, 1 = quit seen; one-way, the game never comes back
        /// <summary>
        /// Pipeline for rolling frames. It is created in Initialize and disposed in Dispose.
        /// </summary>
        private ScreenCapturePipeline _capturePipeline;
        private Texture2D _frameEncodeTexture;
        private int _frameEncodeWidth;
        private int _frameEncodeHeight;
        private Texture2D _screenshotEncodeTexture;
        private int _screenshotEncodeWidth;
        private int _screenshotEncodeHeight;
        /// <summary>
        /// Rolling buffer of JPEG frames. Death videos, clips, shared boss videos and the
        /// buffered-frame screenshot fallback all read it. It is guarded by _sync, and readers copy
        /// entries instead of removing them.
        /// </summary>
        private readonly List<FrameEntry> _frames = new List<FrameEntry>();
        /// <summary>
        /// Guards _frames and the death fields that OnApplicationQuitting reads: _deathPlayer and
        /// _deathQuote.
        /// </summary>
        private readonly object _sync = new object();
        private readonly CaptureScheduler _rollingScheduler = new CaptureScheduler(CaptureScheduler.DefaultMaxInFlight);
        /// <summary>
        /// Starts at 0, so the first Tick queues a background cleanup; later cleanups run every 300
        /// s. _cleanupInProgress keeps a second cleanup from starting while one is still running on
        /// the thread pool.
        /// </summary>
        private float _nextCleanupCheckTime;
        private volatile bool _cleanupInProgress;
        private const float CleanupIntervalSeconds = 300f;
        /// <summary>
        /// The Player object last seen as local. A different object resets the per-player death
        /// state in CheckLocalPlayerLifecycle, and the stored name is used when the player object
        /// is already gone.
        /// </summary>
        private Player _lastKnownLocalPlayer;
        private string _lastKnownPlayerName = "Valheim Player";
        /// <summary>
        /// The last hit on the local player and its attacker snapshot.
        /// HandleDeathIndependentOfHitData builds the death message from them, and both are cleared
        /// when a new Player object appears.
        /// </summary>
        private HitData _lastLocalPlayerHit;
        private AttackerInfo _lastAttacker;
        /// <summary>
        /// -99999 marks that no hit has been recorded for the current player.
        /// </summary>
        private float _lastLocalPlayerHitTime = -99999f;
        /// <summary>
        /// A death within 30 s of the previous video-eligible death is reported as a message only.
        /// </summary>
        private const float RepeatDeathMessageWindowSeconds = 30f;
        /// <summary>
        /// Allows one death report per Player object. It is reset only when a different Player
        /// object is seen.
        /// </summary>
        private bool _deathEventHandledForCurrentPlayer;
        private bool _haveKnownLocalPlayer;
        /// <summary>
        /// Frame number of the first poll that saw zero health without a death signal; -1 means
        /// none. The death is handled on a later frame.
        /// </summary>
        private int _pendingDeathFrame = -1;
        /// <summary>
        /// Time of the last death that reached the repeat check. -99999 makes the first death never
        /// count as a repeat.
        /// </summary>
        private float _lastDeathEventTime = -99999f;
        // End-of-game shutdown budget: the detached quit sender gives up on a stuck request after
        // this, and the game may wait for the sender this long before its own clock expires.
        private const int QuitSendTimeoutMilliseconds = 5000;
        /// <summary>
        /// QuitSendWaitMilliseconds is how long the quitting game waits on the quit sender thread.
        /// QuitWorkerWaitMilliseconds is how long it waits for a running death worker to clear
        /// _deathProcessing.
        /// </summary>
        private const int QuitSendWaitMilliseconds = 6000;
        private const int QuitWorkerWaitMilliseconds = 3000;
        // Uploads registered right now, so a quit can cancel the one in flight; once set, new
        // uploads refuse to start.
        private static volatile bool _uploadsCancelled;
        /// <summary>
        /// Guards ActiveUploads and the _uploadsCancelled check in SendWebhookFile. A request
        /// either gets into the list before AbortActiveUploads walks it, or sees the flag and
        /// refuses to start.
        /// </summary>
        private static readonly object UploadSync = new object();
        private static readonly List<HttpWebRequest> ActiveUploads = new List<HttpWebRequest>();

        /// <summary>
        /// The four full-size strategies, in fallback order. Only these can be loaded from the
        /// saved file; BufferedFrame is kept out and always appended last by
        /// BuildScreenshotStrategyOrder.
        /// </summary>
        private static readonly ScreenshotStrategy[] CaptureStrategies =
        {
            ScreenshotStrategy.Native,
            ScreenshotStrategy.Direct,
            ScreenshotStrategy.Blit,
            ScreenshotStrategy.Synchronous
        };

        /// <summary>
        /// Set by PlanFrameDurations whenever at least two frames were planned. It holds the
        /// measured rate and the total playing time of the last death, boss or clip video.
        /// </summary>
        internal static PlaybackReport? LastPlaybackReport { get; private set; }

        /// <summary>
        /// Counted in NotifyDeath for every death that is not suppressed by teardown, even when
        /// death reporting is turned off. LastDeathSummary is set at the same point from
        /// DescribeForTests.
        /// </summary>
        internal static int DeathCount { get; private set; }

        internal static string LastDeathSummary { get; private set; } = string.Empty;

        /// <summary>
        /// The host is kept only to start coroutines on it.
        /// </summary>
        internal ClientCaptureService(MonoBehaviour host)
        {
            _host = host;
        }

        /// <summary>
        /// Creates the cache and temp directories, runs one cleanup, creates the rolling capture
        /// pipeline and loads the saved screenshot strategy. A directory or cleanup failure is
        /// logged and the remaining steps still run.
        /// </summary>
        internal void Initialize()
        {
            DebugLog("=== ValheimDiscordRelay death-video logger started ===");
            DebugLog("Plugin version: 2.1.2 (" + ValheimDiscordRelayPlugin.DescribeBuild() + ")");
            // Persistent cache files go under the BepInEx cache path, while encoding work goes to
            // the system temp folder, which CleanupOldFiles sweeps separately.
            _rootDirectory = Path.Combine(Paths.CachePath, "ValheimDiscordRelay");
            _encodingRootDirectory = Path.Combine(Path.GetTempPath(), "ValheimDiscordRelay");
            _frameDirectory = Path.Combine(_rootDirectory, "DeathFrames");
            try
            {
                Directory.CreateDirectory(_frameDirectory);
                Directory.CreateDirectory(_encodingRootDirectory);
                CleanupOldFiles();
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Could not initialize capture cache.", ex);
            }
            _capturePipeline = new ScreenCapturePipeline();
            LoadSavedScreenshotStrategy();
        }

        /// <summary>
        /// Per-frame driver. It schedules the periodic cleanup, releases idle screenshot textures,
        /// tracks the local player's lifecycle and death, reads the screenshot and clip hotkeys,
        /// runs the boss buffer, and then, if anything needs it, starts a rolling frame capture.
        /// </summary>
        internal void Tick()
        {
            if (!_cleanupInProgress && Time.unscaledTime >= _nextCleanupCheckTime)
            {
                _nextCleanupCheckTime = Time.unscaledTime + CleanupIntervalSeconds;
                // Set before the work item is queued, so the next Tick cannot queue a second
                // cleanup; the worker clears it in finally, even after an error.
                _cleanupInProgress = true;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        CleanupOldFiles();
                    }
                    catch (Exception ex)
                    {
                        RelayDiagnostics.Error("Background cleanup failed.", ex);
                    }
                    finally
                    {
                        _cleanupInProgress = false;
                    }
                });
            }
            TickScreenshotIdleRelease();
            CheckLocalPlayerLifecycle();
            TickScreenshotHotkeys();
            TickClip();
            TickBossVideo();
            // The rolling buffer runs only while death videos are active or clips are ready.
            // Otherwise no rolling frames are captured, and clips or buffered screenshots find
            // nothing.
            if (!RollingBufferWanted)
            {
                return;
            }
            // Clamped to 20 to 30 fps, so a configured 60 becomes 30 and 10 becomes 20. The same
            // clamp is used when planning playback durations, so capture and playback agree.
            int fps = Mathf.Clamp(ClientConfig.DeathVideoFps.Value, 20, 30);
            // The scheduler gets the current time and rate and answers whether a capture may start
            // now. A started capture holds its slot until its release runs.
            if (_rollingScheduler.TryBegin(Time.unscaledTime, fps))
            {
                _host.StartCoroutine(CaptureRollingFrame());
            }
        }

        /// <summary>
        /// When death videos are active, the rolling buffer is already running, so boss videos take
        /// their frames from it instead of running a second capture.
        /// </summary>
        private static bool UsesSharedDeathFrames()
        {
            return ClientConfig.DeathVideoActive;
        }

        /// <summary>
        /// Each call extends the window, so repeated hits during a long fight keep boss frames
        /// buffering until 45 s after the last one.
        /// </summary>
        internal void NoteBossEngaged()
        {
            _bossEngagedUntil = Time.unscaledTime + BossEngagedSeconds;
        }

        /// <summary>
        /// Keeps the dedicated boss buffer filled only while it can matter, and empties it whenever
        /// it is idle so stale frames never reach a later boss video.
        /// </summary>
        private void TickBossVideo()
        {
            // During a recording the snapshot from BeginBossVideo decides the frame source;
            // otherwise the current config does.
            bool shared = _bossRecording ? _bossUsesSharedFrames : UsesSharedDeathFrames();
            if (shared)
            {
                if (!_bossRecording)
                {
                    lock (_bossSync)
                    {
                        // With shared frames the boss buffer is unused, so any leftover frames are
                        // dropped while no boss video is recording.
                        if (_bossFrames.Count > 0)
                        {
                            _bossFrames.Clear();
                        }
                    }
                }
                return;
            }
            // The capture runs only when boss videos are fully enabled with a webhook, no boss
            // video is being processed, and either a recording is running or the fight was noted
            // within the last 45 s.
            bool active = BossConfig.On && BossConfig.ClientOn && BossConfig.VideoEnabled.Value
                && !string.IsNullOrWhiteSpace(BossConfig.WebhookUrl.Value) && !_bossProcessing
                && (_bossRecording || Time.unscaledTime < _bossEngagedUntil);
            if (!active)
            {
                // Frames are kept while a recording is running, so the moments before the death
                // survive until FinishBossRecording takes them.
                if (!_bossRecording)
                {
                    lock (_bossSync)
                    {
                        if (_bossFrames.Count > 0)
                        {
                            _bossFrames.Clear();
                        }
                    }
                }
                return;
            }
            int fps = Mathf.Clamp(BossConfig.VideoFps.Value, 20, 30);
            if (_bossScheduler.TryBegin(Time.unscaledTime, fps))
            {
                _host.StartCoroutine(CaptureBossFrame());
            }
        }

        /// <summary>
        /// Waits for the end of the frame so the readback sees the finished image, then asks the
        /// boss pipeline for an RGB24 readback at the configured boss resolution.
        /// </summary>
        private IEnumerator CaptureBossFrame()
        {
            // Created before the wait, and the same closure is passed as the failure callback and
            // called by the success path. Whichever runs first frees the scheduler slot, and the
            // second call does nothing.
            Action release = CreateSlotRelease(_bossScheduler);
            yield return new WaitForEndOfFrame();
            if (_bossPipeline == null)
            {
                _bossPipeline = new ScreenCapturePipeline();
            }
            int width;
            int height;
            BossConfig.GetVideoResolution(out width, out height);
            // The timestamp is taken when the readback is requested, not when it completes, so
            // frames are placed in time by when they were captured.
            float capturedAt = Time.unscaledTime;
            _bossPipeline.CaptureAsync(width, height,
                (rgb24, w, h) => OnBossFrameCaptured(rgb24, w, h, capturedAt, release),
                release, ScreenCapturePipeline.ReadbackStyle.Rgb24);
        }

        /// <summary>
        /// Runs when the boss readback arrives. It loads the raw RGB24 bytes into the reusable
        /// texture, encodes a JPEG at quality 85 and appends it with its capture time. Outside a
        /// recording, older frames are dropped.
        /// </summary>
        private void OnBossFrameCaptured(byte[] rgb24, int width, int height, float capturedAt, Action release)
        {
            try
            {
                EnsureBossEncodeTexture(width, height);
                _bossEncodeTexture.LoadRawTextureData(rgb24);
                _bossEncodeTexture.Apply(false, false);
                byte[] jpg = ImageConversion.EncodeToJPG(_bossEncodeTexture, 85);
                // An empty encode adds nothing; the finally block still frees the slot.
                if (jpg == null || jpg.Length == 0)
                {
                    return;
                }
                lock (_bossSync)
                {
                    _bossFrames.Add(new FrameEntry { Data = jpg, Time = capturedAt });
                    if (!_bossRecording)
                    {
                        // With a 3 s pre-duration and a frame captured at 50.0 s, the cutoff is
                        // 46.9 s. Clamping to 2 to 4 keeps the buffer between about 2.1 and 4.1 s
                        // long.
                        float cutoff = capturedAt - (Mathf.Clamp(BossConfig.VideoPreDuration.Value, 2, 4) + 0.1f);
                        for (int i = _bossFrames.Count - 1; i >= 0; i--)
                        {
                            if (_bossFrames[i].Time < cutoff)
                            {
                                _bossFrames.RemoveAt(i);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Boss frame capture failed.", ex);
            }
            finally
            {
                // In finally, so the slot is freed even after an exception.
                release();
            }
        }

        /// <summary>
        /// Rebuilds the texture only on a size change. Unity textures need Object.Destroy to
        /// release them, so the old one is destroyed before it is replaced.
        /// </summary>
        private void EnsureBossEncodeTexture(int width, int height)
        {
            if (_bossEncodeTexture != null && _bossEncodeWidth == width && _bossEncodeHeight == height)
            {
                return;
            }
            if (_bossEncodeTexture != null)
            {
                Object.Destroy(_bossEncodeTexture);
            }
            _bossEncodeTexture = new Texture2D(width, height, TextureFormat.RGB24, false);
            _bossEncodeWidth = width;
            _bossEncodeHeight = height;
        }

        /// <summary>
        /// Starts a boss death video and returns true only if the recording actually began. The
        /// default remoteOwner of 0 means this game's own kill; every refusal returns false without
        /// touching the boss state.
        /// </summary>
        internal bool BeginBossVideo(string bossName, string avatarUrl, string announceKey, long remoteOwner = 0L)
        {
            if (!BossConfig.ClientOn || !BossConfig.On || !BossConfig.VideoEnabled.Value)
            {
                return false;
            }
            // A dedicated server has no screen to capture.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(BossConfig.WebhookUrl.Value))
            {
                // The warning is printed once per session and only for an own kill, not for remote
                // requests.
                if (remoteOwner == 0L && !_warnedBossWebhookEmpty)
                {
                    _warnedBossWebhookEmpty = true;
                    RelayDiagnostics.Warning("A boss died in your game, but [Boss Death] Server - Webhook URL is empty on this client; no boss video will be uploaded.");
                }
                return false;
            }
            // A video for a remote owner is taken only from the shared rolling buffer, and only
            // when that buffer already holds frames.
            if (remoteOwner != 0L)
            {
                bool haveFrames;
                lock (_sync)
                {
                    haveFrames = _frames.Count > 0;
                }
                if (!UsesSharedDeathFrames() || !haveFrames)
                {
                    DebugLog("Declined the last-attacker boss video for '" + bossName + "': [Player Deaths] Client - Video Enabled is off or no frames are buffered.");
                    return false;
                }
            }
            // Only one boss video at a time. A second kill during the recording or upload gets no
            // video.
            if (_bossRecording || _bossProcessing)
            {
                DebugLog("Boss video already in progress; skipping video for '" + bossName + "'.");
                return false;
            }
            // All job fields are written under _bossSync, so FinishBossRecording reads one
            // consistent set.
            lock (_bossSync)
            {
                _bossUsesSharedFrames = UsesSharedDeathFrames();
                _bossRecording = true;
                _bossDeathTime = Time.unscaledTime;
                _bossVideoAvatarUrl = avatarUrl;
                _bossAnnounceKey = announceKey;
                _bossRemoteOwner = remoteOwner;
            }
            if (_bossUsesSharedFrames)
            {
                DebugLog("Boss death video started for '" + bossName + "' from the shared death-video frames. Settings: FPS="
                    + ClientConfig.DeathVideoFps.Value.ToString() + ", Resolution=" + ClientConfig.DeathVideoResolution.Value
                    + " (Death Video), Pre=" + BossConfig.VideoPreDuration.Value.ToString() + ", Post=" + BossConfig.VideoPostDuration.Value.ToString());
            }
            else
            {
                DebugLog("Boss death video started for '" + bossName + "'. Settings: FPS=" + BossConfig.VideoFps.Value.ToString()
                    + ", Resolution=" + BossConfig.VideoResolution.Value + ", Pre=" + BossConfig.VideoPreDuration.Value.ToString()
                    + ", Post=" + BossConfig.VideoPostDuration.Value.ToString());
            }
            // The coroutine waits out the post-death window and then hands the work to a
            // thread-pool worker.
            _host.StartCoroutine(FinishBossRecording(bossName));
            return true;
        }

        /// <summary>
        /// Waits until the post-death window has passed. For an own kill it then gives a possible
        /// remote recorder a short grace period. Finally it selects the window's frames, plans
        /// their durations and passes staging, encoding and upload to a worker.
        /// </summary>
        private IEnumerator FinishBossRecording(string bossName)
        {
            // A death at 200 s with a 3 s post-duration gives postEnd = 203 s.
            float postEnd = _bossDeathTime + Mathf.Clamp(BossConfig.VideoPostDuration.Value, 2, 4);
            while (Time.unscaledTime < postEnd)
            {
                yield return null;
            }
            string avatarUrl;
            string announceKey;
            long remoteOwner;
            lock (_bossSync)
            {
                avatarUrl = _bossVideoAvatarUrl;
                announceKey = _bossAnnounceKey;
                remoteOwner = _bossRemoteOwner;
            }
            if (remoteOwner == 0L && !string.IsNullOrEmpty(announceKey))
            {
                // With postEnd at 203 s, the wait lasts at most until 204.5 s, or ends earlier
                // once the reply is no longer pending.
                float graceEnd = postEnd + RemoteReplyGraceSeconds;
                while (BossKillTracker.IsRemoteReplyPending(announceKey) && Time.unscaledTime < graceEnd)
                {
                    yield return null;
                }
                // If another game took the video over, this game drops its frames and stops
                // without setting _bossProcessing, so the next boss video can start at once.
                if (BossKillTracker.IsVideoTakenOver(announceKey))
                {
                    _bossRecording = false;
                    lock (_bossSync)
                    {
                        _bossFrames.Clear();
                    }
                    DebugLog("Boss video skipped: the last attacker's game is recording it.");
                    yield break;
                }
            }
            _bossRecording = false;
            _bossProcessing = true;
            List<FrameEntry> selected = new List<FrameEntry>();
            bool shared = _bossUsesSharedFrames;
            // A 3 s pre-duration with the death at 200 s gives windowStart = 197 s, so frames from
            // 197 to 203 s are selected: 6 s of footage.
            float windowStart = _bossDeathTime - Mathf.Clamp(BossConfig.VideoPreDuration.Value, 2, 4);
            if (shared)
            {
                // The rolling buffer is shared with death videos and clips, so its frames are
                // copied, not removed, and sorted by capture time.
                lock (_sync)
                {
                    for (int i = 0; i < _frames.Count; i++)
                    {
                        FrameEntry frame = _frames[i];
                        if (frame.Time >= windowStart && frame.Time <= postEnd)
                        {
                            selected.Add(frame);
                        }
                    }
                }
                selected.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
            else
            {
                lock (_bossSync)
                {
                    // Matching frames are taken from the end backwards, so RemoveAt keeps the
                    // remaining indexes valid. Reverse then restores time order, and the rest of
                    // the buffer is cleared.
                    for (int i = _bossFrames.Count - 1; i >= 0; i--)
                    {
                        if (_bossFrames[i].Time >= windowStart && _bossFrames[i].Time <= postEnd)
                        {
                            selected.Add(_bossFrames[i]);
                            _bossFrames.RemoveAt(i);
                        }
                    }
                    selected.Reverse();
                    _bossFrames.Clear();
                }
            }
            DebugLog("Boss capture complete. Selected " + selected.Count.ToString() + " frames" + (shared ? " (shared with the death video)." : "."));
            // The config values are read here on the main thread, and the worker receives plain
            // strings.
            string webhookUrl = BossConfig.WebhookUrl.Value.Trim();
            string username = ClientTextUtils.SanitizeUsername(BossConfig.WebhookUsername.Value);
            // The playback rate matches the buffer the frames came from: the death-video rate for
            // shared frames, the boss rate otherwise.
            int fps = shared
                ? Mathf.Clamp(ClientConfig.DeathVideoFps.Value, 20, 30)
                : Mathf.Clamp(BossConfig.VideoFps.Value, 20, 30);
            int[] durations = PlanFrameDurations("Boss", selected, fps, postEnd - windowStart);
            // If staging or processing throws, the announcement is released and _bossProcessing is
            // cleared, so the next boss video is not blocked.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    List<StagedFrame> staged = StageDeathFrames(selected, durations, "boss-");
                    DebugLog("Boss frame staging complete. Staged " + staged.Count.ToString() + " of " + selected.Count.ToString() + " frames.");
                    ProcessBossVideo(new BossVideoJob
                    {
                        BossName = bossName,
                        WebhookUrl = webhookUrl,
                        Username = username,
                        AvatarUrl = avatarUrl,
                        Frames = staged,
                        AnnounceKey = announceKey,
                        RemoteOwner = remoteOwner
                    });
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Error("Boss video processing failed.", ex);
                    ReleaseBossAnnouncement(announceKey, remoteOwner);
                    _bossProcessing = false;
                }
            });
        }

        /// <summary>
        /// Stops any boss recording, empties the boss buffer and frees the boss pipeline and encode
        /// texture.
        /// </summary>
        private void DisposeBossVideo()
        {
            _bossRecording = false;
            _bossProcessing = false;
            lock (_bossSync)
            {
                _bossFrames.Clear();
            }
            if (_bossPipeline != null)
            {
                _bossPipeline.Dispose();
                _bossPipeline = null;
            }
            if (_bossEncodeTexture != null)
            {
                Object.Destroy(_bossEncodeTexture);
                _bossEncodeTexture = null;
            }
        }

        /// <summary>
        /// Runs on a worker thread. It encodes the staged frames into one WebP and tries the
        /// quality/method pairs 80/6, 65/5, 50/4 and 35/3 in turn. A file over the limit or
        /// rejected with HTTP 413 moves on to the next pair, and any other upload failure stops. A
        /// remote owner's cancel is checked before each encode and again before the upload.
        /// </summary>
        private void ProcessBossVideo(BossVideoJob job)
        {
            string bossName = job.BossName;
            string webhookUrl = job.WebhookUrl;
            string username = job.Username;
            string avatarUrl = job.AvatarUrl;
            string announceKey = job.AnnounceKey;
            long remoteOwner = job.RemoteOwner;
            List<StagedFrame> frames = job.Frames;
            // With nothing staged, the announcement is released and processing ends, so the kill
            // is not held waiting for a video.
            if (frames == null || frames.Count == 0)
            {
                RelayDiagnostics.Warning("No frames were captured for the '" + bossName + "' death video; nothing was uploaded.");
                ReleaseBossAnnouncement(announceKey, remoteOwner);
                _bossProcessing = false;
                return;
            }
            // Staged files are named frame-00000.jpg and upward with zero padding, so path order
            // is capture order.
            frames.Sort(StagedFrame.CompareByFilePath);
            string directory = Path.GetDirectoryName(frames[0].FilePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = _encodingRootDirectory;
            }
            // The output goes next to the staged frames, so removing the staging folder also
            // covers it.
            string outputPath = Path.Combine(directory, "boss-death-" + DateTime.UtcNow.ToString("HHmmss") + ".webp");
            bool remoteCancelled = false;
            try
            {
                if (QuitRequested)
                {
                    DebugLog("Boss video skipped: the game is quitting.");
                    return;
                }
                if (!WebPTool.IsAvailable())
                {
                    throw new InvalidOperationException("Embedded WebP encoder is not available. " + WebPTool.GetStatus());
                }
                bool uploaded = false;
                int[] qualities = { 80, 65, 50, 35 };
                int[] methods = { 6, 5, 4, 3 };
                for (int attempt = 0; attempt < qualities.Length && !uploaded; attempt++)
                {
                    if (QuitRequested)
                    {
                        break;
                    }
                    if (remoteOwner != 0L && BossKillTracker.IsRemoteCancelled(announceKey))
                    {
                        remoteCancelled = true;
                        break;
                    }
                    string attemptNumber = (attempt + 1).ToString();
                    DebugLog("Boss WebP attempt " + attemptNumber + "/4: quality=" + qualities[attempt].ToString() + ", method=" + methods[attempt].ToString() + ".");
                    // The previous attempt's output is deleted first, so the File.Exists check
                    // below only sees a file from this attempt.
                    SafeDelete(outputPath);
                    if (!WebPTool.EncodeAnimation(frames, outputPath, qualities[attempt], methods[attempt]))
                    {
                        DebugLog("Boss WebP attempt " + attemptNumber + " failed during encoding.");
                        continue;
                    }
                    if (!File.Exists(outputPath))
                    {
                        DebugLog("Boss WebP attempt " + attemptNumber + " reported success but output file was missing.");
                        continue;
                    }
                    long size = new FileInfo(outputPath).Length;
                    DebugLog("Boss WebP attempt " + attemptNumber + " produced " + size.ToString() + " bytes.");
                    // The limit is 20 MiB, which is 20,971,520 bytes. An encode above it moves
                    // straight to the next, smaller setting without an upload.
                    if (size > MaxUploadBytes)
                    {
                        DebugLog("Boss WebP attempt " + attemptNumber + " exceeded 20 MiB and was rejected.");
                        continue;
                    }
                    if (remoteOwner != 0L && BossKillTracker.IsRemoteCancelled(announceKey))
                    {
                        remoteCancelled = true;
                        break;
                    }
                    // The announcement is handed back to BossKillTracker once a file that fits
                    // exists, before the slow upload starts.
                    BossKillTracker.ReleaseDeath(announceKey, remoteOwner);
                    byte[] fileBytes = File.ReadAllBytes(outputPath);
                    string fileName = Path.GetFileName(outputPath);
                    bool tooLarge;
                    // The boss upload carries the avatar URL and no message text.
                    if (UploadWithRetry(() => SendWebhookFile(webhookUrl, username, fileName, "image/webp", fileBytes, null, avatarUrl), out tooLarge))
                    {
                        uploaded = true;
                        DebugLog("Boss death WebP uploaded successfully.");
                    }
                    else if (tooLarge)
                    {
                        DebugLog("Boss WebP attempt " + attemptNumber + " was too large for Discord; trying a smaller encode.");
                    }
                    else
                    {
                        DebugLog("Boss death WebP upload failed; not re-encoding (the file was not the problem).");
                        break;
                    }
                }
                if (remoteCancelled)
                {
                    DebugLog("The boss owner used its own video; this game's boss video was not uploaded.");
                }
                else if (!uploaded && QuitRequested)
                {
                    DebugLog("The boss video was abandoned: the game is quitting.");
                }
                else if (!uploaded)
                {
                    RelayDiagnostics.Warning("The '" + bossName + "' death video could not be encoded or uploaded.");
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Boss death WebP processing failed.", ex);
            }
            finally
            {
                // Cleanup always runs. The announcement is released unless a remote owner
                // cancelled it, the remote-cancel flag is cleared for remote jobs, and the output
                // and staged frames are deleted. The staging folder is deleted only when its path
                // starts with the DeathEncoding folder under the encoding root, which keeps the
                // recursive delete inside the folders this class creates.
                ReleaseBossAnnouncement(announceKey, remoteOwner);
                if (remoteOwner != 0L)
                {
                    BossKillTracker.ClearRemoteCancelled(announceKey);
                }
                SafeDelete(outputPath);
                foreach (StagedFrame frame in frames)
                {
                    SafeDelete(frame.FilePath);
                }
                try
                {
                    string stagingDirectory = Path.GetDirectoryName(frames[0].FilePath);
                    if (!string.IsNullOrWhiteSpace(stagingDirectory) && Directory.Exists(stagingDirectory)
                        && !string.IsNullOrWhiteSpace(_encodingRootDirectory)
                        && stagingDirectory.IndexOf(Path.Combine(_encodingRootDirectory, "DeathEncoding"), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Directory.Delete(stagingDirectory, true);
                    }
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Error("Could not remove temporary boss encoding directory.", ex);
                }
                _bossProcessing = false;
            }
        }

        /// <summary>
        /// Skips the release when a remote owner's video was cancelled; in every other case it
        /// calls BossKillTracker.ReleaseDeath.
        /// </summary>
        private static void ReleaseBossAnnouncement(string announceKey, long remoteOwner)
        {
            if (remoteOwner != 0L && BossKillTracker.IsRemoteCancelled(announceKey))
            {
                return;
            }
            BossKillTracker.ReleaseDeath(announceKey, remoteOwner);
        }

        /// <summary>
        /// The rolling death-frame buffer is wanted whenever death videos are on or clips are ready.
        /// </summary>
        private static bool RollingBufferWanted
        {
            // Tick reads this each frame to decide whether to start a rolling capture.
            get { return ClientConfig.DeathVideoActive || ClipConfig.Ready; }
        }

        private static void ClipLog(string message)
        {
            RelayDiagnostics.Debug("[Clip] " + message);
        }

        /// <summary>
        /// The pending notice is shown even when clips are off, so a result from an earlier clip
        /// still appears. A clip then starts on a pad press or keyboard combo, unless the player is
        /// typing in chat.
        /// </summary>
        private void TickClip()
        {
            ShowPendingClipNotice();
            if (!ClipConfig.Active)
            {
                return;
            }
            if (!ClipConfig.Pad.Down() && !IsHotkeyComboDown(ClipConfig.Key.Value))
            {
                return;
            }
            if (ClientTextUtils.IsTypingInGame())
            {
                return;
            }
            BeginClip();
        }

        /// <summary>
        /// True on the one frame where every key of the shortcut is held and at least one of them
        /// went down. With Ctrl+F9 that is holding Ctrl and pressing F9, or holding F9 and pressing
        /// Ctrl. An unbound main key always gives false.
        /// </summary>
        private static bool IsHotkeyComboDown(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None)
            {
                return false; // unbound / parse error: clipping effectively disabled
            }
            bool held = Input.GetKey(main);
            bool pressed = Input.GetKeyDown(main);
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    held = false;
                }
                if (Input.GetKeyDown(modifier))
                {
                    pressed = true; // the combo may complete on either a modifier or its main key
                }
            }
            return held && pressed;
        }

        /// <summary>
        /// Returns _clipRecording after the attempt, so it is also true when a clip was already
        /// recording before this call.
        /// </summary>
        internal bool RequestClip()
        {
            if (!ClipConfig.Active)
            {
                return false;
            }
            BeginClip();
            return _clipRecording;
        }

        internal bool ClipBusy
        {
            get { return _clipRecording || _clipProcessing; }
        }

        /// <summary>
        /// Marks a clip window around the current moment and starts the coroutine that closes it.
        /// It refuses while quitting, without a clip webhook, or while an earlier clip is still
        /// recording or sending.
        /// </summary>
        private void BeginClip()
        {
            if (QuitRequested)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(ClipConfig.WebhookUrl.Value))
            {
                if (!_warnedClipWebhookEmpty)
                {
                    _warnedClipWebhookEmpty = true;
                    RelayDiagnostics.Warning("Clip requested, but [Clips] Server - Webhook URL is empty.");
                }
                return;
            }
            if (_clipRecording || _clipProcessing)
            {
                RelayDiagnostics.Info("Clip hotkey pressed while the previous clip is still being recorded or sent; ignored.");
                return;
            }
            // Both durations are clamped to 2 to 4 s, so the window is at most 8 s long. Frames
            // stay in the buffer that long because rolling pruning is off while _clipRecording is
            // set.
            int preSeconds = Mathf.Clamp(ClipConfig.PreDuration.Value, 2, 4);
            int postSeconds = Mathf.Clamp(ClipConfig.PostDuration.Value, 2, 4);
            float now = Time.unscaledTime;
            string playerName = null;
            if (ClipConfig.IncludePlayerName.Value)
            {
                // If the local player object is gone, the name last seen for it is used instead.
                playerName = Player.m_localPlayer != null ? ClientTextUtils.GetLocalPlayerName() : _lastKnownPlayerName;
            }
            _clipStart = now - preSeconds;
            _clipEnd = now + postSeconds;
            _clipPlayerName = playerName;
            _clipRecording = true;
            RelayDiagnostics.Info("Clip hotkey pressed; saving the last " + preSeconds.ToString() + " s and the next " + postSeconds.ToString() + " s.");
            _host.StartCoroutine(FinishClipRecording());
        }

        /// <summary>
        /// Waits until the window has ended, copies the matching rolling frames in time order and
        /// hands them to a worker for staging, encoding and upload.
        /// </summary>
        private IEnumerator FinishClipRecording()
        {
            float start = _clipStart;
            float end = _clipEnd;
            string playerName = _clipPlayerName;
            while (Time.unscaledTime < end)
            {
                yield return null;
            }
            // _clipProcessing is set before _clipRecording is cleared, so ClipBusy never reads
            // false between the two steps.
            _clipProcessing = true;
            _clipRecording = false;
            List<FrameEntry> selected = new List<FrameEntry>();
            lock (_sync)
            {
                for (int i = 0; i < _frames.Count; i++)
                {
                    FrameEntry frame = _frames[i];
                    if (frame.Time >= start && frame.Time <= end)
                    {
                        selected.Add(frame);
                    }
                }
                selected.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
            ClipLog("Clip window complete. Selected " + selected.Count.ToString() + " frames.");
            // An empty selection ends the clip here with an in-game notice, and nothing is queued.
            if (selected.Count == 0)
            {
                RelayDiagnostics.Warning("No frames were buffered for the clip; nothing was uploaded. (The frame buffer only runs while [Clips] is enabled with a webhook, or death videos are on.)");
                SetClipNotice("Clip could not be sent: nothing was recorded.");
                _clipProcessing = false;
                yield break;
            }
            string webhookUrl = ClipConfig.WebhookUrl.Value.Trim();
            // Rolling frames are captured at the death-video rate, so the clip plays back at that
            // rate.
            int fps = Mathf.Clamp(ClientConfig.DeathVideoFps.Value, 20, 30);
            int[] durations = PlanFrameDurations("Clip", selected, fps, end - start);
            // Message text is attached only when the player's name was captured.
            string content = string.IsNullOrWhiteSpace(playerName) ? null : playerName + " saved a clip.";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    List<StagedFrame> staged = StageDeathFrames(selected, durations, "clip-");
                    ClipLog("Frame staging complete. Staged " + staged.Count.ToString() + " of " + selected.Count.ToString() + " frames.");
                    ProcessClipVideo(webhookUrl, content, staged);
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Error("Clip processing failed.", ex);
                    _clipProcessing = false;
                }
            });
        }

        /// <summary>
        /// Worker side of a clip. It uses the same quality/method ladder and size handling as boss
        /// and death videos, but has no remote cancel. In finally it deletes every file, and unless
        /// the game is quitting it leaves an in-game notice with the result.
        /// </summary>
        private void ProcessClipVideo(string webhookUrl, string content, List<StagedFrame> frames)
        {
            string outputPath = null;
            bool uploaded = false;
            try
            {
                if (frames == null || frames.Count == 0)
                {
                    RelayDiagnostics.Warning("No frames could be staged for the clip; nothing was uploaded.");
                    return;
                }
                frames.Sort(StagedFrame.CompareByFilePath);
                string directory = Path.GetDirectoryName(frames[0].FilePath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    directory = _encodingRootDirectory;
                }
                outputPath = Path.Combine(directory, "clip-" + DateTime.UtcNow.ToString("HHmmss") + ".webp");
                if (QuitRequested)
                {
                    ClipLog("Clip skipped: the game is quitting.");
                    return;
                }
                if (!WebPTool.IsAvailable())
                {
                    throw new InvalidOperationException("Embedded WebP encoder is not available. " + WebPTool.GetStatus());
                }
                int[] qualities = { 80, 65, 50, 35 };
                int[] methods = { 6, 5, 4, 3 };
                for (int attempt = 0; attempt < qualities.Length && !uploaded; attempt++)
                {
                    if (QuitRequested)
                    {
                        break;
                    }
                    string attemptNumber = (attempt + 1).ToString();
                    ClipLog("WebP attempt " + attemptNumber + "/4: quality=" + qualities[attempt].ToString() + ", method=" + methods[attempt].ToString() + ".");
                    SafeDelete(outputPath);
                    if (!WebPTool.EncodeAnimation(frames, outputPath, qualities[attempt], methods[attempt]))
                    {
                        ClipLog("WebP attempt " + attemptNumber + " failed during encoding.");
                        continue;
                    }
                    if (!File.Exists(outputPath))
                    {
                        ClipLog("WebP attempt " + attemptNumber + " reported success but output file was missing.");
                        continue;
                    }
                    long size = new FileInfo(outputPath).Length;
                    ClipLog("WebP attempt " + attemptNumber + " produced " + size.ToString() + " bytes.");
                    if (size > MaxUploadBytes)
                    {
                        ClipLog("WebP attempt " + attemptNumber + " exceeded 20 MiB and was rejected.");
                        continue;
                    }
                    byte[] fileBytes = File.ReadAllBytes(outputPath);
                    string clipFileName = Path.GetFileName(outputPath);
                    bool tooLarge;
                    if (UploadWithRetry(() => SendClipFile(webhookUrl, clipFileName, fileBytes, content), out tooLarge))
                    {
                        uploaded = true;
                        ClipLog("Clip uploaded successfully.");
                    }
                    else if (tooLarge)
                    {
                        ClipLog("WebP attempt " + attemptNumber + " was too large for Discord; trying a smaller encode.");
                    }
                    else
                    {
                        ClipLog("Clip upload failed; not re-encoding (the file was not the problem).");
                        break;
                    }
                }
                if (!uploaded && QuitRequested)
                {
                    ClipLog("The clip was abandoned: the game is quitting.");
                }
                else if (!uploaded)
                {
                    RelayDiagnostics.Warning("The clip could not be encoded or uploaded.");
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Clip processing failed.", ex);
            }
            finally
            {
                SafeDelete(outputPath);
                if (frames != null)
                {
                    foreach (StagedFrame frame in frames)
                    {
                        SafeDelete(frame.FilePath);
                    }
                    DeleteClipStagingDirectory(frames);
                }
                if (!QuitRequested)
                {
                    SetClipNotice(uploaded ? "Clip sent to Discord." : "Clip could not be sent. See the Valheim Discord Relay log.");
                }
                _clipProcessing = false;
            }
        }

        /// <summary>
        /// Sends with the usual sender name until one HTTP 400 is answered. It then repeats the
        /// same upload once under the plainer name, and the static flag keeps that name for every
        /// later clip in this process. The flag is set only if the repeat send returns without an
        /// exception.
        /// </summary>
        internal static void SendClipFile(string webhookUrl, string filename, byte[] file, string content)
        {
            string senderName = _clipSenderNameRejected ? "Valheim Clips" : "ValheimRelay Clips";
            try
            {
                SendWebhookFile(webhookUrl, senderName, filename, "image/webp", file, content, null);
            }
            catch (WebException ex) when (!_clipSenderNameRejected && IsBadRequest(ex))
            {
                RelayDiagnostics.Warning("Discord answered HTTP 400 for the clip sender name 'ValheimRelay Clips'; retrying once as 'Valheim Clips'.");
                SendWebhookFile(webhookUrl, "Valheim Clips", filename, "image/webp", file, content, null);
                _clipSenderNameRejected = true;
            }
        }

        /// <summary>
        /// True only for a WebException that carries an HTTP 400 response.
        /// </summary>
        private static bool IsBadRequest(WebException ex)
        {
            HttpWebResponse response = ex.Response as HttpWebResponse;
            return response != null && response.StatusCode == HttpStatusCode.BadRequest;
        }

        /// <summary>
        /// Same confined recursive delete as the other paths: only a folder under the DeathEncoding
        /// folder of the encoding root is removed.
        /// </summary>
        private void DeleteClipStagingDirectory(List<StagedFrame> frames)
        {
            try
            {
                if (frames.Count == 0)
                {
                    return;
                }
                string directory = Path.GetDirectoryName(frames[0].FilePath);
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)
                    && !string.IsNullOrWhiteSpace(_encodingRootDirectory)
                    && directory.IndexOf(Path.Combine(_encodingRootDirectory, "DeathEncoding"), StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Could not remove temporary clip encoding directory.", ex);
            }
        }

        /// <summary>
        /// A newer notice overwrites one that has not been shown yet.
        /// </summary>
        private void SetClipNotice(string text)
        {
            Interlocked.Exchange<string>(ref _pendingClipNotice, text);
        }

        /// <summary>
        /// A cheap volatile read skips the common case of no notice. The exchange to null then
        /// takes the notice, so each notice is shown at most once even if a worker writes at the
        /// same moment.
        /// </summary>
        private void ShowPendingClipNotice()
        {
            if (Volatile.Read<string>(ref _pendingClipNotice) == null)
            {
                return;
            }
            string notice = Interlocked.Exchange<string>(ref _pendingClipNotice, null);
            if (string.IsNullOrEmpty(notice))
            {
                return;
            }
            try
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, notice, 0, null, false, true);
                }
            }
            catch (Exception ex)
            {
                ClipLog("Could not show the in-game notice: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the clip flags and drops any notice that was waiting.
        /// </summary>
        private void DisposeClip()
        {
            _clipRecording = false;
            _clipProcessing = false;
            Interlocked.Exchange<string>(ref _pendingClipNotice, null);
        }

        /// <summary>
        /// Asks FrameTiming for per-frame display times in milliseconds from the capture
        /// timestamps. With two or more frames it also measures the real capture rate, stores
        /// LastPlaybackReport, logs the playing time against the footage span, and checks the rate
        /// against the target and the span against the requested window within 1 s.
        /// </summary>
        private static int[] PlanFrameDurations(string label, IReadOnlyList<FrameEntry> selected, int targetFps, float windowSeconds)
        {
            int count = selected.Count;
            RelayDiagnostics.Debug(FormattableString.Invariant(
                $"[{label}] Planning frame durations: frames={count}, targetFps={targetFps} fps, requested footage={windowSeconds:0.00} s."));
            float[] times = new float[count];
            for (int i = 0; i < count; i++)
            {
                times[i] = selected[i].Time;
            }
            int[] durations = FrameTiming.ComputeDurationsMs(times, targetFps);
            // A rate cannot be measured from fewer than two timestamps, so those frames keep the
            // defaults from ComputeDurationsMs and no report is stored.
            if (count < 2)
            {
                RelayDiagnostics.Debug("[" + label + "] Too few frames to measure the capture rate; each frame keeps its default duration.");
                return durations;
            }
            CaptureRate rate = FrameTiming.MeasureRate(times, targetFps);
            long playedMs = SumMilliseconds(durations);
            LastPlaybackReport = new PlaybackReport(rate, playedMs);
            RelayDiagnostics.Info(FormattableString.Invariant(
                $"[{label}] Captured {rate}; the clip plays {playedMs / 1000d:0.00} s for {rate.SpanSeconds:0.00} s of footage (average frame {(double)playedMs / count:0} ms)."));
            RelayDiagnostics.Check(label + " capture rate", rate.EffectiveFps, targetFps, targetFps * FrameTiming.CaptureRateTolerance, "fps");
            RelayDiagnostics.Check(label + " footage length", rate.SpanSeconds, windowSeconds, FootageLengthToleranceSeconds, "s");
            return durations;
        }

        /// <summary>
        /// Called when a frame cannot be staged. The skipped frame's time is added to the last
        /// staged frame, so the video's total playing time stays close to the footage. A skipped
        /// first frame has no earlier frame, and its time is dropped.
        /// </summary>
        private static void GiveDurationToPreviousFrame(List<StagedFrame> staged, int durationMs)
        {
            int last = staged.Count - 1;
            if (last < 0)
            {
                RelayDiagnostics.Debug(string.Format("A skipped first frame ({0} ms) has no frame before it; its time is lost.", durationMs));
                return;
            }
            staged[last] = staged[last].WithAddedDuration(durationMs);
            RelayDiagnostics.Debug(string.Format("A frame could not be staged; the frame before it now lasts {0} ms.", staged[last].DurationMs));
        }

        /// <summary>
        /// Summed into a long, so the total cannot overflow an int.
        /// </summary>
        private static long SumMilliseconds(IReadOnlyList<int> durations)
        {
            long total = 0L;
            for (int i = 0; i < durations.Count; i++)
            {
                total += durations[i];
            }
            return total;
        }

        /// <summary>
        /// Captures one rolling frame at the death-video resolution after the end of the frame. The
        /// slot release works as in CaptureBossFrame.
        /// </summary>
        private IEnumerator CaptureRollingFrame()
        {
            Action release = CreateSlotRelease(_rollingScheduler);
            yield return new WaitForEndOfFrame();
            int width;
            int height;
            ClientConfig.TryGetDeathResolution(out width, out height);
            float capturedAt = Time.unscaledTime;
            // Decided when the capture is requested. While any death, boss or clip recording runs,
            // old frames are kept, because those windows can reach back beyond the normal 4.1 s.
            bool pruneAfterCapture = !_deathRecording && !_bossRecording && !_clipRecording;
            _capturePipeline.CaptureAsync(width, height,
                (rgb24, w, h) => OnRollingFrameCaptured(rgb24, w, h, capturedAt, pruneAfterCapture, release),
                release, ScreenCapturePipeline.ReadbackStyle.Rgb24);
        }

        /// <summary>
        /// Encodes the readback to JPEG at quality 85 and appends it. When pruning is allowed,
        /// frames older than 4.1 s are dropped: a frame at 20.0 s leaves frames from 15.9 s onward.
        /// </summary>
        private void OnRollingFrameCaptured(byte[] rgb24, int width, int height, float capturedAt, bool pruneAfterCapture, Action release)
        {
            try
            {
                EnsureFrameEncodeTexture(width, height);
                _frameEncodeTexture.LoadRawTextureData(rgb24);
                _frameEncodeTexture.Apply(false, false);
                byte[] jpg = ImageConversion.EncodeToJPG(_frameEncodeTexture, 85);
                if (jpg == null || jpg.Length == 0)
                {
                    return;
                }
                float cutoff = capturedAt - RollingBufferSeconds;
                lock (_sync)
                {
                    _frames.Add(new FrameEntry { Data = jpg, Time = capturedAt });
                    if (pruneAfterCapture)
                    {
                        PruneRollingFramesLocked(cutoff);
                    }
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Death frame capture failed.", ex);
            }
            finally
            {
                release();
            }
        }

        /// <summary>
        /// A new size arrives when TryGetDeathResolution reports different dimensions. The buffer
        /// is then emptied, so one video never mixes two frame sizes.
        /// </summary>
        private void EnsureFrameEncodeTexture(int width, int height)
        {
            if (_frameEncodeTexture != null && _frameEncodeWidth == width && _frameEncodeHeight == height)
            {
                return;
            }
            if (_frameEncodeTexture != null)
            {
                Object.Destroy(_frameEncodeTexture);
                // Frames of the old size cannot go into one video with the new ones (img2webp refuses it).
                lock (_sync) _frames.Clear();
            }
            _frameEncodeTexture = new Texture2D(width, height, TextureFormat.RGB24, false);
            _frameEncodeWidth = width;
            _frameEncodeHeight = height;
        }

        /// <summary>
        /// The caller must hold _sync. Walking backwards keeps indexes valid while RemoveAt shifts
        /// later entries.
        /// </summary>
        private void PruneRollingFramesLocked(float cutoff)
        {
            for (int i = _frames.Count - 1; i >= 0; i--)
            {
                if (_frames[i].Time < cutoff)
                {
                    _frames.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Remembers the last hit and its time for the death message, snapshots the attacker, and
        /// refreshes the remembered player and name while the player object exists.
        /// </summary>
        internal void RecordLocalPlayerHit(HitData hit)
        {
            if (hit == null)
            {
                return;
            }
            _lastLocalPlayerHit = hit;
            _lastLocalPlayerHitTime = Time.unscaledTime;
            CaptureAttackerSnapshot(hit);
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                _lastKnownLocalPlayer = player;
                _lastKnownPlayerName = ClientTextUtils.GetLocalPlayerName();
                _haveKnownLocalPlayer = true;
            }
        }

        /// <summary>
        /// Keeps a copy of the attacker taken at the moment of the hit. A hit with no attacker, a
        /// self-hit, or a snapshot that comes back null leaves the earlier snapshot in place.
        /// Errors are only logged at debug level.
        /// </summary>
        private void CaptureAttackerSnapshot(HitData hit)
        {
            try
            {
                if (hit == null || !hit.HaveAttacker() || ZNetScene.instance == null)
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                if (attacker == null || ReferenceEquals(attacker, Player.m_localPlayer))
                {
                    return;
                }
                AttackerInfo info = AttackerInfo.FromCharacter(attacker, hit.m_attacker);
                if (info != null)
                {
                    _lastAttacker = info;
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Debug("Could not snapshot attacker: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles a death at most once per Player object. A direct death signal is handled at
        /// once. A poll that first sees health at or below zero only records the frame, and the
        /// death is handled on a later frame's poll. An exception from GetHealth counts as alive.
        /// </summary>
        internal void CheckLocalPlayerDeath(Player player, bool fromOnDeathSignal = false)
        {
            if (SessionLifecycle.IsTearingDown)
            {
                return;
            }
            if (player == null || player != Player.m_localPlayer || _deathEventHandledForCurrentPlayer)
            {
                return;
            }
            try
            {
                if (player.GetHealth() > 0f)
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }
            if (!fromOnDeathSignal)
            {
                int frame = Time.frameCount;
                if (_pendingDeathFrame < 0)
                {
                    _pendingDeathFrame = frame;
                    return;
                }
                if (frame <= _pendingDeathFrame)
                {
                    return;
                }
            }
            HandleDeathIndependentOfHitData(player);
        }

        /// <summary>
        /// Runs every Tick. During teardown it waits either for the game to stop shutting down and
        /// a different Player object to appear, which starts a new session with reset state, or
        /// stays quiet. A new local Player resets the per-player death state. A player that
        /// disappears outside shutdown, without a handled death, is reported as a death under the
        /// last known name.
        /// </summary>
        private void CheckLocalPlayerLifecycle()
        {
            Player current = Player.m_localPlayer;
            if (SessionLifecycle.IsTearingDown)
            {
                bool gameStillShuttingDown = false;
                try
                {
                    gameStillShuttingDown = Game.instance != null && Game.instance.IsShuttingDown();
                }
                catch (Exception)
                {
                    // treated as not shutting down
                }
                // While no player exists, the game is still shutting down, or the same Player
                // object is still present, the session stays torn down.
                if (current == null || gameStillShuttingDown)
                {
                    _haveKnownLocalPlayer = false;
                    return;
                }
                if (ReferenceEquals(current, _lastKnownLocalPlayer))
                {
                    _haveKnownLocalPlayer = false;
                    return;
                }
                // A different Player object after teardown starts a new session, and every
                // per-player death field goes back to its starting value.
                SessionLifecycle.ResetForNewSession();
                _lastKnownLocalPlayer = null;
                _deathEventHandledForCurrentPlayer = false;
                _lastLocalPlayerHit = null;
                _lastLocalPlayerHitTime = -99999f;
                _lastAttacker = null;
                _pendingDeathFrame = -1;
            }
            if (current != null)
            {
                if (!ReferenceEquals(current, _lastKnownLocalPlayer))
                {
                    _lastKnownLocalPlayer = current;
                    _lastKnownPlayerName = ClientTextUtils.GetLocalPlayerName();
                    _haveKnownLocalPlayer = true;
                    _deathEventHandledForCurrentPlayer = false;
                    _lastLocalPlayerHit = null;
                    _lastLocalPlayerHitTime = -99999f;
                    _lastAttacker = null;
                    _pendingDeathFrame = -1;
                }
                CheckLocalPlayerDeath(current, false);
                return;
            }
            // A game shutdown marks teardown, so the player vanishing during shutdown is not taken
            // as a death.
            if (Game.instance != null && Game.instance.IsShuttingDown())
            {
                _haveKnownLocalPlayer = false;
                SessionLifecycle.MarkTearingDown("Game.IsShuttingDown");
                return;
            }
            // The local player disappeared without a handled death and without a shutdown, so a
            // death is reported with a null player and the last known name.
            if (_haveKnownLocalPlayer && !_deathEventHandledForCurrentPlayer)
            {
                HandleDeathIndependentOfHitData(null);
                _haveKnownLocalPlayer = false;
            }
        }

        /// <summary>
        /// Builds the death message from the last recorded hit, which may be null, the player name
        /// and the attacker snapshot, adds the finishing-hit details and reports it. The flag set
        /// first keeps every later call for this player from reporting again.
        /// </summary>
        private void HandleDeathIndependentOfHitData(Player player)
        {
            if (_deathEventHandledForCurrentPlayer)
            {
                return;
            }
            _deathEventHandledForCurrentPlayer = true;
            string playerName = _lastKnownPlayerName;
            if (player != null)
            {
                playerName = ClientTextUtils.GetLocalPlayerName();
            }
            HitData hit = _lastLocalPlayerHit;
            DeathMessage message = DeathMessageBuilder.GetDeathMessage(hit, playerName, _lastAttacker);
            DeathMessageBuilder.AttachFinishingHit(message, hit);
            NotifyDeath(playerName, message);
        }

        internal void ScheduleGameChatShout(string gameText)
        {
            _host.StartCoroutine(SendDeathShoutDelayed(gameText));
        }

        /// <summary>
        /// Waits 5 s of unscaled time, then drops the shout if the game is quitting or the session
        /// is being torn down.
        /// </summary>
        private IEnumerator SendDeathShoutDelayed(string gameText)
        {
            float sendAt = Time.unscaledTime + DeathShoutDelaySeconds;
            while (Time.unscaledTime < sendAt)
            {
                yield return null;
            }
            if (QuitRequested || SessionLifecycle.IsTearingDown)
            {
                yield break;
            }
            ValheimDiscordRelayPlugin.SendDeathShout(gameText);
        }

        /// <summary>
        /// Produces a flat key=value summary. A null message gives
        /// killer=none;level=0;boss=False;cause=;text=
        /// </summary>
        private static string DescribeForTests(DeathMessage message)
        {
            AttackerInfo killer = message == null ? null : message.Killer;
            return "killer=" + (killer != null ? (killer.PrefabName ?? killer.Name) : "none")
                + ";level=" + (killer == null ? 0 : killer.Level).ToString()
                + ";boss=" + (killer != null && killer.IsBoss).ToString()
                + ";cause=" + (message == null ? string.Empty : message.CauseName)
                + ";text=" + (message == null ? string.Empty : message.Game);
        }

        /// <summary>
        /// Reports the local player's death. It always updates the counters and the ReportTracker
        /// report, unless teardown suppresses it. If death reporting is on, it schedules the chat
        /// shout and then sends a message only, or starts a video recording, depending on the
        /// webhook, the video setting, a repeat within 30 s, and whether a video is already
        /// recording or being processed.
        /// </summary>
        internal void NotifyDeath(string playerName, DeathMessage message)
        {
            string gameText = message == null ? null : message.Game;
            string discordText = DeathMessageBuilder.WrapForDiscord(message == null ? null : message.Discord);
            if (SessionLifecycle.IsTearingDown)
            {
                RelayDiagnostics.Debug("[DeathVideo] Suppressed death notification during session teardown. Player='" + playerName + "'.");
                return;
            }
            RelayDiagnostics.Info("Death detected. Player='" + playerName + "', Message='" + gameText + "'.");
            DeathCount++;
            LastDeathSummary = DescribeForTests(message);
            AttackerInfo killer = message != null ? message.Killer : null;
            DeathReport report = new DeathReport
            {
                PlayerName = playerName,
                KillerPrefab = killer == null ? null : (killer.PrefabName ?? killer.Name),
                KillerNameKey = killer != null ? killer.NameKey : null,
                DeathText = gameText,
                KilledByPlayer = killer != null && killer.IsPlayer,
                KillerObjectKey = killer != null && killer.IsGameBoss ? killer.ObjectKey : null,
                FinishingDamage = message != null ? message.FinishingDamage : 0f,
                FinishingType = message != null ? message.FinishingType : null,
                EnvironmentCause = message != null ? message.CauseName : null
            };
            ReportTracker.OnLocalPlayerDeath(report);
            if (!ClientConfig.DeathsActive)
            {
                RelayDiagnostics.Info("Death detected, but [Player Deaths] Server - Enabled or Client - Enabled is turned off; no shout, message or video will be sent.");
                return;
            }
            _host.StartCoroutine(SendDeathShoutDelayed(gameText));
            if (string.IsNullOrWhiteSpace(ClientConfig.DeathVideoWebhookUrl.Value))
            {
                RelayDiagnostics.Warning("Death detected, but [Player Deaths] Server - Webhook URL is empty; no video or message will be sent.");
                return;
            }
            // With video off, the message is still sent, with an Unknown killer text when the
            // builder gave none.
            if (!ClientConfig.DeathVideoEnabled.Value)
            {
                string sender = string.IsNullOrWhiteSpace(playerName) ? "Valheim Player" : playerName;
                string text = string.IsNullOrWhiteSpace(discordText)
                    ? DeathMessageBuilder.WrapForDiscord(sender.Replace("`", "'") + " got killed by Unknown.")
                    : discordText;
                RelayDiagnostics.Info("[Player Deaths] Client - Video Enabled is off; sending the death message without a video.");
                // The request runs off the main thread, so a slow webhook does not freeze the game.
                ThreadPool.QueueUserWorkItem(_ => SendDeathMessageOnly(sender, text));
                return;
            }
            float now = Time.unscaledTime;
            // Deaths at 100 s and 125 s are 25 s apart, so the second is a repeat. The time is
            // updated for repeats too, so a chain of deaths each within 30 s of the one before
            // stays message-only.
            bool repeatDeath = now - _lastDeathEventTime < RepeatDeathMessageWindowSeconds;
            _lastDeathEventTime = now;
            if (repeatDeath || _deathRecording || _deathProcessing)
            {
                string safeName = (string.IsNullOrWhiteSpace(playerName) ? "Valheim Player" : playerName).Replace("`", "'");
                string quote = message == null ? null : message.Discord;
                if (string.IsNullOrWhiteSpace(quote))
                {
                    quote = safeName + " got killed by Unknown.";
                }
                string repeatText = quote.Trim() + "\n" + safeName
                    + " died again in a very short time, maybe fight an enemy of your size: T.W.I.G.\nNo video recording of this unfortunate death will be presented.";
                RelayDiagnostics.Info("Repeat death detected within the 30-second death-video window; sending message only.");
                ThreadPool.QueueUserWorkItem(_ => SendDeathMessageOnly(playerName, DeathMessageBuilder.WrapForDiscord(repeatText)));
                return;
            }
            DebugLog("Death detected. Player='" + playerName + "', Message='" + gameText + "'.");
            DebugLog("Settings: FPS=" + ClientConfig.DeathVideoFps.Value.ToString() + ", Resolution=" + ClientConfig.DeathVideoResolution.Value
                + ", Pre=" + ClientConfig.DeathVideoPreDuration.Value.ToString() + ", Post=" + ClientConfig.DeathVideoPostDuration.Value.ToString());
            // The player and the quote are written under _sync because OnApplicationQuitting reads
            // them under the same lock.
            lock (_sync)
            {
                _deathRecording = true;
                _deathPlayer = string.IsNullOrWhiteSpace(playerName) ? "Valheim Player" : playerName;
                _deathMessage = string.IsNullOrWhiteSpace(discordText)
                    ? DeathMessageBuilder.WrapForDiscord(_deathPlayer.Replace("`", "'") + " got killed by Unknown.")
                    : discordText;
                _deathTime = Time.unscaledTime;
                _deathQuote = message == null ? null : message.Discord;
                // Resets delivery for this new death, so exactly one later path can claim it.
                Interlocked.Exchange(ref _deathDelivery, 0);
            }
            // The death camera gets the killer and the same clamped post-duration that the
            // recording waits for.
            DeathCamera.Begin(message == null ? null : message.Killer, Mathf.Clamp(ClientConfig.DeathVideoPostDuration.Value, 2, 4));
            _host.StartCoroutine(FinishDeathRecording());
        }

        /// <summary>
        /// Waits for the post-death window, selects the rolling frames between the pre-death start
        /// and the post-death end in time order, plans their durations, and hands staging and
        /// encoding to a worker. If the worker throws, it falls back to the text message.
        /// </summary>
        private IEnumerator FinishDeathRecording()
        {
            float postEnd = _deathTime + Mathf.Clamp(ClientConfig.DeathVideoPostDuration.Value, 2, 4);
            while (Time.unscaledTime < postEnd)
            {
                yield return null;
            }
            _deathRecording = false;
            _deathProcessing = true;
            List<FrameEntry> selected = new List<FrameEntry>();
            string player;
            string deathMessage;
            float windowStart;
            lock (_sync)
            {
                player = _deathPlayer;
                deathMessage = _deathMessage;
                // A death at 60 s with 3 s before and after selects frames stamped 57 to 63 s.
                windowStart = _deathTime - Mathf.Clamp(ClientConfig.DeathVideoPreDuration.Value, 2, 4);
                for (int i = 0; i < _frames.Count; i++)
                {
                    FrameEntry frame = _frames[i];
                    if (frame.Time >= windowStart && frame.Time <= postEnd)
                    {
                        selected.Add(frame);
                    }
                }
                selected.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
            DebugLog("Death capture complete. Selected " + selected.Count.ToString() + " frames.");
            int fps = Mathf.Clamp(ClientConfig.DeathVideoFps.Value, 20, 30);
            int[] durations = PlanFrameDurations("Death", selected, fps, postEnd - windowStart);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    List<StagedFrame> staged = StageDeathFrames(selected, durations, "");
                    DebugLog("Death frame staging complete. Staged " + staged.Count.ToString() + " of " + selected.Count.ToString() + " frames.");
                    ProcessDeathVideo(player, deathMessage, staged);
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Error("Death video processing failed unexpectedly.", ex);
                    SendDeathMessageOnlyOnce(player, deathMessage);
                    _deathProcessing = false;
                }
            });
        }

        /// <summary>
        /// Writes the frames as frame-00000.jpg and upward into a new folder under DeathEncoding,
        /// named by the prefix and a UTC timestamp down to milliseconds. There must be exactly one
        /// duration per frame. Empty or unwritable frames are skipped and their time goes to the
        /// previous staged frame. If the folder cannot be created, an empty list is returned.
        /// </summary>
        private List<StagedFrame> StageDeathFrames(List<FrameEntry> frames, IReadOnlyList<int> durationsMs, string directoryPrefix = "")
        {
            if (durationsMs == null || durationsMs.Count != frames.Count)
            {
                throw new ArgumentException(string.Format("Every frame needs a duration: {0} frames, {1} durations.",
                    frames.Count, durationsMs == null ? 0 : durationsMs.Count), "durationsMs");
            }
            List<StagedFrame> staged = new List<StagedFrame>(frames.Count);
            string stagingDirectory = Path.Combine(_encodingRootDirectory, "DeathEncoding",
                directoryPrefix + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff"));
            try
            {
                Directory.CreateDirectory(stagingDirectory);
                for (int i = 0; i < frames.Count; i++)
                {
                    // Staging stops as soon as a quit is seen, and the frames written so far are
                    // returned.
                    if (QuitRequested)
                    {
                        DebugLog("Frame staging stopped: the game is quitting.");
                        break;
                    }
                    string framePath = Path.Combine(stagingDirectory, "frame-" + i.ToString("D5") + ".jpg");
                    try
                    {
                        byte[] data = frames[i].Data;
                        if (data == null || data.Length == 0)
                        {
                            RelayDiagnostics.Error("Buffered death frame was empty; skipping.");
                            DebugLog("ERROR: Buffered death frame was empty; skipping.");
                            GiveDurationToPreviousFrame(staged, durationsMs[i]);
                            continue;
                        }
                        File.WriteAllBytes(framePath, data);
                        staged.Add(new StagedFrame(framePath, durationsMs[i]));
                    }
                    catch (Exception ex)
                    {
                        RelayDiagnostics.Error("Could not stage death frame '" + framePath + "'.", ex);
                        DebugLog("ERROR: Could not stage death frame '" + framePath + "': " + ex);
                        GiveDurationToPreviousFrame(staged, durationsMs[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Could not create death-frame staging directory.", ex);
                DebugLog("ERROR: Could not create death-frame staging directory: " + ex);
            }
            return staged;
        }

        /// <summary>
        /// Worker side of a death video. It encodes and uploads the staged frames with the death
        /// message as text, and falls back to a single text-only message when nothing was staged,
        /// every attempt fails, or an exception occurs, except while quitting. The finally block
        /// deletes the staged frames and their folder.
        /// </summary>
        private void ProcessDeathVideo(string player, string deathMessage, List<StagedFrame> frames)
        {
            DebugLog("Beginning WebP processing. Player='" + player + "', Message='" + deathMessage + "', Frames="
                + (frames == null ? 0 : frames.Count).ToString() + ".");
            if (frames == null || frames.Count == 0)
            {
                SendDeathMessageOnlyOnce(player, deathMessage);
                _deathProcessing = false;
                return;
            }
            frames.Sort(StagedFrame.CompareByFilePath);
            string directory = Path.GetDirectoryName(frames[0].FilePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = _encodingRootDirectory;
            }
            string stamp = DateTime.UtcNow.ToString("HHmmss");
            // The Discord attachment is named after the player, while the file on disk keeps a
            // plain death- name inside the staging folder.
            string attachmentName = ClientTextUtils.SafeFileNamePart(player, "player", 40) + "-death-" + stamp + ".webp";
            string outputPath = null;
            try
            {
                outputPath = Path.Combine(directory, "death-" + stamp + ".webp");
                if (QuitRequested)
                {
                    DebugLog("Death video skipped: the game is quitting.");
                    return;
                }
                if (!WebPTool.IsAvailable())
                {
                    throw new InvalidOperationException("Embedded WebP encoder is not available. " + WebPTool.GetStatus());
                }
                string deathText = deathMessage;
                bool uploaded = false;
                int[] qualities = { 80, 65, 50, 35 };
                int[] methods = { 6, 5, 4, 3 };
                for (int attempt = 0; attempt < qualities.Length && !uploaded; attempt++)
                {
                    if (QuitRequested)
                    {
                        break;
                    }
                    string attemptNumber = (attempt + 1).ToString();
                    DebugLog("WebP attempt " + attemptNumber + "/4: quality=" + qualities[attempt].ToString() + ", method=" + methods[attempt].ToString() + ".");
                    SafeDelete(outputPath);
                    if (!WebPTool.EncodeAnimation(frames, outputPath, qualities[attempt], methods[attempt]))
                    {
                        DebugLog("WebP attempt " + attemptNumber + " failed during encoding.");
                        continue;
                    }
                    if (!File.Exists(outputPath))
                    {
                        DebugLog("WebP attempt " + attemptNumber + " reported success but output file was missing.");
                        continue;
                    }
                    long size = new FileInfo(outputPath).Length;
                    DebugLog("WebP attempt " + attemptNumber + " produced " + size.ToString() + " bytes.");
                    if (size > MaxUploadBytes)
                    {
                        DebugLog("WebP attempt " + attemptNumber + " exceeded 20 MiB and was rejected.");
                        continue;
                    }
                    byte[] fileBytes = File.ReadAllBytes(outputPath);
                    string deathHook = ClientConfig.DeathVideoWebhookUrl.Value.Trim();
                    string deathUser = ClientTextUtils.SanitizeUsername(player);
                    bool tooLarge;
                    if (UploadWithRetry(() => SendWebhookFile(deathHook, deathUser, attachmentName, "image/webp", fileBytes, deathText, null), out tooLarge))
                    {
                        uploaded = true;
                        // Claiming delivery here keeps the text fallback and the quit message from
                        // also reporting this death.
                        Interlocked.Exchange(ref _deathDelivery, 1);
                        DebugLog("Death WebP uploaded successfully.");
                    }
                    else if (tooLarge)
                    {
                        DebugLog("Death WebP attempt " + attemptNumber + " was too large for Discord; trying a smaller encode.");
                    }
                    else
                    {
                        DebugLog("Death WebP upload failed; not re-encoding (the file was not the problem).");
                        break;
                    }
                }
                // Deleted before the fallback message, so the file does not linger while the
                // message is sent.
                SafeDelete(outputPath);
                if (!uploaded)
                {
                    if (QuitRequested)
                    {
                        DebugLog("Death video abandoned: the game is quitting.");
                    }
                    else
                    {
                        DebugLog("All WebP attempts failed; sending text-only death message.");
                        SendDeathMessageOnlyOnce(player, deathMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Death WebP processing failed.", ex);
                SafeDelete(outputPath);
                SendDeathMessageOnlyOnce(player, deathMessage);
            }
            finally
            {
                foreach (StagedFrame frame in frames)
                {
                    SafeDelete(frame.FilePath);
                }
                try
                {
                    if (frames.Count > 0)
                    {
                        string stagingDirectory = Path.GetDirectoryName(frames[0].FilePath);
                        if (!string.IsNullOrWhiteSpace(stagingDirectory) && Directory.Exists(stagingDirectory)
                            && !string.IsNullOrWhiteSpace(_encodingRootDirectory)
                            && stagingDirectory.IndexOf(Path.Combine(_encodingRootDirectory, "DeathEncoding"), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            Directory.Delete(stagingDirectory, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Error("Could not remove temporary death encoding directory.", ex);
                }
                _deathProcessing = false;
            }
        }

        /// <summary>
        /// Sends the text message only if delivery is still undecided. The compare-and-swap lets
        /// only one of the worker and the quit path report the death, and nothing is sent while
        /// quitting.
        /// </summary>
        private void SendDeathMessageOnlyOnce(string player, string deathMessage)
        {
            if (QuitRequested)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _deathDelivery, 1, 0) != 0)
            {
                return;
            }
            SendDeathMessageOnly(player, deathMessage);
        }

        /// <summary>
        /// Reads the webhook fresh and sends a plain JSON message with a 15 s timeout. Errors are
        /// logged and not rethrown, so the thread-pool callers need no handler.
        /// </summary>
        private void SendDeathMessageOnly(string player, string deathMessage)
        {
            try
            {
                string webhookUrl = ClientConfig.DeathVideoWebhookUrl.Value.Trim();
                if (webhookUrl.Length == 0)
                {
                    RelayDiagnostics.Debug("[Death] No death webhook is set; the death message is not sent.");
                    return;
                }
                SendWebhookJson(webhookUrl, ClientTextUtils.SanitizeUsername(player), deathMessage, 15000);
                RelayDiagnostics.Info("[Death] Death message sent to the death webhook.");
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Could not send death message.", ex);
            }
        }

        /// <summary>
        /// Tries the strategies in order, each at the end of a frame with a 3 s timeout, and
        /// accepts the first image that is not black. The last black image is kept as a fallback. A
        /// recovery by a strategy other than the first is saved, and the chosen image is queued for
        /// upload. The finally block releases scratch buffers and schedules the idle texture
        /// release.
        /// </summary>
        private IEnumerator CaptureManualScreenshot()
        {
            _screenshotInProgress = true;
            _screenshotIdleReleaseAt = 0f;
            try
            {
                string webhookUrl = ClientConfig.ScreenshotWebhookFor(_screenshotMode);
                if (webhookUrl.Length == 0)
                {
                    RelayDiagnostics.Warning("Screenshot (" + _screenshotMode.ToString() + ") requested, but no webhook is set for it and [Screenshots] Server - Webhook URL is empty.");
                    yield break;
                }
                string playerName = ClientConfig.IncludeScreenshotPlayerName.Value ? ClientTextUtils.GetLocalPlayerName() : "Valheim Player";
                ScreenshotStrategy[] order = BuildScreenshotStrategyOrder();
                // The order always has five entries: the preferred strategy, the other three, then
                // BufferedFrame. Index 3 is therefore the last full-size capture, and only that
                // attempt encodes a black frame, so a black fallback image can exist when
                // everything fails.
                int lastCaptureIndex = order.Length - 2;
                string context = DescribeScreenshotContext();
                // When the first strategy needs GPU textures the pipeline does not have live yet,
                // the code waits a frame and warms the pipeline up before the first attempt.
                bool freshTextures = order[0] != ScreenshotStrategy.Synchronous
                    && (_screenshotPipeline == null || !_screenshotPipeline.HasLiveTextures);
                if (freshTextures)
                {
                    yield return new WaitForEndOfFrame();
                    if (_screenshotPipeline == null)
                    {
                        _screenshotPipeline = new ScreenCapturePipeline();
                    }
                    _screenshotPipeline.WarmUp();
                }
                ScreenshotAttempt accepted = null;
                ScreenshotAttempt blackFallback = null;
                int goodIndex = -1;
                ScreenshotStrategy goodStrategy = order[0];
                for (int i = 0; i < order.Length; i++)
                {
                    ScreenshotStrategy strategy = order[i];
                    bool isLastAttempt = i == order.Length - 1;
                    string attemptLabel = "Screenshot attempt " + (i + 1).ToString() + "/" + order.Length.ToString() + " (" + strategy.ToString() + ")";
                    yield return new WaitForEndOfFrame();
                    ScreenshotAttempt attempt = new ScreenshotAttempt();
                    StartScreenshotAttempt(strategy, attempt, i == lastCaptureIndex);
                    float deadline = Time.unscaledTime + ScreenshotAttemptTimeoutSeconds;
                    while (!attempt.Done && Time.unscaledTime < deadline)
                    {
                        yield return null;
                    }
                    if (!attempt.Done)
                    {
                        // Marked Abandoned, so a readback that arrives late is ignored by
                        // OnScreenshotAttemptCaptured and by the failure callback.
                        attempt.Abandoned = true;
                        RelayDiagnostics.Warning(attemptLabel + " timed out waiting for the GPU readback" + (isLastAttempt ? "." : "; retrying."));
                        continue;
                    }
                    if (!attempt.Failed && !attempt.Black && attempt.Image != null)
                    {
                        accepted = attempt;
                        goodIndex = i;
                        goodStrategy = strategy;
                        break;
                    }
                    // A black image that did encode is kept. A later one replaces it, so the
                    // fallback is the last image produced.
                    if (attempt.Image != null)
                    {
                        blackFallback = attempt;
                    }
                    if (attempt.Failed)
                    {
                        RelayDiagnostics.Warning(attemptLabel + " failed" + (string.IsNullOrEmpty(attempt.Note) ? string.Empty : ": " + attempt.Note)
                            + (isLastAttempt ? "." : "; retrying."));
                    }
                    else
                    {
                        RelayDiagnostics.Warning(attemptLabel + " came back black (" + attempt.Stats.ToString() + ")" + (isLastAttempt ? "." : "; retrying."));
                    }
                }
                RelayDiagnostics.Info("Screenshot context: " + context + ", freshTextures=" + freshTextures.ToString() + ", "
                    + (_screenshotPipeline != null ? _screenshotPipeline.DescribeTextures() : "captureTexture=none") + ".");
                // A BufferedFrame success is only logged and never saved, so a full-size strategy
                // stays first next time.
                if (accepted != null && goodStrategy == ScreenshotStrategy.BufferedFrame)
                {
                    RelayDiagnostics.Warning("Every full-size capture strategy failed or came back black; sending the newest buffered death-video frame instead ("
                        + accepted.Width.ToString() + "x" + accepted.Height.ToString() + ", " + accepted.Stats.ToString() + ").");
                }
                else if (accepted != null && goodIndex > 0)
                {
                    _screenshotStrategy = goodStrategy;
                    SaveScreenshotStrategy(goodStrategy);
                    RelayDiagnostics.Info("Screenshot recovered with the " + goodStrategy.ToString() + " strategy after " + goodIndex.ToString()
                        + " black/failed attempt(s); it is saved as this PC's first-choice strategy from now on.");
                }
                if (accepted != null)
                {
                    RelayDiagnostics.Info("Screenshot captured with the " + goodStrategy.ToString() + " strategy (attempt " + (goodIndex + 1).ToString()
                        + "/" + order.Length.ToString() + "): " + accepted.Width.ToString() + "x" + accepted.Height.ToString() + ", "
                        + accepted.Stats.ToString() + ", " + accepted.Extension.ToUpperInvariant() + " " + (accepted.Image.Length / 1024).ToString() + " KB.");
                }
                ScreenshotAttempt result = accepted;
                if (result == null)
                {
                    result = blackFallback;
                    if (result != null)
                    {
                        RelayDiagnostics.Warning("Every screenshot attempt was black or failed; sending the last frame anyway (the screen may genuinely be black).");
                    }
                }
                if (result == null)
                {
                    RelayDiagnostics.Error("Screenshot capture failed: no attempt produced an image.");
                    yield break;
                }
                // The mode suffix marks HUD-free shots in the file name, after any -buffered
                // suffix from the fallback.
                QueueScreenshotUpload(webhookUrl, playerName, result.Image, result.Extension, result.ContentType,
                    result.FilenameSuffix + ModeFileSuffix(_screenshotMode));
            }
            finally
            {
                _screenshotInProgress = false;
                if (_screenshotPipeline != null)
                {
                    _screenshotPipeline.ReleaseScratchBuffers();
                    _screenshotIdleReleaseAt = Time.unscaledTime + ScreenshotIdleReleaseSeconds;
                }
            }
        }

        /// <summary>
        /// Synchronous and BufferedFrame finish within this call. The other strategies start an
        /// asynchronous full-screen readback: Native reads back native RGBA32, Blit reads RGB24
        /// through a blit, and Direct reads plain RGB24. Any start error marks the attempt failed
        /// and done.
        /// </summary>
        private void StartScreenshotAttempt(ScreenshotStrategy strategy, ScreenshotAttempt attempt, bool encodeEvenIfBlack)
        {
            try
            {
                if (strategy == ScreenshotStrategy.Synchronous)
                {
                    CaptureScreenshotSynchronously(attempt, encodeEvenIfBlack);
                    return;
                }
                if (strategy == ScreenshotStrategy.BufferedFrame)
                {
                    // The buffered-frame fallback is refused for every mode except Normal.
                    if (_screenshotMode != ScreenshotMode.Normal)
                    {
                        attempt.Failed = true;
                        attempt.Note = "buffered frames are not used for HUD-free screenshots";
                        attempt.Done = true;
                        return;
                    }
                    CaptureScreenshotFromBufferedFrame(attempt);
                    return;
                }
                if (_screenshotPipeline == null)
                {
                    _screenshotPipeline = new ScreenCapturePipeline();
                }
                ScreenCapturePipeline.ReadbackStyle style = ScreenCapturePipeline.ReadbackStyle.Rgb24;
                if (strategy == ScreenshotStrategy.Native)
                {
                    style = ScreenCapturePipeline.ReadbackStyle.NativeRgba32;
                }
                else if (strategy == ScreenshotStrategy.Blit)
                {
                    style = ScreenCapturePipeline.ReadbackStyle.Rgb24ViaBlit;
                }
                _screenshotPipeline.CaptureAsync(Screen.width, Screen.height,
                    (rgb24, w, h) => OnScreenshotAttemptCaptured(attempt, rgb24, w, h, encodeEvenIfBlack),
                    () =>
                    {
                        if (!attempt.Abandoned)
                        {
                            attempt.Failed = true;
                            attempt.Done = true;
                        }
                    },
                    style);
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Screenshot attempt (" + strategy.ToString() + ") could not start.", ex);
                attempt.Failed = true;
                attempt.Done = true;
            }
        }

        /// <summary>
        /// Ignores readbacks for abandoned attempts. It measures brightness to decide black, and
        /// encodes a PNG unless the frame is black and black frames are not wanted. Done is set in
        /// finally, so the waiting coroutine always sees completion.
        /// </summary>
        private void OnScreenshotAttemptCaptured(ScreenshotAttempt attempt, byte[] rgb24, int width, int height, bool encodeEvenIfBlack)
        {
            if (attempt.Abandoned)
            {
                return;
            }
            try
            {
                attempt.Width = width;
                attempt.Height = height;
                attempt.Stats = FrameMeasure.MeasureRgb24(rgb24);
                attempt.Black = attempt.Stats.IsBlack;
                if (!attempt.Black || encodeEvenIfBlack)
                {
                    attempt.Image = EncodeScreenshotPng(rgb24, width, height);
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Manual screenshot capture failed.", ex);
                attempt.Failed = true;
            }
            finally
            {
                attempt.Done = true;
            }
        }

        /// <summary>
        /// Takes the screen with ScreenCapture.CaptureScreenshotAsTexture and measures it. It
        /// copies the pixels into an RGB24 texture, which drops alpha, then encodes a PNG. Both
        /// textures are destroyed on every path.
        /// </summary>
        private void CaptureScreenshotSynchronously(ScreenshotAttempt attempt, bool encodeEvenIfBlack)
        {
            Texture2D captured = null;
            Texture2D converted = null;
            try
            {
                captured = ScreenCapture.CaptureScreenshotAsTexture();
                if (captured == null)
                {
                    attempt.Failed = true;
                    return;
                }
                attempt.Width = captured.width;
                attempt.Height = captured.height;
                Color32[] pixels = captured.GetPixels32();
                attempt.Stats = FrameMeasure.MeasureColors(pixels);
                attempt.Black = attempt.Stats.IsBlack;
                if (attempt.Black && !encodeEvenIfBlack)
                {
                    return;
                }
                converted = new Texture2D(captured.width, captured.height, TextureFormat.RGB24, false);
                converted.SetPixels32(pixels);
                converted.Apply(false, false);
                byte[] png = ImageConversion.EncodeToPNG(converted);
                if (png == null || png.Length == 0)
                {
                    attempt.Failed = true;
                }
                else
                {
                    attempt.Image = png;
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Synchronous screenshot capture failed.", ex);
                attempt.Failed = true;
            }
            finally
            {
                if (captured != null)
                {
                    Object.Destroy(captured);
                }
                if (converted != null)
                {
                    Object.Destroy(converted);
                }
                attempt.Done = true;
            }
        }

        /// <summary>
        /// Uses the newest rolling frame when it is at most 3 s old and not black. Its JPEG bytes
        /// are sent unchanged with a jpg extension and a -buffered suffix. The frame is decoded
        /// only to measure it.
        /// </summary>
        private void CaptureScreenshotFromBufferedFrame(ScreenshotAttempt attempt)
        {
            Texture2D decoded = null;
            try
            {
                float ageSeconds;
                FrameEntry newest = GetNewestBufferedFrame(out ageSeconds);
                if (newest == null || newest.Data == null)
                {
                    attempt.Failed = true;
                    attempt.Note = "no buffered death-video frame (death-video recording is off or has not captured yet)";
                    return;
                }
                if (ageSeconds > BufferedFrameMaxAgeSeconds)
                {
                    attempt.Failed = true;
                    attempt.Note = "the newest buffered frame is " + ageSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s old";
                    return;
                }
                // The 2x2 size is only a starting size; the width and height are read from the
                // texture after the image is loaded into it.
                decoded = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (!ImageConversionCompat.LoadImage(decoded, newest.Data, false))
                {
                    attempt.Failed = true;
                    attempt.Note = "the buffered frame could not be decoded";
                    return;
                }
                attempt.Width = decoded.width;
                attempt.Height = decoded.height;
                attempt.Stats = FrameMeasure.MeasureColors(decoded.GetPixels32());
                attempt.Black = attempt.Stats.IsBlack;
                if (attempt.Black)
                {
                    return;
                }
                attempt.Image = newest.Data;
                attempt.Extension = "jpg";
                attempt.ContentType = "image/jpeg";
                attempt.FilenameSuffix = "-buffered";
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Buffered-frame screenshot fallback failed.", ex);
                attempt.Failed = true;
            }
            finally
            {
                if (decoded != null)
                {
                    Object.Destroy(decoded);
                }
                attempt.Done = true;
            }
        }

        /// <summary>
        /// Scans for the largest timestamp instead of relying on list order, and reports that
        /// frame's age in unscaled seconds. It returns null with an age of 0 when the buffer is
        /// empty.
        /// </summary>
        private FrameEntry GetNewestBufferedFrame(out float ageSeconds)
        {
            ageSeconds = 0f;
            lock (_sync)
            {
                FrameEntry newest = null;
                for (int i = 0; i < _frames.Count; i++)
                {
                    if (newest == null || _frames[i].Time > newest.Time)
                    {
                        newest = _frames[i];
                    }
                }
                if (newest != null)
                {
                    ageSeconds = Time.unscaledTime - newest.Time;
                }
                return newest;
            }
        }

        /// <summary>
        /// Builds a one-line state summary for the screenshot log. Each probe has its own try, so
        /// one failing probe only turns its own part into unknown.
        /// </summary>
        private string DescribeScreenshotContext()
        {
            string playerState;
            string worldState;
            string pausedState;
            try
            {
                Player player = Player.m_localPlayer;
                playerState = player == null
                    ? "none (menu or loading)"
                    : "present (teleporting=" + player.IsTeleporting().ToString() + ", dead=" + player.IsDead().ToString() + ")";
            }
            catch (Exception ex)
            {
                playerState = "unknown (" + ex.GetType().Name + ")";
            }
            try
            {
                worldState = ZNetScene.instance != null ? "loaded" : "not loaded";
            }
            catch (Exception)
            {
                worldState = "unknown";
            }
            try
            {
                pausedState = Game.IsPaused().ToString();
            }
            catch (Exception)
            {
                pausedState = "unknown";
            }
            float ageSeconds;
            string bufferedFrame = GetNewestBufferedFrame(out ageSeconds) == null
                ? "none"
                : "age " + ageSeconds.ToString("0.00", CultureInfo.InvariantCulture) + "s";
            return "player=" + playerState + ", world=" + worldState + ", loadingScreen=" + DescribeLoadingScreen()
                + ", paused=" + pausedState + ", timeScale=" + Time.timeScale.ToString("0.##", CultureInfo.InvariantCulture)
                + ", screen=" + Screen.width.ToString() + "x" + Screen.height.ToString() + " " + Screen.fullScreenMode.ToString()
                + ", bufferedFrame=" + bufferedFrame;
        }

        /// <summary>
        /// Finds the game's Hud type, its static instance and its m_loadingScreen field by
        /// reflection. It accepts either a GameObject or a Component there, and adds a float alpha
        /// property when one exists, for example showing (alpha 1.00). Any failure gives unknown.
        /// </summary>
        private static string DescribeLoadingScreen()
        {
            try
            {
                Type hudType = typeof(Player).Assembly.GetType("Hud");
                if (hudType == null)
                {
                    return "unknown";
                }
                FieldInfo instanceField = hudType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object hud = instanceField != null ? instanceField.GetValue(null) : null;
                if (hud == null)
                {
                    return "no HUD";
                }
                FieldInfo screenField = hudType.GetField("m_loadingScreen", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object screen = screenField != null ? screenField.GetValue(hud) : null;
                if (screen == null)
                {
                    return "unknown";
                }
                GameObject screenObject = screen as GameObject;
                if (screenObject == null)
                {
                    Component component = screen as Component;
                    if (component != null)
                    {
                        screenObject = component.gameObject;
                    }
                }
                if (screenObject == null)
                {
                    return "unknown";
                }
                string state = screenObject.activeInHierarchy ? "showing" : "hidden";
                PropertyInfo alphaProperty = screen.GetType().GetProperty("alpha", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (alphaProperty != null && alphaProperty.PropertyType == typeof(float))
                {
                    float alpha = (float)alphaProperty.GetValue(screen, null);
                    state = state + " (alpha " + alpha.ToString("0.00", CultureInfo.InvariantCulture) + ")";
                }
                return state;
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        internal bool ScreenshotRunning
        {
            get { return _screenshotInProgress; }
        }

        /// <summary>
        /// HudHidden gives -nohud, HudAndPlayerHidden gives -nohud-noplayer, and any other mode
        /// gives no suffix.
        /// </summary>
        private static string ModeFileSuffix(ScreenshotMode mode)
        {
            if (mode == ScreenshotMode.HudHidden)
            {
                return "-nohud";
            }
            return mode == ScreenshotMode.HudAndPlayerHidden ? "-nohud-noplayer" : string.Empty;
        }

        /// <summary>
        /// Restores anything the scene hider changed whenever no screenshot is running. It then
        /// reads the hotkeys in priority order: HUD and player hidden, then HUD hidden, then
        /// normal. The chat-typing check applies only to the HUD-free modes.
        /// </summary>
        private void TickScreenshotHotkeys()
        {
            if (!_screenshotInProgress)
            {
                _sceneHider.Restore();
            }
            if (!ClientConfig.ScreenshotsActive || _screenshotInProgress)
            {
                return;
            }
            KeyboardShortcut normalKey = ClientConfig.ScreenshotKey.Value;
            KeyboardShortcut hudHiddenKey = ClientConfig.ScreenshotHudHiddenKey.Value;
            KeyboardShortcut hudPlayerHiddenKey = ClientConfig.ScreenshotHudPlayerHiddenKey.Value;
            ScreenshotMode mode;
            if (ClientConfig.ScreenshotBarePad.Down() || IsScreenshotHotkeyDown(hudPlayerHiddenKey, hudHiddenKey, normalKey))
            {
                mode = ScreenshotMode.HudAndPlayerHidden;
            }
            else if (ClientConfig.ScreenshotHudPad.Down() || IsScreenshotHotkeyDown(hudHiddenKey, hudPlayerHiddenKey, normalKey))
            {
                mode = ScreenshotMode.HudHidden;
            }
            else if (ClientConfig.ScreenshotPad.Down() || IsScreenshotHotkeyDown(normalKey, hudPlayerHiddenKey, hudHiddenKey))
            {
                mode = ScreenshotMode.Normal;
            }
            else
            {
                return;
            }
            if (!ClientConfig.ScreenshotKindActive(mode))
            {
                return;
            }
            if (mode != ScreenshotMode.Normal && ClientTextUtils.IsTypingInGame())
            {
                return;
            }
            RequestScreenshot(mode, 0f);
        }

        /// <summary>
        /// True when the main key went down this frame, every own modifier is held, and no extra
        /// modifier belonging to a sibling with the same main key is held. With normal bound to F12
        /// and HUD-hidden to Ctrl+F12, pressing Ctrl+F12 fails the normal check because Ctrl is
        /// held, and matches only HUD-hidden.
        /// </summary>
        private static bool IsScreenshotHotkeyDown(KeyboardShortcut shortcut, params KeyboardShortcut[] siblings)
        {
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None || !Input.GetKeyDown(main))
            {
                return false;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!IsHeld(modifier))
                {
                    return false;
                }
            }
            foreach (KeyboardShortcut sibling in siblings)
            {
                if (sibling.MainKey != main)
                {
                    continue;
                }
                foreach (KeyCode modifier in sibling.Modifiers)
                {
                    if (!shortcut.Modifiers.Contains(modifier) && IsHeld(modifier))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Treats the left and right Alt, Control and Shift keys as the same key, so a shortcut
        /// saved with one side also matches the other.
        /// </summary>
        private static bool IsHeld(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt:
                    return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                case KeyCode.RightControl:
                case KeyCode.LeftControl:
                    return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                case KeyCode.RightShift:
                case KeyCode.LeftShift:
                    return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                default:
                    return Input.GetKey(key);
            }
        }

        /// <summary>
        /// Returns false without starting anything when this kind of screenshot is off or another
        /// screenshot is running; otherwise it starts the request coroutine, which honours the
        /// delay.
        /// </summary>
        internal bool RequestScreenshot(ScreenshotMode mode, float delaySeconds)
        {
            if (!ClientConfig.ScreenshotKindActive(mode))
            {
                RelayDiagnostics.Debug("[Screenshot] The " + mode.ToString() + " screenshot is off or has no webhook; the request is ignored.");
                return false;
            }
            if (_screenshotInProgress)
            {
                RelayDiagnostics.Debug("[Screenshot] A screenshot is already running; the " + mode.ToString() + " request is ignored.");
                return false;
            }
            _host.StartCoroutine(CaptureRequestedScreenshot(mode, delaySeconds));
            return true;
        }

        /// <summary>
        /// Sets the in-progress flag before any delay, so a second request is refused while
        /// waiting. It hides the HUD or player as the mode asks, lets the hidden HUD-free state
        /// settle for two frames, and then runs CaptureManualScreenshot step by step inside this
        /// coroutine, so this finally block restores the scene after the capture ends.
        /// </summary>
        private IEnumerator CaptureRequestedScreenshot(ScreenshotMode mode, float delaySeconds)
        {
            _screenshotInProgress = true;
            try
            {
                if (delaySeconds > 0f)
                {
                    float until = Time.unscaledTime + delaySeconds;
                    while (Time.unscaledTime < until)
                    {
                        yield return null;
                    }
                }
                // If the scene hider cannot apply the mode, nothing is captured, rather than
                // sending a shot that still shows the HUD.
                if (!_sceneHider.Apply(mode))
                {
                    RelayDiagnostics.Warning("Screenshot (" + mode.ToString() + ") skipped: the HUD could not be hidden in this game version.");
                    yield break;
                }
                if (mode != ScreenshotMode.Normal)
                {
                    for (int i = 0; i < HiddenSettleFrames; i++)
                    {
                        yield return null;
                    }
                }
                _screenshotMode = mode;
                RelayDiagnostics.Info("Screenshot requested: " + mode.ToString() + ".");
                IEnumerator capture = CaptureManualScreenshot();
                while (capture.MoveNext())
                {
                    yield return capture.Current;
                }
            }
            finally
            {
                _screenshotMode = ScreenshotMode.Normal;
                _sceneHider.Restore();
                _screenshotInProgress = false;
            }
        }

        private static string ScreenshotStrategyFilePath
        {
            get { return Path.Combine(Paths.CachePath, ScreenshotStrategyFileName); }
        }

        /// <summary>
        /// A saved strategy is used only when this signature, made of the graphics API and the
        /// device name, matches the one saved with it.
        /// </summary>
        private static string CurrentGraphicsSignature()
        {
            return SystemInfo.graphicsDeviceType.ToString() + " | " + SystemInfo.graphicsDeviceName;
        }

        /// <summary>
        /// Reads key=value lines and skips # comments and lines without a key before the =. The
        /// strategy must parse case-insensitively and be one of the four full-size strategies: a
        /// numeric 2 parses as Blit and is accepted, while 99 or BufferedFrame is rejected. Any
        /// mismatch or error keeps the current default.
        /// </summary>
        private void LoadSavedScreenshotStrategy()
        {
            try
            {
                string path = ScreenshotStrategyFilePath;
                if (!File.Exists(path))
                {
                    RelayDiagnostics.Info("Screenshot capture: no saved strategy for this PC yet; starting with the " + _screenshotStrategy.ToString() + " strategy.");
                    return;
                }
                string savedStrategy = null;
                string graphics = null;
                foreach (string line in File.ReadAllLines(path))
                {
                    if (line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    int separator = line.IndexOf('=');
                    if (separator <= 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    if (key.Equals("strategy", StringComparison.OrdinalIgnoreCase))
                    {
                        savedStrategy = value;
                    }
                    else if (key.Equals("graphics", StringComparison.OrdinalIgnoreCase))
                    {
                        graphics = value;
                    }
                }
                ScreenshotStrategy parsed = ScreenshotStrategy.Native;
                bool valid = !string.IsNullOrEmpty(savedStrategy)
                    && Enum.TryParse(savedStrategy, true, out parsed)
                    && Array.IndexOf(CaptureStrategies, parsed) >= 0;
                if (!valid)
                {
                    RelayDiagnostics.Warning("Screenshot capture: ignoring the saved strategy file (unreadable strategy '" + savedStrategy
                        + "'); starting with the " + _screenshotStrategy.ToString() + " strategy.");
                    return;
                }
                string current = CurrentGraphicsSignature();
                if (!string.Equals(graphics, current, StringComparison.Ordinal))
                {
                    RelayDiagnostics.Info("Screenshot capture: the saved strategy (" + parsed.ToString() + ") was found on '" + graphics
                        + "' but this session runs on '" + current + "'; ignoring it and starting with the " + _screenshotStrategy.ToString() + " strategy.");
                    return;
                }
                _screenshotStrategy = parsed;
                RelayDiagnostics.Info("Screenshot capture: starting with the " + parsed.ToString() + " strategy saved for this PC (" + current + ").");
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Warning("Screenshot capture: could not read the saved strategy (" + ex.Message + "); starting with the "
                    + _screenshotStrategy.ToString() + " strategy.");
            }
        }

        /// <summary>
        /// Writes a comment, the strategy, the graphics signature and a saved time. The loader
        /// ignores the saved line. A write failure only means the strategy is found again next
        /// session.
        /// </summary>
        private static void SaveScreenshotStrategy(ScreenshotStrategy strategy)
        {
            try
            {
                string text = "# ValheimDiscordRelay: the screenshot capture strategy that worked on this PC. Delete this file to detect it again." + Environment.NewLine
                    + "strategy=" + strategy.ToString() + Environment.NewLine
                    + "graphics=" + CurrentGraphicsSignature() + Environment.NewLine
                    + "saved=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine;
                File.WriteAllText(ScreenshotStrategyFilePath, text);
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Warning("Screenshot capture: could not save the working strategy (" + ex.Message + "); it will be detected again next session.");
            }
        }

        /// <summary>
        /// With Blit saved, the order is Blit, Native, Direct, Synchronous, BufferedFrame. The
        /// preferred strategy is always one of the four full-size strategies, so every slot is
        /// filled.
        /// </summary>
        private ScreenshotStrategy[] BuildScreenshotStrategyOrder()
        {
            ScreenshotStrategy[] order = new ScreenshotStrategy[CaptureStrategies.Length + 1];
            int index = 0;
            order[index++] = _screenshotStrategy;
            for (int i = 0; i < CaptureStrategies.Length; i++)
            {
                if (CaptureStrategies[i] != _screenshotStrategy)
                {
                    order[index++] = CaptureStrategies[i];
                }
            }
            order[index] = ScreenshotStrategy.BufferedFrame;
            return order;
        }

        /// <summary>
        /// 0 means no release is scheduled. The release waits until no screenshot is running and
        /// the 60 s have passed, and it runs once per schedule.
        /// </summary>
        private void TickScreenshotIdleRelease()
        {
            if (_screenshotIdleReleaseAt <= 0f || _screenshotInProgress || Time.unscaledTime < _screenshotIdleReleaseAt)
            {
                return;
            }
            _screenshotIdleReleaseAt = 0f;
            if (_screenshotPipeline != null)
            {
                _screenshotPipeline.ReleaseResources();
                RelayDiagnostics.Debug("[Screenshot] Released the idle screenshot render textures.");
            }
        }

        /// <summary>
        /// Throws on an empty result, and OnScreenshotAttemptCaptured turns that into a failed
        /// attempt.
        /// </summary>
        private byte[] EncodeScreenshotPng(byte[] rgb24, int width, int height)
        {
            EnsureScreenshotEncodeTexture(width, height);
            _screenshotEncodeTexture.LoadRawTextureData(rgb24);
            _screenshotEncodeTexture.Apply(false, false);
            byte[] png = ImageConversion.EncodeToPNG(_screenshotEncodeTexture);
            if (png == null || png.Length == 0)
            {
                throw new InvalidOperationException("PNG encoding returned no data.");
            }
            return png;
        }

        /// <summary>
        /// The file name uses local time, unlike the video names. The upload runs once on the
        /// thread pool with no retry, and a failure is only logged.
        /// </summary>
        private static void QueueScreenshotUpload(string webhookUrl, string playerName, byte[] image, string extension, string contentType, string filenameSuffix)
        {
            string filename = "valheim-screenshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + filenameSuffix + "." + extension;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    SendWebhookFile(webhookUrl, playerName, filename, contentType, image, null, null);
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Error("Screenshot upload failed.", ex);
                }
            });
        }

        private void EnsureScreenshotEncodeTexture(int width, int height)
        {
            if (_screenshotEncodeTexture != null && _screenshotEncodeWidth == width && _screenshotEncodeHeight == height)
            {
                return;
            }
            if (_screenshotEncodeTexture != null)
            {
                Object.Destroy(_screenshotEncodeTexture);
            }
            _screenshotEncodeTexture = new Texture2D(width, height, TextureFormat.RGB24, false);
            _screenshotEncodeWidth = width;
            _screenshotEncodeHeight = height;
        }

        /// <summary>
        /// The closure frees its scheduler slot once, however many times the success and failure
        /// paths call it.
        /// </summary>
        private static Action CreateSlotRelease(CaptureScheduler scheduler)
        {
            bool released = false;
            return () =>
            {
                if (released)
                {
                    return;
                }
                released = true;
                scheduler.End();
            };
        }

        /// <summary>
        /// Deletes cache leftovers older than 24 hours: files in DeathFrames, staging folders under
        /// DeathEncoding, and death-*.webp files in the root. A failing item is logged and the
        /// sweep continues.
        /// </summary>
        private void CleanupOldFiles()
        {
            if (string.IsNullOrWhiteSpace(_rootDirectory) || !Directory.Exists(_rootDirectory))
            {
                return;
            }
            try
            {
                DateTime cutoff = DateTime.UtcNow.AddHours(-24d);
                if (Directory.Exists(_frameDirectory))
                {
                    foreach (string file in Directory.GetFiles(_frameDirectory, "*", SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            if (File.GetLastWriteTimeUtc(file) < cutoff)
                            {
                                File.Delete(file);
                            }
                        }
                        catch (Exception ex)
                        {
                            RelayDiagnostics.Error("Could not clean old death frame '" + file + "'.", ex);
                        }
                    }
                }
                string encodingDirectory = Path.Combine(_encodingRootDirectory, "DeathEncoding");
                if (Directory.Exists(encodingDirectory))
                {
                    foreach (string directory in Directory.GetDirectories(encodingDirectory))
                    {
                        try
                        {
                            if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
                            {
                                Directory.Delete(directory, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            RelayDiagnostics.Error("Could not clean old death encoding directory '" + directory + "'.", ex);
                        }
                    }
                }
                foreach (string file in Directory.GetFiles(_rootDirectory, "death-*.webp", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        RelayDiagnostics.Error("Could not clean old WebP output '" + file + "'.", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Death cache cleanup failed.", ex);
            }
        }

        /// <summary>
        /// Ignores blank paths and missing files, and logs delete errors instead of throwing, so it
        /// is usable in finally blocks.
        /// </summary>
        private static void SafeDelete(string file)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                return;
            }
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Could not delete file '" + file + "'.", ex);
            }
        }

        private void DebugLog(string message)
        {
            RelayDiagnostics.Debug("[DeathVideo] " + message);
        }

        /// <summary>
        /// Stops death recording, empties the rolling buffer, frees both pipelines and encode
        /// textures, tears down the boss and clip state, and runs one last cleanup.
        /// </summary>
        public void Dispose()
        {
            DebugLog("Capture service disposing.");
            _deathRecording = false;
            _deathProcessing = false;
            lock (_sync)
            {
                _frames.Clear();
            }
            if (_capturePipeline != null)
            {
                _capturePipeline.Dispose();
                _capturePipeline = null;
            }
            if (_screenshotPipeline != null)
            {
                _screenshotPipeline.Dispose();
                _screenshotPipeline = null;
            }
            if (_frameEncodeTexture != null)
            {
                Object.Destroy(_frameEncodeTexture);
                _frameEncodeTexture = null;
            }
            if (_screenshotEncodeTexture != null)
            {
                Object.Destroy(_screenshotEncodeTexture);
                _screenshotEncodeTexture = null;
            }
            DisposeBossVideo();
            DisposeClip();
            CleanupOldFiles();
        }

        private bool QuitRequested
        {
            get { return Volatile.Read(ref _quitState) != 0; }
        }

        /// <summary>
        /// Runs once. It flushes deferred boss announcements, then cancels any running encode and
        /// upload. For a death that is not yet delivered, it claims delivery and sends a quit
        /// message while the game waits. If the worker already claimed delivery, it waits up to 3 s
        /// for the worker to finish.
        /// </summary>
        internal void OnApplicationQuitting()
        {
            if (Interlocked.Exchange(ref _quitState, 1) != 0)
            {
                return;
            }
            try
            {
                BossKillTracker.FlushDeferredDeaths();
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Error("Could not flush the pending boss announcement while quitting.", ex);
            }
            bool deathPending = _deathRecording || _deathProcessing;
            bool bossPending = _bossRecording || _bossProcessing;
            bool clipPending = _clipRecording || _clipProcessing;
            if (!deathPending && !bossPending && !clipPending)
            {
                return;
            }
            // The log names the first pending kind in the order death, boss, clip.
            RelayDiagnostics.Info("The game is quitting while a " + (deathPending ? "death" : bossPending ? "boss" : "clip")
                + " video is still being processed; cancelling it.");
            WebPTool.CancelActive();
            AbortActiveUploads();
            if (!deathPending)
            {
                return;
            }
            string player;
            string quote;
            lock (_sync)
            {
                player = _deathPlayer;
                quote = _deathQuote;
            }
            if (Interlocked.CompareExchange(ref _deathDelivery, 1, 0) == 0)
            {
                SendQuitDeathMessage(player, quote);
                return;
            }
            SpinWait.SpinUntil(() => !_deathProcessing, QuitWorkerWaitMilliseconds);
        }

        /// <summary>
        /// Sends the quit message on a background thread with a 5 s request timeout and waits at
        /// most 6 s for it. A stuck request does not keep the process alive, because background
        /// threads do not block exit.
        /// </summary>
        private void SendQuitDeathMessage(string player, string quote)
        {
            string sender = string.IsNullOrWhiteSpace(player) ? "Valheim Player" : player;
            string safeName = sender.Replace("`", "'");
            if (string.IsNullOrWhiteSpace(quote))
            {
                quote = safeName + " got killed by Unknown.";
            }
            string text = DeathMessageBuilder.WrapForDiscord(quote.Trim() + "\n" + safeName
                + " quit the game before the death video finished processing, so no video recording of this unfortunate death will be presented.");
            string webhookUrl = ClientConfig.DeathVideoWebhookUrl.Value.Trim();
            string username = ClientTextUtils.SanitizeUsername(sender);
            Thread sendThread = new Thread(() =>
            {
                try
                {
                    SendWebhookJson(webhookUrl, username, text, QuitSendTimeoutMilliseconds);
                }
                catch (Exception ex)
                {
                    RelayDiagnostics.Error("Could not send the death message while quitting.", ex);
                }
            })
            {
                IsBackground = true,
                Name = "ValheimDiscordRelay-QuitSend"
            };
            sendThread.Start();
            if (!sendThread.Join(QuitSendWaitMilliseconds))
            {
                RelayDiagnostics.Warning("The death message was still being sent when the quit wait ran out.");
            }
        }

        /// <summary>
        /// Sets the cancel flag before walking the list. Because registration checks the flag under
        /// the same lock, every upload is either aborted here or refuses to start.
        /// </summary>
        private static void AbortActiveUploads()
        {
            _uploadsCancelled = true;
            lock (UploadSync)
            {
                foreach (HttpWebRequest request in ActiveUploads)
                {
                    try
                    {
                        request.Abort();
                    }
                    catch (Exception ex)
                    {
                        RelayDiagnostics.Debug("Could not abort upload during quit: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a multipart body by hand. The payload_json part carries the username, an optional
        /// avatar_url, the content, and allowed_mentions with an empty parse list, which stops
        /// Discord from pinging anyone. The files[0] part carries the file. The request is
        /// registered for quit aborts for as long as it runs, and any status outside 2xx throws.
        /// </summary>
        private static void SendWebhookFile(string webhookUrl, string username, string filename, string contentType, byte[] file, string content = null, string avatarUrl = null)
        {
            if (string.IsNullOrWhiteSpace(webhookUrl))
            {
                throw new InvalidOperationException("Webhook URL is empty.");
            }
            // A random boundary keeps the separator from appearing inside the file bytes.
            string boundary = "----ValheimDiscordRelay" + Guid.NewGuid().ToString("N");
            string avatarJson = string.IsNullOrWhiteSpace(avatarUrl)
                ? string.Empty
                : ",\"avatar_url\":\"" + DiscordFormatting.JsonEscape(avatarUrl) + "\"";
            string payloadJson = "{\"username\":\"" + DiscordFormatting.JsonEscape(username) + "\"" + avatarJson
                + ",\"content\":\"" + DiscordFormatting.JsonEscape(content ?? string.Empty) + "\",\"allowed_mentions\":{\"parse\":[]}}";
            byte[] header = Encoding.UTF8.GetBytes("--" + boundary
                + "\r\nContent-Disposition: form-data; name=\"payload_json\"\r\nContent-Type: application/json\r\n\r\n" + payloadJson
                + "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"files[0]\"; filename=\"" + DiscordFormatting.JsonEscape(filename)
                + "\"\r\nContent-Type: " + contentType + "\r\n\r\n");
            byte[] footer = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            byte[] body = new byte[header.Length + file.Length + footer.Length];
            Buffer.BlockCopy(header, 0, body, 0, header.Length);
            Buffer.BlockCopy(file, 0, body, header.Length, file.Length);
            Buffer.BlockCopy(footer, 0, body, header.Length + file.Length, footer.Length);
            HttpSecurity.EnsureTls12();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(webhookUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = "ValheimDiscordRelay/2.1.2";
            // 30 s for the connection and 30 s for each read or write, enough for a file up to the
            // 20 MiB limit on a normal link.
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.ContentLength = body.Length;
            lock (UploadSync)
            {
                if (_uploadsCancelled)
                {
                    throw new OperationCanceledException("Upload cancelled because the game is quitting.");
                }
                ActiveUploads.Add(request);
            }
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    if (status < 200 || status >= 300)
                    {
                        throw new InvalidOperationException("Discord webhook returned HTTP " + status.ToString() + ".");
                    }
                }
            }
            finally
            {
                lock (UploadSync)
                {
                    ActiveUploads.Remove(request);
                }
            }
            if (AdminConfig.LogSuccessfulSends.Value)
            {
                RelayDiagnostics.Info("Uploaded " + filename + " to Discord.");
            }
        }

        /// <summary>
        /// Makes up to three attempts. HTTP 413 stops at once with tooLarge set, so the caller can
        /// re-encode smaller. HTTP 429 waits for Retry-After, clamped to 0.5 to 15 s with 2 s as
        /// the default, and 5xx or a connect-level failure waits 3 s. A timeout is not retried. A
        /// Retry-After of 0.2 waits 0.5 s, and 30 waits 15 s.
        /// </summary>
        private static bool UploadWithRetry(Action upload, out bool tooLarge)
        {
            tooLarge = false;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    upload();
                    return true;
                }
                catch (Exception ex)
                {
                    if (_uploadsCancelled || ex is OperationCanceledException)
                    {
                        return false;
                    }
                    int delayMs = 0;
                    bool retry = false;
                    WebException webException = ex as WebException;
                    if (webException != null)
                    {
                        HttpWebResponse response = webException.Response as HttpWebResponse;
                        int status = response != null ? (int)response.StatusCode : 0;
                        if (status == 413)
                        {
                            tooLarge = true;
                            RelayDiagnostics.Warning("Discord refused the upload as too large (HTTP 413).");
                            return false;
                        }
                        if (status == 429)
                        {
                            retry = true;
                            delayMs = 2000;
                            string retryAfter = response.Headers["Retry-After"];
                            double seconds;
                            if (!string.IsNullOrWhiteSpace(retryAfter)
                                && double.TryParse(retryAfter, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                            {
                                delayMs = Math.Max(500, Math.Min(15000, (int)(seconds * 1000d)));
                            }
                        }
                        else if (status >= 500 && status <= 599)
                        {
                            retry = true;
                            delayMs = 3000;
                        }
                        else if (response == null
                            && (webException.Status == WebExceptionStatus.NameResolutionFailure
                                || webException.Status == WebExceptionStatus.ConnectFailure
                                || webException.Status == WebExceptionStatus.SendFailure))
                        {
                            retry = true;
                            delayMs = 3000;
                        }
                        else if (response == null && webException.Status == WebExceptionStatus.Timeout)
                        {
                            RelayDiagnostics.Warning("Upload timed out while waiting for Discord; not retrying, because the file may already have been posted.");
                        }
                    }
                    if (!retry || attempt == 3)
                    {
                        RelayDiagnostics.Warning("Upload failed" + (retry ? " after " + attempt.ToString() + " attempts" : "") + ": " + ex.Message);
                        return false;
                    }
                    RelayDiagnostics.Warning("Upload failed (" + ex.Message + "); retrying the same file in " + delayMs.ToString()
                        + " ms (" + attempt.ToString() + "/3).");
                    Thread.Sleep(delayMs);
                    // A quit during the sleep ends the retries before another attempt starts.
                    if (_uploadsCancelled)
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Posts a plain JSON message with no mentions and the given timeout. Unlike
        /// SendWebhookFile, the request is not registered for abort and is not retried.
        /// </summary>
        private static void SendWebhookJson(string webhookUrl, string username, string content, int timeoutMilliseconds = 15000)
        {
            string json = "{\"username\":\"" + DiscordFormatting.JsonEscape(username) + "\",\"content\":\""
                + DiscordFormatting.JsonEscape(content) + "\",\"allowed_mentions\":{\"parse\":[]}}";
            HttpSecurity.EnsureTls12();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(webhookUrl);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.UserAgent = "ValheimDiscordRelay/2.1.2";
            request.Timeout = timeoutMilliseconds;
            request.ReadWriteTimeout = timeoutMilliseconds;
            byte[] body = Encoding.UTF8.GetBytes(json);
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                int status = (int)response.StatusCode;
                if (status < 200 || status >= 300)
                {
                    throw new InvalidOperationException("Discord webhook returned HTTP " + status.ToString() + ".");
                }
            }
            if (AdminConfig.LogSuccessfulSends.Value)
            {
                RelayDiagnostics.Info("Sent a " + (string.IsNullOrEmpty(username) ? "" : username + " ") + "message to Discord.");
            }
        }

        /// <summary>
        /// One buffered frame: its JPEG bytes and the unscaled time at which its capture was
        /// requested.
        /// </summary>
        private sealed class FrameEntry
        {
            public byte[] Data;
            public float Time;
        }

        /// <summary>
        /// Filled by the capture callbacks and polled by the screenshot coroutine. Every path sets
        /// Done last, and Abandoned tells late callbacks to leave the attempt alone. A result is
        /// PNG unless the buffered-frame path switches it to JPEG.
        /// </summary>
        private sealed class ScreenshotAttempt
        {
            public bool Done;
            public bool Failed;
            public bool Abandoned;
            public bool Black;
            public int Width;
            public int Height;
            public FrameMeasure.FrameStats Stats;
            public string Note;
            public byte[] Image;
            public string Extension = "png";
            public string ContentType = "image/png";
            public string FilenameSuffix = string.Empty;
        }

        /// <summary>
        /// The numeric values also parse from the saved file, but only the values listed in
        /// CaptureStrategies are accepted there.
        /// </summary>
        private enum ScreenshotStrategy
        {
            Native = 0,
            Direct = 1,
            Blit = 2,
            Synchronous = 3,
            BufferedFrame = 4
        }
    }
}
