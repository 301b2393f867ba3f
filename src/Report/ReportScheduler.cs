/*
 * Runs a periodic statistics report on the server from a per-frame Tick. Tick does its work at
 * most every 30 seconds, saves the statistics, and calls Send once the period is due and any retry
 * wait has passed. Send builds the Discord messages and queues each unsent part through
 * ServerRelay. Part callbacks update a shared delivered-flags array and a batch counter under
 * PartsSync, then report the outcome into volatile fields keyed by a delivery id. A later Tick
 * reads that outcome and restarts the period on success or after four failed attempts; otherwise
 * it waits 15 minutes before retrying.
 */
using System;
using System.Collections.Generic;
using ValheimDiscordRelay.Core;
using ValheimDiscordRelay.Server;

namespace ValheimDiscordRelay.Report
{
    // Builds and sends the weekly statistics report. Failed deliveries are kept and retried; after a bounded number of attempts the period is discarded so counting continues.
    internal static class ReportScheduler
    {
        /// <summary>
        /// Measured in unscaled Unity seconds; only test-report handling runs more often than this.
        /// </summary>
        private const float CheckIntervalSeconds = 30f;
        /// <summary>
        /// Limits the empty-webhook warning for test reports to once an hour.
        /// </summary>
        private const float NoWebhookWarningIntervalSeconds = 3600f;
        /// <summary>
        /// With MaxDeliveryAttempts at 4, a report that keeps failing is sent four times with three
        /// waits between them, each ending on the first 30-second check after it.
        /// </summary>
        private static readonly TimeSpan DeliveryRetryDelay = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Starts at zero, so the first Tick after start passes the throttle.
        /// </summary>
        private static float _nextCheckTime;
        private static float _nextNoWebhookWarningTime;
        /// <summary>
        /// Set while reports are off, so that re-enabling starts a fresh period instead of sending
        /// one that spans the disabled time.
        /// </summary>
        private static bool _wasDisabled;
        /// <summary>
        /// Earliest UTC time for the next scheduled send; MinValue means there is no wait.
        /// </summary>
        private static DateTime _nextAttemptUtc = DateTime.MinValue;
        // Typed setting changes can run outside the Unity main thread, so the request is applied on the next Tick.
        private static volatile bool _testRequested;
        private const int MaxDeliveryAttempts = 4;
        /// <summary>
        /// Result codes held in _deliveryResult. Part callbacks may write it off the main thread,
        /// and Tick reads it.
        /// </summary>
        private const int DeliveryWaiting = 0;
        private const int DeliveryDelivered = 1;
        private const int DeliveryFailed = 2;
        /// <summary>
        /// True from a send until HandleDeliveryResult consumes its result; while true, Tick starts
        /// no new send.
        /// </summary>
        private static bool _delivering;
        /// <summary>
        /// Advanced by each send and by ForgetDelivery, so completions carrying an older id no
        /// longer set the result.
        /// </summary>
        private static volatile int _deliveryId;
        private static volatile int _deliveryResult;
        /// <summary>
        /// Sends made for the current period, counted before the outcome is known.
        /// </summary>
        private static int _deliveryAttempts;
        /// <summary>
        /// Messages built for the current period, shared with part callbacks and guarded by
        /// PartsSync; _partDelivered runs parallel to it, one flag per message.
        /// </summary>
        private static List<string> _parts;
        private static bool[] _partDelivered;

        /// <summary>
        /// If the setting is already on at startup, a test is queued for the next Tick, since
        /// SettingChanged will not fire for it.
        /// </summary>
        internal static void Initialize()
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose($"DeliveryBatch.Initialize: _testRequested={_testRequested}");
            ReportStats.Initialize();
            ReportConfig.SendTestReport.SettingChanged += OnTestSettingChanged;
            if (ReportConfig.SendTestReport.Value) _testRequested = true;
        }

        internal static void Shutdown()
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose($"DeliveryBatch.Shutdown: test setting present={ReportConfig.SendTestReport != null}");
            if (ReportConfig.SendTestReport != null) ReportConfig.SendTestReport.SettingChanged -= OnTestSettingChanged;
            ReportStats.SaveIfDirty();
        }

        internal static void OnServerShutdown()
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.OnServerShutdown", 2.0, $"DeliveryBatch.OnServerShutdown: reports on={ReportConfig.On}");
            ReportStats.SaveIfDirty();
        }

        /// <summary>
        /// Only a change to true requests a test; turning the setting off has no effect.
        /// </summary>
        private static void OnTestSettingChanged(object sender, EventArgs args)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose($"DeliveryBatch.OnTestSettingChanged(sender={sender}, args={args})");
            if (ReportConfig.SendTestReport.Value) _testRequested = true;
        }

        internal static void Tick()
        {
            try
            {
                var znet = ZNet.instance;
                // On a client, a pending test request is dropped rather than kept.
                if (znet != null && !znet.IsServer())
                {
                    _testRequested = false;
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Tick:133", 2.0, $"DeliveryBatch.Tick: returns (line 133) - when znet != null && !znet.IsServer(): znet={znet}");
                    return;
                }
                // With no ZNet yet or the relay inactive, the test request stays pending for a
                // later Tick.
                if (znet == null || !ServerRelay.IsActive) { if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Tick:137", 2.0, $"DeliveryBatch.Tick: returns (line 137) - when znet == null || !ServerRelay.IsActive: znet={znet}, ServerRelay.IsActive={ServerRelay.IsActive}"); return; }

                // Handled before the throttle, so a test goes out on the next frame instead of
                // waiting up to 30 seconds.
                if (_testRequested)
                {
                    _testRequested = false;
                    ReportSchedule.ClearTestSetting();
                    if (ReportConfig.On) Send(isTest: true);
                    else RelayDiagnostics.Warning("[Report] No test report was sent: [General] Enable Weekly Report is off.");
                }

                float now = UnityEngine.Time.unscaledTime;
                if (now < _nextCheckTime) { if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Tick:148", 2.0, $"DeliveryBatch.Tick: returns (line 148) - when now < _nextCheckTime: now={now}, _nextCheckTime={_nextCheckTime}"); return; }
                _nextCheckTime = now + CheckIntervalSeconds;

                // Saving happens on every check, even while reports are off.
                ReportStats.SaveIfDirty();

                if (!ReportConfig.On) { _wasDisabled = true; if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Tick:158", 2.0, $"DeliveryBatch.Tick: returns (line 158) - when !ReportConfig.On: ReportConfig.On={ReportConfig.On}"); return; }

                // On the first enabled check after a disabled period, any in-flight delivery and
                // its parts are dropped and a new period starts with the players now online;
                // nothing is sent on this check.
                if (_wasDisabled)
                {
                    _wasDisabled = false;
                    ForgetDelivery();
                    ReportStats.RestartPeriod(PlayerNotifications.GetOnlineNames());
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Tick:166", 2.0, $"DeliveryBatch.Tick: returns (line 166) - when _wasDisabled: _wasDisabled={_wasDisabled}");
                    return;
                }

                // While a delivery is outstanding, the only work done is checking its result.
                if (_delivering) { HandleDeliveryResult(); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Tick:172", 2.0, $"DeliveryBatch.Tick: returns (line 172) - when _delivering: _delivering={_delivering}"); return; }

                DateTime nowUtc = DateTime.UtcNow;
                // Both the due time, computed from the period start, and the retry time must have
                // passed; for example, after a failure at 12:00 the next send happens on the first
                // check at or after 12:15.
                if (nowUtc >= ReportSchedule.NextDueUtc(ReportStats.PeriodStartUtc) && nowUtc >= _nextAttemptUtc) Send(false);
            }
            catch (Exception exception)
            {
                if (RuleLog.IsOn()) RuleLog.Verbose("ReportScheduler.178: caught " + exception.GetType().FullName + ": " + exception.Message);
                // Any failure is reported, and the next check tries again.
                RelayDiagnostics.Error("[Report] Weekly report update failed.", exception);
            }
        }

        /// <summary>
        /// Records the delivered period even when the id is stale, so a late success still stops
        /// that period from being sent again.
        /// </summary>
        private static void OnDeliveryComplete(int deliveryId, bool delivered, DateTime periodStartUtc)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.OnDeliveryComplete", 2.0, $"DeliveryBatch.OnDeliveryComplete(deliveryId={deliveryId}, delivered={delivered}, periodStartUtc={periodStartUtc})");
            if (delivered)
            {
                // Remember the delivered period first, so a file error cannot cause re-sending the same period.
                try { ReportStats.MarkReportDelivered(periodStartUtc); }
                catch (Exception exception) { if (RuleLog.IsOn()) RuleLog.Verbose("ReportScheduler.225: caught " + exception.GetType().FullName + ": " + exception.Message); RelayDiagnostics.Warning("[Report] Could not record that the weekly report was delivered: " + exception.Message); }
            }

            if (deliveryId == _deliveryId) _deliveryResult = delivered ? DeliveryDelivered : DeliveryFailed;
        }

        /// <summary>
        /// Callbacks already in flight keep their own reference to the old flags array, so clearing
        /// these fields does not stop them writing into it.
        /// </summary>
        private static void ForgetParts() { if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.ForgetParts", 2.0, $"DeliveryBatch.ForgetParts: _parts={_parts}, _partDelivered={_partDelivered}"); lock (PartsSync) { _parts = null; _partDelivered = null; _partsPeriodStartUtc = DateTime.MinValue; } }

        /// <summary>
        /// Advancing the id makes outstanding callbacks unable to set _deliveryResult for the next
        /// delivery.
        /// </summary>
        private static void ForgetDelivery() { if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.ForgetDelivery", 2.0, $"DeliveryBatch.ForgetDelivery: _deliveryId={_deliveryId}, _deliveryResult={_deliveryResult}"); ForgetParts(); _deliveryId++; _deliveryResult = DeliveryWaiting; _delivering = false; _deliveryAttempts = 0; _nextAttemptUtc = DateTime.MinValue; }

        private static void HandleDeliveryResult()
        {
            // Read once into a local because callbacks can change the volatile field between
            // checks.
            int result = _deliveryResult;
            if (result == DeliveryWaiting) { if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.HandleDeliveryResult:262", 2.0, $"DeliveryBatch.HandleDeliveryResult: returns (line 262) - when result == DeliveryWaiting: result={result}, DeliveryWaiting={DeliveryWaiting}"); return; }

            _delivering = false;
            // Reset so the next delivery starts in the waiting state.
            _deliveryResult = DeliveryWaiting;
            if (result == DeliveryDelivered)
            {
                ForgetParts();
                _deliveryAttempts = 0;
                _nextAttemptUtc = DateTime.MinValue;
                RelayDiagnostics.Info("[Report] Weekly report delivered to Discord; starting a new statistics period.");
                ReportStats.RestartPeriod(PlayerNotifications.GetOnlineNames());
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.HandleDeliveryResult:274", 2.0, $"DeliveryBatch.HandleDeliveryResult: returns (line 274) - when result == DeliveryDelivered: result={result}, DeliveryDelivered={DeliveryDelivered}");
                return;
            }

            // Attempts are counted in Send, so this is reached when the fourth attempt fails.
            if (_deliveryAttempts >= MaxDeliveryAttempts)
            {
                ForgetParts();
                RelayDiagnostics.Error("[Report] The weekly report could not be delivered after " + _deliveryAttempts + " attempts; this period's statistics are discarded and a new period has started. Check [Weekly Report] Server - Webhook URL.");
                _deliveryAttempts = 0;
                _nextAttemptUtc = DateTime.MinValue;
                ReportStats.RestartPeriod(PlayerNotifications.GetOnlineNames());
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.HandleDeliveryResult:286", 2.0, $"DeliveryBatch.HandleDeliveryResult: returns (line 286) - when _deliveryAttempts >= MaxDeliveryAttempts: _deliveryAttempts={_deliveryAttempts}, MaxDeliveryAttempts={MaxDeliveryAttempts}");
                return;
            }

            // Parts and their flags are kept, so the retry sends only the parts not yet accepted.
            _nextAttemptUtc = DateTime.UtcNow + DeliveryRetryDelay;
            RelayDiagnostics.Warning("[Report] The weekly report was not delivered (attempt " + _deliveryAttempts + " of " + MaxDeliveryAttempts + "). The statistics are kept; trying again in " + (int)DeliveryRetryDelay.TotalMinutes + " minutes.");
        }

        /// <summary>
        /// Guards _parts, _partDelivered, _partsPeriodStartUtc and the batch counters against
        /// concurrent callbacks.
        /// </summary>
        private static readonly object PartsSync = new object();
        private static DateTime _partsPeriodStartUtc = DateTime.MinValue;

        private static void Send(bool isTest)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Send", 2.0, $"DeliveryBatch.Send(isTest={isTest})");
            // A URL made only of whitespace counts as empty.
            string url = ReportConfig.WebhookUrl.Value == null ? string.Empty : ReportConfig.WebhookUrl.Value.Trim();
            if (url.Length == 0)
            {
                // A due report with no URL still ends the period, so its statistics are dropped
                // without touching retry state.
                if (!isTest)
                {
                    RelayDiagnostics.Warning("[Report] The weekly report is due, but [Weekly Report] Server - Webhook URL is empty; nothing was sent, and a new statistics period has started.");
                    ReportStats.RestartPeriod(PlayerNotifications.GetOnlineNames());
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Send:311", 2.0, $"DeliveryBatch.Send: returns (line 311) - inputs (isTest={isTest})");
                    return;
                }

                float now = UnityEngine.Time.unscaledTime;
                if (now >= _nextNoWebhookWarningTime)
                {
                    _nextNoWebhookWarningTime = now + NoWebhookWarningIntervalSeconds;
                    RelayDiagnostics.Warning("[Report] Test report is ready, but [Weekly Report] Server - Webhook URL is empty; nothing was sent.");
                }
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Send:322", 2.0, $"DeliveryBatch.Send: returns (line 322) - inputs (isTest={isTest})");
                return;
            }

            ReportSnapshot snapshot = ReportStats.Snapshot();
            string serverName = ServerIdentity.GetServerDisplayName();
            // A test report is built fresh each time, sent without a callback so it is not
            // tracked, and does not end the period.
            if (isTest)
            {
                List<string> testMessages = ReportEmbedBuilder.BuildMessages(snapshot, serverName, true);
                ReportSchedule.LogReportSummary(snapshot, true, testMessages.Count);
                for (int index = 0; index < testMessages.Count; index++)
                    ServerRelay.EnqueueJson(url, testMessages[index], "weekly report (test, message " + (index + 1) + " of " + testMessages.Count + ")", null, true);
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Send:337", 2.0, $"DeliveryBatch.Send: returns (line 337) - inputs (isTest={isTest})");
                return;
            }

            // A partially delivered period keeps the same embeds until the missing part is accepted.
            List<string> messages;
            bool[] delivered;
            // Messages are rebuilt when none exist, when the period changed, or when no part has
            // been accepted yet, so a fresh attempt picks up the latest statistics. With three
            // parts and only the second rejected, the retry reuses the same messages and flags.
            lock (PartsSync)
            { if (_parts == null || _partDelivered == null || _partsPeriodStartUtc != snapshot.StartUtc || !ReportSchedule.AnyTrue(_partDelivered)) { _parts = ReportEmbedBuilder.BuildMessages(snapshot, serverName, false); _partDelivered = new bool[_parts.Count]; _partsPeriodStartUtc = snapshot.StartUtc; } messages = _parts; delivered = _partDelivered; }
            ReportSchedule.LogReportSummary(snapshot, false, messages.Count);

            int partsToEnqueue = 0;
            for (int index = 0; index < messages.Count; index++) if (!delivered[index]) partsToEnqueue++;
            // The attempt is counted before any part is queued.
            int deliveryId = ++_deliveryId; _deliveryResult = DeliveryWaiting; _delivering = true; _deliveryAttempts++;
            DateTime periodStartUtc = snapshot.StartUtc;
            // Remaining starts at the number of unsent parts, and each part's callback lowers it
            // once.
            var batch = new DeliveryBatch { Remaining = partsToEnqueue };
            bool anyQueued = false;
            // When every part is already flagged, this send counts as an immediate success, and
            // the next check restarts the period.
            if (partsToEnqueue == 0) { OnDeliveryComplete(deliveryId, true, periodStartUtc); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Send:382", 2.0, $"DeliveryBatch.Send: returns (line 382) - inputs (isTest={isTest})"); return; }
            for (int index = 0; index < messages.Count; index++)
            {
                if (delivered[index]) continue;
                int partIndex = index;
                // If the first unsent part is refused, the send is undone: the attempt is not
                // counted and a retry waits five minutes. A later refusal is recorded as a failed
                // part, so the batch can still reach zero.
                if (ServerRelay.EnqueueJson(url, messages[index],
                    "weekly report (message " + (index + 1) + " of " + messages.Count + ")",
                    accepted => OnPartComplete(batch, delivered, partIndex, accepted, deliveryId, periodStartUtc), true))
                    anyQueued = true;
                else if (!anyQueued) { _delivering = false; _deliveryAttempts--; _nextAttemptUtc = DateTime.UtcNow + TimeSpan.FromMinutes(5); if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.Send:408", 2.0, $"DeliveryBatch.Send: returns (line 408) - inputs (isTest={isTest})"); return; }
                else OnPartComplete(batch, delivered, partIndex, false, deliveryId, periodStartUtc);
            }
        }

        /// <summary>
        /// One object per send; AllAccepted is cleared by any rejected part.
        /// </summary>
        private sealed class DeliveryBatch { public int Remaining; public bool AllAccepted = true; }

        private static void OnPartComplete(DeliveryBatch batch, bool[] delivered, int index, bool accepted, int deliveryId, DateTime periodStartUtc)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeliveryBatch.OnPartComplete", 2.0, $"DeliveryBatch.OnPartComplete(batch={batch}, delivered={delivered}, index={index}, accepted={accepted}, deliveryId={deliveryId}, periodStartUtc={periodStartUtc})");
            bool finished;
            bool allAccepted;
            lock (PartsSync)
            {
                // The bound check keeps an index from an older, differently sized set of messages
                // from writing past the array.
                if (accepted && index < delivered.Length) delivered[index] = true;
                if (!accepted) batch.AllAccepted = false;
                batch.Remaining--;
                finished = batch.Remaining <= 0;
                allAccepted = batch.AllAccepted;
            }
            // Only the part that brings Remaining to zero reports completion, and it does so
            // outside the lock.
            if (finished) OnDeliveryComplete(deliveryId, allAccepted, periodStartUtc);
        }
    }
}
