using System;
using ValheimDiscordRelay.Core;
using KydlCore.Common;

namespace ValheimDiscordRelay.Server
{
    /// <summary>
    /// One queued webhook envelope.
    /// </summary>
    internal sealed class WebhookItem
    {
        public string WebhookUrl;
        public string Username;
        public string Content;
        public string PayloadJson;
        public string Label;

        /// <summary>
        /// Invoked at most once when the item completes: true on success, false on failure.
        /// </summary>
        public Action<bool> OnComplete;

        /// <summary>
        /// Items marked exempt do not count toward the webhook rate limit.
        /// </summary>
        public bool ExemptFromLimit;

        /// <summary>
        /// True after this item has used the username fallback.
        /// </summary>
        public bool NameFallbackUsed;
    }

    internal static class WebhookRules
    {
        internal static void Complete(WebhookItem item, bool success)
        {
            if (RuleLog.IsOn()) { ModLog.Every("Item.Complete", 2.0, $"Item.Complete(item={item}, success={success})"); }
            // The callback is copied and the field cleared before it runs. A second Complete then
            // finds null and returns, so the callback runs at most once, even if it throws or
            // calls Complete again.
            var callback = item.OnComplete;
            if (callback == null) { if (RuleLog.IsOn()) { ModLog.Every("Item.Complete:116", 2.0, $"Item.Complete: returns (line 116) - inputs (item={item}, success={success})"); } return; }
            item.OnComplete = null;
            // A throwing callback is logged and swallowed, so CompleteAll still reaches the
            // remaining items.
            try { callback(success); }
            catch (Exception e) { if (RuleLog.IsOn()) { RuleLog.Verbose("WebhookRules.121: caught " + e.GetType().FullName + ": " + e.Message); }
            RelayDiagnostics.Warning("A delivery callback failed: " + e.Message); }
        }

        /// <summary>
        /// An item counts toward the per-minute webhook budget unless it is marked exempt.
        /// </summary>
        internal static bool IsLimited(WebhookItem item)
        {
            if (RuleLog.IsOn()) { ModLog.Verbose($"Item.IsLimited(item={item})"); }
            bool r = !item.ExemptFromLimit;
            if (RuleLog.IsOn()) { ModLog.Verbose($"Item.IsLimited: returns {r} (line 185)"); }
            return r;
        }

        internal static void CompleteAll(System.Collections.Generic.List<WebhookItem> items)
        {
            if (RuleLog.IsOn()) { ModLog.Every("Item.CompleteAll", 2.0, $"Item.CompleteAll(items={items})"); }
            if (items == null) { if (RuleLog.IsOn()) { ModLog.Every("Item.CompleteAll:192", 2.0, $"Item.CompleteAll: returns (line 192) - inputs (items={items})"); } return; }
            // Every item is completed as a failure. Items that already completed have no callback
            // left and are skipped.
            foreach (var item in items) { Complete(item, false); }
        }

        /// <summary>
        /// Reads the Retry-After header (seconds, fractional allowed), clamped to 0.5-30 s;
        /// 2 s when it is missing or unreadable.
        /// </summary>
        internal static int GetRetryAfterMilliseconds(System.Net.HttpWebResponse response)
        {
            if (RuleLog.IsOn()) { ModLog.Every("SendOutcome.GetRetryAfterMilliseconds", 2.0, $"SendOutcome.GetRetryAfterMilliseconds(response={response})"); }
            if (response == null) { if (RuleLog.IsOn()) { ModLog.Every("SendOutcome.GetRetryAfterMilliseconds:481", 2.0, $"SendOutcome.GetRetryAfterMilliseconds: returns 2000 (line 481) - inputs (response={response})"); } return 2000; }
            string header = response.Headers["Retry-After"];
            double seconds;
            // An HTTP-date value, an empty header or any other unparsable header falls through to
            // the 2000 ms default. The invariant culture makes "1.5" parse whatever the host
            // locale.
            if (!string.IsNullOrWhiteSpace(header)
                && double.TryParse(header, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out seconds))
            {
                // For example, "1.5" gives 1500 ms, "0.1" gives 100 and is raised to 500, "120"
                // gives 120000 and is cut to 30000, and negative values become 500.
                int ms = Math.Max(500, Math.Min(30000, (int)(seconds * 1000.0)));
                if (RuleLog.IsOn()) { ModLog.Every("SendOutcome.GetRetryAfterMilliseconds:490", 2.0, $"SendOutcome.GetRetryAfterMilliseconds: returns {ms} (line 490)"); }
                return ms;
            }
            if (RuleLog.IsOn()) { ModLog.Every("SendOutcome.GetRetryAfterMilliseconds:493", 2.0, $"SendOutcome.GetRetryAfterMilliseconds: returns 2000 (line 493) - inputs (response={response})"); }
            return 2000;
        }
    }
}
