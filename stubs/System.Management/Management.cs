// Stand-in for the framework's System.Management (WMI), which Mono leaves unimplemented. Only the
// members the project calls. A Windows host is a file (stubs/WindowsHosts.cs); Connect fails for an
// unknown host and refuses wrong credentials on a remote one, and WQL queries are answered from the
// file by evaluating them: Win32_NTLogEvent from its <Events>, and Win32_X from its <X ...> elements,
// whose attributes are the properties (Win32_Process's Owner and Domain are what GetOwner gives).
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using Stubs;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace System.Management
{
    public enum AuthenticationLevel { PacketPrivacy = 6 }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        readonly string host;
        readonly ConnectionOptions options;

        // \\H\root\CIMV2 names host H; a path without a host is the local machine.
        public ManagementScope(string path, ConnectionOptions options)
        {
            host = path != null && path.StartsWith(@"\\") ? path.Substring(2).Split('\\')[0] : ".";
            this.options = options ?? new ConnectionOptions();
        }

        internal XmlElement Host { get; private set; }

        /// <summary>
        /// Only Username and Password reach the log-on; Authority, Authentication and Timeout are
        /// never read here, though the framework's scope uses them when it connects.
        /// </summary>
        public void Connect()
        {
            Host = WindowsHosts.LogOn(host, options.Username, options.Password)
                ?? throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
        }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query) : base(query) { }
    }

    public class ManagementObject
    {
        readonly Row props;
        readonly XmlElement source;

        internal ManagementObject(Row props, XmlElement source) { this.props = props; this.source = source; }

        public object this[string propertyName] =>
            props.TryGetValue(propertyName, out object v) ? v : throw new ManagementException("Not found ");

        // GetOwner (Win32_Process): args[0] gets the user, args[1] the domain; 0 means found.
        public object InvokeMethod(string methodName, object[] args)
        {
            // Only Win32_Process's GetOwner can be invoked here; any other method throws, where
            // WMI would run it on the object.
            if (source == null || source.Name != "Process" || !methodName.Equals("GetOwner", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Method not found ");
            if (!source.HasAttribute("Owner")) return 2u;
            if (args.Length > 0) args[0] = source.GetAttribute("Owner");
            if (args.Length > 1) args[1] = source.GetAttribute("Domain");
            return 0u;
        }
    }

    public class ManagementObjectCollection
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator<ManagementObject> GetEnumerator() => items.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query) : this(new ManagementScope(null, null), query) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.scope = scope; this.query = query; }

        // SELECT <props|*> FROM <class> [WHERE <expr>], read from the host file as it is now.
        public ManagementObjectCollection Get()
        {
            scope.Connect();
            Match m = Regex.Match(query.Text, @"^\s*select\s+(.+?)\s+from\s+(\w+)(?:\s+where\s+(.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query ");
            Func<Row, bool> where = m.Groups[3].Success ? new Wql(m.Groups[3].Value).Parse() : (r => true);
            string cls = m.Groups[2].Value;
            var found = new List<ManagementObject>();
            if (cls.Equals("Win32_NTLogEvent", StringComparison.OrdinalIgnoreCase))
            {
                foreach (XmlElement e in scope.Host.GetElementsByTagName("Event", WindowsHosts.EventNs))
                    Add(found, where, m.Groups[1].Value, Event(e), null);
            }
            else if (cls.StartsWith("Win32_", StringComparison.OrdinalIgnoreCase))
            {
                foreach (XmlNode n in scope.Host.ChildNodes)
                    if (n is XmlElement e && e.Name.Equals(cls.Substring(6), StringComparison.OrdinalIgnoreCase))
                    {
                        var row = new Row(StringComparer.OrdinalIgnoreCase);
                        foreach (XmlAttribute a in e.Attributes) row[a.Name] = a.Value;
                        Add(found, where, m.Groups[1].Value, row, e);
                    }
            }
            else throw new ManagementException("Invalid class ");
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }

        static void Add(List<ManagementObject> found, Func<Row, bool> where, string select, Row row, XmlElement source)
        {
            if (!where(row)) return;
            if (select.Trim() != "*")
            {
                var only = new Row(StringComparer.OrdinalIgnoreCase);
                foreach (string p in select.Split(','))
                    only[p.Trim()] = row.TryGetValue(p.Trim(), out object v) ? v : throw new ManagementException("Invalid query ");
                row = only;
            }
            found.Add(new ManagementObject(row, source));
        }

        // A Win32_NTLogEvent from a Windows event's XML.
        static Row Event(XmlElement e)
        {
            XmlElement sys = e["System", WindowsHosts.EventNs];
            string S(string name) => sys?[name, WindowsHosts.EventNs]?.InnerText;
            string created = sys?["TimeCreated", WindowsHosts.EventNs]?.GetAttribute("SystemTime");
            string time = XmlConvert.ToDateTime(created, XmlDateTimeSerializationMode.Utc).ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "-000";
            string message = e["RenderingInfo", WindowsHosts.EventNs]?["Message", WindowsHosts.EventNs]?.InnerText;
            return new Row(StringComparer.OrdinalIgnoreCase)
            {
                ["Logfile"] = S("Channel"),
                ["EventCode"] = ushort.Parse(S("EventID")),
                ["TimeGenerated"] = time,
                ["Message"] = message?.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            };
        }
    }

    // A WQL WHERE clause: =, <>, !=, <, <=, >, >=, AND, OR, NOT, parentheses, 'strings' and numbers.
    // Values compare as numbers, else as DMTF times, else as text without regard to case.
    class Wql
    {
        readonly List<string> tokens = new List<string>();
        int i;

        internal Wql(string text)
        {
            foreach (Match t in Regex.Matches(text, @"\s*('[^']*'|""[^""]*""|<>|!=|<=|>=|[=<>()]|[\w.+-]+|\S)"))
                tokens.Add(t.Groups[1].Value);
        }

        internal Func<Row, bool> Parse()
        {
            Func<Row, bool> f = Or();
            if (i < tokens.Count) throw new ManagementException("Invalid query ");
            return f;
        }

        bool Is(string s)
        {
            if (i < tokens.Count && tokens[i].Equals(s, StringComparison.OrdinalIgnoreCase)) { i++; return true; }
            return false;
        }

        string Next() => i < tokens.Count ? tokens[i++] : throw new ManagementException("Invalid query ");

        Func<Row, bool> Or()
        {
            Func<Row, bool> a = And();
            while (Is("or")) { Func<Row, bool> l = a, r = And(); a = row => l(row) || r(row); }
            return a;
        }

        Func<Row, bool> And()
        {
            Func<Row, bool> a = Not();
            while (Is("and")) { Func<Row, bool> l = a, r = Not(); a = row => l(row) && r(row); }
            return a;
        }

        Func<Row, bool> Not()
        {
            if (Is("not")) { Func<Row, bool> x = Not(); return row => !x(row); }
            if (Is("(")) { Func<Row, bool> x = Or(); if (!Is(")")) throw new ManagementException("Invalid query "); return x; }
            string a = Next(), op = Next(), b = Next();
            // Only these comparisons are parsed, so WQL's LIKE, IS NULL and ISA conditions are
            // refused here as invalid queries.
            if (Array.IndexOf(new[] { "=", "<>", "!=", "<", "<=", ">", ">=" }, op) < 0) throw new ManagementException("Invalid query ");
            return row =>
            {
                string x = Value(a, row), y = Value(b, row);
                if (x == null || y == null) return false;
                int c = string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
                if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double dx) && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out double dy))
                    c = dx.CompareTo(dy);
                else if (Dmtf(x, out DateTime tx) && Dmtf(y, out DateTime ty))
                    c = tx.CompareTo(ty);
                switch (op)
                {
                    case "=": return c == 0;
                    case "<": return c < 0;
                    case "<=": return c <= 0;
                    case ">": return c > 0;
                    case ">=": return c >= 0;
                    default: return c != 0;
                }
            };
        }

        static string Value(string token, Row row)
        {
            if (token[0] == '\'' || token[0] == '"') return token.Substring(1, token.Length - 2);
            if (char.IsDigit(token[0]) || token[0] == '-' || token[0] == '+') return token;
            if (!row.TryGetValue(token, out object v)) throw new ManagementException("Invalid query ");
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        static bool Dmtf(string s, out DateTime t)
        {
            t = default(DateTime);
            try { t = ManagementDateTimeConverter.ToDateTime(s); return true; }
            catch (Exception) { return false; }
        }
    }

    // DMTF times: yyyyMMddHHmmss.ffffff and the offset from UTC in minutes, e.g. 20261214090007.000000+060.
    public static class ManagementDateTimeConverter
    {
        // Local (and unspecified) times carry the local offset at that date, UTC times +000.
        public static string ToDmtfDateTime(DateTime date)
        {
            int minutes = date.Kind == DateTimeKind.Utc ? 0 : (int)TimeZoneInfo.Local.GetUtcOffset(date).TotalMinutes;
            if (Math.Abs(minutes) > 999) { date = date.ToUniversalTime(); minutes = 0; }
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("000");
        }

        // The same moment as a local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            DateTime t = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int minutes = int.Parse(dmtfDate.Substring(22), NumberStyles.None, CultureInfo.InvariantCulture) * (dmtfDate[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(t.AddMinutes(-minutes), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
