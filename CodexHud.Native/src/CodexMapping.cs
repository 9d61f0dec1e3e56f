/*
 * Converts loosely shaped JSON payloads into the flat JObject shapes used elsewhere: state
 * snapshots, status labels, usage windows, queued inputs, message lists and thread histories. Text
 * is the shared recursive text extractor, and both ItemMessages and History rely on it.
 * ItemMessages tries Activity on each row first, so command and tool items become "activity"
 * entries. Other rows fall back to user or assistant text. NormalizeStatus folds free-form status
 * strings into a few uppercase labels, and History applies it to the thread status. All members
 * are static and hold no state; the only outside input is the clock read by Now.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    static class CodexMapping
    {
        /// <summary>
        /// Unix milliseconds in UTC, read fresh on every access, so each State call stamps its own
        /// time.
        /// </summary>
        public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

        /// <summary>
        /// Always reports connected and live mode. A null threadId or turnId is stored as a JSON
        /// null token rather than being omitted.
        /// </summary>
        public static JObject State(string status, string detail, string threadId = null, string turnId = null)
        {
            return new JObject
            {
                ["connected"] = true,
                ["mode"] = "live",
                ["status"] = status,
                ["statusDetail"] = detail,
                ["threadId"] = threadId,
                ["activeTurnId"] = turnId,
                ["lastActivityAt"] = Now
            };
        }

        /// <summary>
        /// Strings are trimmed, and arrays join their non-empty children with newlines. Objects
        /// return the first non-empty result from a fixed key list. Other token types, such as
        /// numbers and booleans, give "". Example: {"content":[{"text":" hi "},{"type":"image"}]}
        /// becomes "hi", a newline, then the image placeholder.
        /// </summary>
        public static string Text(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null) return "";
            if (value.Type == JTokenType.String) return value.ToString().Trim();
            var array = value as JArray;
            if (array != null) return string.Join("\n", array.Select(Text).Where(s => s.Length > 0));
            var o = value as JObject;
            if (o == null) return "";
            var t = (string)o["type"];
            // Image parts return a fixed placeholder label before any key is read, so text stored
            // inside them is ignored.
            if (new[] { "image", "localImage" }.Contains(t)) return "[图片附件]";
            // Key order decides ties, so an object holding both text and content yields text. A
            // key whose value flattens to empty is skipped in favour of the next one.
            foreach (var k in new[] { "text", "message", "content", "parts", "input" })
            {
                if (o[k] == null) continue;
                var s = Text(o[k]);
                if (s.Length > 0) return s;
            }
            return "";
        }

        /// <summary>
        /// Reads "type", then "status", from an object, or else uses the token itself. The
        /// lowercase string is tested by substring group in a fixed order, and the first match
        /// wins.
        /// </summary>
        public static string NormalizeStatus(JToken value)
        {
            // A missing value, or an object with neither key, becomes "" and so returns null.
            var raw = ((string)(value is JObject ? ((JObject)value)["type"] ?? ((JObject)value)["status"] : value) ?? "").ToLowerInvariant();
            if (raw.Length == 0) return null;
            // This test must run before the WORKING group, because "inactive" contains "active".
            // Examples: "inactive" gives READY, "inProgress" gives WORKING, "waitingOnUserInput"
            // gives NEED ACTION. An unmatched "archived" gives "ARCHIVED".
            if (raw == "inactive" || raw.Contains("idle") || raw.Contains("ready") || raw.Contains("notloaded")) return "READY";
            if (raw.Contains("await") || raw.Contains("permission") || raw.Contains("input")) return "NEED ACTION";
            if (raw.Contains("active") || raw.Contains("running") || raw.Contains("working") || raw.Contains("turn") || raw.Contains("progress")) return "WORKING";
            if (raw.Contains("error") || raw.Contains("failed")) return "ERROR";
            return raw.ToUpperInvariant();
        }

        /// <summary>
        /// Uses the same lookup as NormalizeStatus but without lowercasing or mapping, and returns
        /// null when nothing is found.
        /// </summary>
        public static string RawStatus(JToken value)
        {
            return (string)(value is JObject ? ((JObject)value)["type"] ?? ((JObject)value)["status"] : value);
        }

        /// <summary>
        /// Returns null unless all three numbers parse. It accepts camelCase, snake_case or
        /// windowMinutes keys. remainingPercent is clamped at zero: used 25 gives 75, and used 130
        /// gives 0.
        /// </summary>
        public static JObject Window(JToken source)
        {
            var o = source as JObject;
            if (o == null) return null;
            var used = Number(o["usedPercent"] ?? o["used_percent"]);
            var reset = Number(o["resetsAt"] ?? o["resets_at"]);
            var duration = Number(o["windowDurationMins"] ?? o["window_duration_mins"] ?? o["windowMinutes"]);
            if (used.HasValue && reset.HasValue && duration.HasValue)
                return new JObject
                {
                    ["usedPercent"] = used,
                    ["remainingPercent"] = Math.Max(0, 100 - used.Value),
                    ["resetsAt"] = reset,
                    ["windowMinutes"] = duration
                };
            return null;
        }

        /// <summary>
        /// Parses with the invariant culture and float style, so "1.5" and "1e3" (1000) work in any
        /// locale. Null, boolean, empty, NaN and infinite values give null.
        /// </summary>
        static double? Number(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null || value.Type == JTokenType.Boolean || value.ToString() == "") return null;
            double n;
            return double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n) && !double.IsNaN(n) && !double.IsInfinity(n) ? n : default(double?);
        }

        /// <summary>
        /// Text parts are joined into content. Image parts become file entries named by the file
        /// name of their path, or by a fallback label. Missing input counts as empty.
        /// attachmentCount equals the final file count.
        /// </summary>
        public static JObject Queue(JObject row)
        {
            var input = row["input"] as JArray ?? new JArray();
            var files = new JArray();
            var text = string.Join("\n", input.OfType<JObject>().Where(x => (string)x["type"] == "text").Select(x => (string)x["text"] ?? ""));
            foreach (var x in input.OfType<JObject>().Where(x => new[] { "image", "localImage" }.Contains((string)x["type"])))
            {
                var name = System.IO.Path.GetFileName((string)x["path"] ?? "");
                files.Add(new JObject { ["name"] = name.Length > 0 ? name : "图片附件" });
            }
            // A content line that starts with the bracketed marker adds a file named after the
            // text past the first ']'. Example: "  [marker] C:\tmp\a.txt" gives "a.txt".
            foreach (var line in text.Split('\n'))
                if (line.TrimStart().StartsWith("[附件文件路径]", StringComparison.Ordinal))
                    files.Add(new JObject { ["name"] = System.IO.Path.GetFileName(line.Substring(line.IndexOf(']') + 1).Trim()) });
            return new JObject { ["id"] = (string)row["id"], ["clientUserMessageId"] = (string)row["clientUserMessageId"] ?? "", ["content"] = text, ["files"] = files, ["attachmentCount"] = files.Count };
        }

        /// <summary>
        /// Rows are walked in reverse, so the output is in the opposite order to the input. A row
        /// may wrap its payload in "item" or be the item itself. A row that neither Activity nor a
        /// role-bearing type with non-empty text can map is dropped.
        /// </summary>
        public static JArray ItemMessages(JArray rows)
        {
            var messages = new JArray();
            foreach (var row in rows.OfType<JObject>().Reverse())
            {
                var item = row["item"] as JObject ?? row;
                var activity = Activity(item);
                if (activity != null)
                {
                    if (row["turnId"] != null) activity["turnId"] = row["turnId"];
                    messages.Add(activity);
                    continue;
                }
                var type = ((string)item["type"] ?? "").ToLowerInvariant();
                // These are substring tests on the lowercase type: "userMessage" maps to user,
                // "agentMessage" and an exact "message" map to assistant. The user test runs
                // first, so a type matching both becomes user.
                var role = type.Contains("user") || type.Contains("input") ? "user" : (type.Contains("agent") || type.Contains("assistant") || type == "message" ? "assistant" : null);
                var text = Text(item);
                if (role == null || text.Length == 0) continue;
                var message = new JObject { ["role"] = role, ["text"] = text };
                if (item["id"] != null) message["id"] = item["id"];
                if (row["turnId"] != null) message["turnId"] = row["turnId"];
                messages.Add(message);
            }
            return messages;
        }

        /// <summary>
        /// Returns null for a null item, an empty id or an unlisted type. ItemMessages treats that
        /// null as "not an activity". A non-empty status, or else kind, is appended to the title.
        /// </summary>
        public static JObject Activity(JObject item)
        {
            var id = (string)item?["id"];
            var type = (string)item?["type"];
            if (string.IsNullOrEmpty(id)) return null;
            var state = (string)(item["status"] ?? item["kind"]) ?? "";
            string title, detail;
            switch (type)
            {
                case "commandExecution":
                    title = "运行命令";
                    // Joins the command, directory, exit code and aggregated output, skipping any
                    // part that is null or empty.
                    detail = string.Join("\n", new[] { (string)item["command"], item["cwd"] == null ? null : "目录：" + item["cwd"], item["exitCode"] == null ? null : "退出码：" + item["exitCode"], (string)item["aggregatedOutput"] }.Where(x => !string.IsNullOrEmpty(x)));
                    break;
                case "fileChange":
                    // The change count is 0 when "changes" is missing or is not an array.
                    title = "修改文件 · " + (((item["changes"] as JArray)?.Count) ?? 0) + " 个";
                    detail = string.Join("\n\n", (item["changes"] as JArray ?? new JArray()).OfType<JObject>().Select(x => (string)x["path"] + "\n" + (string)x["diff"]));
                    break;
                case "subAgentActivity":
                    title = (string)item["agentPath"] ?? "子任务"; detail = (string)item["agentThreadId"] ?? ""; break;
                case "collabAgentToolCall":
                    title = "子任务 · " + ((string)item["tool"] ?? "协作"); detail = string.Join("\n\n", new[] { (string)item["prompt"], item["agentsStates"]?.ToString(Formatting.Indented) }.Where(x => !string.IsNullOrEmpty(x))); break;
                case "mcpToolCall":
                case "dynamicToolCall":
                    title = ((string)(item["server"] ?? item["namespace"]) ?? "工具") + " / " + ((string)item["tool"] ?? "调用");
                    // Missing fields appear as JSON nulls in the indented object rather than being
                    // left out.
                    detail = new JObject { ["arguments"] = item["arguments"], ["result"] = item["result"], ["content"] = item["contentItems"], ["error"] = item["error"] }.ToString(Formatting.Indented);
                    break;
                case "webSearch":
                    // Uses the query if present, otherwise the compact JSON of action, otherwise
                    // "".
                    title = "搜索网页"; detail = (string)item["query"] ?? item["action"]?.ToString(Formatting.None) ?? ""; break;
                default: return null;
            }
            if (state.Length > 0) title += " · " + state;
            detail = detail ?? "";
            // Detail is cut at 4000 characters and a notice is appended. The title is cut at 1000
            // characters with no notice.
            if (detail.Length > 4000) detail = detail.Substring(0, 4000) + "\n…内容较长，仅显示前 4000 字；完整记录请查看本机 Codex。";
            return new JObject { ["id"] = id, ["role"] = "activity", ["kind"] = type, ["text"] = title.Length > 1000 ? title.Substring(0, 1000) : title, ["detail"] = detail, ["status"] = state, ["durationMs"] = item["durationMs"] };
        }

        /// <summary>
        /// Turns come from result.turns, else thread.turns, else an empty list. A newest_first page
        /// is reversed so messages run oldest first. Only userMessage and agentMessage items become
        /// messages.
        /// </summary>
        public static JObject History(JObject result, string id, string source = "codex")
        {
            var turns = result["turns"] as JArray ?? result["thread"]?["turns"] as JArray ?? new JArray();
            if ((string)result["page"]?["order"] == "newest_first") turns = new JArray(turns.Reverse());
            var messages = new JArray();
            foreach (var turn in turns.OfType<JObject>())
                foreach (var item in (turn["items"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    // User text goes through Text and is trimmed. Agent text is copied as-is, and
                    // a missing value becomes "".
                    if ((string)item["type"] == "userMessage") messages.Add(new JObject { ["id"] = item["id"], ["role"] = "user", ["text"] = Text(item["content"]) });
                    else if ((string)item["type"] == "agentMessage") messages.Add(new JObject { ["id"] = item["id"], ["role"] = "assistant", ["text"] = (string)item["text"] ?? "" });
                }
            var thread = result["thread"] as JObject ?? new JObject();
            // Taken after any reversal, so latestTurn is the newest turn whatever the page order
            // was.
            var latest = turns.LastOrDefault() as JObject;
            // Title and cwd each fall back through alternative field names. mode is set only when
            // source equals its one checked literal, and is null otherwise. nextCursor is read
            // from page first, then from the top level.
            return new JObject
            {
                ["thread"] = new JObject { ["id"] = id, ["title"] = thread["title"] ?? thread["name"] ?? thread["preview"], ["cwd"] = thread["cwd"] ?? thread["workingDirectory"] ?? thread["projectPath"], ["projectId"] = thread["projectId"], ["source"] = source, ["mode"] = source == "chatgpt" ? "chatgpt" : null, ["status"] = NormalizeStatus(thread["status"]), ["latestTurn"] = latest == null ? null : new JObject { ["id"] = latest["id"], ["status"] = latest["status"] } },
                ["messages"] = messages,
                ["nextCursor"] = result["page"]?["nextCursor"] ?? result["nextCursor"]
            };
        }
    }
}
