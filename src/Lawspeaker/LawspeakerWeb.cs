/*
 * Runs a small HTTP server on the loopback address that serves the editor page, reports the
 * settings catalogue as JSON and accepts changes by POST. Start opens the listener and a
 * background thread running Loop, which takes one request at a time and hands it to Handle. Handle
 * routes by path: "/" or "/index.html" returns Page.Html, "/state" returns the catalogue read
 * through the plugin's Ask, and a POST to "/apply" passes an origin check and then goes to Apply.
 * Apply gives each change a fresh id, queues Authority.Begin on the plugin and returns the reply
 * that Authority.Wait gives for that id. Stop clears m_running and closes the listener, which ends
 * Loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Lawspeaker
{
    // The local editor page. One small http server on 127.0.0.1.
    // Two kinds of answer: the catalogue and changes, both passed through the plugin so that
    // BepInEx ConfigEntry objects are only touched where the plugin allows it.
    public class LawspeakerWeb
    {
        private readonly LawspeakerPlugin m_plugin;
        private readonly int m_port;
        private HttpListener m_listener;
        private Thread m_thread;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by Loop on the listener
        /// thread, so it is volatile.
        /// </summary>
        private volatile bool m_running;

        public LawspeakerWeb(LawspeakerPlugin plugin, int port)
        {
            m_plugin = plugin;
            m_port = port;
        }

        public void Start()
        {
            try
            {
                m_listener = new HttpListener();
                m_listener.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
                m_listener.Start();
                m_running = true;
                // As a background thread it does not keep the process alive when the game exits.
                m_thread = new Thread(Loop) { IsBackground = true, Name = "Lawspeaker" };
                m_thread.Start();
                LawspeakerPlugin.Log.LogInfo("Lawspeaker: editor at http://127.0.0.1:" + m_port + "/");
            }
            catch (Exception ex)
            {
                // A busy port should not stop the rest of the mod working.
                m_running = false;
                LawspeakerPlugin.Log.LogWarning("Lawspeaker: the editor page did not start: " + ex.Message);
            }
        }

        public void Stop()
        {
            // This is cleared before the listener is closed, so when closing makes GetContext
            // throw, Loop sees false and exits instead of waiting again.
            m_running = false;
            try
            {
                if (m_listener != null)
                {
                    m_listener.Stop();
                    m_listener.Close();
                }
            }
            catch { }
            // A null listener also fails Loop's condition.
            m_listener = null;
        }

        private void Loop()
        {
            // Each request is handled fully before the next GetContext, so requests are served one
            // after another.
            while (m_running && m_listener != null && m_listener.IsListening)
            {
                try
                {
                    // GetContext blocks until a request arrives. Exceptions are swallowed here,
                    // including the one raised when Stop closes the listener, and the loop
                    // condition is then checked again.
                    HttpListenerContext context = m_listener.GetContext();
                    Handle(context);
                }
                catch { }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                // AbsolutePath leaves out the query string, so "/state?x=1" still matches
                // "/state".
                string url = context.Request.Url.AbsolutePath;
                if (url == "/" || url == "/index.html")
                {
                    Write(context, "text/html; charset=utf-8", Page.Html);
                    return;
                }

                if (url == "/state")
                {
                    // The catalogue is read and serialized inside the plugin's Ask, and an empty
                    // plugin list is passed as the second argument.
                    string json = m_plugin.Ask(
                        () => Authority.Serialize(Catalog.Read()),
                        "{\"plugins\":[]}");
                    Write(context, "application/json; charset=utf-8", json);
                    return;
                }

                // Any other method on "/apply" falls through to the 404 below.
                if (url == "/apply" && context.Request.HttpMethod == "POST")
                {
                    if (!FromOwnPage(context.Request))
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        return;
                    }
                    Write(context, "application/json; charset=utf-8", Apply(ReadBody(context)));
                    return;
                }

                context.Response.StatusCode = 404;
                context.Response.Close();
            }
            catch (Exception ex)
            {
                try
                {
                    context.Response.StatusCode = 500;
                    Write(context, "text/plain; charset=utf-8", ex.Message);
                }
                catch
                {
                    try { context.Response.Close(); } catch { }
                }
            }
        }

        private string Apply(string body)
        {
            // A body that cannot be read or has no Guid gets an Ok=false reply, still sent as JSON
            // with status 200.
            Authority.Change change = Authority.ReadChange(body);
            if (change == null || string.IsNullOrEmpty(change.Guid))
                return Authority.Serialize(new Authority.Reply
                {
                    Ok = false,
                    Error = "could not read that change"
                });

            // Any id sent by the client is replaced. The "N" format gives 32 hex digits with no
            // hyphens.
            change.Id = Guid.NewGuid().ToString("N");
            // Prepare is called with the id before the change is queued, so it runs before Begin
            // can run on the plugin's side.
            Authority.Prepare(change.Id);

            m_plugin.Enqueue(() => Authority.Begin(change));
            return Authority.Wait(change.Id, 4000);
        }

        // A browser names the page a request comes from; changes are only taken from this editor page.
        private bool FromOwnPage(HttpListenerRequest request)
        {
            string origin = request.Headers["Origin"];
            if (string.IsNullOrEmpty(origin))
                return true;
            return string.Equals(origin.TrimEnd('/'), "http://127.0.0.1:" + m_port,
                StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadBody(HttpListenerContext context)
        {
            using (StreamReader reader = new StreamReader(context.Request.InputStream,
                context.Request.ContentEncoding))
            {
                // A body can arrive in several pieces, so it is read to its end.
                return reader.ReadToEnd();
            }
        }

        private static void Write(HttpListenerContext context, string contentType, string body)
        {
            // A null body becomes empty. The length is the UTF-8 byte count, not the character
            // count, so "é" counts as 2.
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.ContentType = contentType;
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the output stream sends the response.
            context.Response.OutputStream.Close();
        }
    }
}
