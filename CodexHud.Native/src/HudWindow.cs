using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    public sealed class HudWindow : Form
    {
        private readonly IHudRuntime runtime;
        private readonly string assetsPath;
        private readonly WebView2 webView = new WebView2();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> previewRequests = new ConcurrentDictionary<string, TaskCompletionSource<byte[]>>();
        private JObject settings;
        private bool closing;

        public HudWindow(IHudRuntime runtime)
        {
            this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            settings = runtime.Settings ?? new JObject();
            assetsPath = Path.Combine(AppContext.BaseDirectory, "Assets");
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(9, 13, 21);
            Opacity = Math.Max(0.35, Math.Min(1, settings.Value<double?>("opacity") ?? 0.94));
            ApplyWindowMode(settings.Value<string>("viewMode") ?? "compact");
            ApplySavedLocation();
            SizeChanged += (_, __) => ApplyRoundedRegion();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = Color.Transparent;
            Controls.Add(webView);
            string icon = Path.Combine(assetsPath, "logo.ico");
            tray.Icon = File.Exists(icon) ? new Icon(icon) : SystemIcons.Application;
            tray.Text = "Codex HUD";
            tray.Visible = true;
            var menu = new ContextMenuStrip();
            menu.Items.Add("退出", null, (_, __) => Close());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (_, __) => InvokeIfAlive(async () => await SetViewModeAsync("detail"));
            var opacityMenu = new ToolStripMenuItem("透明度");
            foreach (double value in new[] { 0.55, 0.75, 0.9, 1.0 })
            {
                var item = new ToolStripMenuItem(((int)(value * 100)) + "%");
                item.Click += async (_, __) => { Opacity = value; settings["opacity"] = value; await SaveSettings(); };
                opacityMenu.DropDownItems.Add(item);
            }
            menu.Items.Insert(0, new ToolStripMenuItem("显示小窗", null, async (_, __) => await SetViewModeAsync("compact")));
            menu.Items.Insert(1, new ToolStripMenuItem("吸附额度条", null, async (_, __) => await SetViewModeAsync("docked")));
            menu.Items.Insert(2, new ToolStripMenuItem("查看详情", null, async (_, __) => await SetViewModeAsync("detail")));
            menu.Items.Insert(3, opacityMenu);
            FormClosing += (_, __) => { closing = true; tray.Visible = false; tray.Dispose(); };
            runtime.Message += OnRuntimeMessage;
            Load += async (_, __) => { ApplyWindowMode(settings.Value<string>("viewMode") ?? "compact"); await InitializeAsync(); };
            ApplyRoundedRegion();
        }

        protected override bool ShowWithoutActivation { get { return true; } }
#if MONO
        private int DeviceDpi => 96;
#else
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            ApplyWindowMode(settings.Value<string>("viewMode") ?? "compact");
        }
#endif

        private void ApplyRoundedRegion()
        {
            if (Width <= 0 || Height <= 0) return;
            int radius = settings.Value<string>("viewMode") == "docked" ? Math.Min(Width, Height) : ScalePixels(24);
            IntPtr region = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, radius, radius);
            if (region == IntPtr.Zero) return;
            try { Region = Region.FromHrgn(region); }
            finally { DeleteObject(region); }
        }

        private void ApplySavedLocation()
        {
            int x = settings.Value<int?>("x") ?? (Screen.PrimaryScreen.WorkingArea.Right - Width - 12);
            int y = settings.Value<int?>("y") ?? (Screen.PrimaryScreen.WorkingArea.Bottom - Height - 12);
            Rectangle area = Screen.FromPoint(new Point(x, y)).WorkingArea;
            x = settings.Value<int?>("x") ?? (area.Right - Width - 12);
            y = settings.Value<int?>("y") ?? (area.Bottom - Height - 12);
            // 多显示器或缩放变化后，保留的坐标可能已经不在任何工作区内；窗口必须可见且可拖回。
            if (x < area.Left - Width + 20 || x > area.Right - 20 || y < area.Top - Height + 20 || y > area.Bottom - 20)
            {
                x = area.Right - Width - 12;
                y = area.Bottom - Height - 12;
            }
            SetDesktopLocation(x, y);
            ApplyWindowMode(settings.Value<string>("viewMode") ?? "compact");
        }

        private async Task InitializeAsync()
        {
            try
            {
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexHud", "webview2");
                Directory.CreateDirectory(data);
                var environment = await CoreWebView2Environment.CreateAsync(null, data);
                await webView.EnsureCoreWebView2Async(environment);
                PropertyInfo encoder = runtime.GetType().GetProperty("PreviewEncoder");
                if (encoder != null && encoder.CanWrite) encoder.SetValue(runtime, (Func<byte[], byte[]>)EncodePreview, null);
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping("hud.local", assetsPath, CoreWebView2HostResourceAccessKind.Allow);
                webView.CoreWebView2.WebMessageReceived += OnWebMessage;
                webView.CoreWebView2.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith("https://hud.local/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
                webView.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; };
                webView.Source = new Uri("https://hud.local/renderer/index.html");
            }
            catch (Exception ex)
            {
                ShowStartupFailure(ex);
            }
        }

        private void ShowStartupFailure(Exception ex)
        {
            try { MessageBox.Show(this, "Codex HUD 无法加载界面：" + ex.Message, "Codex HUD", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            catch { }
        }

        private void OnRuntimeMessage(string name, JToken data)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(() => OnRuntimeMessage(name, data))); }
                catch (InvalidOperationException) { }
                return;
            }
            if (string.Equals(name, "codex-state", StringComparison.OrdinalIgnoreCase)) name = "state";
            else if (string.Equals(name, "hud-environment", StringComparison.OrdinalIgnoreCase)) name = "environment";
            else if (string.Equals(name, "hud-view-mode", StringComparison.OrdinalIgnoreCase)) name = "viewMode";
            else if (string.Equals(name, "hud-remote-info", StringComparison.OrdinalIgnoreCase)) name = "remoteInfo";
            else if (string.Equals(name, "hud-relay-info", StringComparison.OrdinalIgnoreCase)) name = "relayInfo";
            SendEvent(name, data);
        }

        private void SendEvent(string name, JToken data)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke((Action)(() => SendEvent(name, data))); }
                catch (InvalidOperationException) { }
                return;
            }
            if (closing || webView.CoreWebView2 == null || IsDisposed) return;
            var message = new JObject { ["type"] = "event", ["name"] = name, ["data"] = data ?? JValue.CreateNull() };
            try { webView.CoreWebView2.PostWebMessageAsJson(message.ToString(Formatting.None)); }
            catch (InvalidOperationException) { }
        }

        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (e.Source == null || !e.Source.StartsWith("https://hud.local/renderer/", StringComparison.OrdinalIgnoreCase)) return;
            JObject request;
            try { request = JObject.Parse(e.WebMessageAsJson); } catch { return; }
            if (string.Equals(request.Value<string>("type"), "imageEncoded", StringComparison.Ordinal))
            {
                string previewId = request.Value<string>("id");
                if (string.IsNullOrEmpty(previewId) || !previewRequests.TryRemove(previewId, out TaskCompletionSource<byte[]> pending)) return;
                try
                {
                    byte[] encoded = Convert.FromBase64String(request.Value<string>("base64") ?? string.Empty);
                    if (encoded.Length == 0 || encoded.Length > 512 * 1024) pending.TrySetException(new System.IO.InvalidDataException("图片预览超过 512KB。"));
                    else pending.TrySetResult(encoded);
                }
                catch (Exception ex) { pending.TrySetException(ex); }
                return;
            }
            string id = request.Value<string>("id") ?? Guid.NewGuid().ToString("N");
            string method = request.Value<string>("method") ?? string.Empty;
            try
            {
                JToken result = await CallMethodAsync(method, request["args"]);
                Reply(id, result, null);
            }
            catch (Exception ex)
            {
                Reply(id, null, new JObject { ["message"] = ex.Message });
            }
        }

        private void Reply(string id, JToken result, JToken error)
        {
            if (closing || webView.CoreWebView2 == null) return;
            var response = new JObject { ["type"] = "response", ["id"] = id };
            response["result"] = result ?? JValue.CreateNull();
            if (error != null) response["error"] = error;
            try { webView.CoreWebView2.PostWebMessageAsJson(response.ToString(Formatting.None)); }
            catch (InvalidOperationException) { }
        }

        private async Task<JToken> CallMethodAsync(string method, JToken args)
        {
            switch (method)
            {
                case "startDrag":
                    ReleaseCapture();
                    SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                    ApplyDragPlacement();
                    await SetViewModeAsync(settings.Value<string>("viewMode"));
                    return null;
                case "getState":
                    return runtime.State ?? new JObject();
                case "getSettings":
                    return settings;
                case "setOpacity":
                    double opacity = Math.Max(0.35, Math.Min(1, args == null ? 1.0 : args.Value<double>()));
                    Opacity = opacity;
                    settings["opacity"] = opacity;
                    await SaveSettings();
                    return opacity;
                case "setViewMode":
                    return await SetViewModeAsync(args?.Value<string>() ?? "compact");
                case "getViewMode":
                    return new JObject { ["mode"] = settings.Value<string>("viewMode") ?? "compact", ["side"] = settings.Value<string>("dockSide") ?? "right" };
                case "dock":
                    return await SetViewModeAsync("docked");
                case "peek":
                    return await SetViewModeAsync("peek");
                case "details":
                    return await SetViewModeAsync("detail");
                case "close":
                    return await SetViewModeAsync("compact");
                case "isNearEdge":
                    return IsNearEdge();
                case "getBounds":
                    return new JObject { ["x"] = Left, ["y"] = Top, ["width"] = Width, ["height"] = Height };
                case "moveWindow":
                    if (args is JObject bounds) SetDesktopLocation(bounds.Value<int>("x"), bounds.Value<int>("y"));
                    return null;
                case "openRemoteUrl":
                    return OpenExternal(args?.Value<string>());
                case "openSetupGuide":
                    return await OpenRuntimeUrlAsync(method, args);
                case "openRelayUrl":
                    return await OpenRuntimeUrlAsync(method, args);
                case "copyRepair":
                    return await CopyRuntimeTextAsync(method, args);
                case "copyRemoteToken":
                    return await CopyRuntimeTextAsync(method, args);
                case "copyClaimCode":
                    return await CopyRuntimeTextAsync(method, args);
                case "copyRelayPairCode":
                    return await CopyRuntimeTextAsync(method, args);
                default:
                    return await runtime.CallAsync(method, args);
            }
        }

        private async Task<JToken> CopyRuntimeTextAsync(string method, JToken args)
        {
            JToken response = await runtime.CallAsync(method, args).ConfigureAwait(true);
            string value = response != null && response.Type == JTokenType.String
                ? response.Value<string>()
                : response?.Value<string>("value") ?? response?.Value<string>("command") ?? response?.ToString(Formatting.None);
            if (string.IsNullOrWhiteSpace(value)) throw new HudException("没有可复制的内容。", 409);
            return CopyText(value) ? response : JValue.CreateNull();
        }

        private async Task<JToken> OpenRuntimeUrlAsync(string method, JToken args)
        {
            JToken response = await runtime.CallAsync(method, args).ConfigureAwait(true);
            string url = response != null && response.Type == JTokenType.String ? response.Value<string>() : response?.Value<string>("url");
            if (!string.IsNullOrWhiteSpace(url)) OpenExternal(url);
            return response ?? JValue.CreateNull();
        }

        private async Task SaveSettings()
        {
            await runtime.CallAsync("saveSettings", null);
        }

        private async Task<string> SetViewModeAsync(string mode)
        {
            mode = new[] { "docked", "peek", "compact", "detail" }.Contains(mode) ? mode : "compact";
            settings["viewMode"] = mode;
            if (webView.CoreWebView2 != null)
            {
                var view = new JObject { ["mode"] = mode, ["side"] = settings.Value<string>("dockSide") ?? "right" };
                await webView.CoreWebView2.ExecuteScriptAsync("if(typeof applyView==='function')applyView(" + view.ToString(Formatting.None) + ");");
            }
            ApplyWindowMode(mode);
            await SaveSettings();
            SendEvent("viewMode", new JObject { ["mode"] = mode, ["side"] = settings.Value<string>("dockSide") ?? "right" });
            return mode;
        }

        private void ApplyWindowMode(string mode)
        {
            string side = settings.Value<string>("dockSide") ?? "right";
            Rectangle area = Screen.FromControl(this).WorkingArea;
            Size size;
            if (mode == "detail") size = new Size(360, 548);
            else if (mode == "docked") size = side == "top" ? new Size(78, 12) : new Size(12, 59);
            else size = new Size(70, 168);
            Size = new Size(ScalePixels(size.Width), ScalePixels(size.Height));
            if (mode == "docked")
            {
                int? savedX = settings.Value<int?>("dockX"), savedY = settings.Value<int?>("dockY");
                Rectangle work = savedX.HasValue && savedY.HasValue ? Screen.FromPoint(new Point(savedX.Value, savedY.Value)).WorkingArea : area;
                if (savedX.HasValue && savedY.HasValue)
                {
                    Location = side == "top"
                        ? new Point(Math.Max(work.Left, Math.Min(savedX.Value, work.Right - Width)), work.Top)
                        : new Point(side == "left" ? work.Left : work.Right - Width, Math.Max(work.Top, Math.Min(savedY.Value, work.Bottom - Height)));
                }
                else if (side == "left") Location = new Point(work.Left, work.Top + 120);
                else if (side == "top") Location = new Point(work.Left + (work.Width - Width) / 2, work.Top);
                else Location = new Point(work.Right - Width, work.Top + 120);
            }
            else if (mode == "peek")
            {
                Point current = new Point(settings.Value<int?>("dockX") ?? Left, settings.Value<int?>("dockY") ?? Top);
                Rectangle work = Screen.FromPoint(current).WorkingArea;
                int margin = ScalePixels(8);
                int px = side == "left" ? work.Left + margin : side == "right" ? work.Right - Width - margin : current.X;
                int py = side == "top" ? work.Top + margin : current.Y;
                Location = new Point(Math.Max(work.Left + margin, Math.Min(px, work.Right - Width - margin)), Math.Max(work.Top + margin, Math.Min(py, work.Bottom - Height - margin)));
            }
            else
            {
                Location = new Point(Math.Max(area.Left + 8, Math.Min(Left, area.Right - Width - 8)), Math.Max(area.Top + 8, Math.Min(Top, area.Bottom - Height - 8)));
            }
            TopMost = true;
            ApplyRoundedRegion();
        }

        private void ApplyDragPlacement()
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            if (settings.Value<string>("viewMode") == "detail")
            {
                // 展开详情时只移动窗口，不能因为靠近屏幕边缘就换成额度条吸附态。
                settings["x"] = Left;
                settings["y"] = Top;
                return;
            }
            var nearest = new[] { new { Side = "left", Distance = Math.Abs(Left - area.Left) }, new { Side = "right", Distance = Math.Abs(area.Right - Right) }, new { Side = "top", Distance = Math.Abs(Top - area.Top) } }.OrderBy(x => x.Distance).First();
            if (nearest.Distance <= ScalePixels(52))
            {
                settings["dockSide"] = nearest.Side;
                if (nearest.Side == "left") SetDesktopLocation(area.Left, Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
                else if (nearest.Side == "right") SetDesktopLocation(area.Right - Width, Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
                else SetDesktopLocation(Math.Max(area.Left, Math.Min(Left, area.Right - Width)), area.Top);
                settings["dockX"] = nearest.Side == "top" ? Left + (Width - ScalePixels(78)) / 2 : Left;
                settings["dockY"] = nearest.Side == "top" ? Top : Top + (Height - ScalePixels(59)) / 2;
                settings["viewMode"] = "docked";
            }
            else
            {
                settings["viewMode"] = "compact";
                settings["x"] = Left;
                settings["y"] = Top;
            }
        }

        private int ScalePixels(int value)
        {
            return Math.Max(1, (int)Math.Round(value * DeviceDpi / 96.0));
        }

        private bool IsNearEdge()
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            return Math.Abs(Left - area.Left) <= ScalePixels(60) || Math.Abs(area.Right - Right) <= ScalePixels(60) || Math.Abs(Top - area.Top) <= ScalePixels(60);
        }

        private static bool OpenExternal(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) throw new HudException("只允许打开 http(s) 链接。", 400);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }

        private static bool CopyText(string value) { Clipboard.SetText(value ?? string.Empty); return true; }

        private byte[] EncodePreview(byte[] input)
        {
            if (input == null || input.Length == 0) throw new System.IO.InvalidDataException("图片内容为空。");
            if (!InvokeRequired) throw new InvalidOperationException("图片预览编码不能在 UI 线程同步执行。");
            string id = Guid.NewGuid().ToString("N");
            TaskCompletionSource<byte[]> pending = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            previewRequests[id] = pending;
            string source = Convert.ToBase64String(input);
            string mime = DetectImageMime(input);
            try
            {
                BeginInvoke((Action)(async () =>
                {
                    if (closing || webView.CoreWebView2 == null) { pending.TrySetException(new InvalidOperationException("WebView2 尚未就绪。")); return; }
                    string script = BuildPreviewScript(id, source, mime);
                    try { await webView.CoreWebView2.ExecuteScriptAsync(script).ConfigureAwait(true); }
                    catch (Exception ex) { pending.TrySetException(ex); }
                }));
                if (!Task.WhenAny(pending.Task, Task.Delay(TimeSpan.FromSeconds(10))).GetAwaiter().GetResult().Equals(pending.Task)) throw new TimeoutException("图片预览编码超时。");
                return pending.Task.GetAwaiter().GetResult();
            }
            finally { previewRequests.TryRemove(id, out _); }
        }

        private static string BuildPreviewScript(string id, string base64, string mime)
        {
            string idLiteral = JsonConvert.ToString(id);
            string base64Literal = JsonConvert.ToString(base64);
            string mimeLiteral = JsonConvert.ToString(mime);
            return "(function(){const id=" + idLiteral + ";const b64=" + base64Literal + ";const mime=" + mimeLiteral + ";const bin=atob(b64);const bytes=Uint8Array.from(bin,c=>c.charCodeAt(0));const blob=new Blob([bytes],{type:mime});const url=URL.createObjectURL(blob);const image=new Image();image.onload=()=>{try{const maxes=[1024,768,512];let result='';for(const max of maxes){const scale=Math.min(1,max/Math.max(image.naturalWidth,image.naturalHeight));const canvas=document.createElement('canvas');canvas.width=Math.max(1,Math.round(image.naturalWidth*scale));canvas.height=Math.max(1,Math.round(image.naturalHeight*scale));const ctx=canvas.getContext('2d');ctx.drawImage(image,0,0,canvas.width,canvas.height);result=canvas.toDataURL('image/jpeg',.82).split(',')[1];if(result.length<=699050)break;}chrome.webview.postMessage({type:'imageEncoded',id:id,base64:result});}catch(e){chrome.webview.postMessage({type:'imageEncoded',id:id,base64:''});}finally{URL.revokeObjectURL(url);}};image.onerror=()=>{URL.revokeObjectURL(url);chrome.webview.postMessage({type:'imageEncoded',id:id,base64:''});};image.src=url;})();";
        }

        private static string DetectImageMime(byte[] input)
        {
            if (input.Length >= 8 && input[0] == 0x89 && input[1] == 0x50 && input[2] == 0x4E && input[3] == 0x47) return "image/png";
            if (input.Length >= 3 && input[0] == 0xFF && input[1] == 0xD8 && input[2] == 0xFF) return "image/jpeg";
            if (input.Length >= 12 && Encoding.ASCII.GetString(input, 0, 4) == "RIFF" && Encoding.ASCII.GetString(input, 8, 4) == "WEBP") return "image/webp";
            return "application/octet-stream";
        }

        public async Task<byte[]> CapturePreviewAsync()
        {
            if (closing || webView.CoreWebView2 == null) throw new InvalidOperationException("WebView2 尚未就绪。");
            using (var output = new MemoryStream())
            {
                await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output).ConfigureAwait(true);
                return output.ToArray();
            }
        }

        private void InvokeIfAlive(Action action)
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
        }

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wparam, IntPtr lparam);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            runtime.Message -= OnRuntimeMessage;
            base.OnFormClosed(e);
        }
    }
}
