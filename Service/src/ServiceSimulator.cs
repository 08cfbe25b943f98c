/*
 * Runs a background service that learns which user is at which network address and reports those
 * mappings to configured DCs. The constructor starts fixed-interval timers, attaches the polling
 * handlers once and calls Init. Init reloads settings and caches into the shared static fields and
 * restarts the DC monitor, AD server poller, logout detector and event log listeners. Real-time
 * Security log events and WMI logout checks produce event records that update CurrentIPMap, are
 * stored and are reported through DCReporter, while AD server polls bring the map up to date
 * through DataSynchronizer. ConfigMonitor reruns Init when the StaleData setting is "1", and
 * boolean flags keep each periodic job from overlapping itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Management;               // for interactive user monitor via WMI
using System.Diagnostics;               // for logout detection
using System.Diagnostics.Eventing.Reader; // for event logging
using System.Security;  // for SecureString
using QuariLor;

namespace Service
{
    /// <summary>
    /// All state is static, so every timer callback and thread-pool job shares the same caches and
    /// flags; constructing an instance performs the startup sequence.
    /// </summary>
    public class ServiceSimulator
    {
        //Public InstanceVariables
        public static IPMap                       CurrentIPMap             = new IPMap();
        /// <summary>
        /// Keyed by domain name; each value is a string array of user name, encrypted password and
        /// its IV, which checkSingleLoggedInUserNew reads by position.
        /// </summary>
        public static Hashtable                   DomainCredentials        = new Hashtable();
        public static Hashtable                   AllZenderiaDCs         = new Hashtable();
        /// <summary>
        /// Keyed by AD server; each value is a Hashtable with host, domain, credentials,
        /// local_login_ip, server_status and real_time, read by the AD poller and
        /// AttachOneListener. Init replaces the whole table, so loops over it work on key
        /// snapshots.
        /// </summary>
        public static Hashtable                   AllADServers             = new Hashtable();
        /// <summary>
        /// Maps an AD server to its EventLogWatcher; while AttachOneListener is connecting the
        /// value is an empty string, so the key alone marks the server as taken.
        /// </summary>
        public static Hashtable                   Listeners                = new Hashtable();
        public static Hashtable                   ExcludedUsers            = new Hashtable();
        public static Hashtable                   ExcludedAddresses        = new Hashtable();
        /// <summary>
        /// Tracked users and addresses only make debug messages about them more visible (level 1
        /// instead of 2 or 3); they do not change what is recorded.
        /// </summary>
        public static Hashtable                   TrackedUsers             = new Hashtable();
        public static Hashtable                   TrackedAddresses         = new Hashtable();
        public static Hashtable                   SysSettings              = new Hashtable();
        /// <summary>
        /// Compared in DebugLogging; stays 1 until Init reads DebugLogLevel from the settings.
        /// </summary>
        public static short                       ApplicationDebugLogLevel = 1;
        /// <summary>
        /// Set for the duration of a DC check so the timer tick and the immediate thread-pool run
        /// never overlap; the AD, logout, pruning and config flags below play the same role for
        /// their own jobs.
        /// </summary>
        public static Boolean                     DCCheckInProgress        = false;
        public static Boolean                     ADCheckInProgress        = false;
        public static bool                        UpdatingConfig           = false;
        public static bool                        LogoutDetectorRunning    = false;
        public static bool                        PruningDatabase          = false;
        /// <summary>
        /// Filled by Init from the local host's addresses; LogoutChecker skips workstations whose
        /// address family the agent lacks.
        /// </summary>
        public static bool                        LocalHasV6               = false;
        public static bool                        LocalHasV4               = false;

        //Public System.Timers
        public static System.Timers.Timer LogoutDetectorTimer     = new System.Timers.Timer();
        /// <summary>
        /// Elapsed handlers for the three polling timers are attached in the constructor only,
        /// while Init, which can run many times, just sets intervals and enables them, so repeated
        /// reloads never stack handlers.
        /// </summary>
        public static System.Timers.Timer ADServerMonitorTimer   = new System.Timers.Timer();
        public static System.Timers.Timer ZenderiaDCMonitorTimer = new System.Timers.Timer();
        public static System.Timers.Timer HeartbeatTimer          = new System.Timers.Timer();
        public static System.Timers.Timer DBMaintenanceTimer      = new System.Timers.Timer();
        public static System.Timers.Timer MemoryCleanupTimer      = new System.Timers.Timer();
        public static System.Timers.Timer PriorityCheckTimer      = new System.Timers.Timer();

        /// <summary>
        /// Settings are loaded before the timers start because StartHeartbeatTimer reads
        /// HeartbeatInterval from SysSettings; Init then reloads them together with every other
        /// cache.
        /// </summary>
        public ServiceSimulator()
        {
            DB.Logging(LoggingSeverity.information, "[2300] - " + Properties.Resources.UserAgentTitle + "Service started.");
            SysSettings = DB.GetSystemSettingsCache();
            DB.InitServerStatuses();
            // These timers are started only here, not in Init, so each gets a single handler and
            // keeps running across reloads.
            StartHeartbeatTimer();
            StartConfigMonitorTimer();
            StartDBMaintenanceTimer();
            StartMemoryCleanupTimer();
            StartPriorityCheckTimer();
            ADServerMonitorTimer.Elapsed += new System.Timers.ElapsedEventHandler(ADServerChecker);
            ZenderiaDCMonitorTimer.Elapsed += new System.Timers.ElapsedEventHandler(ZenderiaDCChecker);
            LogoutDetectorTimer.Elapsed += new ElapsedEventHandler(LogoutChecker);
            // Init runs last so the poll handlers attached just above are already in place when
            // Init enables their timers.
            Init();
        }

        /// <summary>
        /// Reloads all configuration and restarts the monitors; called once at startup and again by
        /// ConfigMonitor whenever StaleData is "1". A call made while a reload is running returns
        /// at once instead of waiting.
        /// </summary>
        public static void Init()
        {
            if (UpdatingConfig) { return; }
            UpdatingConfig = true;
            try
            {
                SysSettings = DB.GetSystemSettingsCache();
                // Convert.ToInt16 throws on a non-numeric setting, which skips the rest of the
                // reload; the finally still clears the flag.
                ApplicationDebugLogLevel = Convert.ToInt16(SysSettings["DebugLogLevel"]);
                DebugLogging("[2301] - Init caches", 1);

                // Called before the getters so they hand back the newly loaded lists rather than
                // the previous ones.
                DCReporter.RefreshCaches(); //re-reads excludedUsers and excludedAddresses from DB
                ExcludedUsers = DCReporter.GetExcludedUsers();
                ExcludedAddresses = DCReporter.GetExcludedAddresses();

                TrackedUsers = DCReporter.GetTrackedUsers();
                TrackedAddresses = DCReporter.GetTrackedAddresses();

                CurrentIPMap.Refresh();
                AllADServers = DB.GetAllADServers() ?? new Hashtable(); // null when none is saved, which the DC catch-up cannot copy
                AllZenderiaDCs = DB.GetAllZenderiaDCs();
                DomainCredentials = DB.GetDomainCredentials();
                // The monitors start before StartAllListeners, so the first DC and AD checks are
                // already queued on the thread pool while listeners attach on this thread.
                StartZenderiaDCMonitorThread();
                StartADServerMonitorThread();
                StartLogoutDetectionThread();
                StartAllListeners();

                // SetServicePriority also runs every 2 minutes from PriorityCheckTimer; calling it
                // here applies a changed priority right after a reload.
                SetServicePriority();

                //Determine which IP versions the local system has
                String hostName = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry myIPs = System.Net.Dns.GetHostEntry(hostName);
                System.Net.IPAddress[] allIPs = myIPs.AddressList;
                bool FoundV4 = false;
                bool FoundV6 = false;
                // Each local address sets exactly one of the two flags; for example an address
                // list holding one IPv4 and one IPv6 address sets both, while a list of only IPv4
                // addresses leaves LocalHasV6 false.
                for (int i = 0; i < allIPs.Length; i++)
                {
                    if (MimeDex.IPAddressIsV6(allIPs[i].ToString()))
                    {
                        FoundV6 = true;
                    }
                    else
                    {
                        FoundV4 = true;
                    }
                }
                // Results are gathered in locals and assigned together, so if name resolution
                // throws above, the previous flags stay as they were.
                LocalHasV4 = FoundV4;
                LocalHasV6 = FoundV6;

                // Clearing StaleData last means a reload that throws partway leaves it at "1", so
                // ConfigMonitor tries again.
                DB.SaveSetting("StaleData", "0");
            }
            finally
            {
                // Resetting in finally lets a later ConfigMonitor tick retry after any exception;
                // without it every future Init call would return immediately.
                UpdatingConfig = false;
            }
        }

        /// <summary>
        /// Re-checks DC status every 60 seconds and, unless a check is already running, queues one
        /// immediately so the first result does not wait a full interval.
        /// </summary>
        public static void StartZenderiaDCMonitorThread()
        {
            ZenderiaDCMonitorTimer.Interval = 60000;
            ZenderiaDCMonitorTimer.Enabled = true;
            DB.Logging(Properties.Resources.DCStatusMonitorInitializedLoggingString);
            if (!DCCheckInProgress)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(ZenderiaDCChecker));
            }
        }

        /// <summary>
        /// Thread-pool entry point; the overload below is the timer's Elapsed handler, and both run
        /// the same work method.
        /// </summary>
        public static void ZenderiaDCChecker(Object param)
        {
            ZenderiaDCCheckerWork();
        }

        public static void ZenderiaDCChecker(Object source, System.Timers.ElapsedEventArgs e)
        {
            ZenderiaDCCheckerWork();
        }

        public static void ZenderiaDCCheckerWork()
        {
            // Nothing is checked when no DC is configured; the flag is taken only after this test,
            // so an empty table leaves it false.
            if (DCCheckInProgress || AllZenderiaDCs == null || AllZenderiaDCs.Count == 0) { return; }
            DCCheckInProgress = true;
            try
            {
                DebugLogging(Properties.Resources.LogMessageStartDCCheck, 1);

                // Both tables are passed, the AD servers as well as the DCs, along with this
                // agent's UniqueName; the finally clears the flag even when the check throws.
                DCReporter.CheckDCStatuses (AllZenderiaDCs, AllADServers, SysSettings["UniqueName"].ToString());

                DebugLogging(Properties.Resources.LogMessageEndDCCheck, 1);
            }
            finally
            {
                DCCheckInProgress = false;
            }
        }

        /// <summary>
        /// Starts the AD server poller at the configured interval and queues one immediate check
        /// unless one is running.
        /// </summary>
        public static void StartADServerMonitorThread()
        {
            // Only the seven listed strings change the interval; any other value keeps the current
            // one, which on the first call is the System.Timers.Timer default of 100 ms. Example:
            // "30 seconds" sets 30000 ms.
            string ADServerPollingInterval = SysSettings["ADServerPollingInterval"].ToString();
            if (ADServerPollingInterval == "1 second")  {ADServerMonitorTimer.Interval =   1000;}
            if (ADServerPollingInterval == "5 seconds") {ADServerMonitorTimer.Interval =   5000;}
            if (ADServerPollingInterval == "10 seconds"){ADServerMonitorTimer.Interval =  10000;}
            if (ADServerPollingInterval == "30 seconds"){ADServerMonitorTimer.Interval =  30000;}
            if (ADServerPollingInterval == "1 minute")  {ADServerMonitorTimer.Interval =  60000;}
            if (ADServerPollingInterval == "5 minutes") {ADServerMonitorTimer.Interval = 300000;}
            if (ADServerPollingInterval == "10 minutes"){ADServerMonitorTimer.Interval = 600000;}
            DB.Logging(LoggingSeverity.information,"[2306] - AD server status monitor initialized - checking every " + ADServerPollingInterval + ".");
            ADServerMonitorTimer.Enabled = true;

            if (!ADCheckInProgress) { ThreadPool.QueueUserWorkItem(new WaitCallback(RunADChecker)); }
        }

        public static void RunADChecker(Object param)
        {
            ADServerCheckerWork();
        }

        public static void ADServerChecker(Object source, System.Timers.ElapsedEventArgs e)
        {
            ADServerCheckerWork();
        }
  
        /// <summary>
        /// Polls every known AD server. A server seen newly available, or any server not in
        /// real-time mode, is brought up to date from its last stored event time to now, and
        /// real-time servers get a listener; unavailable servers lose theirs. The new status goes
        /// to the database and is merged back into AllADServers.
        /// </summary>
        public static void ADServerCheckerWork()
        {
            ArrayList ADServers = null;

            // Any early exit, busy or nothing configured, writes the same start message and leaves
            // the flag untouched.
            if (ADCheckInProgress || AllADServers == null || AllADServers.Count == 0) { DebugLogging("[2307] - start AD chk - executing - exit.", 1); return; }
            // Keys are copied so Init can replace AllADServers during the loop; the ContainsKey
            // test below then skips servers removed in the meantime.
            ADServers = new ArrayList(AllADServers.Keys);

            ADCheckInProgress = true;
            DebugLogging("[2307] - start AD chk", 1);
            // Updated entries are collected here and written back after the loop, only for keys
            // still present in AllADServers at that time.
            Hashtable UpdatedADServers = new Hashtable();
            foreach (string server in ADServers)
            {
                if (AllADServers.ContainsKey(server))
                {
                    try
                    {
                        Hashtable ADServer = (Hashtable)AllADServers[server];
                        String Address = ADServer["host"].ToString();
                        String Domain = ADServer["domain"].ToString();
                        String ADServerAuthUser = ADServer["username"].ToString();
                        String ADServerAuthPassword = ADServer["password"].ToString();
                        String ADServerAuthPasswordIVBytes = ADServer["password_iv_bytes"].ToString();
                        String ADServerLocalLoginIP = ADServer["local_login_ip"].ToString();
                        String currentStatus = ADServer["server_status"].ToString();
                        bool ADServerRealTime = Convert.ToBoolean(ADServer["real_time"].ToString());

                        // A return of 0 is the only value mapped to available; anything else
                        // counts as unavailable.
                        int retVal = ConnectionTester.Verify(Address, ADServerAuthUser, ADServerAuthPassword, ADServerAuthPasswordIVBytes, Domain);
                        String status = (retVal == 0 ? "available" : "unavailable");

                        if (status == "available")
                        {
                            // Catch-up runs on a transition to available, or on every poll for
                            // servers not in real-time mode. Example: a real-time server already
                            // marked available is skipped because its listener delivers events;
                            // the same server returning from "unavailable" is caught up and then
                            // gets a listener.
                            if (  currentStatus != "available" || 
                                  (!ADServerRealTime)
                               )
                            {
                                DebugLogging("[2308] - " + Address + " available (poll)", 2);
                                // The catch-up window starts at the newest stored event for this
                                // address, covering the time since the last recorded event up to
                                // now.
                                DateTime lastEventDate = DB.GetMostRecentEventTime(Address);
                                DataSynchronizer.BringADServerUpToDate(Address, ref CurrentIPMap, lastEventDate, DateTime.Now, SysSettings["UniqueName"].ToString(), ADServerLocalLoginIP);
                                // A real-time server gets a listener only when none is registered
                                // under this key.
                                if (ADServerRealTime && !Listeners.ContainsKey(server))
                                {
                                    AttachOneListener(Address, true);
                                }
                            }
                        }
                        else
                        {
                            // Detaching with logging also marks the real-time status unavailable;
                            // DetachOneListener does nothing when no listener exists.
                            DebugLogging("[2310] - " + Address + " unavailable (poll)", 2);
                            DetachOneListener(Address, true);
                        }

                        // The status is written to the shared entry and the database whether or
                        // not it changed, and the last-polled time is updated on every pass that
                        // reaches here.
                        ADServer["server_status"] = status;
                        UpdatedADServers[Address] = ADServer;
                        DB.UpdateADServerStatus(Address, status);
                        DB.UpdateADLastPolled(Address);
                        ADServer = null;
                    }
                    catch (System.Exception err)
                    {
                        // The exception is logged. One failing server only loses its own status
                        // update for this pass.
                        DB.Logging(LoggingSeverity.error, "[2310] - Unable to check " + server + ": " + err.Message);
                    }
                }
            }
            // Entries are copied back by host address, and only where AllADServers still has that
            // key.
            if (UpdatedADServers != null && UpdatedADServers.Count > 0)
            {
                foreach (string key in UpdatedADServers.Keys)
                {
                    if (   (AllADServers != null)
                        && (AllADServers.Count > 0)
                        && (AllADServers.ContainsKey(key))
                       )
                    {
                        AllADServers[key] = UpdatedADServers[key];
                    }
                }
            }
            ADServers = null;
            UpdatedADServers = null;
            DebugLogging("[2307] - end AD chk", 1);
            ADCheckInProgress = false;
        }

         /// <summary>
         /// The "0 (never poll for logoffs)" setting disables the timer; otherwise one of six
         /// intervals from 1 to 60 minutes is set. As with the AD poller, an unrecognized value
         /// keeps the current interval.
         /// </summary>
         public static void StartLogoutDetectionThread()
        {
            string WorkstationPollingInterval = SysSettings["WorkstationPollingInterval"].ToString();
            if (WorkstationPollingInterval == "0 (never poll for logoffs)")
            {
                DB.Logging(LoggingSeverity.information, "[2323] - Logout monitor stopped - user configured.");
                LogoutDetectorTimer.Enabled = false;
                return;
            }
            if (WorkstationPollingInterval == "1 minute") { LogoutDetectorTimer.Interval = 60000; }
            if (WorkstationPollingInterval == "5 minutes") { LogoutDetectorTimer.Interval = 300000; }
            if (WorkstationPollingInterval == "10 minutes") { LogoutDetectorTimer.Interval = 600000; }
            if (WorkstationPollingInterval == "15 minutes") { LogoutDetectorTimer.Interval = 900000; }
            if (WorkstationPollingInterval == "30 minutes") { LogoutDetectorTimer.Interval = 1800000; }
            if (WorkstationPollingInterval == "60 minutes") { LogoutDetectorTimer.Interval = 3600000; }
            LogoutDetectorTimer.Enabled = true;
            DB.Logging(LoggingSeverity.information, "[2311] - Logout monitor started - checking every " + WorkstationPollingInterval + ".");
        }

        /// <summary>
        /// On each tick, checks every workstation that has a user mapping, skipping those whose
        /// address family the agent lacks. Example: an IPv6 workstation while LocalHasV6 is false
        /// is only logged.
        /// </summary>
        public static void LogoutChecker(object source, System.Timers.ElapsedEventArgs e)
        {
            // Returns while an earlier pass is still running, since a pass makes one WMI query per
            // mapped workstation, each with its own timeout.
            if (LogoutDetectorRunning) { return; }

            List<String[]> WorkstationUsers = DB.GetWindowsMachinesWithUserMappings();

            // The flag is set only after this check, so an empty list leaves it clear.
            if(WorkstationUsers.Count == 0) { DebugLogging("[2328] - No users to check.", 2); return; }

            LogoutDetectorRunning = true;
            DebugLogging("[2312] - Starting logout check.", 1);

            foreach (String[] workstation in WorkstationUsers)
            {
                // Each row is read as address, user name and domain, in that order.
                String Address = workstation[0];
                String userName = workstation[1];
                String domain = workstation[2];
                if (MimeDex.IPAddressIsV6(Address))
                {
                    if (LocalHasV6) { checkSingleLoggedInUserNew(Address, userName, domain); }
                    else { DebugLogging("[2328] - Cannot check logged in user @ " + Address + ". Agent system has only Ipv4 address.", 2); }
                }
                else
                {
                    if (LocalHasV4) { checkSingleLoggedInUserNew(Address, userName, domain); }
                    else { DebugLogging("[2328] - Cannot check logged in user @ " + Address + ". Agent system has only Ipv6 address.", 2); }
                }
            }
            LogoutDetectorRunning = false;
        }

        /// <summary>
        /// Compares the users found logged on at a workstation with the one the map expects. If the
        /// expected user is absent, it records a logoff, plus an interactive login for the other
        /// user when exactly one is found, then updates CurrentIPMap, persists the records and
        /// reports them to all DCs.
        /// </summary>
        public static void checkSingleLoggedInUserNew(string Address, string ExpectedUserName, string ExpectedDomain)
        {
            // Any empty field means the check cannot be made, so it returns without logging.
            if (Address == "" || ExpectedUserName == "" || ExpectedDomain == "") { return; }

            string UniqueName = SysSettings["UniqueName"].ToString();
            string DomainAuthUser = "";
            string DomainAuthPassword = "";
            String DomainAuthPasswordIVBytes = "";
            List<SFEventRecord> RecordsGenerated = new List<SFEventRecord>();
            bool TrackedUser = false;
            string fullyQualifiedName = ExpectedUserName + "@" + ExpectedDomain;

            // A user counts as tracked by its user@domain form or by the workstation address;
            // tracking only lowers the debug level used below.
            if (TrackedUsers != null && TrackedUsers.ContainsKey(fullyQualifiedName)) { TrackedUser = true; }
            if (TrackedAddresses != null && TrackedAddresses.ContainsKey(Address)) { TrackedUser = true; }

            try
            {
                // A domain without credentials yields null here, and indexing it throws; the catch
                // turns that, or a short array, into a logged skip.
                String[] DomainCredential = (string[])DomainCredentials[ExpectedDomain];
                DomainAuthUser = DomainCredential[0];
                DomainAuthPassword = DomainCredential[1];
                DomainAuthPasswordIVBytes = DomainCredential[2];
            }
            catch
            {
                DebugLogging("[2324] - Cannot check user @ " + Address + " due to lack of credentials for " + ExpectedDomain + ".", 3);
                return;
            }

            // Exactly one of the two address forms is filled; IPv6 addresses are stored in
            // expanded form.
            string AddressV4 = (MimeDex.IPAddressIsV6(Address) ? "" : Address);
            string AddressV6 = (MimeDex.IPAddressIsV6(Address) ? MimeDex.INET6_Expand(Address, true) : "");
            try
            {
                int logType = 0;
                //modified to return multiple user names, there is usually only one....unless there is another user logged in as a service.
                List<String> LoggedInUsers = GetLoggedInUsers(Address, ExpectedDomain, DomainAuthUser, DomainAuthPassword, DomainAuthPasswordIVBytes);
                // The "ERROR" marker from GetLoggedInUsers means WMI could not be queried; nothing
                // is recorded, so the mapping stays as it was.
                if (LoggedInUsers.Count != 0 && LoggedInUsers[0] == "ERROR") 
                {
                    logType = (TrackedUser ? 1 : 3);
                    DebugLogging("[0000] - Checking " + Address + " for user " + fullyQualifiedName + " Failed. Does " + DomainAuthUser + " have permission to see all processes on " + Address, logType);
                    return;
                }

                logType = (TrackedUser ? 1 : 3);
                DebugLogging("[0000] - Checking " + Address + " for user " + fullyQualifiedName + ". Found [" + string.Join(",",LoggedInUsers.ToArray()) + "]", logType);

                // Entries are lowercased-owner@domain strings built by GetLoggedInUsers, compared
                // with user@domain from the mapping. Example: expecting alice@corp and finding
                // [bob@corp] gives a logoff for alice and an interactive record for bob; finding
                // [] gives only the logoff.
                if (!LoggedInUsers.Contains(fullyQualifiedName))
                {
                    RecordsGenerated.Add(new SFEventRecord(DateTime.Now, ExpectedUserName, AddressV4, AddressV6, "logoff"));
                    logType = (TrackedUser ? 1 : 2);
                    DebugLogging("[2314] - logoff " + fullyQualifiedName + " (" + Address + ")", logType);

                    // With zero or several users found the new owner is unknown, so only the
                    // logoff is recorded.
                    if (LoggedInUsers != null && LoggedInUsers.Count == 1)
                    {
                        // Entries built by GetLoggedInUsers always contain '@', so the cut below
                        // always finds it.
                        String UserName = LoggedInUsers[0];
                        //Remove the leftover @Domain if present so that we persist a nice userid with no garbage on it
                        UserName = UserName.Substring(0, UserName.IndexOf('@'));
                        RecordsGenerated.Add(new SFEventRecord(DateTime.Now, UserName, AddressV4, AddressV6, "interactive"));
                        if (TrackedUsers != null && TrackedUsers.ContainsKey(UserName)) { TrackedUser = true; }
                        logType = (TrackedUser ? 1 : 2);
                        DebugLogging("[2314] - " + UserName + " now @ " + Address, logType);
                    }

                    // Both records go in one batch, so the map, the store and the DCs receive the
                    // logoff and the new login together.
                    CurrentIPMap.UpdateFromEventRecords(RecordsGenerated, ExpectedDomain);
                    EventRecordHandler.Persist(UniqueName, RecordsGenerated);
                    DCReporter.ReportToAllDCs(UniqueName, ExpectedDomain, RecordsGenerated, SysSettings["UniqueName"].ToString());
                }
            }
            catch (System.Exception)
            {
                // Any other exception during processing is logged at the tracked or quiet level
                // and ends the check.
                int logType = (TrackedUser ? 1 : 3);
                DebugLogging("[2324] - Cannot check user @ " + Address + ". Check firewall settings on workstation.", logType);
            }
        }

        //returns a List of users logged in
        //or a list of 1 (i.e [0]) which containts "ERROR" and [1] which is the Exception.ToString()
        public static List<String> GetLoggedInUsers(string address, string domain, string DomainAuthUser, string DomainAuthPassword, string DomainAuthPasswordIVBytes)
        {
            // Short form that leaves the exception text out of the failure result.
            return GetLoggedInUsers(address, domain, DomainAuthUser, DomainAuthPassword, DomainAuthPasswordIVBytes, false);
        }
        /// <summary>
        /// Lists the owners of every explorer.exe process on the remote host over WMI, as
        /// lowercased user@domain strings. Each explorer process adds one entry, so a user with two
        /// such processes appears twice.
        /// </summary>
        public static List<String> GetLoggedInUsers(string address, string domain, string DomainAuthUser, string DomainAuthPassword, string DomainAuthPasswordIVBytes, bool fullError)
        {
            List<String> retval = new List<string>();
            try
            {
                // The stored password is decrypted only for this connection; the Authority string
                // makes WMI use NTLM against the given domain, and the 2 second timeout bounds how
                // long an unreachable host holds up the logout pass.
                ConnectionOptions opt = new ConnectionOptions();
                opt.Username = DomainAuthUser;
                opt.Password = DorriMex.Decrypt3DES(DomainAuthPassword, DomainAuthPasswordIVBytes);
                opt.Authority = "ntlmdomain:" + domain;
                opt.Timeout = new TimeSpan(0, 0, 2);

                ManagementScope scope = new ManagementScope("\\\\" + address + "\\root\\CIMV2", opt);
                ObjectQuery      query                  = new ObjectQuery("select * from Win32_Process where name = 'explorer.exe'");
                ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection objectCollection  = objectSearcher.Get();

                foreach (ManagementObject obj in objectCollection)
                {
                    string[] OwnerInfo = new string[] { string.Empty };
                    // GetOwner fills the array's first slot with the account name and returns 0 on
                    // success; processes whose owner cannot be read are skipped.
                    Int32 returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", (object[])OwnerInfo));
                    if (returnVal == 0)
                    {
                        retval.Add(OwnerInfo[0].ToLower() + "@" + domain);
                    }
                }
            }
            catch (System.Exception err)
            {
                // Any failure, including the remote connection, returns the "ERROR" marker instead
                // of throwing, so the caller's own catch is not reached.
                DebugLogging("[2325] - Unable to determine user @ " + address + ". Check network and firewall settings.", 3);
                retval.Add("ERROR");
                if (fullError) { retval.Add(err.ToString()); }
                return retval;
            }
            return retval;
        }

        //App Listeners -------------------------------------------------------------------------------
        //main method
        //starts or stops listeners that monitor logs for domain AD servers based on current DB
        public static void StartAllListeners()
        {
            // Perform a deep copy of what is in the database config
            List<String> ADServersL = MimeDex.Clone<List<String>>(DB.GetADServersToListenTo());

            foreach (string ADServer in ADServersL)
            {
                // Servers configured in the database but not yet watched get a listener; ones
                // already present are left alone.
                if (!Listeners.ContainsKey(ADServer)) { AttachOneListener(ADServer); }
            }

            // Perform deep copy of the current listeners so that we don't end up modifying
            // the array at the same time we are trying to read out of it - blow-up city
            {
                ArrayList keysCopy = new ArrayList();
                foreach (string currentListener in Listeners.Keys)
                {
                    if (!ADServersL.Contains(currentListener)) { keysCopy.Add(currentListener); }
                }
                foreach (string key in keysCopy)
                {
                    // Detaching with logging also marks each removed server's real-time status
                    // unavailable.
                    DetachOneListener(key);
                }
                ADServersL = null;
            }
        }

        public static void DetachOneListener(String ADServer)
        {
            DetachOneListener(ADServer, true);
        }

        /// <summary>
        /// Stops and disposes the watcher before dropping its entry, then forces a collection; with
        /// Log set it also records the server's real-time status as unavailable.
        /// </summary>
        public static void DetachOneListener(String ADServer, bool Log)
        {
            // A server without a listener is ignored, so calling this for it does nothing.
            if (!Listeners.ContainsKey(ADServer)) { return; }
            EventLogWatcher watcher = (EventLogWatcher)Listeners[ADServer];
            watcher.Enabled = false;
            watcher.Dispose();
            Listeners.Remove(ADServer);
            //Durring AD Sync A LOT of EventLogEventRead Events can pile up - so force a cleanup here
            GC.Collect();
            if (Log)
            {
                DB.Logging(LoggingSeverity.information, "[2315] - No longer monitoring " + ADServer + " for login events.");
                DB.UpdateADServerRTStatus(ADServer, "unavailable");
            }
        }

        public static void AttachOneListener(String ADServer)
        {
            AttachOneListener(ADServer, true);
        }

        /// <summary>
        /// Creates an EventLogWatcher on the server's Security log for the event IDs in queryString
        /// and routes each new event to EventLogEventRead along with the server's address, domain
        /// and local login IP.
        /// </summary>
        public static void AttachOneListener(String ADServer, bool Log)
        {
            // A server already in Listeners, even one still attaching, is not attached twice.
            if (Listeners.ContainsKey(ADServer)) { return; }

            // Reserving the key before connecting makes concurrent attaches for the same server
            // stop at the guard; the placeholder is swapped for the watcher at the end, or removed
            // on failure.
            Listeners.Add(ADServer, "");
            try
            {
                String queryString = "*[System[EventID=672 or EventID=4768 or EventID=528 or EventID=540 or EventID=4624]]";                
                // The server must be present in AllADServers; otherwise ADServerInfo is null, the
                // next line throws and the catch marks it unavailable.
                Hashtable ADServerInfo = (Hashtable)AllADServers[ADServer];
				
                String Address = ADServerInfo["host"].ToString();
                String username = ADServerInfo["username"].ToString();
                String Domain = ADServerInfo["domain"].ToString();
                String local_login_ip = ADServerInfo["local_login_ip"].ToString();
                SecureString password = MimeDex.toSecureString(DorriMex.Decrypt3DES(ADServerInfo["password"].ToString(), ADServerInfo["password_iv_bytes"].ToString()));

                EventLogWatcher watcher = null;
                EventLogQuery eventsQuery = new EventLogQuery("Security", PathType.LogName, queryString);
                // For the local machine the session uses the service's own account; remote servers
                // use the stored domain credentials.
                if ((ADServer == "localhost") || (ADServer == "127.0.0.1"))
                {
                    eventsQuery.Session = new EventLogSession(ADServer);
                }
                else
                {
                    eventsQuery.Session = new EventLogSession(ADServer, Domain, username, password, SessionAuthentication.Default);
                }

                watcher = new EventLogWatcher(eventsQuery);
                // Address, domain and local login IP are packed into one '|'-separated string
                // captured by the handler and split again in EventLogEventRead.
                string param = Address + "|" + Domain + "|" + local_login_ip;
                watcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(
                    (sender,e) => EventLogEventRead(sender, e, param));
                // Enabling starts delivery of new events; Listeners holds the real watcher only
                // after this succeeds.
                watcher.Enabled = true;
                if (Log) { DB.Logging(LoggingSeverity.information, "[2316] - Attached event listener to " + ADServer + "."); }
                if (Log) { DB.UpdateADServerRTStatus(ADServer, "available"); }
                
                queryString = null;
                ADServerInfo = null;
                username = null;
                Domain = null;
                // Disposing the SecureString clears the decrypted password once the session has
                // been created.
                password.Dispose();
                eventsQuery = null;
                Listeners[ADServer] = watcher;
            }
            catch (System.Exception err)
            {
                // Failures are always logged and marked unavailable, whatever Log says, and the
                // placeholder is removed so a later poll can try again.
                DB.Logging(LoggingSeverity.error, "[2317] - Unable to attach event listener to " + ADServer + ". Check firewall settings on AD Server. " + err.Message);
                DB.UpdateADServerRTStatus(ADServer, "unavailable");
                Listeners.Remove(ADServer);
                return;
            }
        }

        /// <summary>
        /// Handles one real-time Security log event: turns it into an event record, then updates
        /// CurrentIPMap, stores the record, reports it to all DCs and stamps the server's
        /// last-reported time. Each stage has its own catch, so a bad event is logged rather than
        /// thrown into the watcher.
        /// </summary>
        public static void EventLogEventRead(Object obj, EventRecordWrittenEventArgs arg, String pADServerInfo)
        {
            String[] ADServerInfo = pADServerInfo.Split(new Char[] { '|' });
            String xmlString   = "";
            List<SFEventRecord> RecordsGenerated = new List<SFEventRecord>();
            String Address     = ADServerInfo[0];
            String Domain      = ADServerInfo[1];
            String ADLocalLoginIP = ADServerInfo[2];
            // The domain is needed for the map update and DC report below, so an event from a
            // server without one is dropped.
            if (Domain == "")
            {
                DB.Logging(LoggingSeverity.error, "[2326] - Error processing event record - No Domain information.");
                return;
            }

            try
            {
                xmlString = arg.EventRecord.ToXml();
            }
            catch (System.Exception err)
            {
                // When the record cannot be rendered as XML, the listener for this address is torn
                // down and rebuilt and the event is dropped.
                DB.Logging(LoggingSeverity.error, "[2326] - Error processing event record: " + err.Message + "  - Reattaching Listener.");
                DetachOneListener(Address);
                AttachOneListener(Address);
                return;
            }

            try
            {
                SFEventRecord oneNewRecord = EventRecordHandler.ParseXMLRecord(xmlString, Address, ADLocalLoginIP);
                // Events the parser does not turn into a record, returned as null, are ignored
                // without logging.
                if(oneNewRecord == null) { return; }
                String Account   = oneNewRecord.Account;
                // Prefers the IPv4 address and falls back to IPv6 for the log line.
                String IPAddress = (string.IsNullOrEmpty(oneNewRecord.AddressV4) ? oneNewRecord.AddressV6 : oneNewRecord.AddressV4);
                // A tracked account, bare or as user@domain, or a tracked address, IPv4 or
                // expanded IPv6, logs the event at level 1; all others log at level 3.
                if (
                    (
                      TrackedUsers != null
                      &&
                      (TrackedUsers.ContainsKey(Account) || TrackedUsers.ContainsKey(Account + "@" + Domain))
                    )
                    ||
                    (
                      TrackedAddresses != null
                      &&
                      (
                        TrackedAddresses.ContainsKey(oneNewRecord.AddressV4)
                        ||
                        TrackedAddresses.ContainsKey(MimeDex.INET6_Expand(oneNewRecord.AddressV6, true))
                      )
                    )
                   )
                {
                    DebugLogging("[2329] - Real Time Event Received - " + oneNewRecord.ReportTime + "," + Account + "," + IPAddress + "," + oneNewRecord.TypeToReport, 1);
                }
                else
                {
                    DebugLogging("[2329] - Real Time Event Received - " + oneNewRecord.ReportTime + "," + Account + "," + IPAddress + "," + oneNewRecord.TypeToReport, 3);
                }
                RecordsGenerated.Add(oneNewRecord);
                // Receiving an event shows the listener works, so the server's real-time status is
                // set available here.
                DB.UpdateADServerRTStatus(Address, "available");
            }
            catch (System.Exception err)
            {
                DB.Logging(LoggingSeverity.error, "[2326] - Error processing event record: " + err.Message);
                return;
            }
            try
            {
                if (RecordsGenerated.Count != 0)
                {
                    CurrentIPMap.UpdateFromEventRecords(RecordsGenerated, Domain);  //update current in-memory map
                    DB.PersistEventRecords(Address, RecordsGenerated);              //write to DB
                    DCReporter.ReportToAllDCs(Address, Domain, RecordsGenerated, SysSettings["UniqueName"].ToString());
                    DB.UpdateADLastReported(Address);
                }                
            }
            catch (System.Exception err)
            {
                DB.Logging(LoggingSeverity.error, "[2318] - Unable to update map: " + err.Message);
            }           
        }

        //End of App Listeners -----------------------------------------------------------------

        //System Monitors ---------------------------------------------------------------------
        //main method
        public static void StartConfigMonitorTimer()
        {
            // Polls every 5 seconds for the StaleData setting that triggers a reload; the timer is
            // held only by this local variable.
            DB.Logging(LoggingSeverity.debug, "[2319] - Start config monitor.");
            System.Timers.Timer checker = new System.Timers.Timer(); 
            checker.Elapsed += new System.Timers.ElapsedEventHandler(ConfigMonitor);
            checker.Interval = 5000;
            checker.Enabled = true;
        }

        /// <summary>
        /// A failed read leaves StaleData at "0", so the tick does nothing and the next one tries
        /// again.
        /// </summary>
        public static void ConfigMonitor(object source, System.Timers.ElapsedEventArgs e)
        {
            String StaleData = "0";
            try
            {
                StaleData = DB.GetSetting("StaleData");
            }
            catch
            {
                DB.Logging(LoggingSeverity.error, "[2327] - Unable to read configuration state.");
            }
            // Init ignores the call while a reload is in progress, so ticks during a long reload
            // do not start a second one.
            if (StaleData == "1")
            {
                Init();
            }
        }

        //Periodically re-applies the configured priority to the service process
        public static void StartPriorityCheckTimer()
        {
            PriorityCheckTimer.Elapsed += new ElapsedEventHandler(DoPriorityCheck);
            PriorityCheckTimer.Interval = 120000;
            PriorityCheckTimer.Enabled = true;
        }

        public static void DoPriorityCheck(object source, ElapsedEventArgs evtArgs)
        {
            SetServicePriority();
        }

        /// <summary>
        /// Only "High" maps to AboveNormal; any other value sets Normal. The setting comes from the
        /// cached SysSettings, so a change takes effect after Init reloads it.
        /// </summary>
        public static void SetServicePriority()
        {
            string UserAgentServicePriority = SysSettings["ServiceProcessPriority"].ToString();
            Process currentProc = Process.GetCurrentProcess();
            currentProc.PriorityClass = (UserAgentServicePriority == "High" ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal);
            DB.Logging(LoggingSeverity.debug, "Service running at " + UserAgentServicePriority + " priority", 3);
        }

        //send out a heartbeat from each local address to each destination Zenderia DC so they know the agent is alive
        public static void StartHeartbeatTimer()
        {
            HeartbeatTimer.Elapsed += new System.Timers.ElapsedEventHandler(ReportHeartbeat);
            // Read as milliseconds, since Timer.Interval is in milliseconds; for example 60000
            // sends a heartbeat every minute. It is set once here and not changed by Init, and a
            // value of 0 is rejected by the timer with an exception.
            HeartbeatTimer.Interval = Convert.ToUInt32(SysSettings["HeartbeatInterval"]);
            HeartbeatTimer.Enabled = true;
        }

        /// <summary>
        /// For each DC in data format "2", opens a MySQL connection and inserts one heartbeat row
        /// per reportable local address. A failure with one DC marks only that DC unavailable and
        /// moves on to the next.
        /// </summary>
        public static void ReportHeartbeat(object source, System.Timers.ElapsedEventArgs evtArgs)
        {
            String UniqueName = SysSettings["UniqueName"].ToString();
            // A copy is iterated so that Init can replace AllZenderiaDCs during the loop without
            // breaking the enumeration.
            Hashtable ZenderiaDCs = MimeDex.CopyHash(AllZenderiaDCs);
            try
            {
                foreach (DictionaryEntry entry in ZenderiaDCs)
                {
                    string DCHost = "";
                    string DCPassword = "";
                    string DCPasswordIVBytes = "";
                    MySql.Data.MySqlClient.MySqlConnection conn = null;
                    try
                    {
                        Hashtable dc = (Hashtable)entry.Value;
                        DCHost = dc["host"].ToString();
                        DCPassword = dc["password"].ToString();
                        DCPasswordIVBytes = dc["password_iv_bytes"].ToString();
                        DCPassword = (!string.IsNullOrEmpty(DCPassword) ? DorriMex.Decrypt3DES(DCPassword, DCPasswordIVBytes) : "DEFAULT_PASSWORD_PLACEHOLDER");
                        // DCs in any other data format are skipped before a connection is opened.
                        if (dc["data_format"].ToString() != "2")  //for the moment I'm only sending heartbeats to 5045
                        {
                            continue;
                        }
                        // SslMode=Preferred uses TLS when the server offers it and otherwise
                        // connects unencrypted.
                        conn = new MySql.Data.MySqlClient.MySqlConnection("server=" + DCHost + ";database=Zenderia;uid=etel_msg;password=" + DCPassword + ";SslMode=Preferred");
                        conn.Open();
                        MySql.Data.MySqlClient.MySqlCommand Command = new MySql.Data.MySqlClient.MySqlCommand();
                        Command.Connection = conn;
                        String Addrs = "";
                        String delim = "";

                        string strHostName = "";
                        System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                        strHostName = System.Net.Dns.GetHostName();
                        List<string> IPAddresses = MimeDex.Clone<List<string>>(MimeDex.GetIPAddresses(strHostName));
                        foreach (string ip in IPAddresses)
                        {
                            // Scoped addresses containing '%' and both loopback forms, including
                            // the fully expanded IPv6 one, are not reported; every address still
                            // appears in the log line.
                            if (ip.IndexOf('%') == -1 && ip != "127.0.0.1" && ip != "0000:0000:0000:0000:0000:0000:0000:0001")
                            {
                                Command.Parameters.Clear();
                                Command.Parameters.AddWithValue("@agent", UniqueName);
                                // IPv6 rows go into ipaddr_v6 through UNHEX and IPv4 rows into
                                // ipaddr_v4 through INET_ATON; parameters are cleared first
                                // because one command object is reused for each address.
                                if (MimeDex.IPAddressIsV6(ip)) {
                                    String expandedIPv6 = MimeDex.INET6_Expand(ip, false);
                                    Command.CommandText = "INSERT INTO agent_messages(username, time, ipaddr_v6,reporting_agent, message_type) VALUES (@addr, unix_timestamp(now()),UNHEX(@addr),@agent,'heartbeat')";
                                    Command.Parameters.AddWithValue("@addr", expandedIPv6);
                                } else {
                                    Command.CommandText = "INSERT INTO agent_messages(username, time, ipaddr_v4,reporting_agent, message_type) VALUES (@addr, unix_timestamp(now()),INET_ATON(@addr),@agent,'heartbeat')";
                                    Command.Parameters.AddWithValue("@addr", ip);
                                }
                                Command.ExecuteNonQuery();
                            }
                            Addrs = Addrs + delim + ip;
                            delim = ", ";
                        }
                        Command.Dispose();
                        conn.Close();
                        conn.Dispose();
                        
                        DB.Logging(LoggingSeverity.information, "[2320] - Reported heartbeat from " + Addrs + " to " + DCHost + ".");
                        Addrs = null;
                        delim = null;
                        DCHost = null;
                        DCPassword = null;
                        DCPasswordIVBytes = null;
                        dc = null;
                    }
                    catch (System.Exception err)
                    {
                        DB.Logging(LoggingSeverity.error, "[2321] - Unable to report heartbeat to " + DCHost + ". - " + err.Message);
                        // Any failure, including a failed insert after the connection opened,
                        // marks the DC unavailable; in that case the connection is closed here.
                        DB.UpdateZenderiaDC(DCHost,0,"unavailable");
                        if (conn != null) { conn.Dispose(); }
                    }
                    DCHost = null;
                }
            }
            catch (System.Exception err) { DB.Logging(LoggingSeverity.error, "[2321] - " + err.Message)  ; }
            UniqueName = null;
        }

        //methods that remove old records from the logs
        public static void StartDBMaintenanceTimer()
        {
            DBMaintenanceTimer.Elapsed += new ElapsedEventHandler(DoDBMaint);
            //every 10 mins kick off housekeeping
            DBMaintenanceTimer.Interval = 600000;
            DBMaintenanceTimer.Enabled = true;

            // This overload matches WaitCallback, so an immediate pruning pass runs at startup
            // instead of after the first ten-minute tick.
            ThreadPool.QueueUserWorkItem(DoDBMaint);
        }

        public static void DoDBMaint(Object source, System.Timers.ElapsedEventArgs evtArgs) { DoDBMaintWork(); }
        public static void DoDBMaint(Object param) { DoDBMaintWork(); }
        public static void DoDBMaintWork()
        {
            // The flag prevents overlap between the immediate pass and timer ticks; it is reset
            // even if pruning throws.
            if (PruningDatabase) { return; }
            PruningDatabase = true;
            try
            {
                DB.PruneAgentLogs();
            }
            finally
            {
                PruningDatabase = false;
            }
        }

        //Garbage Collection Monitor
        public static void StartMemoryCleanupTimer()
        {
            // Every 2 minutes forces a full garbage collection and logs memory use before and
            // after.
            MemoryCleanupTimer.Elapsed += new ElapsedEventHandler(DoMemoryCleanup);
            MemoryCleanupTimer.Interval = 120000;
            MemoryCleanupTimer.Enabled = true;
        }
        
        /// <summary>
        /// Measures the working set in KB and the handle count, forces a collection, then measures
        /// again and logs both as "start [handles] / end [handles]". A fresh Process object is
        /// taken for each reading so the second reflects the state after collection. Example: a
        /// working set of 52,428,800 bytes is logged as 51200.
        /// </summary>
        public static void DoMemoryCleanup(object source, ElapsedEventArgs evtArgs)
        {
            long     startWorkingSet    = 0;
            long     endWorkingSet      = 0;
            string   startWorkingSetStr = "";
            string   endWorkingSetStr   = "";
            string   startHandleCount   = "";
            string   endHandleCount     = "";
            Process  proc               = Process.GetCurrentProcess();
            startWorkingSet             = proc.WorkingSet64 / 1024;
            startWorkingSetStr = Math.Floor((Double)startWorkingSet).ToString();
            startHandleCount   = proc.HandleCount.ToString();
            proc.Dispose();

            GC.Collect();
            
            proc = Process.GetCurrentProcess();
            endWorkingSet = proc.WorkingSet64 / 1024;
            endWorkingSetStr = Math.Floor((Double)endWorkingSet).ToString();
            endHandleCount   = proc.HandleCount.ToString();
            proc.Dispose();
            
            DB.Logging(LoggingSeverity.debug, "Memory Cleanup " + startWorkingSetStr + " [" + startHandleCount + "] / " + endWorkingSetStr + " [" + endHandleCount + "]", 3);
        }
        //End of Monitors ---------------------------------------------------------------------
        public static void DebugLogging(string Message, int MessageLevel)
        {
            // A message is written only when its level is at or below the configured one. Example:
            // with DebugLogLevel 2, level 1 and 2 messages are logged and level 3 is dropped; a
            // setting of 0 drops even level 1.
            if (ApplicationDebugLogLevel >= MessageLevel)
            {
                DB.Logging(LoggingSeverity.debug, Message);
            }
        }
    }
}
