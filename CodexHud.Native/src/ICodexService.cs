using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CodexHud.Native
{
    /// <summary>
    /// Backend driven by operation names; QueueChanged passes the thread id to signal.
    /// </summary>
    public interface ICodexService : IDisposable
    {
        JObject State { get; }
        event Action<JObject> StateChanged;
        event Action<string> QueueChanged;
        void SetDesktopContext(JObject context);
        Task StartAsync();
        Task<JToken> CallAsync(string method, JObject arguments);
    }
}
