// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core / .WinForms, which needs Edge's runtime and so exists
// only on Windows), used only when CodexHud.Native is built off Windows and run under Mono. It has only the members
// CodexHud.Native calls, and hands the work on to Debian's headless chromium, driven over the DevTools protocol: the
// page's screencast frames are painted on the control, its size, clicks and wheel are passed to the page, requests to
// a mapped host are answered from its folder, and chrome.webview carries messages both ways. Events are raised on the
// UI thread that called EnsureCoreWebView2Async, as WebView2 does.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The control starts one CoreWebView2 on its first EnsureCoreWebView2Async call and keeps that
    /// task, so any later call awaits the same start. CoreWebView2 opens a DevTools connection. Its
    /// receive loop completes replies by message id and passes events from the attached page
    /// session to OnEvent. Screencast frames go from OnEvent through FrameReceived to the control,
    /// which decodes them and repaints on its own thread. Mouse input and size changes go the other
    /// way, as DevTools commands.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2Settings
    {
        // Headless chromium shows neither DevTools nor context menus; the values are only kept.
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }
        internal string UserDataFolder { get; }

        // The browser folder is always null in CodexHud.Native: Debian's chromium on PATH is used.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public sealed class CoreWebView2
    {
        private const string Binding = "__codexHudWebviewPost";
        private const string InitScript = "(()=>{const post=window." + Binding + ";try{delete window." + Binding + ";}catch(e){}if(typeof post!=='function')return;"
            + "const send=(k,v)=>post(JSON.stringify({u:location.href,[k]:v===undefined?null:v}));const w=new EventTarget();"
            + "Object.defineProperty(w,'postMessage',{value:m=>send('m',m)});Object.defineProperty(w,'__deliver',{value:d=>w.dispatchEvent(new MessageEvent('message',{data:d}))});"
            + "window.chrome=window.chrome||{};Object.defineProperty(window.chrome,'webview',{value:w});"
            + "window.open=u=>{send('open',String(new URL(u||'about:blank',location.href)));return null;};"
            + "document.addEventListener('click',e=>{const a=e.target&&e.target.closest&&e.target.closest('a[target=_blank]');if(a){e.preventDefault();send('open',a.href);}},true);})();";
        private readonly DevTools devTools;
        private readonly SynchronizationContext ui;
        private readonly string mainFrame;
        private readonly ConcurrentDictionary<string, string> folders = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private CoreWebView2(DevTools devTools, string mainFrame, SynchronizationContext ui) { this.devTools = devTools; this.mainFrame = mainFrame; this.ui = ui; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        internal Action<byte[]> FrameReceived;

        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment, SynchronizationContext ui, Size size, Color background)
        {
            DevTools devTools = await DevTools.StartAsync("chromium", environment.UserDataFolder).ConfigureAwait(false);
            try
            {
                string target = (string)(await devTools.SendAsync("Target.createTarget", new JObject { ["url"] = "about:blank" }, false).ConfigureAwait(false))["targetId"];
                devTools.SessionId = (string)(await devTools.SendAsync("Target.attachToTarget", new JObject { ["targetId"] = target, ["flatten"] = true }, false).ConfigureAwait(false))["sessionId"];
                var core = new CoreWebView2(devTools, target, ui);
                devTools.Event += core.OnEvent;
                await devTools.SendAsync("Page.enable").ConfigureAwait(false);
                await devTools.SendAsync("Runtime.enable").ConfigureAwait(false);
                await devTools.SendAsync("Runtime.addBinding", new JObject { ["name"] = Binding }).ConfigureAwait(false);
                await devTools.SendAsync("Page.addScriptToEvaluateOnNewDocument", new JObject { ["source"] = InitScript }).ConfigureAwait(false);
                var patterns = new JArray(new JObject { ["urlPattern"] = "*", ["resourceType"] = "Document", ["requestStage"] = "Request" }, new JObject { ["urlPattern"] = "https://*", ["requestStage"] = "Request" });
                await devTools.SendAsync("Fetch.enable", new JObject { ["patterns"] = patterns }).ConfigureAwait(false);
                await devTools.SendAsync("Emulation.setFocusEmulationEnabled", new JObject { ["enabled"] = true }).ConfigureAwait(false);
                var color = new JObject { ["r"] = background.R, ["g"] = background.G, ["b"] = background.B, ["a"] = background.A / 255.0 };
                await devTools.SendAsync("Emulation.setDefaultBackgroundColorOverride", new JObject { ["color"] = color }).ConfigureAwait(false);
                await core.ResizeAsync(size).ConfigureAwait(false);
                await devTools.SendAsync("Page.startScreencast", new JObject { ["format"] = "png", ["everyNthFrame"] = 1 }).ConfigureAwait(false);
                return core;
            }
            catch { devTools.Dispose(); throw; }
        }

        /// <summary>
        /// This stub ignores accessKind, unlike WebView2, which enforces it. Every request for this
        /// host that reaches Answer is served from the folder, whatever the kind passed.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            if (devTools.Closed) throw new InvalidOperationException("WebView2 stand-in: chromium has ended.");
            string json = JToken.Parse(webMessageAsJson).ToString(Formatting.None);
            devTools.Post("Runtime.evaluate", new JObject { ["expression"] = "window.chrome&&chrome.webview&&chrome.webview.__deliver(" + json + ")" });
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            JObject result = await devTools.SendAsync("Runtime.evaluate", new JObject { ["expression"] = javaScript, ["returnByValue"] = true }).ConfigureAwait(false);
            JToken value = result["exceptionDetails"] == null ? result["result"]?["value"] : null;
            return value == null ? "null" : value.ToString(Formatting.None);
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            string format = imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? "jpeg" : "png";
            JObject result = await devTools.SendAsync("Page.captureScreenshot", new JObject { ["format"] = format }).ConfigureAwait(false);
            byte[] image = Convert.FromBase64String((string)result["data"]);
            await imageStream.WriteAsync(image, 0, image.Length).ConfigureAwait(false);
        }

        internal void Navigate(string uri) { devTools.Post("Page.navigate", new JObject { ["url"] = uri }); }
        internal Task ResizeAsync(Size size)
        {
            // This stub fixes deviceScaleFactor at 1, so the page renders one CSS pixel per
            // control pixel whatever the display scaling. WebView2 instead follows the monitor's
            // DPI.
            var metrics = new JObject { ["width"] = Math.Max(1, size.Width), ["height"] = Math.Max(1, size.Height), ["deviceScaleFactor"] = 1, ["mobile"] = false };
            return devTools.SendAsync("Emulation.setDeviceMetricsOverride", metrics);
        }
        internal void Mouse(JObject args) { devTools.Post("Input.dispatchMouseEvent", args); }
        internal void Close() { devTools.Dispose(); }

        private void OnEvent(string method, JObject args)
        {
            if (method == "Page.screencastFrame")
            {
                devTools.Post("Page.screencastFrameAck", new JObject { ["sessionId"] = args["sessionId"] });
                FrameReceived?.Invoke(Convert.FromBase64String((string)args["data"]));
            }
            else if (method == "Fetch.requestPaused")
            {
                string id = (string)args["requestId"], url = (string)args["request"]["url"];
                if ((string)args["resourceType"] != "Document" || (string)args["frameId"] != mainFrame) { Answer(id, url); return; }
                Raise(() =>
                {
                    var e = new CoreWebView2NavigationStartingEventArgs(url);
                    NavigationStarting?.Invoke(this, e);
                    if (e.Cancel) devTools.Post("Fetch.failRequest", new JObject { ["requestId"] = id, ["errorReason"] = "Aborted" });
                    else Answer(id, url);
                });
            }
            else if (method == "Runtime.bindingCalled" && (string)args["name"] == Binding)
            {
                JObject payload;
                try { payload = JObject.Parse((string)args["payload"]); } catch (JsonException) { return; }
                string source = (string)payload["u"];
                if (payload["open"] != null) Raise(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs((string)payload["open"])));
                else Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, payload["m"].ToString(Formatting.None))));
                // A new window that no handler takes is simply not opened: the stand-in shows one page only.
            }
        }

        private void Answer(string id, string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !folders.TryGetValue(uri.Host, out string folder))
            {
                devTools.Post("Fetch.continueRequest", new JObject { ["requestId"] = id });
                return;
            }
            string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            bool found = path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path);
            byte[] body = found ? File.ReadAllBytes(path) : Encoding.UTF8.GetBytes("Not found");
            var headers = new JArray(new JObject { ["name"] = "Content-Type", ["value"] = found ? MimeType(path) : "text/plain; charset=utf-8" }, new JObject { ["name"] = "Cache-Control", ["value"] = "no-cache" });
            devTools.Post("Fetch.fulfillRequest", new JObject { ["requestId"] = id, ["responseCode"] = found ? 200 : 404, ["responseHeaders"] = headers, ["body"] = Convert.ToBase64String(body) });
        }

        /// <summary>
        /// In this stub only three extensions get a specific type, and images, fonts, JSON and the
        /// rest go out as application/octet-stream. WebView2 serves mapped files with a content
        /// type that matches their extension.
        /// </summary>
        private static string MimeType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                default: return "application/octet-stream";
            }
        }

        private void Raise(Action action)
        {
            if (ui == null) action();
            else ui.Post(_ => { if (!devTools.Closed) action(); }, null);
        }
    }

    // One chromium process and its DevTools connection (browser endpoint, one flattened page session).
    internal sealed class DevTools : IDisposable
    {
        private const string Flags = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 --hide-scrollbars --mute-audio";
        // chromium runs under a small sh that ends it when this process is gone, even if it never reaches Dispose.
        private const string Watchdog = "p=$1; shift; \"$@\" & c=$!; (while kill -0 $p 2>/dev/null; do sleep 1; done; kill $c 2>/dev/null) & w=$!; wait $c; kill $w 2>/dev/null";
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private readonly object sendLock = new object();
        private Task sending = Task.CompletedTask;
        private Process process;
        private string lastError = string.Empty;
        private int nextId;

        public string SessionId;
        public bool Closed { get; private set; }
        public event Action<string, JObject> Event;

        public static async Task<DevTools> StartAsync(string executable, string userData)
        {
            var devTools = new DevTools();
            try
            {
                // With no folder given, this stub makes a fresh temporary profile on each start,
                // so nothing persists between runs. WebView2's default user data folder sits
                // beside the executable and is reused.
                userData = Path.GetFullPath(userData ?? Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N")));
                Directory.CreateDirectory(userData);
                string portFile = Path.Combine(userData, "DevToolsActivePort");
                if (File.Exists(portFile)) File.Delete(portFile);
                string arguments = "-c " + Quote(Watchdog) + " sh " + Process.GetCurrentProcess().Id + " " + Quote(executable) + " " + Flags + " " + Quote("--user-data-dir=" + userData) + " about:blank";
                var info = new ProcessStartInfo("/bin/sh", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
                devTools.process = Process.Start(info);
                devTools.process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) devTools.lastError = e.Data; };
                devTools.process.OutputDataReceived += (_, e) => { };
                devTools.process.BeginErrorReadLine();
                devTools.process.BeginOutputReadLine();
                string[] port = null;
                for (int attempt = 0; attempt < 300 && port == null; attempt++)
                {
                    if (devTools.process.HasExited) throw new InvalidOperationException("chromium 已退出：" + devTools.lastError);
                    if (File.Exists(portFile)) { string[] lines = File.ReadAllLines(portFile); if (lines.Length >= 2 && lines[1].StartsWith("/")) port = lines; }
                    if (port == null) await Task.Delay(100).ConfigureAwait(false);
                }
                if (port == null) throw new TimeoutException("chromium 未在 30 秒内打开 DevTools 端口。" + devTools.lastError);
                await devTools.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port[0].Trim() + port[1].Trim()), CancellationToken.None).ConfigureAwait(false);
                var receiving = Task.Run(devTools.ReceiveAsync);
                return devTools;
            }
            catch { devTools.Dispose(); throw; }
        }

        public Task<JObject> SendAsync(string method, JObject args = null, bool session = true)
        {
            var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (Closed) { reply.SetException(new InvalidOperationException("WebView2 stand-in: chromium has ended.")); return reply.Task; }
            int id = Interlocked.Increment(ref nextId);
            pending[id] = reply;
            var message = new JObject { ["id"] = id, ["method"] = method, ["params"] = args ?? new JObject() };
            if (session && SessionId != null) message["sessionId"] = SessionId;
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));
            lock (sendLock)
            {
                sending = sending.ContinueWith(async _ =>
                {
                    try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception ex) { if (pending.TryRemove(id, out var failed)) failed.TrySetException(ex); }
                }, TaskScheduler.Default).Unwrap();
            }
            return reply.Task;
        }

        public void Post(string method, JObject args) { SendAsync(method, args).ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }

        private async Task ReceiveAsync()
        {
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    JObject data = JObject.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    if (data["id"] != null)
                    {
                        if (!pending.TryRemove((int)data["id"], out var reply)) continue;
                        if (data["error"] != null) reply.TrySetException(new InvalidOperationException("DevTools: " + (string)data["error"]["message"]));
                        else reply.TrySetResult((JObject)data["result"] ?? new JObject());
                    }
                    else if (SessionId != null && (string)data["sessionId"] == SessionId)
                    {
                        try { Event?.Invoke((string)data["method"], (JObject)data["params"] ?? new JObject()); }
                        catch (Exception ex) { Console.Error.WriteLine("WebView2 stand-in: " + ex); }
                    }
                }
            }
            catch (Exception) { }
            Closed = true;
            foreach (int id in pending.Keys.ToArray()) if (pending.TryRemove(id, out var reply)) reply.TrySetException(new InvalidOperationException("WebView2 stand-in: chromium has ended."));
        }

        public void Dispose()
        {
            if (process == null || Closed && process.HasExited) { Closed = true; return; }
            try { if (socket.State == WebSocketState.Open) SendAsync("Browser.close", null, false).Wait(2000); } catch { }
            Closed = true;
            try { socket.Abort(); } catch { }
            try { if (!process.WaitForExit(3000)) process.Kill(); } catch { }
        }

        private static string Quote(string value) { return "'" + value.Replace("'", "'\\''") + "'"; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private Task<CoreWebView2> starting;
        private Uri source;
        private Bitmap frame;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        }

        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Source here only returns the last value set. WebView2 updates it to the page's URI as
        /// navigation happens, including links followed inside the page.
        /// </summary>
        public Uri Source
        {
            get { return source; }
            set { source = value; if (CoreWebView2 != null && value != null) CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // A second call here reuses the first start and ignores its environment argument.
            // WebView2 instead throws when the environment differs from the one initialization
            // began with.
            if (starting == null)
            {
                starting = Core.CoreWebView2.StartAsync(environment, SynchronizationContext.Current, ClientSize, DefaultBackgroundColor);
            }
            CoreWebView2 core = await starting;
            if (CoreWebView2 != null) return;
            if (IsDisposed) { core.Close(); throw new ObjectDisposedException(nameof(WebView2)); }
            core.FrameReceived = OnFrame;
            CoreWebView2 = core;
            if (source != null) core.Navigate(source.AbsoluteUri);
        }

        private void OnFrame(byte[] image)
        {
            Bitmap next;
            try { using (var stream = new MemoryStream(image)) using (var decoded = Image.FromStream(stream)) next = new Bitmap(decoded); }
            catch (ArgumentException) { return; }
            try
            {
                BeginInvoke((Action)(() =>
                {
                    if (IsDisposed) { next.Dispose(); return; }
                    Bitmap old = frame; frame = next; old?.Dispose();
                    Invalidate();
                }));
            }
            catch (InvalidOperationException) { next.Dispose(); }
        }

        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor.A == 255 ? DefaultBackgroundColor : Parent?.BackColor ?? BackColor);
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            CoreWebView2?.ResizeAsync(ClientSize).ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (CanFocus) Focus(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (CanFocus) Focus(); SendMouse("mousePressed", e, e.Clicks); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); SendMouse("mouseReleased", e, Math.Max(1, e.Clicks)); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); SendMouse("mouseMoved", e, 0); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            CoreWebView2?.Mouse(new JObject { ["type"] = "mouseWheel", ["x"] = e.X, ["y"] = e.Y, ["deltaX"] = 0, ["deltaY"] = -e.Delta });
        }

        private void SendMouse(string type, MouseEventArgs e, int clicks)
        {
            if (CoreWebView2 == null) return;
            string button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "none";
            MouseButtons held = MouseButtons;
            int buttons = ((held & MouseButtons.Left) != 0 ? 1 : 0) | ((held & MouseButtons.Right) != 0 ? 2 : 0) | ((held & MouseButtons.Middle) != 0 ? 4 : 0);
            CoreWebView2.Mouse(new JObject { ["type"] = type, ["x"] = e.X, ["y"] = e.Y, ["button"] = button, ["buttons"] = buttons, ["clickCount"] = clicks });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CoreWebView2?.Close();
                if (CoreWebView2 == null && starting != null) starting.ContinueWith(t => t.Result.Close(), TaskContinuationOptions.OnlyOnRanToCompletion);
                frame?.Dispose();
                frame = null;
            }
            base.Dispose(disposing);
        }
    }
}
