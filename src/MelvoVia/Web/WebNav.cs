/*
 * Builds a shared navigation bar for a set of local web pages, each served from its own port on
 * 127.0.0.1. Links is the fixed table of pages. Html renders the table as a nav element and marks
 * the link whose id matches the current page with the class "here", which Style highlights. Find
 * looks up a page by its id.
 */
using System.Text;

namespace MelvoVia.Web
{
    public static class WebNav
    {
        /// <summary>
        /// Inline SVG placed before the brand text inside the nav that Html writes.
        /// </summary>
        public const string LogoSvg = "<svg width='22' height='26' viewBox='0 0 22 26' fill='none' xmlns='http://www.w3.org/2000/svg' style='vertical-align:middle;margin-right:6px'><path d='M11 0L22 5V13C22 19.0751 17.3025 24.3125 11 26C4.6975 24.3125 0 19.0751 0 13V5L11 0Z' fill='#161a20' stroke='#ffd760' stroke-width='1.2'/><path d='M11 3L19 6.5V13C19 17.5 15.5 21.5 11 23C6.5 21.5 3 17.5 3 13V6.5L11 3Z' fill='#1d222a'/><text x='11' y='17' text-anchor='middle' fill='#ffd760' font-size='10' font-weight='bold' font-family='serif'>ELVOTIA</text></svg>";

        /// <summary>
        /// CSS for the markup Html produces; a page must include it for the bar to be styled, and
        /// the a.here rule is what shows the current page.
        /// </summary>
        public const string Style =
            "nav.top{position:sticky;top:0;z-index:20;width:100%;box-sizing:border-box;flex:0 0 auto;font-family:'Segoe UI',Arial,sans-serif;background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;align-items:center;gap:6px;flex-wrap:wrap}\n" +
            "nav.top .brand{color:#ffd760;font-size:12px;text-transform:uppercase;letter-spacing:.8px;margin-right:10px;display:inline-flex;align-items:center;font-weight:600;text-shadow:0 1px 2px rgba(0,0,0,0.5)}\n" +
            "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px;transition:background .15s}\n" +
            "nav.top a:hover{background:#1a2530}\n" +
            "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";

        /// <summary>
        /// One page in the bar. Url is built from Port on loopback, so port 8796 gives the root
        /// path at that port.
        /// </summary>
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

            public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        }

        /// <summary>
        /// The order here is the order of links in the bar. Html and Find compare ids exactly, and
        /// Find returns the first match.
        /// </summary>
        public static readonly Link[] Links = new Link[]
        {
            new Link("monsters",      "Monsters",      8777),
            new Link("searoute",      "SeaRoute",      8778),
            new Link("longboat",      "Harpoon Longboat", 8779),
            new Link("tradewind",     "TradeWind",     8780),
            new Link("safeharbor",    "Safe Harbor",   8781),
            new Link("hub",           "ELVOTIA Hub",       8782),
            new Link("vault",         "Viking Vault",  8783),
            new Link("qolvault",      "QoL Vault Buttons", 8784),
            new Link("qolinventory",  "QoL Inventory Buttons", 8785),
            new Link("cacophony",     "Cacophony",     8787),
            new Link("ominous",       "Ominous",       8788),
            new Link("pebble",        "Pebble",        8789),
            new Link("trolls",        "Trolls",        8790),
            new Link("transporter",   "Transporter",   8791),
            new Link("skytram",       "Sky-Tram",      8792),
            new Link("dockfortress",  "Dock Fortress", 8793),
            new Link("odinseye",      "Odin's Eye",    8794),
            new Link("skyherd",       "Skyherd",       8795),
            new Link("lawspeaker",    "Lawspeaker",    8796),
            new Link("ymirsmarrow",   "Ymir's Marrow", 8797),
            new Link("fogwarden",     "Fogwarden",     8798),
            new Link("raiders",       "ELVOTIA Raiders",   8799),
            new Link("scoutcopter",   "Scout Copter",  8800),
            new Link("sanctuary",     "Sanctuary",     8801),
            new Link("goldbiter",     "Gold-Biter",      8802),
            new Link("vending",       "Vending Machines", 8803),
            new Link("odiensplosion", "Odiensplosion", 8804)
        };

        /// <summary>
        /// Every link gets a class attribute that is empty except for the current page; a null or
        /// unknown currentId marks no link.
        /// </summary>
        public static string Html(string currentId)
        {
            var sb = new StringBuilder();
            sb.Append("<nav class='top'><span class='brand'>").Append(LogoSvg).Append("ELVOTIA</span>");
            foreach (var link in Links)
            {
                sb.Append("<a class='");
                if (link.Id == currentId) sb.Append("here");
                sb.Append("' href='").Append(link.Url).Append("'>").Append(link.Label).Append("</a>");
            }
            sb.Append("</nav>");
            return sb.ToString();
        }

        /// <summary>
        /// Linear search over Links; returns null for an unknown or null id.
        /// </summary>
        public static Link Find(string id)
        {
            foreach (var link in Links)
            {
                if (link.Id == id) return link;
            }
            return null;
        }
    }
}
