/*
 * Covers the desktop side. One test checks that a second start hands its desktop context to the
 * running HUD, reaching Program's private static methods by reflection. The other checks that the
 * HUD window's WebView2 page drives the window and the runtime settings.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CodexHud.Native;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CodexHud.Tests
{
    public class HudWindowTests
    {
        [Fact]
        public async Task SecondStartHandsTheDesktopContextToTheRunningHud()
        {
            using (var hud = new Hud())
            using (var stop = new CancellationTokenSource())
            {
                var program = typeof(HudWindow).Assembly.GetType("CodexHud.Native.Program");
                // The listener's returned task is not awaited, and stop is cancelled at the end of
                // the test. The 300 ms delay below gives the listener time to begin before the
                // context is sent.
                program.GetMethod("ListenForDesktopPipeAsync", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { hud.Runtime, stop.Token });
                Func<Task<JToken>> authorized = async () => (await hud.Runtime.CallAsync("getEnvironment", null))["checks"].First(c => (string)c["name"] == "桌面聊天授权")["ok"];
                Assert.False((bool)await authorized());
                await Task.Delay(300);
                program.GetMethod("SendContextToOwner", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new JObject { ["threadId"] = "chat-sample", ["appToolsPipePath"] = Hud.DesktopFile } });
                // Authorization turns ok only after the handed-over context arrives, so this polls
                // for up to ten seconds.
                await Hud.Until(() => (bool)authorized().Result, 10);
                stop.Cancel();
            }
        }

        [Fact]
        public async Task HudPageDrivesTheWindowAndTheRuntime()
        {
            using (var hud = new Hud())
            {
                HudWindow window = null; var ready = new TaskCompletionSource<bool>();
                // WinForms and WebView2 need a single-threaded apartment with a message loop. The
                // window therefore runs on its own STA thread and signals ready when it is first
                // shown.
                var thread = new Thread(() => { window = new HudWindow(hud.Runtime); window.Shown += (_, __) => ready.SetResult(true); Application.Run(window); });
                thread.SetApartmentState(ApartmentState.STA); thread.Start();
                await ready.Task;
                // Scripts must run on the UI thread, so the call is marshalled through Invoke.
                // ExecuteScriptAsync yields its result as JSON, which is why a string result
                // arrives quoted, as in "\"function\"".
                Func<string, Task<string>> run = script => (Task<string>)window.Invoke((Func<Task<string>>)(() => ((Microsoft.Web.WebView2.WinForms.WebView2)window.Controls[0]).CoreWebView2.ExecuteScriptAsync(script)));
                await Hud.Until(() => window.Invoke((Func<bool>)(() => ((Microsoft.Web.WebView2.WinForms.WebView2)window.Controls[0]).CoreWebView2 != null)).Equals(true) && run("typeof applyView").Result == "\"function\"", 60);
                await run("call('setViewMode', 'detail')");
                await Hud.Until(() => window.Width == 360 && (string)hud.Runtime.Settings["viewMode"] == "detail");
                await run("call('setOpacity', 0.6)");
                await Hud.Until(() => Math.Abs(window.Opacity - 0.6) < 0.01 && (double)hud.Runtime.Settings["opacity"] == 0.6);
                Assert.Contains("connected", await run("JSON.stringify(state)"));
                window.Invoke((Action)window.Close);
                thread.Join(10000);
            }
        }
    }
}
