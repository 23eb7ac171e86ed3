using System.Text;

namespace MelvoVia.Web
{
    /// <summary>
    /// One top bar shared by every status page.
    ///
    /// Each page listens on its own port on this machine, so the links all
    /// point at 127.0.0.1 with that page's port.
    /// </summary>
    public static class WebNav
    {
        /// <summary>
        /// The logo, embedded so the top bar can always carry it.
        /// </summary>
        public const string LogoSvg = "<svg width='22' height='26' viewBox='0 0 22 26' fill='none' xmlns='http://www.w3.org/2000/svg' style='vertical-align:middle;margin-right:6px'><path d='M11 0L22 5V13C22 19.0751 17.3025 24.3125 11 26C4.6975 24.3125 0 19.0751 0 13V5L11 0Z' fill='#161a20' stroke='#ffd760' stroke-width='1.2'/><path d='M11 3L19 6.5V13C19 17.5 15.5 21.5 11 23C6.5 21.5 3 17.5 3 13V6.5L11 3Z' fill='#1d222a'/><text x='11' y='17' text-anchor='middle' fill='#ffd760' font-size='10' font-weight='bold' font-family='serif'>ELVOTIA</text></svg>";

        /// <summary>
        /// These rules target the class names Html writes (nav.top, .brand, a.here), so renaming a
        /// class on either side silently drops its styling. The sticky position and z-index keep
        /// the bar above the page content while scrolling.
        /// </summary>
        public const string Style =
            "nav.top{position:sticky;top:0;z-index:20;width:100%;box-sizing:border-box;flex:0 0 auto;font-family:'Segoe UI',Arial,sans-serif;background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;align-items:center;gap:6px;flex-wrap:wrap}\n" +
            "nav.top .brand{color:#ffd760;font-size:12px;text-transform:uppercase;letter-spacing:.8px;margin-right:10px;display:inline-flex;align-items:center;font-weight:600;text-shadow:0 1px 2px rgba(0,0,0,0.5)}\n" +
            "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px;transition:background .15s}\n" +
            "nav.top a:hover{background:#1a2530}\n" +
            "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";

        /// <summary>
        /// Array order is the order the links appear in the bar. Ids are matched by exact,
        /// case-sensitive string equality. With a duplicate Id, Find returns the first entry, while
        /// Html marks every matching entry as current.
        /// </summary>
        public static readonly Link[] Links = new Link[]
        {
            new Link("monsters",   "Monsters",          8777),
            new Link("searoute",   "SeaRoute",          8778),
            new Link("longboat",   "Harpoon Longboat",  8779),
            new Link("tradewind",  "TradeWind",         8780),
            new Link("safeharbor", "Safe Harbor",       8781),
            new Link("hub",        "ELVOTIA Hub",           8782),
            new Link("vault",      "Viking Vault",      8783),
            new Link("qolvault",   "QoL Vault Buttons", 8784),
            new Link("qolinventory","QoL Inventory Buttons", 8785),
            new Link("cacophony",  "Cacophony",         8787),
            new Link("ominous",    "Ominous",           8788),
            new Link("pebble",     "Pebble",            8789),
            new Link("trolls",     "Trolls",            8790),
            new Link("transporter","Transporter",       8791),
            new Link("skytram",    "Sky-Tram",          8792),
            new Link("dockfortress","Dock Fortress",     8793),
            new Link("odinseye",   "Odin's Eye",        8794),
            new Link("skyherd",    "Skyherd",           8795),
            new Link("lawspeaker", "Lawspeaker",        8796),
            new Link("ymirsmarrow","Ymir's Marrow",     8797),
            new Link("fogwarden",  "Fogwarden",         8798),
            new Link("raiders",    "ELVOTIA Raiders",       8799),
            new Link("scoutcopter","Scout Copter",      8800),
            new Link("sanctuary", "Sanctuary",         8801),
            new Link("goldbiter", "Gold-Biter",        8802),
            new Link("vending", "Vending Machines",    8803)
        };

        /// <summary>
        /// An immutable entry: all three fields are readonly and set only by the constructor.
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
        /// A null or unknown currentId leaves every link unmarked but still renders the full bar.
        /// </summary>
        public static string Html(string currentId)
        {
            var sb = new StringBuilder();
            sb.Append("<nav class='top'><span class='brand'>").Append(LogoSvg).Append("ELVOTIA</span>");
            foreach (var l in Links)
            {
                sb.Append("<a class='");
                // Non-matching links still get the attribute, written as class='' with no value.
                if (l.Id == currentId) { sb.Append("here"); }
                sb.Append("' href='").Append(l.Url).Append("'>").Append(l.Label).Append("</a>");
            }
            sb.Append("</nav>");
            return sb.ToString();
        }

        /// <summary>
        /// Linear scan of Links. Returns null when no entry has that Id, so callers must check for
        /// null.
        /// </summary>
        public static Link Find(string id)
        {
            foreach (var l in Links) { if (l.Id == id) { return l; } }
            return null;
        }
    }
}
