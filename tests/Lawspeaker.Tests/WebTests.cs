/*
 * Drives the plug-in's web server over real loopback HTTP while the test thread keeps running
 * frames, since requests are only answered as frames run. Send turns a relative path into a
 * request to the session's port. Text flattens a response to "status body", so one string carries
 * both. The tests cover the page, the state, a change posted whole or in two pieces, a foreign
 * origin, a bad body and an unknown path.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Lawspeaker.Tests
{
    // The editor page, through the plug-in's web server on the port set in its .cfg.
    public class WebTests
    {
        // The server hands its work to the frame loop, so frames run while a request waits.
        private static HttpResponseMessage Send(Session game, HttpRequestMessage request)
        {
            using (HttpClient client = new HttpClient())
            {
                request.RequestUri = new System.Uri("http://127.0.0.1:" + game.Port + request.RequestUri.OriginalString);
                Task<HttpResponseMessage> answer = client.SendAsync(request);
                while (!answer.IsCompleted) game.Frame();
                return answer.Result;
            }
        }

        private static string Text(Session game, HttpMethod method, string path, string body = null, string origin = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, new System.Uri(path, System.UriKind.Relative));
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (origin != null) request.Headers.Add("Origin", origin);
            HttpResponseMessage response = Send(game, request);
            return (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void ThePageShowsTheStateAndSavesAChange()
        {
            using (Session game = new Session("host"))
            {
                string page = Text(game, HttpMethod.Get, "/");
                Assert.StartsWith("200 <!DOCTYPE html>", page);
                Assert.Contains("<a class='here' href='http://127.0.0.1:8796/'>Lawspeaker</a>", page);
                Assert.DoesNotContain("could not be loaded", page);
                Assert.DoesNotContain("{{NAV", page);

                string state = Text(game, HttpMethod.Get, "/state");
                Assert.Contains("\"guid\":\"test.sample\"", state);
                Assert.Contains("\"key\":\"Speed\"", state);

                string reply = Text(game, HttpMethod.Post, "/apply",
                    "{\"guid\":\"test.sample\",\"section\":\"World\",\"key\":\"Speed\",\"value\":\"7\",\"push\":false}",
                    "http://127.0.0.1:" + game.Port);
                Assert.Contains("\"ok\":true", reply);
                Assert.Contains("Speed = 7", game.Cfg("test.sample"));

                // A change that arrives in two pieces is read whole.
                string body = "{\"guid\":\"test.sample\",\"section\":\"Text\",\"key\":\"Greeting\",\"value\":\"in two pieces\"}";
                using (TcpClient tcp = new TcpClient("127.0.0.1", game.Port))
                {
                    // Content-Length counts characters, which equals bytes here because the body
                    // is ASCII. The headers go out with only the first 20 characters of the body,
                    // and the rest follows 300 ms later, so the server has to wait for the whole
                    // length before reading.
                    byte[] head = Encoding.UTF8.GetBytes("POST /apply HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body.Substring(0, 20));
                    byte[] rest = Encoding.UTF8.GetBytes(body.Substring(20));
                    tcp.GetStream().Write(head, 0, head.Length);
                    Thread.Sleep(300);
                    tcp.GetStream().Write(rest, 0, rest.Length);
                    while (tcp.Available == 0) game.Frame();
                }
                Assert.Contains("Greeting = in two pieces", game.Cfg("test.sample"));
            }
        }

        [Fact]
        public void ForeignOriginsBadBodiesAndUnknownPathsAreTurnedAway()
        {
            using (Session game = new Session("host"))
            {
                string change = "{\"guid\":\"test.sample\",\"section\":\"World\",\"key\":\"Speed\",\"value\":\"7\"}";
                // A foreign Origin gets 403 and the file keeps the default 5. A request with no
                // Origin header gets through to body parsing, where "not json" is rejected.
                Assert.StartsWith("403", Text(game, HttpMethod.Post, "/apply", change, "http://example.test"));
                Assert.Contains("Speed = 5", game.Cfg("test.sample"));
                Assert.Contains("could not read that change", Text(game, HttpMethod.Post, "/apply", "not json"));
                Assert.StartsWith("404", Text(game, HttpMethod.Get, "/nothing"));
            }
        }
    }
}
