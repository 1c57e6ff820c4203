/*
 * Builds the navigation bar shared by the mods' local web pages. A fixed table of links, each
 * naming a page on this computer by its own port, is rendered as HTML by Html. Style holds the
 * matching CSS, and Find looks up one entry by id.
 */
using System.Text;
using Newtonsoft.Json;

namespace MelvoVia.Web
{
    // One nav strip shared by every mod web page, so the pages feel like a single portal.
    public static class WebNav
    {
        public sealed class Link
        {
            public readonly string Id;
            public readonly string Label;
            public readonly int Port;
            public Link(string id, string label, int port)
            {
                Id = id;
                Label = label;
                Port = port;
            }
            /// <summary>
            /// Built from Port on each read and always points at this computer.
            /// </summary>
            public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        }

        // Keep in step with the ports each mod's web page listens on.
        public static readonly Link[] Links = new Link[]
        {
            new Link("monsters",     "Monsters",          8777),
            new Link("searoute",     "SeaRoute",          8778),
            new Link("longboat",     "Harpoon Longboat",  8779),
            new Link("tradewind",    "TradeWind",         8780),
            new Link("safeharbor",   "Safe Harbor",       8781),
            new Link("hub",          "ELVOTIA Hub",           8782),
            new Link("vault",        "Viking Vault",      8783),
            new Link("qolvault",     "QoL Vault Buttons",  8784),
            new Link("qolinventory", "QoL Inventory Buttons", 8785),
            new Link("cacophony",   "Cacophony",        8787),
            new Link("ominous",     "Ominous",          8788),
            new Link("pebble",      "Pebble",           8789),
            new Link("trolls",      "Trolls",           8790),
            new Link("transporter", "Transporter",      8791),
            new Link("skytram",     "Sky-Tram",         8792),
            new Link("dockfortress","Dock Fortress",    8793),
            new Link("odinseye",    "Odin's Eye",      8794),
            new Link("skyherd",    "Skyherd",        8795),
            new Link("lawspeaker","Lawspeaker",      8796),
        };

        // Returns the whole strip's markup with the page's own entry marked as
        // current. Each page inlines this, so no cross-plugin call is needed.
        public static string Html(string currentId)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<nav class='top'><span class='brand'>MelvoVia</span>");
            foreach (Link l in Links)
            {
                sb.Append("<a class='");
                // An id that matches no link leaves every class empty, so no entry is highlighted.
                if (l.Id == currentId) sb.Append("here");
                // Label and URL go into the markup as they stand.
                sb.Append("' href='").Append(l.Url).Append("'>").Append(l.Label).Append("</a>");
            }
            sb.Append("</nav>");
            return sb.ToString();
        }

        public static Link Find(string id)
        {
            // Linear search over the table; an unknown id gives null.
            foreach (Link l in Links) if (l.Id == id) return l;
            return null;
        }

        /// <summary>
        /// The selectors match the classes Html writes: the bar sticks to the top of the page, and
        /// the here class marks the current page.
        /// </summary>
        public const string Style =
            "nav.top{position:sticky;top:0;z-index:20;font-family:Segoe UI,Arial,sans-serif;"
          + "background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;"
          + "display:flex;align-items:center;gap:6px;flex-wrap:wrap}\n"
          + "nav.top .brand{color:#7f8fa0;font-size:11px;text-transform:uppercase;"
          + "letter-spacing:.6px;margin-right:8px}\n"
          + "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;"
          + "border-radius:5px}\n"
          + "nav.top a:hover{background:#1a2530}\n"
          + "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";
    }
}
