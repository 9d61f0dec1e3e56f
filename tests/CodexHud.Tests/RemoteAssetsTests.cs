/*
 * Checks the remote page's static files with a plain HttpClient. Each listed asset must answer 200
 * with content and a policy that includes script-src 'self'. The page must link app.js, a file
 * outside the list gets 404, and the API without the token header gets 401.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace CodexHud.Tests
{
    public class RemoteAssetsTests
    {
        [Fact]
        public async Task PageAndScriptsAreServedWithTheirPolicyAndUnknownAssetsAreNotFound()
        {
            using (var hud = new Hud())
            using (var client = new HttpClient())
            {
                foreach (var path in new[] { "/", "/remote/style.css", "/remote/app.js", "/remote/transport.js", "/remote/pairing.js", "/remote/markdown.js", "/remote/markdown-it.min.js" })
                {
                    var response = await client.GetAsync("http://127.0.0.1:" + hud.Port + path);
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Contains("script-src 'self'", string.Join(";", response.Headers.GetValues("Content-Security-Policy")));
                    Assert.True((await response.Content.ReadAsByteArrayAsync()).Length > 0);
                }
                Assert.Contains("app.js", await client.GetStringAsync("http://127.0.0.1:" + hud.Port + "/"));
                // settings.json lives in the HUD directory, but it must not be reachable under
                // /remote.
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("http://127.0.0.1:" + hud.Port + "/remote/settings.json")).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("http://127.0.0.1:" + hud.Port + "/api/threads")).StatusCode);
            }
        }
    }
}
