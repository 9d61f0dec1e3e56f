/*
 * Starts the HUD in one of two modes chosen from the command line. With --ui-check it opens a
 * NativeHudWindow without a runtime and runs the window's verification and then WpfChecks. It
 * reports the result through the exit code, and on failure writes the exception text to
 * wpf-check-error.txt beside the executable. Otherwise a named mutex allows only one running
 * instance: a later launch forwards its desktop context to that instance and exits. The first
 * instance builds a NativeRuntime, listens for forwarded contexts and starts the runtime once the
 * window has loaded. CheckRuntime is an in-memory IHudRuntime with fixed state and canned call
 * results.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CodexHud.Native;
using Newtonsoft.Json.Linq;

namespace CodexHud.Wpf;

internal static class TrialProgram {
    internal static string? CheckOutput { get; private set; }
    [STAThread]
    private static void Main(string[] args) {
        try {
            if (args.Contains("--ui-check")) {
                // --check-output is used only when a value follows it; as the last argument it is
                // ignored and CheckOutput stays null.
                var output = Array.IndexOf(args, "--check-output");
                if (output >= 0 && output + 1 < args.Length) CheckOutput = Path.GetFullPath(args[output + 1]);
                var checkApp=new Application();
                var checkWindow=new NativeHudWindow(null);
                checkWindow.Loaded+=async(_,_)=>{
                    try { await checkWindow.VerifyAsync(); await WpfChecks.RunAsync(checkWindow); Environment.ExitCode=0; }
                    catch(Exception ex){ File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"wpf-check-error.txt"),ex.ToString()); Environment.ExitCode=1; }
                    finally { checkWindow.Close(); }
                };
                checkApp.Run(checkWindow);
                return;
            }
            var created=false;
            // The mutex is held until Main returns, and created is false when another process
            // already owns the name.
            using var mutex=new Mutex(true,"CodexHud.Native.SingleInstance",out created);
            if(!created) {
                // When the context cannot be forwarded, the user is told to quit the running HUD
                // first.
                if(!DesktopContextChannel.Send(CurrentContext()))
                    MessageBox.Show("请先退出正在运行的旧 HUD，再启动原生绘制版。","Codex HUD");
                return;
            }
            using var runtime=new NativeRuntime(null);
            runtime.PreviewEncoder=NativePreviewEncoder.Encode;
            runtime.SetDesktopContext(CurrentContext());
            var app=new Application();
            var window=new NativeHudWindow(runtime);
            using var cancellation=new CancellationTokenSource();
            DesktopContextChannel.ListenAsync(runtime,cancellation.Token);
            window.Loaded+=async(_,_)=>{
                try { await runtime.StartAsync(); } catch(Exception ex){ window.StartupFailed(ex.Message); MessageBox.Show(ex.Message,"启动失败"); }
            };
            // Closing the window cancels the token handed to ListenAsync.
            window.Closed+=(_,_)=>cancellation.Cancel();
            app.Run(window);
        } catch(Exception ex) { MessageBox.Show(ex.Message,"Codex HUD 原生绘制版"); Environment.ExitCode=1; }
    }

    /// <summary>
    /// Unset variables become empty strings, so both keys are always present.
    /// </summary>
    private static JObject CurrentContext() {
        return new JObject { ["threadId"]=Environment.GetEnvironmentVariable("CODEX_THREAD_ID")??"",["appToolsPipePath"]=Environment.GetEnvironmentVariable("CODEX_APP_TOOLS_PIPE_PATH")??"" };
    }
}

internal sealed class CheckRuntime : IHudRuntime {
    private Action<string, JToken>? handlers;
    public event Action<string, JToken> Message { add { handlers += value; } remove { handlers -= value; } }
    /// <summary>
    /// Counts the handlers attached to Message, and is zero when none are attached.
    /// </summary>
    public int Subscribers => handlers?.GetInvocationList().Length ?? 0;
    public int Saves { get; private set; }
    public JObject State { get; } = new() {
        ["connected"]=true,
        ["status"]="WORKING",
        ["accountType"]="Pro",
        ["model"]="gpt-6.1-sol",
        ["project"]="codex-hub",
        ["primary"]=new JObject { ["remainingPercent"]=80 },
        ["secondary"]=new JObject { ["usedPercent"]=35,["windowMinutes"]=10080 }
    };
    public JObject Settings { get; } = new() { ["opacity"]=0.94 };
    public JObject RemoteInfo { get; } = new() { ["enabled"]=true,["urls"]=new JArray("http://127.0.0.1:32145"),["token"]=new string('a',64) };
    public JObject RelayInfo { get; } = new() { ["enabled"]=true,["status"]="online",["url"]="https://example.test/relay.php" };
    public Task StartAsync() => Task.CompletedTask;
    public void SetDesktopContext(JObject context) { }
    public void Dispose() { }
    public void Emit(string name,JToken data) { handlers?.Invoke(name,data); }
    public Task<JToken> CallAsync(string method,JToken arguments) {
        // Any method not matched below returns an empty object.
        JToken result=new JObject();
        if(method=="getEnvironment"||method=="checkEnvironment")result=new JObject { ["needsRepair"]=false,["checks"]=new JArray(new JObject { ["name"]="账号状态",["pending"]=true,["ok"]=false,["level"]="pending",["help"]="账号状态暂未确认" }) };
        // Returns the same Settings object rather than a new one.
        if(method=="saveSettings"){ Saves++;result=Settings; }
        // The claim code expires 60 seconds after the call, and listeners receive the updated
        // RelayInfo before the result is returned.
        if(method=="claimRelayCode") {
            RelayInfo["claimCode"]="TEST1234";
            RelayInfo["claimExpiresAt"]=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+60;
            Emit("hud-relay-info",RelayInfo);
            result=new JObject { ["code"]="TEST1234",["expiresAt"]=RelayInfo["claimExpiresAt"] };
        }
        if(method=="getRemoteInfo")result=RemoteInfo;
        if(method=="getRelayInfo")result=RelayInfo;
        return Task.FromResult(result);
    }
}
