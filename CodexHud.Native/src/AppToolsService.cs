/*
 * Connects the HUD to desktop chat by running the codex-app-tools MCP server under Node and
 * calling a fixed set of its tools over ProcessRpc. SetContext chooses the pipe and thread the
 * server is bound to. Each change of context bumps contextVersion and drops the connection, cached
 * state and pending work. StartAsync does the handshake once per connection, and every operation
 * goes through CallAsync, which also handles rate-limit backoff. ListAsync and ReadAsync cache and
 * throttle their reads, SendAsync marks a reply as pending for ReadAsync to watch, and the two
 * image methods send the desktop to a chat and later back again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CodexHud.Native 
{
    internal sealed class AppToolsService : IDisposable
    {
        /// <summary>
        /// refreshes is locked on every access and holds per-thread history state for chat threads.
        /// imageLoads holds "thread:latest user message id" keys whose images were already
        /// requested. startup lets only one StartAsync handshake run at a time.
        /// </summary>
        private readonly RuntimeDiscovery discovery; private readonly ProcessRpc rpc=new ProcessRpc(); private readonly SemaphoreSlim startup=new SemaphoreSlim(1,1); private readonly Dictionary<string,HistoryRefresh> refreshes=new Dictionary<string,HistoryRefresh>(); private readonly HashSet<string> imageLoads=new HashSet<string>();
        /// <summary>
        /// All timestamps are Unix milliseconds. contextVersion lets an await that finishes after
        /// SetContext see that the context changed and drop its result. rows is null until the
        /// first successful ListAsync.
        /// </summary>
        private JObject context; private JArray tools = new JArray(), rows; private long contextVersion, checkedAt, rateLimitUntil, lastImageLoad, lastHistoryRefresh; private int rateLimitFailures; private bool loadingImages; private ImageReturn imageReturn;
        public string Notice { get; private set; } = "桌面聊天尚未连接";
        /// <summary>
        /// Loss of the server process shows at once in Connected; the next StartAsync starts it
        /// again.
        /// </summary>
        public AppToolsService(RuntimeDiscovery discovery){this.discovery=discovery;rpc.Disconnected+=_=>Connected=false;}
        public bool IsAvailable{get{return context!=null;}} public bool Installed{get{return FindServer()!=null;}} public bool Connected{get;private set;} public JArray Rows{get{return rows;}}
        public bool IsChat(string id){var list=rows;return list!=null&&list.OfType<JObject>().Any(row=>(string)row["id"]==id&&(string)row["kind"]=="chatgpt");}
        public bool IsDesktopWork(string id){var list=rows;return list!=null&&list.OfType<JObject>().Any(row=>(string)row["id"]==id&&(string)row["kind"]=="codex");}
        /// <summary>
        /// Rejects a missing pipe or thread, a pipe containing NUL and a thread id over 200 chars.
        /// Setting the same pipe and thread again does nothing.
        /// </summary>
        public void SetContext(JObject value){var pipe=(string)value?["pipePath"]??(string)value?["appToolsPipePath"];var thread=(string)value?["threadId"];if(string.IsNullOrEmpty(pipe)||string.IsNullOrEmpty(thread)||pipe.IndexOf('\0')>=0||thread.Length>200)return;
            // Clearing tools makes the next StartAsync start a new process, and zeroing checkedAt
            // makes the next ListAsync skip its 2 s cache.
            if(context!=null&&(string)context["pipePath"]==pipe&&(string)context["threadId"]==thread)return; contextVersion++;rpc.Close();context=new JObject{["pipePath"]=pipe,["threadId"]=thread};tools=new JArray();checkedAt=0;lock(refreshes)refreshes.Clear();imageReturn=null;Connected=false;Notice="正在重新连接桌面聊天";
        }
        public async Task StartAsync(CancellationToken token){
            // The first check runs without the semaphore for the common case; it is checked again
            // once the semaphore is held, because another caller may have finished the handshake
            // in the meantime.
            if(context==null)throw new HudException("桌面聊天未连接",503); if(rpc.IsConnected&&tools.Count>0)return; await startup.WaitAsync(token).ConfigureAwait(false);
            try{
                if(rpc.IsConnected&&tools.Count>0)return;
                var serverPath=FindServer(); if(serverPath==null)throw new HudException("未找到 codex-app-tools",503);
                var node=discovery.NodePath; if(string.IsNullOrEmpty(node))throw new HudException("未找到可运行 MCP 的 Node.js",503);
                rpc.Close();
                // Server path and thread come from the current context and are passed as
                // environment variables. ELECTRON_RUN_AS_NODE lets an Electron executable serve as
                // the Node path.
                try{await rpc.StartAsync(node,Quote(serverPath),token,new Dictionary<string,string>{["CODEX_APP_TOOLS_PIPE_PATH"]=(string)context["pipePath"],["CODEX_THREAD_ID"]=(string)context["threadId"],["ELECTRON_RUN_AS_NODE"]="1"}).ConfigureAwait(false);
                    await rpc.RequestAsync("initialize",new JObject{["protocolVersion"]="2024-11-05",["capabilities"]=new JObject(),["clientInfo"]=new JObject{["name"]="codex-hud",["version"]="0.7.0"}},15000,token).ConfigureAwait(false);
                    // An empty or missing tool list leaves tools empty, so the next call runs the
                    // whole handshake again.
                    rpc.Notify("notifications/initialized",null); var list=await rpc.RequestAsync("tools/list",new JObject(),15000,token).ConfigureAwait(false); tools=list["tools"] as JArray ?? new JArray();
                }catch{rpc.Close();throw;}
            }finally{startup.Release();}
        }
        /// <summary>
        /// Looks in CODEX_HOME, or else ~/.codex, for every versioned folder that has a server.mjs,
        /// and picks the one written most recently. It returns null when none exist.
        /// </summary>
        static string FindServer(){string r=Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex"),"plugins","cache","openai-bundled","codex-app-tools");if(!Directory.Exists(r))return null;return Directory.GetDirectories(r).Select(d=>Path.Combine(d,"server.mjs")).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();}
        static string Quote(string path){return "\""+path.Replace("\"","\\\"")+"\"";}
        public async Task<JToken> CallAsync(string name,JObject args,CancellationToken token){
            var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if(now<rateLimitUntil&&name!="navigate_to_codex_page")throw RateLimitError();
            // The allow-list is checked before the server is started, so an unknown name costs no
            // process launch. The advertised-tool check that follows turns away older desktop
            // builds with 409.
            if(new[]{"list_threads","list_projects","read_thread","send_message_to_thread","navigate_to_codex_page","set_thread_read_state"}.Contains(name)==false)throw new HudException("不支持的桌面操作",400);
            await StartAsync(token).ConfigureAwait(false);
            if(!tools.OfType<JObject>().Any(x=>(string)x["name"]==name))throw new HudException("当前桌面版本不支持此操作",409);
            JObject result;
            // The current context thread goes in _meta on every call, and the target thread, where
            // there is one, travels in args.
            try{result=await rpc.RequestAsync("tools/call",new JObject{["name"]=name,["arguments"]=args??new JObject(),["_meta"]=new JObject{["threadId"]=context["threadId"]}},15000,token).ConfigureAwait(false);}catch(Exception ex){throw CheckRateLimit(ex);}
            // All text content parts are joined in order and read as one JSON document; other part
            // types are ignored.
            var text=string.Concat(((result["content"] as JArray??new JArray()).OfType<JObject>().Where(x=>(string)x["type"]=="text").Select(x=>(string)x["text"]??"")));
            if(result.Value<bool?>("isError")==true)throw CheckRateLimit(new HudException(text.Length>0?text:"桌面操作失败",400));
            // Send and navigate can reply in plain text, so that text is wrapped as a note; any
            // other tool must return JSON.
            JToken parsed;try{parsed=JToken.Parse(text);}catch{if(name=="send_message_to_thread"||name=="navigate_to_codex_page")return new JObject{["note"]=text};throw new HudException("桌面返回了无法解析的数据",502);}
            if(parsed?["error"]!=null)throw CheckRateLimit(new HudException(parsed["error"].Type==JTokenType.String?(string)parsed["error"]:parsed["error"].ToString(),400));return parsed;
        }
        HudException RateLimitError(){return new HudException("Chat 请求过于频繁，已暂停桌面请求，稍后自动重试",429);}
        /// <summary>
        /// Only errors whose message looks like a rate limit count as failures. The pause doubles
        /// from 60 s and stops at 300 s: one failure gives 60 s, two give 120 s, three give 240 s,
        /// and four or more give min(480 s, 300 s) = 300 s. Only a successful ReadAsync sets the
        /// count back to zero.
        /// </summary>
        Exception CheckRateLimit(Exception error){if(!System.Text.RegularExpressions.Regex.IsMatch(error.Message??"","too many requests|rate.?limit|\\b429\\b",System.Text.RegularExpressions.RegexOptions.IgnoreCase))return error;rateLimitFailures++;rateLimitUntil=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+Math.Min(300000,60000*(1<<Math.Min(rateLimitFailures-1,3)));return RateLimitError();}
        public async Task<JArray> ListAsync(CancellationToken token){
            if(!IsAvailable)return null;
            // Calls less than 2 s apart get the cached rows, which stay null until a list
            // succeeds.
            if(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-checkedAt<2000)return rows;
            var version=contextVersion;
            try{
                var result=await CallAsync("list_threads",new JObject{["limit"]=50},token).ConfigureAwait(false);
                if(version==contextVersion){
                    // Pinned threads come first, then the rest. Clones keep later changes from
                    // touching the tool's result.
                    rows=new JArray(((result["pinnedThreads"] as JArray??new JArray()).Concat(result["threads"] as JArray??new JArray())).Select(x=>x.DeepClone()));
                    Connected=true;Notice=((result["unavailableSources"] as JArray)?.Count>0)?"部分桌面会话暂不可用":"";
                }
            }catch(Exception ex){if(version==contextVersion){Connected=false;Notice=ex.Message;}}
            // A failed list also stamps checkedAt, so failures are retried at most every 2 s.
            if(version==contextVersion)checkedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return rows;
        }
        public async Task<JObject> ReadAsync(string id,string cursor,CancellationToken token){
            try{
                var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                HistoryRefresh currentRefresh=null;
                // Only the first page of a chat thread takes part in read-state marking and reply
                // tracking.
                if(cursor==null&&IsChat(id)){
                    lock(refreshes)refreshes.TryGetValue(id,out currentRefresh);
                    // A thread is marked read again after 5 s when active or 15 s when idle, and
                    // all threads share a 5 s gap. For example, a send sets At to 0, so the next
                    // read marks the thread at once unless another thread was marked within the
                    // last 5 s.
                    if((currentRefresh==null||now-currentRefresh.At>=(currentRefresh.Active?5000:15000))&&now-lastHistoryRefresh>=5000){
                        lastHistoryRefresh=now;
                        if(currentRefresh==null)currentRefresh=new HistoryRefresh();currentRefresh.At=now;
                        // Entries are removed until no more than 32 are left, so the dictionary
                        // stays bounded.
                        lock(refreshes){refreshes[id]=currentRefresh;while(refreshes.Count>32)refreshes.Remove(refreshes.Keys.First());}
                        // If marking the thread read fails, the read still goes ahead.
                        try{await CallAsync("set_thread_read_state",new JObject{["threadId"]=id,["source"]="chatgpt",["read"]=true},token).ConfigureAwait(false);}catch{}
                    }
                }
                var args=new JObject{["threadId"]=id,["turnLimit"]=10,["includeOutputs"]=true,["maxOutputCharsPerItem"]=20000};
                if(!string.IsNullOrEmpty(cursor))args["cursor"]=cursor;
                var result=await CallAsync("read_thread",args,token).ConfigureAwait(false) as JObject ?? new JObject();
                rateLimitFailures=0;
                var bridged=CodexMapping.History(result,id,IsChat(id)?"chatgpt":"codex");
                var turns=result["turns"] as JArray ?? new JArray();
                // The latest turn is first or last depending on the page order the tool reports.
                var turn=result["page"]?["order"]?.ToString()=="newest_first"?turns.FirstOrDefault() as JObject:turns.LastOrDefault() as JObject;
                var bridgedStatus=CodexMapping.NormalizeStatus((result["thread"] as JObject ?? new JObject())["status"]);
                // A turn still in progress counts as WORKING unless the thread says READY. Any
                // status other than WORKING or READY is sent on as null.
                if(turn?["status"]?.ToString()=="inProgress"&&bridgedStatus!="READY")bridgedStatus="WORKING";
                bridged["thread"]["status"]=bridgedStatus=="WORKING"||bridgedStatus=="READY"?bridgedStatus:null;
                if(currentRefresh!=null&&cursor==null){
                    var bridgedMessages=bridged["messages"] as JArray;
                    var persistedAssistant=bridgedMessages?.OfType<JObject>().LastOrDefault(x=>(string)x["role"]=="assistant");
                    // The signature joins the latest turn id with the last assistant message's id
                    // and text, so a new message or edited text changes it.
                    var replySignature=persistedAssistant!=null?(turn?["id"]?.ToString()??"")+":"+(persistedAssistant["id"]?.ToString()??"")+":"+(persistedAssistant["text"]?.ToString()??""):"";
                    // A pending reply is cleared only when the signature differs from the one
                    // recorded at send time, the thread is not working and the latest turn is
                    // completed.
                    if(currentRefresh.PendingReply&&replySignature!=currentRefresh.ReplyBaseline&&persistedAssistant!=null&&bridgedStatus!="WORKING"){
                        if((string)(turn?["status"])=="completed")currentRefresh.PendingReply=false;
                    }
                    currentRefresh.ReplySignature=replySignature;
                    // Active shortens the next mark-read interval to 5 s while work runs, a reply
                    // is awaited, or the last message is from the user.
                    currentRefresh.Active=bridgedStatus=="WORKING"||currentRefresh.PendingReply||((bridged["messages"] as JArray)?.LastOrDefault()?["role"]?.ToString()=="user");
                    bridged["cacheRefreshAt"]=currentRefresh.At;
                }
                return bridged;
            }catch(Exception ex){if(cursor==null&&IsChat(id)){HistoryRefresh failedRefresh;lock(refreshes)if(refreshes.TryGetValue(id,out failedRefresh)&&failedRefresh.PendingReply){failedRefresh.Active=true;failedRefresh.At=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();}}throw;}
        }
        public async Task<JObject> LatestTurnAsync(string id,CancellationToken token){
            var result=await CallAsync("read_thread",new JObject{["threadId"]=id,["turnLimit"]=1,["includeOutputs"]=false,["maxOutputCharsPerItem"]=1},token).ConfigureAwait(false);
            var turns=result["turns"] as JArray ?? new JArray();
            var turn=result["page"]?["order"]?.ToString()=="newest_first"?turns.FirstOrDefault() as JObject:turns.LastOrDefault() as JObject;
            // Returns null when there are no turns. hasReply counts only agentMessage items that
            // are not commentary and have text that is not blank.
            return turn==null?null:new JObject{["id"]=turn["id"],["status"]=turn["status"],["hasReply"]=(turn["items"] as JArray??new JArray()).OfType<JObject>().Any(x=>(string)x["type"]=="agentMessage"&&(string)x["phase"]!="commentary"&&!string.IsNullOrWhiteSpace((string)x["text"]))};
        }
        /// <summary>
        /// The previous ReplySignature becomes the baseline, so ReadAsync clears PendingReply only
        /// after the reply changes. A new entry has At 0, so the next read refreshes as soon as the
        /// shared 5 s gap allows.
        /// </summary>
        public async Task<JToken> SendAsync(string id,string text,CancellationToken token){var result=await CallAsync("send_message_to_thread",new JObject{["threadId"]=id,["prompt"]=text},token).ConfigureAwait(false);if(result["error"]!=null||(bool?)result["success"]==false)throw new HudException((string)result["error"]??"桌面拒绝发送",409);checkedAt=0;HistoryRefresh current;lock(refreshes){refreshes.TryGetValue(id,out current);refreshes[id]=new HistoryRefresh{Active=true,PendingReply=true,ReplyBaseline=current?.ReplySignature??""};}return new JObject{["queued"]=true};}
        /// <summary>
        /// The fresh first-page read decides whether steering is allowed; only a WORKING thread
        /// accepts it.
        /// </summary>
        public async Task<JToken> SteerAsync(string id,string text,CancellationToken token){var current=await ReadAsync(id,null,token).ConfigureAwait(false);if((string)current["thread"]?["status"]!="WORKING")throw new HudException("当前没有正在执行的任务，请普通发送或排队",409);var result=await CallAsync("send_message_to_thread",new JObject{["threadId"]=id,["prompt"]=text},token).ConfigureAwait(false);checkedAt=0;if(result["error"]!=null||(bool?)result["success"]==false)throw new HudException((string)result["error"]??"桌面拒绝引导消息",409);return new JObject{["queued"]=false,["delivery"]="steer",["desktopResult"]=result};}
        public async Task LoadChatImagesAsync(JObject history,CancellationToken token)
        {
            var id=(string)history?["thread"]?["id"];
            // Skips the load when a load is already running or a return trip is still owed, so at
            // most one navigation detour exists.
            if(!IsChat(id)||loadingImages||imageReturn!=null)return;
            var messages=history?["messages"] as JArray;
            var latestUser=messages?.OfType<JObject>().LastOrDefault(x=>(string)x["role"]=="user");
            var key=id+":"+(latestUser?["id"]?.ToString()??"initial");
            var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Each latest user message triggers one load. Loads are also at least 60 s apart, even
            // after a failed one, since lastImageLoad is set before the call.
            if(imageLoads.Contains(key)||now-lastImageLoad<60000)return;
            loadingImages=true;lastImageLoad=now;var version=contextVersion;var returnId=(string)context?["threadId"];
            try
            {
                var result=await CallAsync("navigate_to_codex_page",new JObject{["threadId"]=id},token).ConfigureAwait(false);
                if(result["error"]!=null||(bool?)result["success"]==false)throw new HudException("桌面未打开会话",503);
                if(version!=contextVersion)return;
                // A return trip is recorded only when the desktop was on a different context
                // thread than the one just opened.
                if(!string.IsNullOrEmpty(returnId)&&returnId!=id)imageReturn=new ImageReturn{ThreadId=id,ReturnId=returnId,Version=version};
                // At most 32 keys are kept; when full, one existing key is removed first.
                if(imageLoads.Count>=32)imageLoads.Remove(imageLoads.First());imageLoads.Add(key);
            }
            finally{loadingImages=false;}
        }
        public async Task ReturnAfterImagesAsync(string id,CancellationToken token)
        {
            var pending=imageReturn;
            var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Retries are at least 15 s apart. They stop once the context changes or the request
            // is for a different thread.
            if(pending==null||pending.ThreadId!=id||pending.Version!=contextVersion||pending.Busy||now-pending.AttemptedAt<15000)return;
            pending.Busy=true;pending.AttemptedAt=now;
            try
            {
                var result=await CallAsync("navigate_to_codex_page",new JObject{["threadId"]=pending.ReturnId},token).ConfigureAwait(false);
                // The pending return is cleared only on success and only if no newer return
                // replaced it during the await; on failure it stays for the next retry.
                if(result["error"]==null&&(bool?)result["success"]!=false&&imageReturn==pending)imageReturn=null;
            }
            finally{pending.Busy=false;}
        }
        /// <summary>
        /// At is when the thread was last marked read, and ReplyBaseline is the signature taken at
        /// send time.
        /// </summary>
        sealed class HistoryRefresh{public long At;public bool Active;public bool PendingReply;public string ReplyBaseline="";public string ReplySignature="";}
        /// <summary>
        /// Version ties a return trip to the context it was recorded under.
        /// </summary>
        sealed class ImageReturn{public string ThreadId;public string ReturnId;public long Version;public long AttemptedAt;public bool Busy;}
        public void Dispose(){rpc.Dispose();startup.Dispose();}
    }
}
