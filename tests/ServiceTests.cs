/*
 * Runs the agent service end to end against host files it reads as Windows machines and against
 * the two DC databases. The Agent helper builds the fixtures: it writes host files holding
 * rendered Security log events, saves AD servers and DCs through DB, reads DC rows back over
 * MySqlConnection, and polls or stops the service's static timers. Each test makes its own names
 * or subnet from a random stamp, drives one part of the service, then checks the agent database
 * and the DC tables. Tests that change static state on ServiceSimulator put it back in finally
 * blocks, so later tests see the saved settings again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using QuariLor;
using Service;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Windows hosts (files for the WMI and Event Log stand-ins), the DCs the agent reports to
    /// (the MariaDB stand-ins that tests/run starts) and AD servers in the agent's database.
    /// </summary>
    internal static class Agent
    {
        internal const string Format2DC = "127.0.0.1", Format1DC = "127.0.0.2";
        /// <summary>
        /// A shared counter raised through Interlocked, so every rendered event gets a distinct
        /// EventRecordID even when tests run in parallel. The first id handed out is 2.
        /// </summary>
        static int recordId = 1;

        /// <summary>
        /// Renders one Security-channel logon event as the event XML plus its rendered message. The
        /// time is converted to UTC with milliseconds and a trailing Z.
        /// </summary>
        internal static string Logon(int code, string user, string address, int logonType, string process, DateTime time)
        {
            // The label depends on the event code. A code below 4000, such as 540, gets "User
            // Name:", while 4624 and 4625 get "Account Name:".
            string message = "An account was successfully logged on.\r\nLogon Type:\t" + logonType + "\r\nNew Logon:\r\n\t"
                + (code < 4000 ? "User Name:\t" : "Account Name:\t") + user + "\r\nNetwork Information:\r\n\tSource Network Address:\t" + address
                + "\r\nDetailed Authentication Information:\r\n\tLogon Process:\t" + process + "\r\n";
            // user, address and process are pasted into the XML unescaped, so callers pass plain
            // names and addresses without XML special characters.
            return "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><Provider Name=\"Microsoft-Windows-Security-Auditing\" />"
                + "<EventID>" + code + "</EventID><TimeCreated SystemTime=\"" + time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\" />"
                + "<EventRecordID>" + Interlocked.Increment(ref recordId) + "</EventRecordID><Channel>Security</Channel></System><EventData>"
                + "<Data Name=\"SubjectUserSid\">S-1-0-0</Data><Data Name=\"TargetUserName\">" + user + "</Data><Data Name=\"LogonType\">" + logonType
                + "</Data><Data Name=\"LogonProcessName\">" + process + "</Data><Data Name=\"IpAddress\">" + address + "</Data></EventData>"
                + "<RenderingInfo Culture=\"en-US\"><Message>" + message + "</Message></RenderingInfo></Event>";
        }

        /// <summary>A /24 of its own, so that rows of earlier runs left on the DCs are not counted.</summary>
        internal static string Net()
        {
            // Next's upper bound is exclusive, so the second and third octets fall in 1..249.
            var random = new Random();
            // The result ends in a dot, for example "10.17.203.", and callers append the last
            // octet such as "5" or "250".
            return "10." + random.Next(1, 250) + "." + random.Next(1, 250) + ".";
        }

        internal static string HostFile(string host)
        {
            // Host files are named after the host, so a host given as an IP address gives a file
            // such as "10.7.12.5.xml". Path.Combine throws if WMI_HOSTS_DIR is not set.
            return Path.Combine(Environment.GetEnvironmentVariable("WMI_HOSTS_DIR"), host + ".xml");
        }

        internal static void Host(string host, string password, string processes, params string[] events)
        {
            // Overwrites any earlier file for the host. The password attribute is what supplied
            // credentials must match, processes is raw XML inserted as is, and events keep the
            // order they are given in.
            File.WriteAllText(HostFile(host), "<Host user=\"admin\" password=\"" + password + "\">"
                + "<OperatingSystem Caption=\"Microsoft Windows Server 2008 R2 Enterprise\" />" + processes
                + "<Events>" + string.Concat(events) + "</Events></Host>");
        }

        internal static void AddEvent(string host, string logon)
        {
            // Inserts the new event just before the closing Events tag, so it lands after the
            // existing ones. The host file must already exist, having been written by Host.
            File.WriteAllText(HostFile(host), File.ReadAllText(HostFile(host)).Replace("</Events>", logon + "</Events>"));
        }

        /// <summary>An AD server as the settings window saves it: pending row, then published.</summary>
        internal static void ADServer(string host, string domain, bool realTime, string localLoginIP)
        {
            string iv;
            // Encrypt3DES returns the ciphertext and hands back its IV, and both are stored.
            // "Secret1" matches the password that tests write into host files, so the credential
            // check passes until a test changes the file.
            string password = DorriMex.Encrypt3DES("Secret1", out iv);
            DB.UpsertADServer("", host, "admin", password, iv, domain, realTime, "WinServer2008", localLoginIP);
            DB.SyncPendingTableChanges();
        }

        /// <summary>Both DCs saved (the format-2 one with a typed password) and known to DCReporter.</summary>
        internal static Hashtable DCs()
        {
            // Each DC is inserted only when it is not saved yet, so repeated calls across tests
            // keep the first row. The DC_PASSWORD fallback is the same one Rows uses to connect.
            if (!DB.CheckZenderiaDCSaved(Format2DC))
            {
                string iv;
                string password = DorriMex.Encrypt3DES(Environment.GetEnvironmentVariable("DC_PASSWORD") ?? "dc-secret", out iv);
                DB.InsertZenderiaDC(Format2DC, 2, "", password, iv);
            }
            // The format-1 DC is saved with an empty password and IV.
            if (!DB.CheckZenderiaDCSaved(Format1DC)) DB.InsertZenderiaDC(Format1DC, 1, "", "", "");
            DB.SyncPendingTableChanges();
            Hashtable dcs = DB.GetAllZenderiaDCs();
            // Passes an empty table of AD servers, so only the DCs themselves are checked here.
            DCReporter.CheckDCStatuses(dcs, new Hashtable(), "test agent");
            return dcs;
        }

        /// <summary>Rows on a DC, read as agent_reader with the typed DC password; values are @p0, @p1...</summary>
        internal static List<string> Rows(string dc, string sql, params object[] values)
        {
            var rows = new List<string>();
            // Connects as agent_reader to the Zenderia database with the same DC_PASSWORD fallback
            // that DCs() encrypts.
            using (var connection = new MySqlConnection("server=" + dc + ";database=Zenderia;uid=agent_reader;password="
                + (Environment.GetEnvironmentVariable("DC_PASSWORD") ?? "dc-secret") + ";SslMode=Preferred"))
            {
                connection.Open();
                var command = new MySqlCommand(sql, connection);
                // Parameters are named by position: values[0] becomes @p0, values[1] becomes @p1,
                // and so on.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                using (MySqlDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
            }
            return rows;
        }

        internal static List<string> EventRecords(string adServer)
        {
            // The window runs from two hours ago to one minute ahead. Only one of AddressV4 and
            // AddressV6 is expected to be filled, so concatenating them yields the single address.
            return DB.GetEventRecords(adServer, DateTime.Now.AddHours(-2), DateTime.Now.AddMinutes(1))
                .ConvertAll(r => r.Account + "|" + r.AddressV4 + r.AddressV6 + "|" + r.TypeToReport);
        }

        internal static void Until(Func<bool> condition)
        {
            // Tries up to 100 times with 100 ms sleeps, about ten seconds in all. If the condition
            // never holds it returns quietly, and the caller's next assert is what fails.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        }

        internal static void StopTimers()
        {
            // Disables all seven service timers that the constructor or ConfigMonitor may have
            // started.
            foreach (var timer in new[] { ServiceSimulator.ADServerMonitorTimer, ServiceSimulator.ZenderiaDCMonitorTimer, ServiceSimulator.LogoutDetectorTimer,
                ServiceSimulator.HeartbeatTimer, ServiceSimulator.DBMaintenanceTimer, ServiceSimulator.MemoryCleanupTimer, ServiceSimulator.PriorityCheckTimer })
                timer.Enabled = false;
            // The pause, followed by the wait on the three in-progress flags, keeps a check that
            // was already running from overlapping the next test.
            Thread.Sleep(500);
            Until(() => !ServiceSimulator.ADCheckInProgress && !ServiceSimulator.DCCheckInProgress && !ServiceSimulator.UpdatingConfig);
        }

        internal static void DCServer(string command, string dc)
        {
            // The script is given the command ("stop" or "start") and the DC address as its
            // arguments.
            string script = Path.Combine(Environment.GetEnvironmentVariable("SECURITY_ROOT"), "stubs/dc/dc.sh");
            using (Process bash = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" " + command + " " + dc) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Drains stdout before WaitForExit so the child cannot block on a full pipe.
                bash.StandardOutput.ReadToEnd();
                bash.WaitForExit();
            }
        }
    }

    public class ServiceTests
    {
        /// <summary>
        /// The first eight hex digits of a new GUID, which keeps server, agent and domain names
        /// unique per run.
        /// </summary>
        static string Stamp() { return Guid.NewGuid().ToString("N").Substring(0, 8); }

        [Fact]
        public void TheServiceStartsItsTimersFromTheSettingsAndClearsStaleData()
        {
            // StaleData is set to 1 before construction, and the test expects the constructor to
            // reset it to "0".
            DB.SaveSetting("StaleData", "1");
            try
            {
                new ServiceSimulator();
                // The expected intervals are 60000 ms (one minute), 1800000 ms (thirty minutes)
                // and 180000 ms (three minutes).
                Assert.Equal(60000, ServiceSimulator.ADServerMonitorTimer.Interval);
                Assert.Equal(1800000, ServiceSimulator.LogoutDetectorTimer.Interval);
                Assert.Equal(180000, ServiceSimulator.HeartbeatTimer.Interval);
                Assert.True(ServiceSimulator.ADServerMonitorTimer.Enabled && ServiceSimulator.HeartbeatTimer.Enabled && ServiceSimulator.DBMaintenanceTimer.Enabled);
                Assert.Equal("0", DB.GetSetting("StaleData"));
                Assert.Equal(DB.GetSetting("UniqueName"), ServiceSimulator.SysSettings["UniqueName"]);
            }
            finally
            {
                // The constructor started real timers, so they are stopped here to keep them from
                // firing during other tests.
                Agent.StopTimers();
            }
        }

        [Fact]
        public void PolledLogonsAreClassifiedMappedStoredAndReportedInBothFormats()
        {
            // The agent name carries the server stamp, so DC rows can be selected by
            // reporting_agent for this test alone.
            string server = "poll-" + Stamp(), agent = "agent " + server, net = Agent.Net();
            // Events start three minutes ago, and the poll below starts one minute before that.
            DateTime time = DateTime.Now.AddMinutes(-3);
            Agent.Host(server, "Secret1", "",
                Agent.Logon(4624, "alice", net + "5", 3, "Kerberos", time),
                Agent.Logon(4624, "bob", net + "6", 3, "NtLmSsp", time.AddSeconds(1)),
                Agent.Logon(4624, "WS02$", net + "7", 3, "Kerberos", time.AddSeconds(2)),
                Agent.Logon(4624, "ANONYMOUS LOGON", net + "8", 3, "NtLmSsp", time.AddSeconds(3)),
                Agent.Logon(4624, "carol", "127.0.0.1", 2, "User32", time.AddSeconds(4)),
                Agent.Logon(4624, "dave", "fd00::2:10", 10, "User32", time.AddSeconds(5)),
                Agent.Logon(540, "erin", net + "9", 3, "Advapi", time.AddSeconds(6)),
                Agent.Logon(4624, "frank", "-", 3, "Kerberos", time.AddSeconds(7)),
                Agent.Logon(4625, "gina", net + "11", 3, "Kerberos", time.AddSeconds(8)),
                Agent.Logon(4624, "hank", net + "12", 3, "Kerberos", time.AddHours(-2)));
            // net + "250" is the local login address that replaces loopback logons.
            Agent.ADServer(server, "CORP", false, net + "250");
            Agent.DCs();

            IPMap map = new IPMap();
            // The map is passed by ref and filled by the poll.
            DataSynchronizer.BringADServerUpToDate(server, ref map, time.AddMinutes(-1), DateTime.Now, agent, net + "250");

            // Expected types: a Kerberos type-3 logon gives interactive, NtLmSsp gives network, a
            // $ account gives machine, and code 540 gives interactive. The IPv6 address is written
            // as eight uppercase four-digit groups.
            Assert.Equal(new[] { "alice|" + net + "5|interactive", "bob|" + net + "6|network", "WS02|" + net + "7|machine", "carol|" + net + "250|interactive",
                "dave|FD00:0000:0000:0000:0000:0000:0002:0010|interactive", "erin|" + net + "9|interactive" }, Agent.EventRecords(server));
            Assert.Equal("alice@CORP", ((string[])map.UserAddressMappingTable[net + "5"])[0]);
            Assert.True(map.ContainsMappedAddress("FD00:0000:0000:0000:0000:0000:0002:0010"));
            // The network logon is recorded and reported but is not mapped to its address.
            Assert.False(map.ContainsMappedAddress(net + "6"));
            Assert.Equal("alice@CORP", ((string[])DB.GetUserIPMappings()[net + "5"])[0]);
            Assert.Equal("available", DB.GetADServerInfo(server, true)["server_status"]);

            Assert.Equal(new[] { "alice|" + net + "5||interactive", "bob|" + net + "6||network", "WS02|" + net + "7||machine", "carol|" + net + "250||interactive",
                "dave|0.0.0.0|FD000000000000000000000000020010|interactive", "erin|" + net + "9||interactive" },
                Agent.Rows(Agent.Format2DC, "SELECT username, INET_NTOA(ipaddr_v4), HEX(ipaddr_v6), message_type FROM agent_messages WHERE reporting_agent = @p0 ORDER BY time", agent));
            // Format-1 messages are serialized text, so they are matched with LIKE on the quoted
            // subnet prefix.
            List<string> format1 = Agent.Rows(Agent.Format1DC, "SELECT DISTINCT command_text FROM Messages_In WHERE command_text LIKE @p0", "%\"" + net + "%");
            // Expects exactly four six-element messages with protocol ADLOG among the rows for
            // this subnet.
            Assert.Equal(4, format1.Count(row => row.StartsWith("a:6:{") && row.Contains("s:8:\"protocol\";s:5:\"ADLOG\";")));
            Assert.Contains(format1, row => row.Contains("s:5:\"data1\";s:5:\"alice\";") && row.Contains("s:10:\"ip_address\";s:" + (net.Length + 1) + ":\"" + net + "5\";")
                && row.Contains("s:15:\"date_discovered\";i:" + MimeDex.DateTimeToUnixTime(time) + ";"));
        }

        [Fact]
        public void ExcludedUsersAndAddressesAreLeftOutUnlessTracked()
        {
            string server = "filter-" + Stamp(), folder = AppDomain.CurrentDomain.BaseDirectory;
            Agent.DCs();
            // Keys are quoted CSV lines of user and domain. oscar is excluded with an empty
            // domain.
            DB.UpdateExcludedUsersFromFileContents(new Hashtable { { "\"mallory\",\"CORP\"", "" }, { "\"oscar\",\"\"", "" } });
            DB.UpdateExcludedAddressesFromFileContents(new Hashtable { { "10.3.0.13", "" }, { "10.3.0.14", "" } });
            DB.SyncPendingTableChanges();
            // The tracked list holds "OSCAR " in upper case with a trailing space, yet oscar is
            // still expected to be reported despite the exclusion.
            File.WriteAllLines(Path.Combine(folder, "tracked_users.csv"), new[] { "OSCAR " });
            File.WriteAllLines(Path.Combine(folder, "tracked_addresses.csv"), new[] { "10.3.0.14", "fd00::3:1", "fd00::3:1" });
            try
            {
                DCReporter.RefreshCaches();
                Assert.True(DCReporter.GetTrackedAddresses().ContainsKey("FD00:0000:0000:0000:0000:0000:0003:0001"));
                DateTime time = DateTime.Now;
                // The 2 passed before the agent name is the data format used for this DC.
                DCReporter.ReportToSingleDC(DB.GetAllZenderiaDCs()[Agent.Format2DC] as Hashtable, server, "CORP", new List<SFEventRecord>
                {
                    new SFEventRecord(time, "mallory", "10.3.0.1", "", "interactive"),
                    new SFEventRecord(time, "oscar", "10.3.0.2", "", "interactive"),
                    new SFEventRecord(time, "trudy", "10.3.0.13", "", "interactive"),
                    new SFEventRecord(time, "walter", "10.3.0.14", "", "interactive"),
                    new SFEventRecord(time, "victor", "10.3.0.15", "", "network"),
                    new SFEventRecord(time, "victor", "10.3.0.15", "", "network"),
                }, 2, "agent " + server);
                // mallory is left out as an excluded user and trudy as an excluded address. oscar
                // and walter are kept because they are tracked, and the two identical victor
                // records give one row.
                Assert.Equal(new[] { "oscar", "victor", "walter" },
                    Agent.Rows(Agent.Format2DC, "SELECT username FROM agent_messages WHERE ad_server = @p0 ORDER BY username", server));
            }
            finally
            {
                File.Delete(Path.Combine(folder, "tracked_users.csv"));
                File.Delete(Path.Combine(folder, "tracked_addresses.csv"));
                // Empties both exclusion lists and refreshes the caches, so later tests report
                // everyone.
                DB.UpdateExcludedUsersFromFileContents(new Hashtable());
                DB.UpdateExcludedAddressesFromFileContents(new Hashtable());
                DB.SyncPendingTableChanges();
                DCReporter.RefreshCaches();
            }
            // With the tracked files deleted and the caches refreshed, no tracked-users table
            // remains.
            Assert.Null(DCReporter.GetTrackedUsers());
        }

        [Fact]
        public void RealTimeServersAreWatchedUntilTheyFailAndWatchedAgainWhenTheyReturn()
        {
            string server = "rt-" + Stamp();
            Agent.Host(server, "Secret1", "");
            Agent.ADServer(server, "CORP", true, "");
            Agent.DCs();
            // Loads the settings, and limits AllADServers to this server so the checker's pass
            // touches nothing else.
            ServiceSimulator.SysSettings = DB.GetSystemSettingsCache();
            ServiceSimulator.AllADServers = new Hashtable { { server, DB.GetAllADServers()[server] } };
            try
            {
                // One checker pass is expected to attach a listener for a real-time server whose
                // credentials work.
                ServiceSimulator.ADServerCheckerWork();
                Assert.True(ServiceSimulator.Listeners.ContainsKey(server));
                Assert.Equal("available", DB.GetADServerInfo(server, true)["server_status"]);

                Agent.AddEvent(server, Agent.Logon(4624, "rita", "10.4.0.5", 3, "Kerberos", DateTime.Now));
                Func<List<string>> reported = () => Agent.Rows(Agent.Format2DC, "SELECT username FROM agent_messages WHERE ad_server = @p0", server);
                // Waits up to about ten seconds for the listener to pick up the appended event and
                // report it.
                Agent.Until(() => reported().Count > 0);
                Assert.Equal(new[] { "rita|10.4.0.5|interactive" }, Agent.EventRecords(server));
                Assert.Equal(new[] { "rita" }, reported());

                // Changes the password in the host file so the stored credentials stop working.
                // The next pass is expected to drop the listener and mark the server unavailable.
                File.WriteAllText(Agent.HostFile(server), File.ReadAllText(Agent.HostFile(server)).Replace("Secret1", "Changed9"));
                ServiceSimulator.ADServerCheckerWork();
                Assert.False(ServiceSimulator.Listeners.ContainsKey(server));
                Assert.Equal("unavailable", DB.GetADServerInfo(server, true)["server_status"]);

                // Restoring the password is expected to get a listener attached again on the next
                // pass.
                File.WriteAllText(Agent.HostFile(server), File.ReadAllText(Agent.HostFile(server)).Replace("Changed9", "Secret1"));
                ServiceSimulator.ADServerCheckerWork();
                Assert.True(ServiceSimulator.Listeners.ContainsKey(server));
            }
            finally
            {
                // Detaches the listener and empties AllADServers even when an assert fails.
                ServiceSimulator.DetachOneListener(server, false);
                ServiceSimulator.AllADServers = new Hashtable();
            }
        }

        [Fact]
        public void AStoppedDCIsMarkedUnavailableAndCaughtUpWithItsFormatWhenItReturns()
        {
            string server = "catchup-" + Stamp(), address = Agent.Net() + "5";
            Agent.ADServer(server, "CORP", false, "");
            Hashtable dcs = Agent.DCs();
            // Saves the format-1 DC as format 2 and available, so the later check has to detect
            // format 1 again.
            DB.UpdateZenderiaDC(Agent.Format1DC, 2, "available");
            var records = new List<SFEventRecord> { new SFEventRecord(DateTime.Now.AddMinutes(-1), "uma", address, "", "interactive") };
            // The persisted record is what the catch-up is expected to send once the DC returns.
            DB.PersistEventRecords(server, records);

            Agent.DCServer("stop", Agent.Format1DC);
            try
            {
                // A report to the stopped DC is expected to mark it unavailable.
                DCReporter.ReportToAllDCs(server, "CORP", records, "agent " + server);
                Assert.Equal("unavailable", ((Hashtable)DB.GetAllZenderiaDCs()[Agent.Format1DC])["server_status"]);
                // A status check while the DC is still down is expected to leave it unavailable.
                DCReporter.CheckDCStatuses(dcs, DB.GetAllADServers(), "agent " + server);
                Assert.Equal("unavailable", ((Hashtable)DB.GetAllZenderiaDCs()[Agent.Format1DC])["server_status"]);
            }
            finally
            {
                // Restarting in finally keeps the DC up for later tests even if an assert fails.
                Agent.DCServer("start", Agent.Format1DC);
            }
            DCReporter.CheckDCStatuses(dcs, DB.GetAllADServers(), "agent " + server);
            Hashtable dc = (Hashtable)DB.GetAllZenderiaDCs()[Agent.Format1DC];
            Assert.Equal("available", dc["server_status"]);
            Assert.Equal("1", dc["data_format"]);
            // The catch-up is expected to leave exactly one message naming uma and the address.
            Assert.Single(Agent.Rows(Agent.Format1DC, "SELECT DISTINCT command_text FROM Messages_In WHERE command_text LIKE @p0", "%\"uma\";%\"" + address + "\";%"));

            // A server whose catch-up fails (here: its domain is missing) is logged, not dropped silently.
            DataSynchronizer.BringZenderiaDCUpToDate(dc, "1", new Hashtable { { server, new Hashtable { { "host", server } } } }, "agent " + server);
            // Expects one log line with code 2101 naming the DC and the server.
            Assert.Equal(1, QuariLorTests.Count("SELECT COUNT(*) FROM agent_log WHERE message LIKE @p0", "[2101] - Unable to bring 127.0.0.2 up to date from " + server + ":%"));
        }

        [Fact]
        public void HeartbeatsGoToFormatTwoDCsFromEveryNonLoopbackAddress()
        {
            string agent = "heartbeat " + Stamp();
            Agent.DCs();
            // SysSettings is replaced with only UniqueName, so the heartbeat reports under this
            // test's agent name. It is reloaded in finally.
            ServiceSimulator.AllZenderiaDCs = DB.GetAllZenderiaDCs();
            ServiceSimulator.SysSettings = new Hashtable { { "UniqueName", agent } };
            try
            {
                ServiceSimulator.ReportHeartbeat(null, null);
            }
            finally
            {
                ServiceSimulator.SysSettings = DB.GetSystemSettingsCache();
            }
            // Counts local addresses, skipping scoped ones that contain % and both loopback forms.
            // The IPv6 loopback is written in expanded form.
            int addresses = MimeDex.GetIPAddresses(System.Net.Dns.GetHostName())
                .Count(ip => ip.IndexOf('%') == -1 && ip != "127.0.0.1" && ip != "0000:0000:0000:0000:0000:0000:0000:0001");
            // Expects one heartbeat row on the format-2 DC per counted address.
            Assert.Equal(addresses, Agent.Rows(Agent.Format2DC, "SELECT username FROM agent_messages WHERE message_type = 'heartbeat' AND reporting_agent = @p0", agent).Count);
            Assert.NotEqual(0, QuariLorTests.Count("SELECT COUNT(*) FROM agent_log WHERE message LIKE '[2320] - Reported heartbeat from % to 127.0.0.1.'"));
            Assert.NotEqual("unavailable", ((Hashtable)DB.GetAllZenderiaDCs()[Agent.Format2DC])["server_status"]);
        }

        [Fact]
        public void AnotherExplorerOwnerLogsTheMappedUserOffAndMapsTheNewOne()
        {
            // The workstation address also serves as the host file name.
            string domain = "WS" + Stamp(), workstation = "10.7." + new Random().Next(1, 250) + ".5";
            Agent.ADServer("ad-" + domain, domain, false, "");
            Agent.Host(workstation, "Secret1", "<Process Name=\"explorer.exe\" Owner=\"Zoe\" Domain=\"" + domain + "\" />");
            Agent.DCs();
            // The user is mapped five minutes ago, while explorer.exe on the host is owned by Zoe.
            DB.UpdatePersistentUserMap("alice", domain, workstation, DateTime.Now.AddMinutes(-5));
            // Loads the map, domain credentials and settings that the check reads from
            // ServiceSimulator.
            ServiceSimulator.CurrentIPMap.Refresh();
            ServiceSimulator.DomainCredentials = DB.GetDomainCredentials();
            ServiceSimulator.SysSettings = DB.GetSystemSettingsCache();
            string agent = (string)ServiceSimulator.SysSettings["UniqueName"];

            ServiceSimulator.checkSingleLoggedInUserNew(workstation, "alice", domain);

            // The old user is expected to get a logoff and the explorer owner an interactive
            // record, with the owner's name in lower case.
            Assert.Equal(new[] { "alice|" + workstation + "|logoff", "zoe|" + workstation + "|interactive" }, Agent.EventRecords(agent).Where(r => r.Contains("|" + workstation + "|")).OrderBy(r => r));
            Assert.Equal("zoe@" + domain, ((string[])DB.GetUserIPMappings()[workstation])[0]);
            Assert.Equal(new[] { "alice|logoff", "zoe|interactive" }, Agent.Rows(Agent.Format2DC,
                "SELECT username, message_type FROM agent_messages WHERE domain = @p0 ORDER BY username", domain));

            // The owner is now "zoe", which matches the mapped user apart from case.
            Agent.Host(workstation, "Secret1", "<Process Name=\"explorer.exe\" Owner=\"zoe\" Domain=\"" + domain + "\" />");
            ServiceSimulator.checkSingleLoggedInUserNew(workstation, "zoe", domain);
            // No new rows are expected: the count stays at the two written above.
            Assert.Equal(2, Agent.Rows(Agent.Format2DC, "SELECT username FROM agent_messages WHERE domain = @p0", domain).Count);
        }

        [Fact]
        public void MaintenancePrunesOldRowsAndStaleDataReloadsTheConfiguration()
        {
            string stamp = Stamp();
            DateTime now = DateTime.Now;
            // One record is nine hours old and one is an hour old. The test expects only the older
            // one to be pruned.
            DB.PersistEventRecords("maint-" + stamp, new List<SFEventRecord>
            {
                new SFEventRecord(now.AddHours(-9), "old", "10.8.0.1", "", "interactive"),
                new SFEventRecord(now.AddHours(-1), "new", "10.8.0.2", "", "interactive"),
            });
            DB.UpdatePersistentUserMap("old" + stamp, "CORP", "10.8.0.1", now.AddHours(-9));
            DB.UpdatePersistentUserMap("new" + stamp, "CORP", "10.8.0.2", now.AddHours(-1));
            // A debug log line eight days old, which the test expects maintenance to delete.
            GuiTests.Sql("INSERT INTO agent_log (time, severity, message) VALUES (@p0, 'debug', @p1)", now.AddDays(-8), "old debug " + stamp);
            // A pass that throws (here: no MessageCacheSize to read) does not stop the passes after it.
            string cacheSize = DB.GetSetting("MessageCacheSize");
            // A null MessageCacheSize makes one pass throw. The exception is caught, the setting
            // is restored, and maintenance runs again.
            DB.SaveSetting("MessageCacheSize", null);
            try { ServiceSimulator.DoDBMaintWork(); } catch (NullReferenceException) { }
            DB.SaveSetting("MessageCacheSize", cacheSize);
            ServiceSimulator.DoDBMaintWork();
            Assert.Equal(new[] { "new|10.8.0.2|interactive" }, Agent.EventRecords("maint-" + stamp));
            Assert.False(DB.GetUserIPMappings().ContainsKey("10.8.0.1"));
            Assert.True(DB.GetUserIPMappings().ContainsKey("10.8.0.2"));
            Assert.Equal(0, QuariLorTests.Count("SELECT COUNT(*) FROM agent_log WHERE message LIKE 'old debug%'"));

            // "5 seconds" is expected to become a 5000 ms timer interval after the reload.
            DB.SaveSetting("ADServerPollingInterval", "5 seconds");
            DB.SaveSetting("StaleData", "1");
            try
            {
                // A reload that throws (here: on a DebugLogLevel it cannot read) is tried again.
                string level = DB.GetSetting("DebugLogLevel");
                DB.SaveSetting("DebugLogLevel", "");
                // An empty DebugLogLevel makes the reload throw FormatException. The second call
                // with the level restored must then reload the settings and reset StaleData.
                try { ServiceSimulator.ConfigMonitor(null, null); } catch (FormatException) { }
                DB.SaveSetting("DebugLogLevel", level);
                ServiceSimulator.ConfigMonitor(null, null);
                Assert.Equal(5000, ServiceSimulator.ADServerMonitorTimer.Interval);
                Assert.Equal("0", DB.GetSetting("StaleData"));
            }
            finally
            {
                Agent.StopTimers();
                // Puts the polling interval back to "1 minute" for later tests.
                DB.SaveSetting("ADServerPollingInterval", "1 minute");
            }
        }

        [Fact]
        public void ARepeatSightingKeepsTheMappingWhileANewerUserReplacesIt()
        {
            string address = "10.9." + new Random().Next(1, 250) + ".1", domain = "MAP" + Stamp();
            DateTime first = DateTime.Now.AddMinutes(-30);
            IPMap map = new IPMap();
            map.UpdateUserMap("amy", domain, address, first);
            // A repeat sighting of the same user keeps the first time and moves the last one: the
            // stored row becomes user@domain, first, and first plus ten minutes.
            map.UpdateUserMap("amy", domain, address, first.AddMinutes(10));
            string[] stored = (string[])DB.GetUserIPMappings()[address];
            Assert.Equal(new[] { "amy@" + domain, first.ToString(), first.AddMinutes(10).ToString() }, stored);
            Assert.Equal(stored, (string[])map.UserAddressMappingTable[address]);

            // A different user seen at plus five minutes is older than the last sighting at plus
            // ten, so the test expects the mapping to stay.
            map.UpdateUserMap("ben", domain, address, first.AddMinutes(5));
            Assert.Equal("amy@" + domain, ((string[])DB.GetUserIPMappings()[address])[0]);
            // Seen at plus twenty minutes, which is newer, the new user is expected to replace the
            // mapping.
            map.UpdateUserMap("ben", domain, address, first.AddMinutes(20));
            Assert.Equal("ben@" + domain, ((string[])DB.GetUserIPMappings()[address])[0]);

            // A logoff for the mapped user is expected to remove the mapping even though its time
            // is earlier.
            map.UpdateFromEventRecords(new List<SFEventRecord> { new SFEventRecord(first, "ben", address, "", "logoff") }, domain);
            Assert.False(map.ContainsMappedAddress(address));
        }

        [Fact]
        public void ConnectionTesterTellsReachabilityCredentialsAndDCFormats()
        {
            string host = "probe-" + Stamp(), iv, wrongIv;
            Agent.Host(host, "Secret1", "");
            string password = DorriMex.Encrypt3DES("Secret1", out iv), wrong = DorriMex.Encrypt3DES("nope", out wrongIv);
            // Expected results: 0 for a domain-qualified user with the right password, 2 for a
            // wrong password, and 3 for an unknown host.
            Assert.Equal(0, ConnectionTester.Verify(host, "CORP\\admin", password, iv, "CORP"));
            Assert.Equal(2, ConnectionTester.Verify(host, "admin", wrong, wrongIv, "CORP"));
            Assert.Equal(3, ConnectionTester.Verify("no-such-host", "admin", password, iv, "CORP"));
            // The first element is the same kind of status ("0" on success, "1" on bad
            // credentials) and the second is the OS name.
            Assert.Equal(new[] { "0", "WinServer2008" }, ConnectionTester.GetRemoteOperatingSystem(host, "admin", password, iv, "CORP"));
            Assert.Equal("1", ConnectionTester.GetRemoteOperatingSystem(host, "admin", wrong, wrongIv, "CORP")[0]);

            string dcPassword = DorriMex.Encrypt3DES(Environment.GetEnvironmentVariable("DC_PASSWORD") ?? "dc-secret", out iv);
            // GetDCStatus is expected to give 2 for the format-2 DC with or without the password,
            // 1 for the format-1 DC with no password, and 0 for the format-1 DC with a wrong
            // password or for an address with no DC.
            Assert.Equal(2, ConnectionTester.GetDCStatus(Agent.Format2DC, dcPassword, iv));
            Assert.Equal(2, ConnectionTester.GetDCStatus(Agent.Format2DC, "", ""));
            Assert.Equal(1, ConnectionTester.GetDCStatus(Agent.Format1DC, "", ""));
            Assert.Equal(0, ConnectionTester.GetDCStatus(Agent.Format1DC, wrong, wrongIv));
            Assert.Equal(0, ConnectionTester.GetDCStatus("127.0.0.3", "", ""));
        }
    }
}
