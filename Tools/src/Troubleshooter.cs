/*
 * Runs a troubleshooting window over a local SQL Server Compact database and a set of network
 * checks. The constructor records which IP families the local machine has and whether the database
 * file exists, and hides the database-only tabs when it does not. Switching tabs reloads the AD
 * server list, the DC list or the settings grid. Each test button resolves a host, pings it, tries
 * a WMI or MySQL connection and writes the outcome into a read-only text box, adding IPv4/IPv6
 * mismatch hints from the constructor's flags. The AD test also attaches a one-shot
 * EventLogWatcher, held in a static table by server name until its first event; other handlers
 * export the user/IP map, run SELECT queries, and sample a process's counters once a second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using QuariLor;

namespace Tools
{
    public partial class Troubleshooter : Form
    {
        /// <summary>
        /// Path of the database file, read from resources in the constructor; used both for the
        /// existence check and inside ConnectionString.
        /// </summary>
        public string FileName = "";
        /// <summary>
        /// Built once in the constructor; every SqlCeConnection opened in this class uses it.
        /// </summary>
        public string ConnectionString = "";
        /// <summary>
        /// Cleared in the constructor when the file is missing; TestWSConnection_Click checks it
        /// before reading the user map and shows "N/A" instead.
        /// </summary>
        public bool DBExists = true;
        public bool ProtectIdiots = true;

        /// <summary>
        /// Goes into the connection string as "Max Database Size", which SQL Server Compact reads
        /// in megabytes, so 4000 allows a file of roughly 4 GB.
        /// </summary>
        public static int MaxDBFileSize = 4000;
        private static ASCIIEncoding ascii = new ASCIIEncoding();

        // variables for DB access
        private Dictionary<string, ADServerInfo> AllADServers;
        /// <summary>
        /// Filled by populateZenderiaDCList and keyed by host; the double-click path of
        /// testDCConnection reads the stored password from it.
        /// </summary>
        private Dictionary<string, ZenderiaInfo> AllZenderias;
        /// <summary>
        /// Static, so every instance of the form shares it. Keys are the lower-cased server names
        /// from testADServerConnection and values are EventLogWatcher objects;
        /// RealTimeEventReceived removes an entry on that server's first event.
        /// </summary>
        public static Hashtable Listeners = new Hashtable();
        /// <summary>
        /// A Windows Forms timer raises Tick on the window's thread, which is why GetServiceStats
        /// can write to MonitorOutput without marshalling.
        /// </summary>
        public System.Windows.Forms.Timer MonitorTimer = new System.Windows.Forms.Timer();
        // Declare PerformanceCounter objects outside the try-catch statements
        // They are made on the first tick and read again on each later one: a counter's first
        // CPU sample is always zero.
        private PerformanceCounter memPerfCounter, cpuPerfCounter, threadPerfCounter;


        //Variables for v6 checking
        public bool LocalHasV6 = false;
        /// <summary>
        /// Set when any local address string has no colon; see IPAddressIsV6.
        /// </summary>
        public bool LocalHasV4 = false;
        /// <summary>
        /// True only when at least one IPv4 and no IPv6 address was found; the connection tests
        /// read these "only" flags, not the Has flags.
        /// </summary>
        public bool LocalV4Only = false;
        /// <summary>
        /// True only when IPv6 addresses were found and no IPv4 one; a machine with both families
        /// leaves both "only" flags false.
        /// </summary>
        public bool LocalV6Only = false;

        // constructor
        public Troubleshooter() {
            // Has to run first, because the rest of the constructor touches button4, noDB2, the
            // tab pages and settingsTableAdapter, which it creates.
            InitializeComponent();

            // setup connection variables
            FileName = QuariLor.Properties.Resources.UserAgentDatabasePath;
            // For a path P the result is DataSource="P";Max Database Size=4000; the quotes keep a
            // path with spaces as one value.
            ConnectionString = "DataSource=\"" + FileName + "\";" + "Max Database Size=" + MaxDBFileSize;

            // get local system configuration
            // v4 and/or v6
            var strHostName = Dns.GetHostName();
            // Nothing in the constructor catches a failed lookup, so such an exception leaves the
            // form unconstructed.
            var iphostentry = Dns.GetHostEntry(strHostName);

            // Each address is classed by text alone, so a link-local IPv6 address such as
            // fe80::1%11 also counts and sets LocalHasV6.
            foreach (var ipaddress in iphostentry.AddressList)
            {
                // An address with a colon sets the IPv6 flag and anything else sets the IPv4 flag,
                // so each address sets exactly one of the two.
                if (IPAddressIsV6(ipaddress.ToString()) == true)
                    {
                    LocalHasV6 = true;
                    }
                else
                    {
                    LocalHasV4 = true;
                    }
            }
            // If the address list is empty, both Has flags stay false and so do both "only" flags.
            if ((LocalHasV4 == true) && (LocalHasV6 == false))
                {
                LocalV4Only = true;
                }
            // Example: addresses with one dotted and one colon form set both Has flags, so neither
            // this nor the check above fires.
            if ((LocalHasV6 == true) && (LocalHasV4 == false))
                {
                LocalV6Only = true;
                }


            // check to see if the database exists
            if (!File.Exists(FileName)) {
                // Without the file, the tabs that read it are taken out below and the workstation
                // test skips its user map lookup.
                DBExists = false;

                // The export button is disabled as well as its tab removed, so button4_Click
                // cannot start an export.
                button4.Enabled = false;
                // The red label on the workstation tab becomes visible to say the database is
                // absent.
                noDB2.Visible = true;
                // Removing tabs shifts later tab indices. The designer order is workstation 0, AD
                // 1, DC 2, export 3, settings 4, query 5, monitor 6; after these three removals
                // the monitor tab sits at index 3, so TabChangeHandler's case for index 4 can no
                // longer occur while 1 and 2 still mean AD and DC.
                Options.TabPages.Remove(ExportUserMap);
                Options.TabPages.Remove(SystemSettings);
                Options.TabPages.Remove(Query);
            } else {
                // if the DB exists - fill data/dropdown boxes
                settingsTableAdapter.Fill(zenderiaUserAgentDataSet.settings);
            }

            // setup timer
            MonitorTimer.Interval = 1000;
            // Tick calls GetServiceStats every 1000 ms, but only after StartMonitor_Click enables
            // the timer.
            MonitorTimer.Tick += new EventHandler(GetServiceStats);
            // The timer starts stopped; StartMonitor_Click and StopMonitor_Click are the only code
            // that switches it.
            MonitorTimer.Enabled = false;
        }

        // event handler for timer to get service statistics
        private void GetServiceStats(object source, EventArgs e) {
            // Holds either the stats line or the fallback message; both paths end up in the text
            // box and, optionally, in the log file.
            string statstr = "";

            // Values come back from NextValue as float and are widened to double for the
            // arithmetic below.
            Double currMem, currCpu, currThreads;
            // Catch any exceptions during PerformanceCounter initialization
            try
            {
                // threadPerfCounter is created last, so a failure while making the first two
                // leaves it null and the next tick tries to create all three again.
                if (threadPerfCounter == null) {
                    memPerfCounter = new PerformanceCounter("Process", "Working Set");
                    // Each counter reads the Process category instance named "AgentService", the
                    // process name without ".exe"; if no such process runs, reading it throws and
                    // the catch below writes the fallback line.
                    memPerfCounter.InstanceName = "AgentService";

                    cpuPerfCounter = new PerformanceCounter("Process", "% Processor Time");
                    cpuPerfCounter.InstanceName = "AgentService";

                    threadPerfCounter = new PerformanceCounter("Process", "Thread Count");
                    threadPerfCounter.InstanceName = "AgentService";
                }

                // Working Set is reported in bytes.
                currMem = memPerfCounter.NextValue();
                // Process "% Processor Time" is summed over all processors, so on a multi-core
                // machine this value can go above 100.
                currCpu = cpuPerfCounter.NextValue();
                currThreads = threadPerfCounter.NextValue();

                // Example: a working set of 52428800 bytes gives 52428800 / 1024 / 1024 = 50,
                // shown as "RAM: 50 MB"; a CPU reading of 12.7 is floored to "CPU: 12 %".
                statstr = System.DateTime.Now.ToString() + " - " +
                                  "RAM: " + Math.Floor(currMem / 1024d / 1024d) + " MB " + "\t" +
                                  "CPU: " + Math.Floor(currCpu) + " %" + "\t" +
                                  "Threads: " + currThreads;
            }
            catch
            {
                // if there is an exception, PerformanceCounter objects could not be initialized or read, and this block will be executed
                statstr = System.DateTime.Now.ToString() + " - " + "Service stats not available.";
            }
            
            // The new line is put before the existing text, so the box shows the newest sample
            // first; nothing here trims the older lines.
            this.MonitorOutput.Text = statstr + System.Environment.NewLine + this.MonitorOutput.Text;

            // When the box is ticked, the same line is also appended to a fixed log file at the
            // root of drive C.
            if (MirrorToFile.Checked) {
                // AppendText creates the file if it does not exist; the file is opened and closed
                // on each tick, and in it the newest line is last, the reverse of the text box.
                using (StreamWriter sw = File.AppendText(@"C:\perfmonitor.log")) {
                    sw.WriteLine(statstr);
                }
            }
        }

        // event handler for listbox selection
        private void populateADServerDetails(object sender, EventArgs e) {
            // Wired to DoubleClick, which can fire with nothing selected, so this returns early in
            // that case.
            if (ADServerList.SelectedItem == null) return;
            string selected = ADServerList.SelectedItem.ToString();

            // The list items and the dictionary keys both come from the same "host" values in
            // populateADServerList, so the selected text is expected to be a key; a missing key
            // would throw KeyNotFoundException.
            ADServerInfo ADServer = AllADServers[selected];

            ADServerName.Text = selected;
            ADServerUsername.Text = ADServer.Username;
            // The stored password and its IV string go to DorriMex.Decrypt3DES, and the result is
            // put in the masked box so testADServerConnection reads it exactly like typed input.
            ADServerPassword.Text = DorriMex.Decrypt3DES(ADServer.Password, ADServer.PasswordIVBytes);
            ADServerDomain.Text = ADServer.Domain;

            // perform connection test - but don't nag if we can't connect
            this.testADServerConnection();
        }

        // event handler for listbox selection
        private void populateZenderiaDCDetails(object sender, EventArgs e) {
            // Double-click can fire with no selection, hence the early return.
            if (DCList.SelectedItem == null) return;
            string selected = DCList.SelectedItem.ToString();
            // testDCConnection(false) looks up this text, after Trim, as a key in AllZenderias.
            ZenderiaDCName.Text = selected;

            // perform connection test - but don't nag if we can't connect
            this.testDCConnection(false);
        }

        // method to populate the ADServer listbox
        private void populateADServerList() {
            // A new dictionary and a cleared list on every call let repeated visits to the AD tab
            // rebuild the data instead of failing on keys already present.
            AllADServers = new Dictionary<string, ADServerInfo>();
            ADServerList.Items.Clear();
            // A null result leaves the list and dictionary empty and stops here.
            Hashtable adservers = DB.GetAllADServers();
            if (adservers == null) return;

            // Each value is itself a Hashtable keyed by column name; the casts below throw
            // InvalidCastException if a column holds a non-string value.
            foreach (Hashtable ADs in adservers.Values) {
                ADServerList.Items.Add(ADs["host"]);

                // populate dictionary
                ADServerInfo newADServer = new ADServerInfo((string)ADs["host"],
                                                            (string)ADs["username"],
                                                            (string)ADs["password"],
                    (string) ADs["password_iv_bytes"],
                                                            (string)ADs["domain"]);
                // A host seen twice makes Add throw ArgumentException after that host was already
                // added to the list box; nothing in this method catches it.
                AllADServers.Add((string)ADs["host"], newADServer);
            }
        }

        // method to populate the DC listbox
        private void populateZenderiaDCList() {
            // Both dictionaries are replaced with empty ones on each visit to the DC tab; the AD
            // one is refilled when the AD tab is next selected.
            AllADServers = new Dictionary<string, ADServerInfo>();
            AllZenderias = new Dictionary<string, ZenderiaInfo>();
            DCList.Items.Clear();

            // Values are read by position through ZenderiaDCColumn, so this column order has to
            // match that enum's values.
            String SQL = "SELECT host,password,password_iv_bytes FROM zenderia_dcs";

            SqlCeResultSet RS = null;
            SqlCeConnection SQLCEConnection = null;
            SqlCeCommand SQLCECommand = null;

            try {
                // setup SQLCE connections/commands
                SQLCEConnection = new SqlCeConnection(ConnectionString);
                SQLCEConnection.Open();
                SQLCECommand = new SqlCeCommand("", SQLCEConnection);

                // setup query
                SQLCECommand.CommandText = SQL;

                // execute query
                RS = SQLCECommand.ExecuteResultSet(ResultSetOptions.Scrollable);

                // With no rows the list simply stays empty and no message is written.
                if (RS.HasRows) {
                    // traverse results
                    while (RS.Read()) {
                        // insert into list
                        string host = RS.GetString(((int)ZenderiaDCColumn.host));
                        // A NULL password becomes an empty string, which testDCConnection then
                        // treats as "no stored password" and replaces with its default.
                        string password = RS.IsDBNull((int) ZenderiaDCColumn.password)
                            ? ""
                            : RS.GetString((int) ZenderiaDCColumn.password);
                        // A NULL IV likewise becomes an empty string.
                        string password_iv_bytes = RS.IsDBNull((int) ZenderiaDCColumn.password_iv_bytes)
                            ? ""
                            : RS.GetString((int) ZenderiaDCColumn.password_iv_bytes);

                        // populate dictionary
                        ZenderiaInfo newZenderia = new ZenderiaInfo(host, password, password_iv_bytes);
                        // A repeated host makes Add throw; the catch below reports it, and the
                        // hosts listed before it remain in the list.
                        AllZenderias.Add(host, newZenderia);

                        DCList.Items.Add(host);
                    }
                }
            } catch (Exception ex) {
                // TabChangeHandler clears this box before calling, so this error message is all
                // the box shows.
                DCConnectInfo.Text = "Unable to read the DC list. " + ex.Message;
                RS = null;
            } finally {
                // Each object is disposed in its own try so one failing Dispose does not stop the
                // others; order is command, result set, connection.
                if (SQLCECommand != null) {
                    try {
                        SQLCECommand.Dispose();
                    } catch { }
                }
                if (RS != null) {
                    try {
                        RS.Dispose();
                    } catch { }
                }
                if (SQLCEConnection != null) {
                    try
                    {
                        SQLCEConnection.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        // test WS connection button event handler
        private void TestWSConnection_Click(object sender, EventArgs e) {
            // clear output box
            ActualUserInfo.Text = "";

            // get values in form
            string hostname = WorkstationName.Text.Trim();
            // Domain, username and password are all trimmed, so leading or trailing spaces in a
            // password are not sent.
            string domain = WorkstationDomain.Text.Trim();
            string username = WorkstationUsername.Text.Trim();
            string password = WorkstationPassword.Text.Trim();

            // check of unknown hostname
            if (!KnownHost(hostname)) {
                // Returns before MappedUserInfo is touched, so whatever an earlier test put there
                // stays visible.
                ActualUserInfo.Text = "DNS lookup failure. " + hostname + " is an unknown system.";
                return;
            }

            // The comparison is case-sensitive, so only the exact text "localhost" skips the
            // required-field check; "LOCALHOST" or a loopback address still need all three fields.
            if (hostname != "localhost")
            {
                // validate fields
                if (domain == "" || password == "" || username == "") {
                    MessageBox.Show("All fields are required.");
                    return;
                }
            }

            try
            {
                // A lookup failure here jumps to the outer catch, which replaces the whole output
                // with the DNS message.
                Dns.GetHostAddresses(hostname);
                ActualUserInfo.Text = "";

                // check to see if we can do a ping
                if (TestPing(hostname)) {
                    // The ping result is written first; the WMI steps below append to it.
                    ActualUserInfo.Text = "Ping " + hostname + " OK!\r\n";
                } else {
                    ActualUserInfo.Text = "Ping " + hostname + " FAIL!\r\n";
                }
                // try connection
                try
                {
                    // Remote connections get the typed credentials, an "ntlmdomain:" authority and
                    // PacketPrivacy, which asks for encrypted and signed WMI packets. WMI refuses
                    // user credentials on local connections, so localhost connects as the current
                    // user.
                    ConnectionOptions options = new ConnectionOptions();
                    if (hostname != "localhost")
                    {
                        options.Username = username;
                        options.Password = password;
                        options.Authority = "ntlmdomain:" + domain;
                        options.Authentication = AuthenticationLevel.PacketPrivacy;
                    }
                    else
                    {
                        //credentials not used for localhost
                        ActualUserInfo.Text += "Credentials not used for localhost. \r\n";
                    }

                    // Two seconds is used as the WMI operation timeout for this scope.
                    options.Timeout = new TimeSpan(0, 0, 2);

                    // Example: host ws01 gives the scope path \\ws01\root\CIMV2.
                    ManagementScope scope = new ManagementScope(@"\\" + hostname + "\\root\\CIMV2", options);
                    scope.Connect();

                    // One explorer.exe usually runs per logged-on desktop session, so the owners
                    // of these processes name the users logged on at the workstation.
                    string query = "select * from Win32_Process where name = 'explorer.exe'   ";
                    ObjectQuery objectQuery = new ObjectQuery(query);

                    ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(scope, objectQuery);
                    // Written before the query runs, because only scope.Connect() above has to
                    // succeed for this message; query errors are still caught below.
                    ActualUserInfo.Text += "Connect to workstation successful!\r\n";


                    foreach (ManagementObject managementObject in objectSearcher.Get())
                    {
                        String[] strUsername = new string[] { string.Empty };
                        // GetOwner returns 0 on success and places the owner's user name in
                        // element 0 of the argument array; other return codes are skipped without
                        // a message.
                        int returnResult = Convert.ToInt32(managementObject.InvokeMethod("GetOwner", (object[])strUsername));
                        if (returnResult == 0)
                        {
                            ActualUserInfo.Text += strUsername[0].ToString() + "\r\n";
                        }
                    }


                }
                catch (ManagementException err)
                {
                    ActualUserInfo.Text += "A ManagementException error occurred while querying for WMI data:\r\n" + err.Message;
                }
                catch (UnauthorizedAccessException unauthorizedErr)
                {
                    ActualUserInfo.Text += "An UnauthorizedAccessException error occurred:\r\n" + unauthorizedErr.Message;
                }
                catch (Exception err)
                {
                    ActualUserInfo.Text += "An error occurred:\r\n" + err.Message;

                    // The IPv6/IPv4 hints are only added for the general exception case, not for
                    // ManagementException or UnauthorizedAccessException.
                    if ((TargetIsV6(hostname) == true) && (LocalV4Only == true))
                        {
                        ActualUserInfo.Text += "\r\nTarget system is IPv6, but local system has no IPv6 address";
                        }
                    if ((TargetIsV6(hostname) == false) && (LocalV6Only == true))
                        {
                        ActualUserInfo.Text += "\r\nLocal system has an IPv6 address, but target system does not";
                        }
                }
            }
            catch
            {
                // Replaces all earlier output, including the ping line, with the DNS message.
                ActualUserInfo.Text = "Unable to perform DNS lookup to find IP address of " + hostname + ".";
            }

            // instantiate query and prepare for database reading
            string SQL = "Select ipaddr, username, domain, time, last_verified from user_ip_mappings where ";
            string OR = "";
            List<string> ipList = new List<string>();
            // A literal IP is used as typed, without a DNS lookup.
            if (ValidIPAddress(hostname)) {
                SQL += "ipaddr=@ip0 ";
                ipList.Add(hostname);
            } else {
                try {
                    IPAddress[] ips = Dns.GetHostAddresses(hostname);

                    foreach (IPAddress ip in ips) {
                        // Example: a name resolving to two addresses A and B yields "ipaddr=@ip0
                        // or ipaddr=@ip1 " with ipList holding A then B, so placeholder numbers
                        // match list positions.
                        SQL += OR + "ipaddr=@ip" + ipList.Count + " ";
                        ipList.Add(ip.ToString());
                        OR = " or ";
                    }
                } catch {
                    MappedUserInfo.Text = "Unable to perform DNS lookup to find IP address of " + hostname + ".";
                    return;
                }
            }

            // Checked after the address list is built, so a DNS failure reports that message even
            // when the database is absent.
            if (!DBExists) {
                MappedUserInfo.Text = "N/A";
                return;
            }

            SqlCeResultSet RS = null;

            // sql versions
            SqlCeConnection SQLCEConnection = null;
            SqlCeCommand SQLCECommand = null;

            try {
                // setup SQLCE connections/commands
                SQLCEConnection = new SqlCeConnection(ConnectionString);
                SQLCEConnection.Open();
                SQLCECommand = new SqlCeCommand("", SQLCEConnection);

                // setup query
                SQLCECommand.CommandText = SQL;
                for (int i = 0; i < ipList.Count; i++) {
                    // Names "@ip0", "@ip1", ... line up with the placeholders added above because
                    // both use the list position.
                    SQLCECommand.Parameters.AddWithValue("@ip" + i, ipList[i]);
                }

                // execute query
                RS = SQLCECommand.ExecuteResultSet(ResultSetOptions.Scrollable);
            } catch (Exception ex) {
                // With RS null, neither of the result branches below runs and this message stays.
                MappedUserInfo.Text = "Unable to read the user map. " + ex.Message;
                RS = null;
            } finally {
                // Only the command is disposed here; the connection has to stay open while RS is
                // read below, and it and RS are disposed at the end of the method.
                if (SQLCECommand != null) {
                    try {
                        SQLCECommand.Dispose();
                    } catch { }
                }
            }

            // An empty result gives the "no user" message; any rows replace the box's text with
            // one entry per mapping row.
            if (RS != null && !RS.HasRows) {
                MappedUserInfo.Text = "No user currently mapped for this system";
            } else if (RS != null) {
                MappedUserInfo.Text = "";
                while (RS.Read()) {
                    // insert into list
                    string ipaddress = RS.GetString(((int)UserIPMappingColumn.ipaddr));
                    string mappedUsername = RS.GetString(((int)UserIPMappingColumn.username));
                    string mappedDomain = RS.GetString(((int)UserIPMappingColumn.domain));
                    // NULL times become empty strings, so the line then reads "logged in since "
                    // with nothing after it.
                    string first_seen = RS.IsDBNull((int)UserIPMappingColumn.time) ? "" : RS.GetDateTime(((int)UserIPMappingColumn.time)).ToString();
                    string last_seen = RS.IsDBNull((int)UserIPMappingColumn.last_verified) ? "" : RS.GetDateTime(((int)UserIPMappingColumn.last_verified)).ToString();
                    // Rows are appended one after another; each entry starts with "User" and spans
                    // three lines.
                    MappedUserInfo.Text = MappedUserInfo.Text + "User " + mappedUsername + "@" + mappedDomain +
                                            "\r\n  logged in since " + first_seen +
                                            "\r\n  last seen " + last_seen;
                }
            }

            if (SQLCEConnection != null) {
                try {
                    SQLCEConnection.Dispose();
                } catch { }
            }
            if (RS != null) {
                try {
                    RS.Dispose();
                } catch { }
            }


        }

        // this function is used by workstation connection test
        // to determine if v6/v4 issues could be blocking connects
        // TargetIsV6 returns true if the target is v6 - false otherwise

        private bool TargetIsV6(string param)
            {
            IPAddress[] addressList;
            // A literal address is judged by the colon test alone; a name is resolved and counts
            // as IPv6 if any of its addresses has a colon.
            if (ValidIPAddress(param))
                {
                if (IPAddressIsV6(param) == true) 
                    {
                    return true;
                    }
                else
                    {
                    return false;
                    }
                }
            else
                {
                // A DNS failure here throws to the caller; nothing in this method catches it.
                addressList = Dns.GetHostAddresses(param);
                foreach (IPAddress ip in addressList)
                    {
                    if  (IPAddressIsV6(ip.ToString()) == true)
                        {
                        return true;
                        }
                    }
                }
            // Reached for names whose addresses are all IPv4, or that resolve to none.
            return false;
            }

        // called to make sure we can resolve the hostname to ip address
        private bool KnownHost(string host) {
            // Only resolution is tested; any exception makes the host unknown.
            // Dns.GetHostAddresses returns an IP literal without a lookup, so a typed address
            // always counts as known.
            try {
                Dns.GetHostAddresses(host);
            } catch {
                return false;
            }
            return true;
        }

        // test AD Server connection button event handler
        private void testADServerConnect_Click(object sender, EventArgs e) {
            testADServerConnection();
        }

        // method to test connection to AD server
        private void testADServerConnection() {
            // clear output box
            ADServerConnectInfo.Text = "";

            // get values in form
            string ServerName = ADServerName.Text.Trim().ToLower();
            // Name, username and domain are lower-cased, so "LOCALHOST" matches the localhost
            // check below and Listeners keys are lower case; the password keeps its case.
            string username = ADServerUsername.Text.Trim().ToLower();
            string password = ADServerPassword.Text.Trim();
            string domain = ADServerDomain.Text.Trim().ToLower();

            // check of unknown hostname
            if (!KnownHost(ServerName)) {
                ADServerConnectInfo.Text = "DNS lookup failure. " + ServerName + " is an unknown system.";
                return;
            }

            // check to see if we can do a ping
            if (TestPing(ServerName)) {
                // Appended, because the box was cleared at the top of this method.
                ADServerConnectInfo.Text += "Ping " + ServerName + " OK!\r\n";
            } else {
                ADServerConnectInfo.Text += "Ping " + ServerName + " FAIL!\r\n";
            }

            // try connection
            try
            {
                // Same credential rules as the workstation test: remote hosts use the form's
                // values with NTLM and PacketPrivacy, localhost uses the current user.
                var options = new ConnectionOptions();
                if (ServerName != "localhost")
                {
                    options.Username = username;
                    options.Password = password;
                    options.Authority = "ntlmdomain:" + domain;
                    options.Authentication = AuthenticationLevel.PacketPrivacy;
                }
                else
                {
                    //credentials not used for localhost
                    ADServerConnectInfo.Text += "Credentials not used for localhost. \r\n";
                }

               options.Timeout = new TimeSpan(0, 0, 2);
               
                var connScope = new ManagementScope(@"\\" + ServerName + "\\root\\CIMV2", options);
                // Only the connection is tested; no query is run against the scope before the
                // success message.
                connScope.Connect();
                options = null;
                connScope = null;
                ADServerConnectInfo.Text += "Able to connect to read security logs. Polling OK. \r\n";
                }
                catch (ManagementException err)
                {
                    var ExceptionMessage = err.ToString();
                    // err.ToString() includes the exception type and stack trace, not just the
                    // message.
                    ADServerConnectInfo.Text += "Error making WMI connection to " + ServerName + "\r\nCheck Permissions and firewall settings.\r\n"  + ExceptionMessage;
                }
                catch (UnauthorizedAccessException unauthorizedErr)
                {
                    var ExceptionMessage = unauthorizedErr.ToString();
                    ADServerConnectInfo.Text += "Authentication Error connecting to " + ServerName + "\r\n" + ExceptionMessage;
                }
                catch (Exception err)
                {
                    var ExceptionMessage = err.ToString();
                    ADServerConnectInfo.Text += "Error connecting to " + ServerName + "\r\n" + ExceptionMessage;
                } 

            // further diagnose IPv6/v4 problems if indicated
            if ((LocalV4Only == true) && (TargetIsV6(ServerName) == true))
                {
                ADServerConnectInfo.Text += "\r\nTarget is IPv6, but local system has no IPv6 address";
                }
            if ((TargetIsV6(ServerName) == false) && (LocalV6Only == true))
                {
                ADServerConnectInfo.Text += "\r\nLocal system has an IPv6 address, but target system does not";
                }

            // find out the OS level before attempting to create a real-time listener, since it will fail on 2003
            string[] osResult = GetRemoteOperatingSystem(ServerName, username, password, domain);
            // Status "1" means the lookup failed, and the listener is not attempted.
            if (osResult[0] == "1")
            {
                ADServerConnectInfo.Text += "Unable to determine AD Server's OS. - " + osResult[1] + "\n";
                return;
            }
            else if (osResult[1] == "WinServer2003")
            {
                ADServerConnectInfo.Text += "Real Time reporting not supported for Windows Server 2003\n";
                return;
            }
                

            try
            {
                // this runs on all systems 2008, 2008R2, 2012
                string xQuery = @"*[System[EventID=672 or EventID=4768 or EventID=528 or EventID=540 or EventID=4624]]";

                // EventLogSession takes the password only as a SecureString.
                var ServerPassword = toSecureString(password);
                EventLogWatcher logListen = null;

                // The session connects to the remote server with the form's domain, username and
                // password; the watcher is built around a query on that session.
                logListen = new EventLogWatcher(new EventLogQuery("Security", PathType.LogName, xQuery)
                {
                    Session = new EventLogSession(ServerName, domain, username, ServerPassword, SessionAuthentication.Default)
                });
                // The lambda captures ServerName so the callback knows which server's watcher
                // raised the event.
                logListen.EventRecordWritten += (sender2, e2) => RealTimeEventReceived(sender2, e2, ServerName);
                // Setting Enabled starts the subscription; failures such as access denied surface
                // as exceptions and go to the catch below, leaving Listeners unchanged.
                logListen.Enabled = true;

                ADServerConnectInfo.Text += "\r\nListener Successfully Attached. ";

                // Disposed once the session has been built with it.
                ServerPassword.Dispose();
                // Listeners is static and keyed by server name. A later test run for the same name
                // disposes the watcher attached before and keeps the new one.
                if (Listeners.ContainsKey(ServerName))
                {
                    ((EventLogWatcher)Listeners[ServerName]).Dispose();
                }
                // Stored under the lower-cased server name so RealTimeEventReceived can find it
                // and dispose it.
                Listeners[ServerName] = logListen;

            }
            catch (Exception ex)
            {
                // The full exception text, including stack trace, is appended.
                ADServerConnectInfo.Text += "Unable to Attach Listener." + ex.ToString();
            }


        }

        /// <summary>
        /// One-shot handler: the first event from a server is reported and then that server's
        /// watcher is disabled, disposed and removed from Listeners.
        /// </summary>
        private void RealTimeEventReceived(object obj, EventRecordWrittenEventArgs arg, string ADServer)
        {
            // The watcher calls back on a thread of its own: the text box is updated on the window's.
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the same call on the window's thread and returns without
                // waiting.
                this.BeginInvoke(new MethodInvoker(() => RealTimeEventReceived(obj, arg, ADServer)));
                return;
            }
            // The message is appended even when no watcher is registered for the server any more.
            ADServerConnectInfo.Text += "Real-time event received from " + ADServer + ".";
            // Events queued before the first one was handled find the entry already removed and
            // stop here after their message.
            if (!Listeners.ContainsKey(ADServer)) { return; }
            // Remove the event handler that triggers RealTimeEventReceived
            var logListen = (EventLogWatcher)Listeners[ADServer];
            logListen.EventRecordWritten -= (sender2, e2) => RealTimeEventReceived(sender2, e2, ADServer);
            // Turn off the event viewer listener
            logListen.Enabled = false;
            // And get rid of the EventLogWatcher.
            logListen.Dispose();
            // After removal, the next test run for this server attaches a new watcher without
            // having one to dispose.
            Listeners.Remove(ADServer);
        }

        // test SF DC connection button event handler
        private void testDCConnect_Click(object sender, EventArgs e) {
            // true means the password comes from the password box, not from the stored DC data.
            testDCConnection(true);
        }

        // method to test the connection to the SF DC
        private void testDCConnection(bool isTestConnClickAction) {
            // get hostname
            string host = ZenderiaDCName.Text.Trim();

            // clear output box
            DCConnectInfo.Text = "Testing connection to " + host + "\r\n";

            // check of unknown hostname
            if (!KnownHost(host)) {
                // Replaces the "Testing connection" header with the DNS failure message.
                DCConnectInfo.Text = "DNS lookup failure. " + host + " is an unknown system.";
                return;
            }

            // check to see if we can do a ping
            if (TestPing(host)) {
                DCConnectInfo.Text += "Ping " + host + " OK!\r\n";
            } else {
                DCConnectInfo.Text += "Ping " + host + " FAIL!\r\n";
            }

            string password = "";
            string passwordIVBytes = "";
            // Button path: an empty password box falls back to the fixed default string.
            if (isTestConnClickAction)
            {
                var currPwdFromUser = ZendeRiaDCPassword.Text.Trim();
                password = string.IsNullOrEmpty(currPwdFromUser) ? "DEFAULT_DC_PASSWORD_PLACEHOLDER" : currPwdFromUser;
            }
            else
            {
                // Only hosts loaded by populateZenderiaDCList are in AllZenderias. The
                // double-click path therefore needs the DC tab to have been filled first, or the
                // lookup throws KeyNotFoundException.
                var norlaRo = AllZenderias[host];
                // The IV string stored with this host is passed along with its password.
                passwordIVBytes = norlaRo.PasswordIVBytes;
                // An empty stored password also falls back to the fixed default string; otherwise
                // the stored value and its IV go through DorriMex.Decrypt3DES.
                password = string.IsNullOrEmpty(norlaRo.Password) ? "DEFAULT_DC_PASSWORD_PLACEHOLDER" : DorriMex.Decrypt3DES(norlaRo.Password, passwordIVBytes);
            }
            
            // MySQL connection to database Zenderia as user etel_msg; SslMode=Preferred uses TLS
            // when the server offers it and otherwise connects unencrypted.
            string cnnstr = "server=" + host + ";database=Zenderia;uid=etel_msg;password=" +
                            password + ";SslMode=Preferred";

            MySqlConnection mysqlDB = null;
            MySqlCommand mysqlDBCommand = null;
            // test connection to SQL DB
            try {
                // have to close connection when done
                mysqlDB = new MySqlConnection(cnnstr);

                // open mysql connection
                mysqlDB.Open();
            } catch (Exception ex) {
                // Replaces all earlier output with the full exception and returns before the table
                // probe and the IPv6 hints.
                DCConnectInfo.Text = ex.ToString();
                return;
            }

            // detect which table to read from
            string SQL = "";
            try {
                // The table probe decides the version message: if this query succeeds the DC is
                // treated as 5.0.1 or newer. Any exception, not only a missing table, leads to the
                // 5.0-or-below branch.
                SQL = "SELECT COUNT(*) FROM agent_messages";
                // attempt query
                mysqlDBCommand = new MySqlCommand();
                mysqlDBCommand.CommandText = SQL;
                mysqlDBCommand.Connection = mysqlDB;
                // Only whether the query runs matters, so the reader is disposed straight away
                // without reading rows.
                MySqlDataReader reader = mysqlDBCommand.ExecuteReader();
                // close the reader
                reader.Dispose();
                // handle 5.0.1 case
                DCConnectInfo.Text += "Zenderia DC is reachable and is 5.0.1 or above. \r\n";
                DCConnectInfo.Text += "Agent will use Zenderia.agent_messages";
            } catch (Exception) {
                // handle 5.0 case
                DCConnectInfo.Text += "Zenderia DC is reachable and is 5.0 or below. \r\n";
                DCConnectInfo.Text += "Agent will use Zenderia.Messages_In";
            } finally {
                if (mysqlDB != null) {
                    // The connection is closed in finally so both version branches release it.
                    mysqlDB.Close();
                    mysqlDB.Dispose();
                }
                if (mysqlDBCommand != null)
                {
                    mysqlDBCommand.Dispose();
                }
            }
            // Only reached when the MySQL connection opened.
            if ((TargetIsV6(host) == true) && (LocalV4Only == true))
                {
                DCConnectInfo.Text += "\r\nTarget system is IPv6. Connection to a Zenderia DC via IPv6 not supported at this time.";
                }
            // Added whenever the local machine has only IPv6 addresses, whatever the target's
            // family.
            if (LocalV6Only == true)
                {
                DCConnectInfo.Text += "\r\nLocal system is IPv6 only. Connection to a Zenderia DC via IPv6 not supported at this time.";
                }
        }

        /// <summary>
        /// Copies the characters one at a time into a new SecureString; a null Source throws
        /// NullReferenceException at ToCharArray.
        /// </summary>
        public static SecureString toSecureString(String Source)
            {
            char[] Letters;
            // Load the new secure string
            SecureString ss = new SecureString();
            Letters = Source.ToCharArray();
            foreach (char c in Letters) ss.AppendChar(c);
                Letters = null;
            return ss;
            }


        /// <summary>
        /// Purely textual: any string containing a colon counts as IPv6. Example: "::1" gives true,
        /// a dotted IPv4 string gives false, and an empty string gives false, so rows with no
        /// address count as IPv4 in the export.
        /// </summary>
        public static bool IPAddressIsV6(string Address)
            {
            // make sure we have minimal input
            if (Address.Contains(":") == false)
                {
                return false;
                }
            return true;
            }

        // This routine expands short hand version of a valid IPv6 address to full 39 character IPv6 address
        // with leading zeros and group of colons for easy conversion to binary
        public static string INET6_Expand(string Param, bool KeepColons)
            {
            int CurPos = 0;
            int ZeroCount = 0;
            string Return_Address = "";
            string Seperator = "";
            string PaddingZeros = "";
            string[] Fragments = new string[50];

            // An empty input returns an empty string.
            if (Param == "")
                {
                return "";
                }

            if (Param.Contains('%'))
                {
                Param = Param.Substring(0, Param.IndexOf('%'));
                }
            Param = Param.ToUpper();
            //count how many colons we have
            for (CurPos = 0; CurPos < Param.Length; CurPos++)
                {
                if (Param[CurPos] == ':')
                    {
                    ZeroCount++;
                    }
                }
            //take 9 - number of colons to learn how many zeroes to insert
            ZeroCount = 9 - ZeroCount;
            // The count includes the two colons of "::", so seven colons always total with the
            // ones already present. A full address like 1:2:3:4:5:6:7:8 has no "::", so this
            // padding goes unused; more than nine colons make ZeroCount negative and Substring
            // throws.
            PaddingZeros = ":::::::".Substring(0, ZeroCount);
            // replace the double colon with enough zeroes so we know how many fields we have
            Param = Param.Replace("::", PaddingZeros);
            Fragments = Param.Split(':');
            //process each field of the ipv6 address by
            // looking at the rightmost 4 characters for 0000 padding
            for (CurPos = 0; CurPos < Fragments.Count(); CurPos++)
                {
                // Padding with four zeros and keeping the last four characters turns "1" into
                // "0001" and an empty field into "0000".
                PaddingZeros = "0000" + Fragments[CurPos];
                Return_Address = Return_Address + Seperator + PaddingZeros.Substring(PaddingZeros.Length - 4);
                if (KeepColons == true)
                    {
                    Seperator = ":";
                    }
                }
            Fragments = null;
            return Return_Address;
            }



        // take any text string and figure out if it is a valid v4 or v6 address string
        public static bool ValidIPAddress(string TestAddress)
            {
            // IPAddress.Parse also accepts forms such as "1" or "65536" as IPv4 numbers, which is
            // why the dot/colon test below rejects strings with neither character even when
            // parsing succeeded. Empty or null input fails the parse and returns false.
            bool IP_Test = true;
            try
                {
                IPAddress.Parse(TestAddress);
                IP_Test = true;
                }
            catch
                {
                IP_Test = false;
                }
            if (TestAddress.IndexOf('.') < 0 && TestAddress.IndexOf(':') < 0)
                {
                // not containing a . or a : means this is definately suspicious
                return false;
                }
            return IP_Test;
            }

        // export user mapping button event handler
        private void button4_Click(object sender, EventArgs e) {
            // check to see if requested "types" of addresses have been selected
            bool v4 = ExportV4.Checked;
            bool v6 = ExportV6.Checked;
            // At least one address family has to be ticked; DumpMapToFile filters on the same two
            // boxes.
            if (!v4 && !v6) {
                MessageBox.Show("No ip address type selected.");
                return;
            }

            // filename data
            string outFileName = "Zenderia_user_agent_user_ip_map";
            // The dialog suggests this base name and preselects the CSV filter as the first entry.
            SaveFileDialog fd = new SaveFileDialog();
            fd.Filter = "csv file (*.csv)|*.csv|txt file (*.txt)|*.txt|All Files (*.*)|*.*";
            fd.Title = "Export Excluded Users";
            fd.FilterIndex = 1;
            fd.FileName = outFileName;

            // select output file
            if (fd.ShowDialog() == DialogResult.OK) {
                // The export runs on a pool thread with the chosen path as its argument, so the
                // window stays responsive while it writes.
                if (fd.FileName != "") {
                    // queue task to copy data
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DumpMapToFile), fd.FileName);
                }
            }
        }

        // dumping the user to ip mapping table
        private void DumpMapToFile(Object param) {
            // check to see which ip address type to export data for
            bool v4 = ExportV4.Checked;
            bool v6 = ExportV6.Checked;
            // The path chosen in button4_Click's dialog.
            string outFileName = (string)param;

            // sql insert data
            String SQL = "SELECT ipaddr, username, domain, time, last_verified " +
                            "FROM user_ip_mappings ORDER BY time desc";

            SqlCeResultSet RS = null;
            SqlCeConnection SQLCEConnection = null;
            SqlCeCommand SQLCECommand = null;

            // output variables
            string ipaddr;
            string username;
            string domain;
            string time;
            string lastUpdate;

            try {
                // setup SQLCE connections/commands
                SQLCEConnection = new SqlCeConnection(ConnectionString);
                SQLCEConnection.Open();
                SQLCECommand = new SqlCeCommand("", SQLCEConnection);

                // setup query
                SQLCECommand.CommandText = SQL;

                // execute query
                RS = SQLCECommand.ExecuteResultSet(ResultSetOptions.Scrollable);

                // When the table is empty the file is not created, only the message is shown.
                if (RS.HasRows) {
                    // Creating the writer overwrites any existing file at that path.
                    StreamWriter sw = new StreamWriter(outFileName);
                    // Every field, header included, is written inside double quotes.
                    sw.WriteLine("\"ip_address\",\"username\",\"domain\",\"first_login\",\"last_seen\"");
                    // traverse results
                    while (RS.Read()) {
                        // insert into list
                        ipaddr = RS.IsDBNull(((int)UserIPMappingColumn.ipaddr))
                                     ? ""
                                     : RS.GetString(((int) UserIPMappingColumn.ipaddr));
                        username = RS.IsDBNull(((int) UserIPMappingColumn.username))
                                       ? ""
                                       : RS.GetString(((int) UserIPMappingColumn.username));
                        domain = RS.IsDBNull(((int) UserIPMappingColumn.domain))
                                     ? ""
                                     : RS.GetString(((int) UserIPMappingColumn.domain));
                        time = RS.IsDBNull(((int) UserIPMappingColumn.time))
                                   ? ""
                                   : RS.GetDateTime(((int) UserIPMappingColumn.time)).ToString();
                        lastUpdate = RS.IsDBNull(((int) UserIPMappingColumn.last_verified))
                                         ? ""
                                         : RS.GetDateTime(((int) UserIPMappingColumn.last_verified)).ToString();

                        // write to output file
                        if ((IPAddressIsV6(ipaddr) && v6) || (!IPAddressIsV6(ipaddr) && v4)) {
                            sw.WriteLine("\"" + ipaddr + "\",\"" + username + "\",\"" + domain + "\",\"" + time + "\",\"" + lastUpdate + "\"");
                        }
                    }

                    // Closing flushes the buffered rows to the file before the message appears.
                    sw.Close();
                    MessageBox.Show("User/IP map written to file.");
                } else {
                    MessageBox.Show("No map to export.");
                }
            } catch (Exception) {
                // The export stops and no message is shown; the finally block still releases the
                // command and connection.
                RS = null;
            } finally {
                if (SQLCECommand != null) {
                    try {
                        SQLCECommand.Dispose();
                    } catch { }
                }
                if (RS != null) {
                    try {
                        RS.Dispose();
                    } catch { }
                }
                if (SQLCEConnection != null) {
                    try
                    {
                        SQLCEConnection.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        // handle population of list box - depending on tab user is viewing
        private void DCList_SelectedIndexChanged(object sender, EventArgs e) {
        }

        // reflect events when user changes tab
        private void TabChangeHandler(object sender, EventArgs e) {
            // AD Server Tab
            if (Options.SelectedIndex == 1) {
                // Indices follow the tab order set in the designer; see the constructor for how
                // removed tabs shift them.
                this.ADServerConnectInfo.Text = "";
                this.populateADServerList();
            }
            if (Options.SelectedIndex == 2)
            {
                this.DCConnectInfo.Text = "";
                // Reloaded on every visit, so database changes show up without reopening the form.
                this.populateZenderiaDCList();
            }
            if (Options.SelectedIndex == 4) {
                // Refills the settings table bound to the grid; ClearBeforeFill is set in the
                // designer, so rows do not pile up on repeated visits.
                settingsTableAdapter.Fill(zenderiaUserAgentDataSet.settings);
            }
        }

        // test ping
        public static bool TestPing(string Host) {
            // setup pinger
            var Pinger = new Ping();

            // attempt ping
            try {
                // Send with only a host name waits up to five seconds and blocks the window's
                // thread meanwhile; any exception, such as an unresolvable name, counts as a
                // failed ping.
                PingReply Reply = Pinger.Send(Host);

                // see if we got back a success
                return Reply.Status == IPStatus.Success;
            } catch {
                return false;
            }
        }

        private void Troubleshooter_Load(object sender, EventArgs e)
        {

        }

        private void Exec_Click(object sender, EventArgs e) {
            // The error label is hidden first so a previous error does not linger after a
            // successful query.
            QueryError.Visible = false;
            string query = SQLText.Text.Trim();

            // attempt validation
            bool queryPassed = true;

            // Substring checks on the lower-cased text, so a SELECT that merely contains one of
            // these words, such as a column or value with "update" in it, is refused too.
            if (query.ToLower().IndexOf("truncate") > -1) { queryPassed = false; }
            if (query.ToLower().IndexOf("drop") > -1) { queryPassed = false; }
            if (query.ToLower().IndexOf("update") > -1) { queryPassed = false; }
            if (query.ToLower().IndexOf("delete") > -1) { queryPassed = false; }
            if (query.ToLower().IndexOf("insert") > -1) { queryPassed = false; }
            // Anything that does not start with SELECT is refused as well.
            if (!query.ToLower().StartsWith("select")) { queryPassed = false; }
            // SQL is "sounding" like an SQL injection
            if (queryPassed == false) {
                // The same message is shown whichever check failed.
                MessageBox.Show("Only SELECT statements are allowed");
                return;
            }

            try {
                SqlCeConnection SQLCEConnection = null;
                SqlCeCommand SQLCECommand = null;

                // setup SQLCE connections/commands
                SQLCEConnection = new SqlCeConnection(ConnectionString);
                SQLCEConnection.Open();
                SQLCECommand = new SqlCeCommand("", SQLCEConnection);

                // setup query
                SQLCECommand.CommandText = query;
                SQLCECommand.Dispose();
                SQLCEConnection.Dispose();

                // The adapter runs the query and fills a new DataTable; the grid builds its
                // columns from the table's columns.
                using (SqlCeConnection conn = new SqlCeConnection(ConnectionString)) {
                    conn.Open();
                    using (SqlCeDataAdapter adapter = new SqlCeDataAdapter(query, conn)) {
                        DataTable dataTable = new DataTable();
                        adapter.Fill(dataTable);
                        QueryResult.DataSource = dataTable;
                    }
                }
            } catch (Exception ex) {
                // Any error, including a missing database file or bad SQL, is shown in the red
                // label rather than a dialog.
                QueryError.Visible = true;
                QueryError.Text = "Query Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns a two-element array: {"0", version tag} on success, where the tag may be empty,
        /// or {"1", reason} on any exception.
        /// </summary>
        private string[] GetRemoteOperatingSystem(string hostname, string username, string password, string domain)
        {
            try
            {
                var options = new ConnectionOptions();
                if (hostname != "localhost")
                {
                    options.Username = username;
                    options.Password = password;
                    options.Authority = "ntlmdomain:" + domain;
                    options.Authentication = AuthenticationLevel.PacketPrivacy;
                }

                options.Timeout = new TimeSpan(0, 0, 2);

                var connScope = new ManagementScope(@"\\" + hostname + "\\root\\CIMV2", options);
                connScope.Connect();
                var objectQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                var objectSearcher = new ManagementObjectSearcher(connScope, objectQuery);
                var osName = "";
                // If several objects came back, the caption of the last one would be used.
                foreach (var managementObject in objectSearcher.Get())
                {
                    osName = managementObject["Caption"].ToString();
                }
                var osVersion = "";
                // The checks run in order and a later match overwrites an earlier one. Example:
                // "Microsoft Windows Server 2008 R2 Standard" gives "WinServer2008"; a caption
                // with none of the three years leaves the tag empty.
                if (osName.IndexOf("2003") > -1)
                    osVersion = "WinServer2003";
                if (osName.IndexOf("2008") > -1)
                    osVersion = "WinServer2008";
                if (osName.IndexOf("2012") > -1)
                    osVersion = "WinServer2012";

                return new [] {"0", osVersion};
            }
            catch (ManagementException err)
            {
                return new [] {"1", "can't get wmi data - " + err.Message};
            }
            catch (UnauthorizedAccessException unauthorizedErr)
            {
                return new [] {"1", "can't connect - " + unauthorizedErr.Message};
            }
            catch (Exception err)
            {
                return new [] {"1", "can't connect - " + err.Message};
            }
        }

        private void StartMonitor_Click(object sender, EventArgs e)
        {
            // The counters made on the first tick are kept, so stopping and restarting reuses
            // them.
            this.MonitorTimer.Enabled = true;
        }

        private void StopMonitor_Click(object sender, EventArgs e)
        {
            this.MonitorTimer.Enabled = false;
        }


        // object class for AD Server information
        private class ADServerInfo {
            /// <summary>
            /// Immutable holder for one AD server row; properties have private setters, so values
            /// are fixed at construction.
            /// </summary>
            public ADServerInfo(string host, string username, string password, string passwordIVBytes, string domain) {
                this.Host = host;
                this.Username = username;
                this.Password = password;
                this.PasswordIVBytes = passwordIVBytes;
                this.Domain = domain;
            }

            public String Host { get; private set; }
            public String Username { get; private set; }
            public String Password { get; private set; }
            public String PasswordIVBytes { get; private set; }
            public String Domain { get; private set; }
        }

        /// <summary>
        /// Immutable holder for one DC row: host plus the stored password and IV strings that
        /// testDCConnection reads.
        /// </summary>
        private class ZenderiaInfo {
            public ZenderiaInfo(String host, String password, String passwordIVBytes) {
                this.Host = host;
                this.Password = password;
                this.PasswordIVBytes = passwordIVBytes;
            }

            public String Host { get; private set; }
            public String Password { get; private set; }
            public String PasswordIVBytes { get; private set; }
        }
    }
}
