/*
 * Starts one HUD runtime per instance, on top of processes shared by the whole test run. The
 * static constructor runs once, before any Hud is built. It prepares a per-process Home under the
 * temp folder and points CODEX_HOME and the XDG folders into it for child processes started
 * afterwards. It also starts the model server. The relay server starts only when a Hud first asks
 * for the relay. Each instance gets its own directory, free port and settings, then starts
 * NativeRuntime.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CodexHud.Native;
using Newtonsoft.Json.Linq;

namespace CodexHud.Tests
{
    // One HUD runtime under test, joined as Program joins it, with the real codex app-server and the stand-ins.
    internal sealed class Hud : IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// Keyed by process id, so concurrent test processes get separate homes.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "hud-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string DesktopFile = Path.Combine(Home, "desktop.json");
        /// <summary>
        /// Lazy starts this at most once per process. The relay URLs below use 8787 directly.
        /// RELAY_CLAIM_TTL is set to 4, and the claim-code test waits 5 seconds before expecting
        /// its code to have expired.
        /// </summary>
        static readonly Lazy<int> relayPort = new Lazy<int>(() => StartNode("stubs/relay/server.mjs", "8787", "RELAY_CLAIM_TTL", "4"));
        static Hud()
        {
            string codexHome = Path.Combine(Home, "codex-home"), tools = Path.Combine(codexHome, "plugins", "cache", "openai-bundled", "codex-app-tools", "stub");
            System.IO.Directory.CreateDirectory(tools);
            File.Copy(Path.Combine(Root, "stubs", "app-tools", "server.mjs"), Path.Combine(tools, "server.mjs"), true);
            Environment.SetEnvironmentVariable("CODEX_HOME", codexHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "node_modules", ".bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            StartNode("stubs/model/server.mjs", "--codex-home " + codexHome);
        }

        public readonly string Directory;
        public readonly NativeRuntime Runtime;
        public readonly int Port;
        readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public Hud(bool relay = false, bool desktop = false)
        {
            // Reading the Lazy value starts the relay server, so it is running before the runtime
            // starts.
            if (relay) { _ = relayPort.Value; }
            Directory = Path.Combine(Home, Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            Port = FreePort();
            // settings.json is written before NativeRuntime is built on this directory. It sets
            // the HTTP port and whether the relay is on.
            File.WriteAllText(Path.Combine(Directory, "settings.json"), new JObject { ["remotePort"] = Port, ["relayEnabled"] = relay }.ToString());
            Runtime = new NativeRuntime(Directory);
            if (desktop) Runtime.SetDesktopContext(new JObject { ["threadId"] = "chat-sample", ["appToolsPipePath"] = DesktopFile });
            Runtime.StartAsync().GetAwaiter().GetResult();
            // The device id is the pair code up to its first dot. The constructor then blocks up
            // to 30 seconds for the relay to report online and throws TimeoutException otherwise.
            // DeviceId stays null when the relay is off.
            if (relay) { DeviceId = ((string)Runtime.RelayInfo["pairCode"]).Split('.')[0]; Until(() => (string)Runtime.RelayInfo["status"] == "online").GetAwaiter().GetResult(); }
        }

        public readonly string DeviceId;

        public string Token => (string)Runtime.Settings["remoteToken"];

        public Task<JObject> Get(string path, int status = 200) => Send(HttpMethod.Get, path, null, status);
        public Task<JObject> Post(string path, JObject body, int status = 200) => Send(HttpMethod.Post, path, body, status);

        public async Task<JObject> Send(HttpMethod method, string path, JObject body, int status)
        {
            var request = new HttpRequestMessage(method, "http://127.0.0.1:" + Port + path);
            request.Headers.Add("X-Codex-Hud-Token", Token);
            if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using (var response = await client.SendAsync(request))
            {
                string text = await response.Content.ReadAsStringAsync();
                // Any status other than the expected one throws with the body text, so each call's
                // expected status doubles as an assertion. Bodies that do not start with { are
                // returned under raw.
                if ((int)response.StatusCode != status) throw new Exception(method + " " + path + " answered " + (int)response.StatusCode + ": " + text);
                return text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["raw"] = text };
            }
        }

        // Polls the thread until the condition holds, then answers the last thread response.
        public async Task<JObject> WaitThread(string id, Func<JObject, bool> done, int seconds = 60)
        {
            JObject last = null;
            // Each pass fetches the thread, checks the condition, then waits 300 ms, so the
            // default 60 seconds allows at most about 200 polls. The timeout message carries the
            // last response.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(300))
                if (done(last = await Get("/api/thread?id=" + id))) return last;
            throw new TimeoutException("thread " + id + ": " + last);
        }

        // A phone's command through the relay stand-in, as the pair code's holder or as a user of the relay.
        public Task<JObject> Phone(string method, string path, string user = null, JObject body = null, string pairCode = null) => Relay("phone_command", user, new JObject { ["method"] = method, ["path"] = path, ["body"] = body }, pairCode);

        public static string Texts(JObject thread) => string.Join("\n", (thread["messages"] as JArray ?? new JArray()).Select(m => (string)m["text"]));

        public async Task<JObject> Relay(string action, string user, JObject body, string pairCode = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8787/relay.php?action=" + action + "&deviceId=" + DeviceId) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            // With no user, the pair header carries the given pair code or else the current one.
            // With a user, the user header carries the user name and pairCode is ignored.
            request.Headers.Add(user == null ? "X-Hud-Pair" : "X-Hud-User", user ?? pairCode ?? (string)Runtime.RelayInfo["pairCode"]);
            // relayStatus is the relay's own HTTP status. The status field inside the answer is
            // the HUD's answer carried back through the relay.
            using (var response = await client.SendAsync(request)) { var answer = JObject.Parse(await response.Content.ReadAsStringAsync()); answer["relayStatus"] = (int)response.StatusCode; return answer; }
        }

        public static async Task Until(Func<bool> done, int seconds = 30)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(200))
                if (DateTime.UtcNow > until) throw new TimeoutException();
        }

        public void Dispose() { Runtime.Dispose(); client.Dispose(); }

        static int StartNode(string script, string arguments, string variable = "UNUSED", string value = null)
        {
            var info = new ProcessStartInfo("node", "\"" + Path.Combine(Root, script) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables[variable] = value;
            var process = Process.Start(info);
            EventHandler stop = (_, __) => { try { process.Kill(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += stop; AppDomain.CurrentDomain.DomainUnload += stop;
            // The first output line must end with the listening port after its last space. The
            // rest of the output is drained so that a full pipe does not hold up the child's
            // writes.
            string first = process.StandardOutput.ReadLine() ?? throw new Exception(script + " did not start");
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            return int.Parse(first.Split(' ').Last());
        }

        /// <summary>
        /// Port 0 lets the system pick a free port, which is read and released for the runtime to
        /// bind.
        /// </summary>
        static int FreePort() { var listener = new TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start(); int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }

        /// <summary>
        /// Walks up from the build output to the folder holding CodexHud.sln. Trimming the trailing
        /// separator makes GetDirectoryName go up a level instead of only dropping the slash.
        /// </summary>
        static string FindRoot(string directory) => File.Exists(Path.Combine(directory, "CodexHud.sln")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/', '\\')));
    }
}
