// Stand-in for the Windows hosts that WMI (stubs/System.Management) and the Event Log
// (stubs/EventLogReader) talk to. Host H is the file <dir>/H.xml, where dir is the environment
// variable WMI_HOSTS_DIR or else the folder "hosts" beside the program; "", ".", "127.0.0.1" and
// "localhost" are the local machine, localhost.xml. The file:
//   <Host user="admin" password="Secret1">            (credentials: remote hosts only)
//     <OperatingSystem Caption="..." />              (<X a="v"/> is a Win32_X with property a = v)
//     <Process Name="explorer.exe" Owner="alice" Domain="CORP" />
//     <Events> Windows event XML: <Event xmlns=".../events/event"><System>..</System>
//       <EventData>..</EventData><RenderingInfo><Message>..</Message></RenderingInfo></Event> ... </Events>
//   </Host>
using System;
using System.IO;
using System.Xml;

namespace Stubs
{
    internal static class WindowsHosts
    {
        internal const string EventNs = "http://schemas.microsoft.com/win/2004/08/events/event";

        internal static bool IsLocal(string host) =>
            string.IsNullOrEmpty(host) || host == "." || host == "127.0.0.1" || host.Equals("localhost", StringComparison.OrdinalIgnoreCase);

        // The host's <Host> element, read afresh; null when there is no such host.
        internal static XmlElement Read(string host)
        {
            string dir = Environment.GetEnvironmentVariable("WMI_HOSTS_DIR");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hosts");
            string file = Path.Combine(dir, (IsLocal(host) ? "localhost" : host) + ".xml");
            if (!File.Exists(file)) return null;
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement;
        }

        // Logs on as Windows does: a remote host wants its user ("user" or "DOMAIN\user", any case)
        // and exact password; the local machine takes no credentials. Null when there is no such host.
        internal static XmlElement LogOn(string host, string user, string password)
        {
            XmlElement h = Read(host);
            if (h == null || IsLocal(host)) return h;
            user = user?.Substring(user.IndexOf('\\') + 1);
            if (!string.Equals(user, h.GetAttribute("user"), StringComparison.OrdinalIgnoreCase) || (password ?? "") != h.GetAttribute("password"))
                throw new UnauthorizedAccessException("Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            return h;
        }
    }
}
