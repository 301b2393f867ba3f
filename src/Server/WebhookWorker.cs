/*
 * Posts queued Discord webhook items in order from one background thread, spacing requests and
 * retrying rate limits, server errors and lost connections a bounded number of times. Enqueue adds
 * items under _sync and pulses the thread; Run takes them one by one, Deliver loops over Pace,
 * Post and the retry rules, and WebhookRules.Complete reports each result. Stop lets the queue
 * drain, then after its timeout sets _abort, which ends Run and any Sleep early. Nothing is sent
 * until Start runs, and Start and Enqueue are refused after Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// One background sender for the server's webhook posts. Items go out one at a time, in
    /// the order they were queued, at least [Chat] Server - Minimum Send Interval Ms apart.
    /// </summary>
    /// <remarks>
    /// At most [Chat] Server - Queue Limit counted items wait; a new one pushes the oldest
    /// counted item out, completed as failed. Exempt items (the weekly report's) are never
    /// counted or dropped. Every item is completed exactly once through WebhookRules.
    /// </remarks>
    internal sealed class WebhookWorker
    {
        /// <summary>
        /// An item may wait out at most ten 429 answers; the eleventh is a failure.
        /// </summary>
        private const int MaxRateLimitRetries = 10;
        /// <summary>
        /// Shared between failures with no response and HTTP 5xx answers: the third of either kind,
        /// in any mix, ends the item.
        /// </summary>
        private const int MaxNetworkAttempts = 3;

        private readonly object _sync = new object();
        /// <summary>
        /// A linked list, so Enqueue can remove the oldest counted item from the middle while
        /// exempt items keep their place.
        /// </summary>
        private readonly LinkedList<WebhookItem> _queue = new LinkedList<WebhookItem>();
        private int _limitedCount;
        private Thread _thread;
        private bool _stopping;
        /// <summary>
        /// Volatile because Deliver reads it outside the lock; once set, Run, Deliver and Sleep
        /// stop at their next check.
        /// </summary>
        private volatile bool _abort;
        private DateTime _nextSendUtc = DateTime.MinValue;

        internal void Start()
        {
            lock (_sync)
            {
                if (_thread != null || _stopping) return;
                _thread = new Thread(Run) { IsBackground = true, Name = "ValheimDiscordRelay webhook sender" };
                _thread.Start();
            }
        }

        /// <summary>A plain chat-style message; an empty username lets the webhook's own name show.</summary>
        internal bool Enqueue(string webhookUrl, string username, string content)
        {
            return Enqueue(new WebhookItem { WebhookUrl = webhookUrl, Username = username, Content = content, Label = "message" });
        }

        /// <summary>
        /// False when the item was not queued (no URL, or the worker is stopping); its callback
        /// then never runs.
        /// </summary>
        internal bool Enqueue(WebhookItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.WebhookUrl)) return false;
            WebhookItem dropped = null;
            lock (_sync)
            {
                if (_stopping) return false;
                if (WebhookRules.IsLimited(item))
                {
                    // A setting below 1 still allows one item; with no setting bound, the limit is
                    // 100.
                    int limit = ServerConfig.QueueLimit != null ? Math.Max(1, ServerConfig.QueueLimit.Value) : 100;
                    if (_limitedCount >= limit)
                    {
                        // Example with a limit of 2: counted A, exempt R and counted B are queued;
                        // enqueuing counted C removes A, keeps R, and leaves R, B, C.
                        for (var node = _queue.First; node != null; node = node.Next)
                        {
                            if (!WebhookRules.IsLimited(node.Value)) continue;
                            dropped = node.Value;
                            _queue.Remove(node);
                            _limitedCount--;
                            break;
                        }
                    }
                    _limitedCount++;
                }
                _queue.AddLast(item);
                // Wakes Run when it waits for work; a Sleep woken this way just waits out the rest
                // of its time.
                Monitor.PulseAll(_sync);
            }
            // The dropped item is completed after the lock is released, so its callback never runs
            // while _sync is held.
            if (dropped != null)
            {
                RelayDiagnostics.Warning("Discord queue is full ([Chat] Server - Queue Limit); dropped the oldest " + (dropped.Label ?? "message") + ".");
                WebhookRules.Complete(dropped, false);
            }
            return true;
        }

        /// <summary>
        /// Sends what is queued, then stops. Whatever is still waiting after timeoutMs is
        /// completed as failed.
        /// </summary>
        internal void Stop(int timeoutMs)
        {
            Thread thread;
            lock (_sync)
            {
                _stopping = true;
                thread = _thread;
                Monitor.PulseAll(_sync);
            }
            // A worker that was never started has no thread to join; its queue is still completed
            // below.
            if (thread != null && !thread.Join(Math.Max(0, timeoutMs)))
            {
                // An item in the middle of Deliver comes back as failed at the next check, and Run
                // completes it.
                _abort = true;
                lock (_sync) Monitor.PulseAll(_sync);
                RelayDiagnostics.Warning("Discord sender did not finish within " + timeoutMs + " ms; unsent messages are dropped.");
            }
            List<WebhookItem> rest;
            lock (_sync)
            {
                rest = new List<WebhookItem>(_queue);
                _queue.Clear();
                _limitedCount = 0;
            }
            WebhookRules.CompleteAll(rest);
        }

        private void Run()
        {
            while (true)
            {
                WebhookItem item;
                lock (_sync)
                {
                    while (_queue.Count == 0 && !_stopping && !_abort) Monitor.Wait(_sync);
                    // After Stop, Run leaves only once the queue is empty; after the timeout it
                    // leaves at once and Stop completes the rest.
                    if (_abort || _queue.Count == 0) return;
                    item = _queue.First.Value;
                    _queue.RemoveFirst();
                    // The count drops as soon as the item leaves the queue, so a slow send does
                    // not hold a slot against the limit.
                    if (WebhookRules.IsLimited(item)) _limitedCount--;
                }
                bool ok = false;
                try { ok = Deliver(item); }
                catch (Exception ex) { RelayDiagnostics.Warning("Could not send " + (item.Label ?? "message") + " to Discord: " + ex.Message); }
                WebhookRules.Complete(item, ok);
            }
        }

        private bool Deliver(WebhookItem item)
        {
            int rateLimited = 0, networkFailures = 0;
            while (!_abort)
            {
                Pace();
                int status;
                HttpWebResponse response = null;
                try
                {
                    status = Post(item.WebhookUrl, BuildBody(item), out response);
                }
                catch (WebException ex) when (ex.Response == null)
                {
                    // No response means the connection or request itself failed; the third such
                    // failure is rethrown, and Run logs it and completes the item as failed.
                    if (++networkFailures >= MaxNetworkAttempts) throw;
                    Sleep(2000);
                    continue;
                }
                using (response)
                {
                    if (status >= 200 && status < 300)
                    {
                        if (AdminConfig.LogSuccessfulSends != null && AdminConfig.LogSuccessfulSends.Value)
                            RelayDiagnostics.Info("Sent " + (item.Label ?? "message") + " to Discord.");
                        return true;
                    }
                    // A 429 waits the time WebhookRules reads from the response and tries again,
                    // without counting as a network failure.
                    if (status == 429 && ++rateLimited <= MaxRateLimitRetries)
                    {
                        int wait = WebhookRules.GetRetryAfterMilliseconds(response);
                        RelayDiagnostics.Debug("Discord rate limit (HTTP 429); sending " + (item.Label ?? "message") + " again in " + wait + " ms.");
                        Sleep(wait);
                        continue;
                    }
                    // Discord refuses some sender names (HTTP 400); the text still goes out once
                    // more under the webhook's own name.
                    if (status == 400 && !item.NameFallbackUsed && item.PayloadJson == null && !string.IsNullOrEmpty(item.Username))
                    {
                        // Only a plain message with a name gets this single retry; a prebuilt JSON
                        // payload is never changed, and a null Username makes BuildBody leave the
                        // field out.
                        RelayDiagnostics.Warning("Discord refused the sender name \"" + item.Username + "\" (HTTP 400); sending without it.");
                        item.NameFallbackUsed = true;
                        item.Username = null;
                        continue;
                    }
                    // Example: a timeout, then 502, then 502 raises networkFailures to 1, 2 and 3,
                    // so the third answer is reported as not sent.
                    if (status >= 500 && ++networkFailures < MaxNetworkAttempts) { Sleep(2000); continue; }
                    RelayDiagnostics.Warning("Discord webhook returned HTTP " + status + " for " + (item.Label ?? "message") + "; it was not sent.");
                    return false;
                }
            }
            return false;
        }

        private static string BuildBody(WebhookItem item)
        {
            if (item.PayloadJson != null) return item.PayloadJson;
            // An empty username leaves the field out so the webhook's own name shows; the empty
            // parse list keeps the text from pinging anyone.
            string user = string.IsNullOrEmpty(item.Username) ? string.Empty
                : "\"username\":\"" + DiscordFormatting.JsonEscape(item.Username) + "\",";
            return "{" + user + "\"content\":\"" + DiscordFormatting.JsonEscape(item.Content ?? string.Empty)
                + "\",\"allowed_mentions\":{\"parse\":[]}}";
        }

        /// <summary>Returns the HTTP status; error statuses come back with their response, not as a throw.</summary>
        private static int Post(string url, string json, out HttpWebResponse response)
        {
            HttpSecurity.EnsureTls12();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.UserAgent = "ValheimDiscordRelay/" + ValheimDiscordRelayPlugin.ModVersion;
            // A request that runs past either limit fails as a WebException with no response,
            // which Deliver counts as a network failure.
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            byte[] body = Encoding.UTF8.GetBytes(json);
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            // GetResponse throws for 4xx and 5xx statuses; taking the response from the exception
            // lets Deliver handle those by status, while a WebException with no response goes up
            // to Deliver.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)ex.Response;
            }
            return (int)response.StatusCode;
        }

        /// <summary>Keeps requests at least the configured interval apart.</summary>
        private void Pace()
        {
            int interval = ServerConfig.SendIntervalMs != null ? ServerConfig.SendIntervalMs.Value : 250;
            TimeSpan wait = _nextSendUtc - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) Sleep((int)Math.Ceiling(wait.TotalMilliseconds));
            // Set after any wait and before the request: with 250 ms, a request at time t holds
            // the next one until t+250 ms. A negative setting means no spacing, and the first call
            // finds MinValue and does not wait.
            _nextSendUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(0, interval));
        }

        /// <summary>A wait that Stop's timeout can cut short.</summary>
        private void Sleep(int ms)
        {
            lock (_sync)
            {
                DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
                while (!_abort)
                {
                    // Recomputed on each pass because a pulse from Enqueue can wake the wait
                    // early; Monitor.Wait releases _sync meanwhile, so Enqueue and Stop are not
                    // blocked.
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    Monitor.Wait(_sync, left);
                }
            }
        }
    }
}
