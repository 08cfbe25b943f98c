// Stand-in for System.Diagnostics.Eventing.Reader (the framework's System.Core; Mono has none):
// the Windows Event Log of a host, read from its host file (stubs/WindowsHosts.cs). Only the members
// the project calls. Compiled into the programs that use it, so these types win over System.Core's
// (warning CS0436). A watcher, once enabled, checks the file every second and raises
// EventRecordWritten for each event added since whose channel is the query's log and that matches
// the query's XPath, e.g. *[System[EventID=4624 or EventID=4768]].
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Stubs;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1 }

    public enum SessionAuthentication { Default = 0 }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    public class EventLogSession
    {
        internal readonly string Host, User, Password;

        public EventLogSession(string server) { Host = server; }

        public EventLogSession(string server, string domain, string user, SecureString password, SessionAuthentication logOnType)
        {
            Host = server;
            User = user;
            Password = password == null ? null : new NetworkCredential("", password).Password;
        }
    }

    public class EventLogQuery
    {
        internal readonly string Path, Query;

        public EventLogQuery(string path, PathType pathType, string query) { Path = path; Query = query ?? "*"; }

        public EventLogSession Session { get; set; }
    }

    public class EventRecord
    {
        readonly string xml;
        internal EventRecord(string xml) { this.xml = xml; }

        // The <Event> element in the event namespace, as Windows renders it (no RenderingInfo).
        public string ToXml() => xml;
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record) { EventRecord = record; }
        public EventRecord EventRecord { get; }
    }

    public class EventLogWatcher : IDisposable
    {
        readonly EventLogQuery query;
        readonly object gate = new object();
        string host;
        HashSet<string> seen;
        Timer timer;

        public EventLogWatcher(EventLogQuery eventQuery) { query = eventQuery; }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get => timer != null;
            set
            {
                if (value == Enabled) return;
                if (!value) { timer.Dispose(); timer = null; return; }
                EventLogSession s = query.Session ?? new EventLogSession(null);
                XmlElement h = WindowsHosts.LogOn(s.Host, s.User, s.Password) ?? throw new EventLogException("The RPC server is unavailable.");
                try { XPathExpression.Compile(query.Query); }
                catch (XPathException) { throw new EventLogException("The specified query is invalid."); }
                host = s.Host;
                seen = new HashSet<string>(Events(h));
                timer = new Timer(_ => Check(), null, 1000, 1000);
            }
        }

        public void Dispose() => Enabled = false;

        void Check()
        {
            if (!Monitor.TryEnter(gate)) return;
            try
            {
                var added = new List<string>();
                try
                {
                    foreach (string e in Events(WindowsHosts.Read(host)))
                        if (seen.Add(e) && Matches(e)) added.Add(e);
                }
                catch (Exception) { } // gone or half written: look again next time
                foreach (string e in added)
                    if (timer != null) EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(new EventRecord(e)));
            }
            finally { Monitor.Exit(gate); }
        }

        // The host's events as ToXml gives them.
        static IEnumerable<string> Events(XmlElement host)
        {
            foreach (XmlElement e in host.GetElementsByTagName("Event", WindowsHosts.EventNs))
            {
                var c = (XmlElement)e.CloneNode(true);
                XmlElement r = c["RenderingInfo", WindowsHosts.EventNs];
                if (r != null) c.RemoveChild(r);
                yield return c.OuterXml;
            }
        }

        bool Matches(string xml)
        {
            var d = new XmlDocument();
            d.LoadXml(xml);
            var ns = new XmlNamespaceManager(d.NameTable);
            ns.AddNamespace("e", WindowsHosts.EventNs);
            if (!string.Equals(d.SelectSingleNode("e:Event/e:System/e:Channel", ns)?.InnerText, query.Path, StringComparison.OrdinalIgnoreCase)) return false;
            // The query names elements without a namespace, so it is asked of the event without one.
            d.LoadXml(xml.Replace(" xmlns=\"" + WindowsHosts.EventNs + "\"", ""));
            return d.CreateNavigator().Select(query.Query).Count > 0;
        }
    }
}
