/*
 * Serves one request per TCP connection with a minimal HTTP/1.1 parser and passes it to a single
 * async handler. Headers are read one byte at a time up to 64 KiB, and a Content-Length body up to
 * 1 MiB must parse as a JSON object, all within a 15-second deadline. During the handler call, a
 * background read cancels the request's Disconnected token if the peer closes or sends more data.
 * HudException becomes a JSON error with its own status, any other exception becomes 500, and
 * every response closes the connection. A 128-slot semaphore caps concurrent connections, and the
 * lifetime token closes every socket on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native {
  public sealed class NativeRequest {
    public string Method, Path; public Uri Url; public bool Loopback; public CancellationToken Disconnected;
    public readonly Dictionary<string,string> Headers = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    public JObject Body = new JObject();
    /// <summary>
    /// Parses the query string on each call and returns null when the name is absent.
    /// </summary>
    public string Query(string name) { return HttpUtility.ParseQueryString(Url.Query)[name]; }
  }
  public sealed class NativeResponse {
    /// <summary>
    /// The Content-Security-Policy header is written only when this value is non-empty.
    /// </summary>
    public int Status = 200; public string ContentType = "application/json; charset=utf-8"; public string ContentSecurityPolicy; public byte[] Bytes;
    public static NativeResponse Json(JToken body, int status = 200) { return new NativeResponse { Status = status, Bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)) }; }
  }
  public sealed class NativeHttpServer : IDisposable {
    TcpListener listener;
    readonly Func<NativeRequest, Task<NativeResponse>> handler;
    readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    readonly SemaphoreSlim connections = new SemaphoreSlim(128, 128);
    public int Port { get; private set; }
    public NativeHttpServer(Func<NativeRequest, Task<NativeResponse>> handler) { this.handler = handler; }
    /// <summary>
    /// Tries up to ten consecutive ports, stopping below 65536, so Start(8080) tries ports 8080 to
    /// 8089. It listens on all interfaces, not only loopback.
    /// </summary>
    public void Start(int port) {
      for (int candidate = port; candidate < Math.Min(65536, port + 10); candidate++) {
        try {
          listener = new TcpListener(IPAddress.Any, candidate); listener.Start(); Port = candidate; AcceptAsync(); return;
        }
        catch (SocketException) { listener?.Stop(); }
      }
      throw new HudException("手机服务端口已被占用", 503);
    }
    async Task AcceptAsync() {
      while (!lifetime.IsCancellationRequested) {
        // WaitAsync(0) never blocks, so when all 128 slots are busy the new client is closed at
        // once; HandleConnectionAsync releases the slot in its finally block.
        try { var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); if (await connections.WaitAsync(0).ConfigureAwait(false)) HandleConnectionAsync(client); else client.Dispose(); }
        catch (ObjectDisposedException) { break; }
        catch (SocketException) when (lifetime.IsCancellationRequested) { break; }
      }
    }
    async Task HandleConnectionAsync(TcpClient client) { try { using (lifetime.Token.Register(() => client.Close())) await HandleAsync(client).ConfigureAwait(false); } finally { connections.Release(); } }
    async Task HandleAsync(TcpClient client) {
      using (client) { var stream = client.GetStream(); NativeResponse response;
        try {
          client.ReceiveTimeout = 15000; client.SendTimeout = 15000;
          var bytes = new List<byte>(); var one = new byte[1];
          using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) using (deadline.Token.Register(() => client.Close())) {
            deadline.CancelAfter(15000);
            // Reading one byte at a time stops exactly at the blank line after the headers, so no
            // body bytes are consumed before the body read below.
            while (bytes.Count < 65536) { if (await stream.ReadAsync(one,0,1,deadline.Token).ConfigureAwait(false)==0) return; bytes.Add(one[0]); int n=bytes.Count; if (n>=4&&bytes[n-4]==13&&bytes[n-3]==10&&bytes[n-2]==13&&bytes[n-1]==10) break; }
            if (bytes.Count>=65536) throw new HudException("请求头过大",413);
            // The request line must have exactly three space-separated parts, and its target must
            // start with one slash but not two.
            string[] lines=Encoding.ASCII.GetString(bytes.ToArray()).Split(new[]{"\r\n"}, StringSplitOptions.None); string[] first=lines[0].Split(' '); if(first.Length!=3||!first[2].StartsWith("HTTP/1.")||!first[1].StartsWith("/")||first[1].StartsWith("//"))throw new HudException("请求格式无效",400);
            var request=new NativeRequest{Method=first[0],Url=new Uri("http://localhost"+first[1]),Loopback=IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address)}; request.Path=request.Url.AbsolutePath;
            // Lines without a colon, including the trailing empty ones, are skipped, and a header
            // name repeated in any letter case is rejected.
            for(int i=1;i<lines.Length;i++){int colon=lines[i].IndexOf(':');if(colon>0){string name=lines[i].Substring(0,colon).Trim();if(request.Headers.ContainsKey(name))throw new HudException("重复请求头",400);request.Headers[name]=lines[i].Substring(colon+1).Trim();}}
            if(request.Headers.ContainsKey("Transfer-Encoding"))throw new HudException("不支持分块请求",400);
            // A missing Content-Length means an empty body, and the request keeps its default
            // empty object.
            int length=0; string h; if(request.Headers.TryGetValue("Content-Length",out h)&&(!int.TryParse(h,out length)||length<0||length>1048576))throw new HudException("请求体过大",413);
            var body=new byte[length]; int offset=0; while(offset<length){int r=await stream.ReadAsync(body,offset,length-offset,deadline.Token).ConfigureAwait(false);if(r==0)throw new HudException("请求体不完整",400);offset+=r;}
            // The strict decoder throws on invalid UTF-8, and anything that is not a JSON object
            // is reported as invalid JSON.
            if(length>0){try{request.Body=JObject.Parse(new UTF8Encoding(false,true).GetString(body));}catch{throw new HudException("JSON 格式无效",400);}}
            // Disarms the 15-second deadline so the time the handler takes is not cut off by it.
            deadline.CancelAfter(-1);
            // The monitor's read waits on the same stream; any incoming byte or EOF cancels
            // Disconnected, and so does shutdown through the linked lifetime token.
            using(var disconnected=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)){request.Disconnected=disconnected.Token;var monitor=MonitorDisconnectAsync(stream,disconnected);response=await handler(request).ConfigureAwait(false);}
          }
        } catch(HudException error){response=NativeResponse.Json(new JObject{["error"]=error.Message},error.StatusCode);} catch(Exception error){response=NativeResponse.Json(new JObject{["error"]=error.Message},500);}
        // The reason phrase is only "OK" or "Error", chosen by status; write failures are ignored
        // because the peer may already be gone.
        try { var body=response.Bytes ?? new byte[0]; byte[] head=Encoding.ASCII.GetBytes("HTTP/1.1 "+response.Status+" "+(response.Status<400?"OK":"Error")+"\r\nContent-Type: "+response.ContentType+"\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\n"+(string.IsNullOrEmpty(response.ContentSecurityPolicy)?"":"Content-Security-Policy: "+response.ContentSecurityPolicy+"\r\n")+"\r\n"); await stream.WriteAsync(head,0,head.Length,lifetime.Token).ConfigureAwait(false); await stream.WriteAsync(body,0,body.Length,lifetime.Token).ConfigureAwait(false); } catch(IOException){} catch(OperationCanceledException){}
      }
    }
    static async Task MonitorDisconnectAsync(NetworkStream stream, CancellationTokenSource source) {
      try { await stream.ReadAsync(new byte[1],0,1).ConfigureAwait(false); if(!source.IsCancellationRequested)source.Cancel(); }
      catch { try{source.Cancel();}catch(ObjectDisposedException){} }
    }
    /// <summary>
    /// Cancelling lifetime closes every open client through its registration, and stopping the
    /// listener ends the accept loop through the disposed or socket exception it raises.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); listener?.Stop(); lifetime.Dispose(); }
  }
}
