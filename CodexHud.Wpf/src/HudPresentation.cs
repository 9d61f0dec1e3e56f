/*
 * Turns the loose JSON state into display values: a placeholder start state, the quota window to
 * show, a clamped remaining percentage with its colour band, and the activity keyword the drawings
 * use. It also builds short texts for reset time, window length, age and token count. The helpers
 * tolerate missing keys and mostly treat a null object the same way, returning placeholder text or
 * null. Verify checks three of these rules and throws on a mismatch.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CodexHud.Wpf
{
    public static class HudPresentation
    {
        public static JObject InitialState(JObject current)
        {
            // Anything not marked connected, including null, gets a fresh connecting placeholder.
            // A connected state is deep-cloned so that edits never reach the caller's object.
            return current == null || !(current.Value<bool?>("connected") ?? false)
                ? new JObject { ["status"] = "CONNECTING", ["connected"] = false, ["statusDetail"] = "正在获取 Codex 状态…" }
                : (JObject)current.DeepClone();
        }

        public static bool IsPro(JObject state)
        {
            // Matches pro as a whole word regardless of case: Pro matches, professional does not.
            return Regex.IsMatch(state?["accountType"]?.ToString() ?? "", @"\bpro\b", RegexOptions.IgnoreCase);
        }

        public static JObject SelectedQuota(JObject state)
        {
            // Pro accounts show the secondary window and fall back to primary when it is absent.
            // Anything that is not a JSON object yields null.
            return (IsPro(state) ? state?["secondary"] ?? state?["primary"] : state?["primary"]) as JObject;
        }

        public static double? Remaining(JObject quota)
        {
            // remainingPercent wins. Otherwise usedPercent is inverted, so 35 used gives 65. The
            // result is clamped to 0..100.
            var value = quota?.Value<double?>("remainingPercent") ?? 100 - quota?.Value<double?>("usedPercent");
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return null;
            return Math.Max(0, Math.Min(100, value.Value));
        }

        public static string QuotaColor(double? percent)
        {
            // 19.9 takes the lowest band, 20 up to 50 the middle band, and 50 or more the top
            // band. Null has its own colour, so unknown is never shown as empty.
            return percent == null ? "#64748B" : percent < 20 ? "#FB7185" : percent < 50 ? "#F59E0B" : "#22C55E";
        }

        public static string Activity(JObject state)
        {
            var status = (state?.Value<string>("status") ?? "").ToUpperInvariant();
            if (status == "CONNECTING" || status == "LOADING") return "loading";
            if (status == "ERROR" || status == "OFFLINE") return "error";
            if (status == "NEED ACTION" || status == "NEED_ACTION") return "attention";
            // This is a substring match, so RUNNING or EXECUTING count as working. Any other
            // status, including an empty one, is idle.
            return Regex.IsMatch(status, "WORK|EDIT|COMMAND|THINK|PLAN|TOOL|RUN|EXECUT|RESPOND") ? "working" : "idle";
        }

        public static string ResetText(JObject quota)
        {
            long? resetAt = quota?.Value<long?>("resetsAt");
            if (resetAt == null) return "等待数据";
            var remaining = resetAt.Value - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (remaining <= 0) return "即将重置";
            // resetsAt is in Unix seconds, and the division truncates. 3725 s left gives 1 hour 2
            // minutes, and 90061 s gives 1 day 1 hour.
            var minutes = remaining / 60; var hours = minutes / 60; var days = hours / 24;
            if (days <= 0) return hours <= 0 ? string.Format("{0}分 {1}秒后重置", minutes, remaining % 60) : string.Format("{0}小时 {1}分后重置", hours, minutes % 60);
            return string.Format("{0}天 {1}小时后重置", days, hours % 24);
        }

        public static string WindowText(JObject quota)
        {
            long? window = quota?.Value<long?>("windowMinutes");
            if (window.HasValue && window.Value > 0)
            {
                // 10080 reads as 7 days, 300 as 5 hours, and 90 stays in minutes.
                if (window.Value % 1440 == 0) return string.Format("周期 {0}天", window.Value / 1440);
                if (window.Value % 60 == 0) return string.Format("周期 {0}小时", window.Value / 60);
                return string.Format("周期 {0}分钟", window);
            }
            return "周期 —";
        }

        public static string Ago(long? timestamp)
        {
            if (!timestamp.HasValue) return "—";
            // The timestamp is in Unix milliseconds. Future times clamp to zero and show the
            // just-now text, and 125000 ms ago shows 2 minutes.
            var seconds = Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timestamp.Value) / 1000);
            return seconds < 5 ? "刚刚" : seconds < 60 ? seconds + "秒前" : seconds < 3600 ? (seconds / 60) + "分钟前" : (seconds / 3600) + "小时前";
        }

        public static string Tokens(JObject usage)
        {
            // The last fallback adds input and output tokens. The sum stays null if either one is
            // missing.
            long? value = usage?.Value<long?>("totalTokens") ?? (usage?.Value<long?>("total_tokens") ?? (usage?.Value<long?>("total") ?? ((usage?.Value<long?>("inputTokens")) + (usage?.Value<long?>("outputTokens")))));
            if (!value.HasValue) return "Tokens —";
            // 1530 becomes 1.5K, using the current culture's decimal separator.
            return value.Value >= 1000 ? "Tokens " + (value.Value / 1000.0).ToString("0.0") + "K" : "Tokens " + value.ToString();
        }

        public static void Verify()
        {
            if (Remaining(SelectedQuota(new JObject { ["accountType"] = "Pro", ["primary"] = new JObject { ["remainingPercent"] = 80 }, ["secondary"] = new JObject { ["usedPercent"] = 35 } })) != 65) throw new Exception("Pro quota mismatch");
            if (Activity(new JObject { ["status"] = "NEED ACTION" }) != "attention") throw new Exception("Action state mismatch");
            if (Remaining(null) != null || QuotaColor(null) != "#64748B") throw new Exception("Unknown quota must not be zero");
        }
    }
}
