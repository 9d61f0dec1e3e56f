/*
 * Starts the HUD, or runs one self-check named by a command-line flag and exits with its code. A
 * named mutex lets only one instance own the window; a later launch forwards its thread and pipe
 * context to that owner over a named pipe, then exits. The owner applies its own context, listens
 * on the pipe for further contexts until the window closes, and starts the runtime when the window
 * is first shown. Startup exceptions are shown in a message box and set exit code 1.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    internal static class Program
    {
        private const string ContextPipeName = "CodexHud.Native.Context.v1";

        [STAThread]
        private static void Main(string[] args)
        {
            try { Run(args); }
            catch (Exception error)
            {
                MessageBox.Show("Codex HUD 无法启动：" + error.Message, "Codex HUD", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
        }

        private static void Run(string[] args)
        {
            // Flags are matched anywhere in args, case-insensitively, and checked in this order.
            // Only --self-test reads --user-data-dir.
            if (args.Any(x => string.Equals(x, "--self-test", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = NativeSelfTest.Run(ParseUserDataDirectory(args));
                return;
            }
            if (args.Any(x => string.Equals(x, "--self-test-migrate", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = NativeSelfTest.RunLegacyMigrationCheck();
                return;
            }
            if (args.Any(x => string.Equals(x, "--self-test-attachments", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = NativeSelfTest.RunAttachmentMigrationFixture();
                return;
            }

            string userDataDirectory = ParseUserDataDirectory(args);
            // Missing environment variables become empty strings, so the context always carries
            // both keys.
            JObject context = ReadContext(Environment.GetEnvironmentVariable("CODEX_THREAD_ID"), Environment.GetEnvironmentVariable("CODEX_APP_TOOLS_PIPE_PATH"));
            bool owner;
            // Ownership is decided when the mutex is created, and the using block holds it until
            // the runtime and window are disposed.
            using (var singleInstance = new Mutex(true, "CodexHud.Native.SingleInstance", out owner))
            {
                if (!owner)
                {
                    SendContextToOwner(context);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var runtime = new NativeRuntime(userDataDirectory))
                {
                    runtime.SetDesktopContext(context);
                    using (var cancellation = new CancellationTokenSource())
                    using (var window = new HudWindow(runtime))
                    {
                        // Runs unawaited and stops when FormClosed cancels the token.
                        ListenForDesktopPipeAsync(runtime, cancellation.Token);
                        window.Shown += async (_, __) =>
                        {
                            // Starting on Shown lets a failure be reported with the window as
                            // owner. No message is shown once the window is disposed.
                            try { await runtime.StartAsync(); }
                            catch (Exception error) { if (!window.IsDisposed) MessageBox.Show(window, error.Message, "Codex HUD 启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                        };
                        window.FormClosed += (_, __) => cancellation.Cancel();
                        Application.Run(window);
                    }
                }
            }
        }

        private static JObject ReadContext(string threadId, string pipePath) => new JObject
        {
            ["threadId"] = threadId ?? string.Empty,
            ["appToolsPipePath"] = pipePath ?? string.Empty
        };

        private static string ParseUserDataDirectory(string[] args)
        {
            // Takes the value after the first --user-data-dir and resolves it to a full path. A
            // trailing flag with no value is ignored, and null means none was given.
            for (int index = 0; index + 1 < args.Length; index++)
            {
                if (string.Equals(args[index], "--user-data-dir", StringComparison.OrdinalIgnoreCase))
                    return Path.GetFullPath(args[index + 1]);
            }
            return null;
        }

        private static void SendContextToOwner(JObject context)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", ContextPipeName, PipeDirection.Out, PipeOptions.Asynchronous))
                {
                    // Waits at most 1.5 seconds for the owner. Any failure drops the context
                    // silently, since this instance returns right after.
                    pipe.Connect(1500);
                    using (var writer = new StreamWriter(pipe) { AutoFlush = true })
                        writer.WriteLine(context.ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            catch { }
        }

        private static async Task ListenForDesktopPipeAsync(NativeRuntime runtime, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                bool retry = false;
                try
                {
                    // Accepts one client at a time, and a fresh server stream is created for each
                    // connection.
                    using (var pipe = new NamedPipeServerStream(ContextPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            // A client that connects but has not sent its line within ten seconds
                            // has the pipe disposed under it.
                            deadline.CancelAfter(TimeSpan.FromSeconds(10));
                            using (deadline.Token.Register(pipe.Dispose))
                            using (var buffer = new MemoryStream())
                            {
                                var character = new byte[1];
                                // Reads one byte at a time up to a newline or end of stream, so
                                // nothing after the first line is consumed. A line longer than
                                // 8192 bytes fills the buffer to 8193 bytes and is discarded.
                                while (buffer.Length <= 8192)
                                {
                                    int read = await pipe.ReadAsync(character, 0, 1, deadline.Token).ConfigureAwait(false);
                                    if (read == 0 || character[0] == (byte)'\n') break;
                                    buffer.WriteByte(character[0]);
                                }
                                if (buffer.Length > 8192) continue;
                                // Decoding throws on invalid UTF-8. Like a JSON parse error, this
                                // leads to a 250 ms pause before listening again.
                                string line = new UTF8Encoding(false, true).GetString(buffer.ToArray());
                                if (!string.IsNullOrWhiteSpace(line)) runtime.SetDesktopContext(JObject.Parse(line));
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { retry = true; }
                if (retry && !token.IsCancellationRequested) await Task.Delay(250, token).ConfigureAwait(false);
            }
        }
    }
}
