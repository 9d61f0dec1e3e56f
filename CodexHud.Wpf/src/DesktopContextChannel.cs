/*
 * Passes one JSON context object between processes over a local named pipe, one message per
 * connection. Send is the client side. It writes a single newline-terminated UTF-8 line and
 * returns whether that worked. ListenAsync is the server loop: it takes one peer at a time, reads
 * one bounded line under a ten-second deadline, and hands the parsed object to SetDesktopContext.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CodexHud.Native;
using Newtonsoft.Json.Linq;

namespace CodexHud.Wpf
{
    internal static class DesktopContextChannel
    {
        /// <summary>
        /// Send and ListenAsync must both use this same name, or they never meet.
        /// </summary>
        private const string PipeName = "CodexHud.Native.Context.v1";
        public static bool Send(JObject context)
        {
            // A missing or empty threadId or appToolsPipePath returns false before any connection
            // is tried.
            if (string.IsNullOrEmpty((string)context["threadId"]) || string.IsNullOrEmpty((string)context["appToolsPipePath"])) return false;
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits at most 1.5 seconds for a listener. A timeout lands in the catch below
                    // and is reported as false, like any connect or write failure.
                    client.Connect(1500);
                    using (var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false)))
                    {
                        // Formatting.None keeps the JSON on one line, so the listener's newline
                        // check marks where the message ends.
                        writer.WriteLine(context.ToString(Newtonsoft.Json.Formatting.None));
                        writer.Flush();
                    }
                }
                return true;
            }
            catch { return false; }
        }

        public static async Task ListenAsync(IHudRuntime runtime, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
                        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            // The deadline covers the whole read. If the peer stalls, cancelling
                            // disposes the pipe through the registration below, which ends the
                            // pending read.
                            deadline.CancelAfter(TimeSpan.FromSeconds(10));
                            using (deadline.Token.Register(pipe.Dispose))
                            using (var bytes = new MemoryStream())
                            {
                                var one = new byte[1];
                                // Reads one byte at a time until a newline or end of stream. The
                                // loop can gather 8193 bytes before it exits, and anything longer
                                // than 8192 bytes is then dropped unparsed.
                                while (bytes.Length <= 8192)
                                {
                                    var count = await pipe.ReadAsync(one, 0, 1, deadline.Token).ConfigureAwait(false);
                                    if (count == 0 || one[0] == (byte)'\n') break;
                                    bytes.WriteByte(one[0]);
                                }
                                // The throwing decoder rejects invalid UTF-8. That failure, or a
                                // JSON parse failure on the next line, goes to the general catch,
                                // which waits 250 ms and then listens again.
                                var text = bytes.Length <= 8192 ? new System.Text.UTF8Encoding(false, true).GetString(bytes.ToArray()) : null;
                                if (!string.IsNullOrWhiteSpace(text)) runtime.SetDesktopContext(JObject.Parse(text));
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { if (token.IsCancellationRequested) break; }
                catch
                {
                    // Discard any peer that did not connect, closed before completing a bounded
                    // handoff, or is no longer writable while this listener remains alive.
                    if (token.IsCancellationRequested) break;
                    await Task.Delay(250, token).ConfigureAwait(false);
                }
            }
        }
    }
}
