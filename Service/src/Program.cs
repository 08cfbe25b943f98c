using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using MySql.Data.MySqlClient;
using System.Xml;
using System.IO;
using System.Security.Principal;
using System.Management;
using System.Reflection;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Specialized;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Configuration.Install;
using QuariLor;


namespace Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new AgentService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }

    /// <summary>
    /// Singleton class for handling the parsing and validation of AD SecurityLog records
    /// </summary>
    static class EventRecordHandler
    {

        /// <summary>
        /// Parses the XML representation of a record, validates it and integrates it into the system's
        /// mappings.
        /// </summary>
        /// <param name="XMLRecord">The XML representation of the record</param>
        /// <param name="ADServer">The AD server that the record came from</param>
        public static SFEventRecord ParseXMLRecord(string XMLRecord, string ADServer, string LocalLoginIP)
        {
            string Address = "";
            string LogonType = "";
            string LogonProcess = "";
            string Account = "";

            string ReportTime = "";

            XmlReader TargetReader = XmlReader.Create(new StringReader(XMLRecord));

            while (TargetReader.Read())
            {
                string ElementIdentifier = TargetReader.Name.ToString();

                // A Data element without a Name attribute makes GetAttribute return null, and
                // ToString then throws.
                string Attribute = ElementIdentifier == "Data" ? TargetReader.GetAttribute("Name").ToString() : "";
                string Value = TargetReader.ReadString();

                // TimeCreated carries its time in the SystemTime attribute rather than in text, so
                // both the key suffix and the value come from the attribute.
                Attribute = ElementIdentifier == "TimeCreated" ? "SystemTime" : Attribute;
                Value = ElementIdentifier == "TimeCreated" ? TargetReader.GetAttribute("SystemTime") : Value;

                if (ElementIdentifier != "")
                {
                    // Keys take the form element.attribute, e.g. "Data.TargetUserName" for a Data
                    // element named TargetUserName. Non-Data elements get a trailing ".".
                    ElementIdentifier = ElementIdentifier + "." + Attribute;
                }
                if (ElementIdentifier == "TimeCreated.SystemTime")
                {
                    ReportTime = Value;
                }

                if (ElementIdentifier == "Data.TargetUserName")
                {
                    Account = Value;
                }
                if (ElementIdentifier == "Data.LogonType")
                {
                    LogonType = Value;
                }
                if (ElementIdentifier == "Data.LogonProcessName")
                {
                    LogonProcess = Value;
                }
                if (ElementIdentifier == "Data.IpAddress")
                {
                    Address = Value;
                }

				if (MimeDex.IPAddressIsV6(Address))
				{
					Address = MimeDex.INET6_Expand(Address, true);
				}
            }
            // With no TimeCreated element, ReportTime stays "" and Convert.ToDateTime throws
            // FormatException.
            return ValidateRecord(Convert.ToDateTime(ReportTime), Account, Address, LogonType, LogonProcess, ADServer, LocalLoginIP);
        }

        public static SFEventRecord ParseWMIRecord(DateTime ReportTime, string EventCode, string InMessage, string ADServer, string LocalLoginIP)
        {
            // Stripping every tab and space lets the anchored patterns match labels written as
            // "Account Name:". It also removes spaces inside values, so "ANONYMOUS LOGON" reaches
            // ValidateRecord as "anonymouslogon" once lowercased.
            InMessage = InMessage.Replace("\t", "").Replace(" ", "");
            string LogonType = "";
            string LogonProcess = "";
            string AccountName = "";
            string Address = "";


            Regex AccountRegEx = new Regex("^AccountName:");
            Regex UsernameRegEx = new Regex("^UserName:");
            Regex LogonProcessRegEx = new Regex("^LogonProcess:");
            Regex LogonTypeRegEx = new Regex("^LogonType:");
            Regex AddressRegEx = new Regex("^SourceNetworkAddress:");

            string[] lines = InMessage.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Messages end lines with "\r\n". Splitting on '\n' leaves the '\r', which is
                // removed before matching.
                lines[i] = lines[i].Replace("\r", "");
                if (LogonProcessRegEx.Match(lines[i]).ToString() != "")
                {
                    LogonProcess = LogonProcessRegEx.Replace(lines[i], "").Replace("\r", "");
                }
                // Either label sets AccountName. When a message has several such lines, the last
                // one in the message wins.
                if (AccountRegEx.Match(lines[i]).ToString() != "")
                {
                    AccountName = AccountRegEx.Replace(lines[i], "").Replace("\r", "");
                }
                if (UsernameRegEx.Match(lines[i]).ToString() != "")
                {
                    AccountName = UsernameRegEx.Replace(lines[i], "").Replace("\r", "");
                }
                if (AddressRegEx.Match(lines[i]).ToString() != "")
                {
                    Address = AddressRegEx.Replace(lines[i], "").Replace("\r", "");
                }
                if (LogonTypeRegEx.Match(lines[i]).ToString() != "")
                {
                    LogonType = LogonTypeRegEx.Replace(lines[i], "").Replace("\r", "");
                }
            }

			// Expanded here so the address has the same form as the XML path produces.
			if (MimeDex.IPAddressIsV6(Address))
			{
				Address = MimeDex.INET6_Expand(Address, true);
			}
            return ValidateRecord(ReportTime, AccountName, Address, LogonType, LogonProcess, ADServer, LocalLoginIP);
        }


        /// <summary>
        /// Validates a parsed logon event and classifies it (interactive, network or machine)
        /// so that IP address to username mappings can be made from it.
        /// </summary>
        /// <param name="reportTime">The time the event was generated</param>
        /// <param name="Account">The account name from the event</param>
        /// <param name="Address">The source network address from the event</param>
        /// <param name="LogonType">The logon type from the event</param>
        /// <param name="LogonProcess">The logon process from the event</param>
        /// <param name="ADServer">The AD server that generated the record</param>
        /// <param name="LocalLoginIP">The address to use for local logins</param>
        public static SFEventRecord ValidateRecord(DateTime reportTime, string Account, string Address, string LogonType, string LogonProcess, string ADServer, string LocalLoginIP)
        {
            
            string AddressV4 = "", AddressV6 = "";
			string Type = "";

            // Account and LogonProcess are normalised before the emptiness checks below, so they
            // must not be null. Both parsers pass "" by default.
            Account = Account.ToLower();
            LogonProcess = LogonProcess.ToUpper().Trim();

            if (string.IsNullOrEmpty(LogonType)) return null; // this applies to non-expanded EventCode 540 records
            if (string.IsNullOrEmpty(Address)) return null; // no info to map with
            if (string.IsNullOrEmpty(Account)) return null; // no info to map with
            if (string.IsNullOrEmpty(LogonProcess)) return null; // this applies to non-expanded EventCode 540 records
            if (Account == "anonymouslogon" || Account == "anonymous logon") return null; // filter
            // Loopback sources become LocalLoginIP, which then goes through the same filters and
            // classification as a remote address.
            if (Address == "::1" || Address == "127.0.0.1") Address = LocalLoginIP; // local login
            if (Address == "-" || Address == "0.0.0.1") return null; // filter

			if (MimeDex.IPAddressIsV6(Address))
			{
				AddressV4 = ""; 
				AddressV6 = MimeDex.INET6_Expand(Address, true);
			}
			else
			{
				AddressV4 = Address; 
				AddressV6 = "";
			}

            // Logon types 2 and 10 count as interactive. Type 3 depends on the logon process
            // below. Any other type is dropped unless the account turns out to be a machine
            // account.
            if (LogonType == "2") Type = "interactive"; 
            if (LogonType == "10") Type = "interactive"; 

            if (LogonType == "3") 
            {
                if (string.IsNullOrEmpty(LogonProcess)) return null; 
                if (LogonProcess == "KERBEROS") Type = "interactive";
                if (LogonProcess == "ADVAPI") Type = "interactive"; 
                if (LogonProcess == "NTLMSSP") Type = "network"; 
            }

            // A "$" anywhere in the account marks a machine account, whatever the logon type, and
            // overrides any type set above. The name is uppercased without the "$", e.g. "ws01$"
            // becomes "WS01".
            if (Account.Contains("$"))
            {
                Type = "machine";
                Account = Account.Replace("$", "").ToUpper();
            }

            if (string.IsNullOrEmpty(Type)) return null;
            // Exactly one of AddressV4 and AddressV6 is filled; the other is "".
            return new SFEventRecord(reportTime, Account, AddressV4, AddressV6, Type); 
        }

        public static void Persist(string ReportingServer, List<SFEventRecord> EventRecords)
        {
            DB.PersistEventRecords(ReportingServer, EventRecords);
        }
    }

    /// <summary>
    /// IPMap is used to keep track of the prospectively valid (not filtered,
    /// must be interactive types) mappings that the AD server controls for.
    /// These mappings are reported to all Zenderia DCs.
    /// </summary>
    public class IPMap
    {
        public Hashtable UserAddressMappingTable = new Hashtable();
        
        public IPMap()
        {
            Refresh();
        }

        /// <summary>
        /// Sources the most recent mappings from the Zenderia database so that we have
        /// a local list to work from to catch and send mapping changes.
        /// </summary>
        public void Refresh()
        {
            UserAddressMappingTable = DB.GetUserIPMappings();
        }

        /// <summary>
        /// Takes a new record created from an interactive login action (we check this before sending it to this method) and 
        /// updates the local mapping table with up to date information.  Also forwards any new mappings to all Zenderia DCs
        /// </summary>
        /// <param name="NewUserName">The new username</param>
        /// <param name="NewAddress">The new address</param>
        /// <param name="NewTime">The time of the new mapping</param>
        public void UpdateUserMap(string NewUserName, string Domain, string NewAddress, DateTime NewTime)
        {
            // An empty domain is ignored. Null is not caught here; UpdateFromEventRecords filters
            // it before calling.
            if (Domain == "")
            {
                return;
            }

            string NewFullUserName = NewUserName + "@" + Domain ;
            bool ChangeMade = false;

            // enter lock
            lock (UserAddressMappingTable)
            {

                if (UserAddressMappingTable.ContainsKey(NewAddress))
                {

                    // Entries created in this method hold {user@domain, first time, last seen}.
                    // Only index 2 changes afterwards.
                    string[] OldMapValue = (string[])UserAddressMappingTable[NewAddress];

                    if (OldMapValue[0] == NewFullUserName)
                    {
                        // Times are stored as culture-formatted strings, and DateTime.ToString
                        // drops fractions of a second. The comparison below therefore works on
                        // whole seconds and needs parsing under the same culture.
                        OldMapValue[2] = NewTime.ToString();
                        UserAddressMappingTable[NewAddress] = OldMapValue;
                        DB.UpdateLastSeen(NewUserName, Domain, NewAddress, NewTime);
                        // Returning inside the lock still releases it. A repeat sighting updates
                        // only the last-seen time and skips the mapping persist below.
                        return;
                    }

                    // A different user replaces the mapping only if the event is newer than the
                    // stored last-seen time. An older event arriving late therefore cannot
                    // overwrite a later mapping.
                    if (NewTime > Convert.ToDateTime(OldMapValue[2]))
                    {
                        UserAddressMappingTable[NewAddress] = new string[] { NewFullUserName, NewTime.ToString(), NewTime.ToString() };
                        ChangeMade = true;
                    }

                }

                else
                {
                    string[] MapValues = new string[] { NewFullUserName, NewTime.ToString(), NewTime.ToString() };
                    UserAddressMappingTable.Add(NewAddress, MapValues);
                    ChangeMade = true;
                }

                if (ChangeMade)
                {
                    // persists to database so we can poll for changes on the SF DC
                    DB.UpdatePersistentUserMap(NewUserName, Domain, NewAddress, NewTime);
                }
            }
        }

        public void UpdateFromEventRecords(List<SFEventRecord> EventRecords, string Domain)
        {
            foreach (SFEventRecord ThisEventRecord in EventRecords)
            {
                // Only interactive records change the mapping; network and machine records leave
                // it untouched.
                if (ThisEventRecord.TypeToReport == "interactive")
                {
                    if (Domain != "" && Domain != null)
                    {
                        UpdateUserMap(ThisEventRecord.Account, Domain, ThisEventRecord.Address, ThisEventRecord.ReportTime);
                    }
                    else
                    {
                        DB.Logging(LoggingSeverity.warning, "[2327] - Invalid event record (no domain).");
                    }
                }
                if (ThisEventRecord.TypeToReport == "logoff")
                {
                    // Hashtable.Remove on a missing key does nothing.
                    UserAddressMappingTable.Remove(ThisEventRecord.Address);
                }
            }
        }

        /// <summary>
        /// Returns true if this server is the authority for the given address
        /// </summary>
        public bool ContainsMappedAddress(string Address)
        {
            // The address must be in the stored form, with v6 addresses expanded.
            return UserAddressMappingTable.ContainsKey(Address);
        }

    }

    public class AgentService : ServiceBase
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        static ServiceSimulator sim;

        /// <summary>
        /// When the ServiceBase performs its clean up, the Dispose method should be called!
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The actual generated code that defines what the service should do... not editable
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "AgentService";
        }

        /// <summary>
        /// Constructor for this service class... does whatever the IDE designer tool generated
        /// </summary>
        public AgentService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This function is called when the service is starting; runs the main loop
        /// </summary>
        /// <param name="args">Command line arguments, unused</param>
        protected override void OnStart(string[] args)
        {
       
            sim = new ServiceSimulator();

        }

        /// <summary>
        /// This function is called when the service is stopped; cleans up the sim class to
        /// stop all the speciial background threads that were set up... hopefully :)
        /// </summary>
        protected override void OnStop()
        {
           
			sim = null;

			//Clean everything up
			GC.Collect();

        }

    }



    public static class ADPoller
    {
        public static List<SFEventRecord> Poll(string ServerName, DateTime FirstRecord, DateTime LastRecord, string LocalLoginIP)
        {

            List<SFEventRecord> FoundRecords = new List<SFEventRecord>();

            DB.DebugLogging("[2003] - Polling AD server " + ServerName + " for records (" + FirstRecord.ToString() + " - " + LastRecord.ToString() + ")", 2);

            Hashtable ADServer = DB.GetADServerInfo(ServerName, true);
            if (ADServer == null)
            {
                DB.Logging(LoggingSeverity.error, "[2004] - Unable to poll " + ServerName + ". AD server info unavailable.");
                return null;
            }

            string Username = ADServer["username"].ToString();
            string Password = DorriMex.Decrypt3DES(ADServer["password"].ToString(), ADServer["password_iv_bytes"].ToString());
            string Domain = ADServer["domain"].ToString();

            string SQLTargetADServerStatus = "available";

            ConnectionOptions WMIConnectionOptions = new ConnectionOptions();
            // Credentials are set only for remote servers. WMI rejects explicit user credentials
            // on local connections, so localhost is queried as the service account.
            if (ServerName != "localhost")
            {
                WMIConnectionOptions.Username = Username;
                WMIConnectionOptions.Password = Password;
                // PacketPrivacy encrypts the WMI traffic. The authority sends the login to NTLM in
                // the given domain.
                WMIConnectionOptions.Authentication = AuthenticationLevel.PacketPrivacy;
                WMIConnectionOptions.Authority = "ntlmdomain:" + Domain;
            }
            // Two seconds bounds the connection attempt.
            WMIConnectionOptions.Timeout = new System.TimeSpan(0, 0, 2);

            ManagementScope WMIConnection = new ManagementScope(@"\\" + ServerName + @"\root\CIMV2", WMIConnectionOptions);

            try
            {
                WMIConnection.Connect();
            }
            catch (Exception eConnect)
            {
                DB.Logging(LoggingSeverity.error, "[2001] - Unable to connect to " + ServerName + ": " + eConnect.Message);
                SQLTargetADServerStatus = "unavailable";
                WMIConnectionOptions = null;
                WMIConnection = null;
                // Returning here skips UpdateADServerStatus and UpdateADLastPolled, so a failed
                // connection is only logged. Callers get null here and when server info is
                // missing, but an empty list when nothing matched.
                return null;
            }

            // Query the AD server for records that match our inclusion list and are in the right timeframe
            string strQuery = "SELECT * FROM Win32_NTLogEvent WHERE  Logfile = 'Security' and (EventCode=672 or EventCode=4768 or EventCode=538 or EventCode=4364 or EventCode=528 or EventCode=540 or EventCode=4624 or EventCode=4634) and TimeGenerated >= '" + MimeDex.DateTimeToWMITime(FirstRecord) + "' and TimeGenerated <= '" + MimeDex.DateTimeToWMITime(LastRecord) + "' ";
            // Both time bounds are inclusive.
            ObjectQuery Query = new ObjectQuery(strQuery);

            try
            {

                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(WMIConnection, Query);

                foreach (ManagementObject Record in Searcher.Get())
                {
                    string EventCode = Record["EventCode"].ToString();
                    string TimeGenerated = Record["TimeGenerated"].ToString();
                    // A record without a Message makes ToString throw. The catch below then ends
                    // the loop for the whole poll.
                    string Message = Record["Message"].ToString();

                    SFEventRecord ThisEventRecord = EventRecordHandler.ParseWMIRecord(MimeDex.WMITimeToDateTime(TimeGenerated), EventCode, Message, ServerName, LocalLoginIP);
					// Records are kept only when at least one address field is non-empty.
					if (ThisEventRecord != null && ThisEventRecord.AddressV4 != null && ThisEventRecord.AddressV6 != null && ThisEventRecord.AddressV4 + ThisEventRecord.AddressV6 != "") FoundRecords.Add(ThisEventRecord);
                }

                Searcher.Dispose();

            }
            catch (Exception eQuery)
            {
                // Records read before the failure are still returned, while the server is recorded
                // as unavailable.
                DB.Logging(LoggingSeverity.error, "[2002] - Error retreiving records from " + ServerName + ": " + eQuery.Message);
                SQLTargetADServerStatus = "unavailable";
            }


            DB.UpdateADServerStatus(ServerName, SQLTargetADServerStatus);

            WMIConnectionOptions = null;
            WMIConnection = null;

            // Update last time Zenderia_AD_Agent polled this AD Server
            DB.UpdateADLastPolled(ServerName);

            return FoundRecords;
        }

    }

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
     // this is taken from the MS knowledge base
      // article number (Q816169)

      private System.ComponentModel.IContainer components = null;

      private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
      private System.ServiceProcess.ServiceInstaller serviceInstaller1;
      

      protected override void Dispose( bool disposing )
      {
         if(disposing && components != null)
         {
            components.Dispose() ;
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Installs the service to run as LocalSystem and start automatically with Windows.
      /// </summary>
      private void InitializeComponent()
      {
         this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller() ;
         this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller() ;

         // 
         // serviceProcessInstaller1
         // 
         this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
         this.serviceProcessInstaller1.Password = null;
         this.serviceProcessInstaller1.Username = null;

         // 
         // serviceInstaller1
         // 
         this.serviceInstaller1.Description = "Polls network logon information from Active Directory servers and reports user to IP address mappings to Firepower Management Centers";
         this.serviceInstaller1.DisplayName = Properties.Resources.UserAgentTitle;
         this.serviceInstaller1.ServiceName = "AgentService";
         this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
         this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
         this.serviceInstaller1.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_BeforeInstall);

         // 
         // ProjectInstaller
         // 
         Installers.AddRange( new System.Configuration.Install.Installer[] {
                                                                               this.serviceProcessInstaller1,
                                                                               this.serviceInstaller1});
      }
      public ProjectInstaller()
      {
         InitializeComponent() ;
      }

      /// <summary>
      /// Starts the service as soon as installation finishes, rather than waiting for the next
      /// boot.
      /// </summary>
      private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
      {
         System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(serviceInstaller1.ServiceName);
         sc.Start();
      }

      private void serviceInstaller1_BeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
      {
      }
   } // end class ProjectInstaller

    /// <summary>
    /// Static class designed to run polling and background operations
    /// in the background
    /// </summary>
    public static class DCReporter
    {
        /// <summary>
        /// Maps a DC host to "unknown", "available" or "unavailable". It is held only in memory and
        /// starts empty in each process.
        /// </summary>
        static Hashtable DCStatus = new Hashtable();

        static string DBName = "Zenderia";
        static string DBUserID = "agent_msg";
        static string DBPassword = "<DB_PASSWORD>";

        static Hashtable AllADServers = new Hashtable();


        /// <summary>
        /// The static constructor's RefreshCaches replaces these initial tables. The tracked ones
        /// may then be null, and the excluded ones use whatever comparer the database layer
        /// returns.
        /// </summary>
        static Hashtable ExcludedUsers = CollectionsUtil.CreateCaseInsensitiveHashtable();
        static Hashtable ExcludedAddresses = new Hashtable();
        static Hashtable TrackedUsers = CollectionsUtil.CreateCaseInsensitiveHashtable();
        static Hashtable TrackedAddresses = new Hashtable();

        static DCReporter()
        {
            RefreshCaches();
        }
		
		/// <summary>
        /// Updates the internal caches of information needed by this class to function
        /// </summary>
		public static void RefreshCaches() 
        {
            ExcludedUsers = DB.GetExcludedUsers();
            ExcludedAddresses = DB.GetExcludedAddresses();
            TrackedUsers = LoadTracked("users");
            TrackedAddresses = LoadTracked("addresses");
        }

        /// <summary>
        /// Returns the excluded users cache to whomever has the right to know about it
        /// </summary>
        public static Hashtable GetExcludedUsers() {
            return ExcludedUsers;
        }

        /// <summary>
        /// Returns the excluded addresses cache to whomever has the right to know about it
        /// </summary>
        public static Hashtable GetExcludedAddresses() {
            return ExcludedAddresses;
        }

        /// <summary>
        /// Returns the tracked users cache to whomever has the right to know about it
        /// </summary>
        public static Hashtable GetTrackedUsers() {
            return TrackedUsers;
        }

        /// <summary>
        /// Returns the tracked addresses cache to whomever has the right to know about it
        /// </summary>
        public static Hashtable GetTrackedAddresses() {
            return TrackedAddresses;
        }

        /// <summary>
        /// Attempts to load the list of tracked users or tracked addresses from a file
        /// in the directory where the executable is located and combine them into a hashtable
        /// to quickly check tracking status
        /// </summary>
        /// <param name="which">Which tracked items (users or addresses) should be loaded</param>
        /// <returns>A Hashtable of tracked users or tracked addresses</returns>
        public static Hashtable LoadTracked(string which) {

            Hashtable ExistingEntries = null;

            // CodeBase is "file:///C:/dir/A.exe" on Windows and "file:///dir/A.exe" elsewhere, where the path keeps its leading "/".
            string ExecutableDirectory = Assembly.GetExecutingAssembly().GetName().CodeBase.Replace("file:///", Path.DirectorySeparatorChar == '/' ? "/" : "");
            ExecutableDirectory = ExecutableDirectory.Substring(0, ExecutableDirectory.LastIndexOf("/") + 1);

            string FileName = ExecutableDirectory + "tracked_" + which + ".csv";
            
            // bail if there is no tracking file
            if (!File.Exists(FileName))
            {
                // Null, not an empty table, means there is no tracking list. The report filters
                // treat null as no overrides.
                return null;
            }

            // Case-insensitive so entries match regardless of case.
            ExistingEntries = CollectionsUtil.CreateCaseInsensitiveHashtable();
            string[] Entries = File.ReadAllLines(FileName);
            if (Entries.Length > 0)
            {

                foreach (string RawEntry in Entries)
                {
                    string Entry = RawEntry.Trim();
                    // The duplicate check uses the key as stored, with v6 entries expanded, so
                    // two spellings of one v6 address give one entry.
                    if (!ExistingEntries.ContainsKey(which == "addresses" && MimeDex.IPAddressIsV6(Entry) ? MimeDex.INET6_Expand(Entry, true) : Entry))
                    {
                        if (which == "addresses" && MimeDex.IPAddressIsV6(Entry))
                        {
                            ExistingEntries.Add(MimeDex.INET6_Expand(Entry, true), "");
                        }
                        else
                        {
                            ExistingEntries.Add(Entry, "");
                        }
                    }
                }

            }

            return ExistingEntries;

        }

        /// <summary>
        /// Checks the status of a DC by running a mysqladmin status check
        /// </summary>
        public static void CheckDCStatuses(Hashtable AllZenderiaDCs, Hashtable AllADServers, string AgentName)
        {
            // The AllADServers parameter hides the static field of the same name inside this
            // method.
            foreach (DictionaryEntry ThisDC in AllZenderiaDCs)
            {
                // get the itemized information for this DC
                Hashtable ThisServerInfo = (Hashtable)ThisDC.Value;
                // handle case where this DC isn't in the status cache yet by marking it as unknown
                string ServerAddress = ThisServerInfo["host"].ToString();
                // Only DCs not already marked available are probed. An available DC is not
                // rechecked here. It loses that status only when a report to it fails.
                if (!DCStatus.ContainsKey(ServerAddress))
                {
                    DCStatus[ServerAddress] = "unknown";
                }
                // if it's open this round, ignore this DC because we just saw a successful connection on last round
                if (DCStatus[ServerAddress].ToString() == "available")
                {
                    continue;
                }
                // check the status
                string DataFormat = ConnectionTester.GetDCStatus(
                    ServerAddress
                    , ThisServerInfo["password"].ToString()
                    , ThisServerInfo["password_iv_bytes"].ToString()
                    ).ToString();

                // if it's not working
                if (DataFormat == "0")
                {
                    // mark the DC as "unavailable"                    
                    DB.UpdateZenderiaDC(ServerAddress, 0, "unavailable");
                }
                else
                // if it IS working
                {
                    // GetDCStatus gives "0" on failure. Any other value is the DC's data format
                    // and is stored and passed on as such. On failure only the database row
                    // changes, so DCStatus keeps its previous value.
                    DCStatus[ServerAddress] = "available";
                    DB.UpdateZenderiaDC(ServerAddress, Convert.ToInt16(DataFormat), "available");
                    DataSynchronizer.BringZenderiaDCUpToDate(ThisServerInfo, DataFormat, AllADServers, AgentName);
                }
            }
        }

        /// <summary>
        /// Reports user->IP mappings updates to all the available Zenderia DCs
        /// </summary>
        public static void ReportToAllDCs(string ReportingServer, string Domain, List<SFEventRecord> EventRecords, string AgentName)
        {

            // if nothing to send, then no reason to do any work!
            if (EventRecords.Count == 0) return;
            
            // get the list of all Zenderia DCs to report to... careful to clone this object so we aren't
            // maintaining locks!
            Hashtable AllZenderiaDCs = MimeDex.Clone(DB.GetAllZenderiaDCs());

            // Every host must already be in DCStatus, normally put there by CheckDCStatuses. A
            // missing key gives null, and the status check below then throws outside the try.
            // EventRecords must not be null, or the Count check above throws.
            foreach (DictionaryEntry ThisDC in AllZenderiaDCs)
            {
                // get the itemized information for this DC
                Hashtable ThisServerInfo = (Hashtable)ThisDC.Value;
                // get the server address because it's fairly common
                string ServerAddress = ThisServerInfo["host"].ToString();
                // don't report if it's not online
                if (DCStatus[ServerAddress].ToString() == "unavailable")
                {
                    continue;
                }

                // we WANT try/catch here so that we can do extra work in case this server doesn't respond (which happens a lot)
                try
                {
                    ReportToSingleDC_Internal(
                        ThisServerInfo
                        , ReportingServer
                        , Domain
                        , EventRecords
                        , Convert.ToInt16(ThisServerInfo["data_format"].ToString())
                        , AgentName
                        );
                    // A DC marked unavailable is skipped on later reports until CheckDCStatuses
                    // probes it again and succeeds.
                    DCStatus[ServerAddress] = "available";
                }
                catch (Exception)
                {
                    DB.UpdateZenderiaDC(ServerAddress, Convert.ToInt16(ThisServerInfo["data_format"].ToString()), "unavailable");
                    DCStatus[ServerAddress] = "unavailable";
                }
            }

            // free up memory from cloning this list
            AllZenderiaDCs = null;

        }

        /// <summary>
        /// Reports to a given Zenderia DC using the master MySQL connection.  This should only be called once per DC at a time.
        /// </summary>
        /// <param name="ThisServerInfo">The connection information of the DC</param>
        /// <param name="ADServerName">The AD server that the updates came from</param>
        /// <param name="Domain">The domain of the reported users</param>
        /// <param name="EventRecords">The event records to report</param>
        /// <param name="Format">The data format the DC expects</param>
        /// <param name="AgentName">The name of the reporting agent</param>
        public static void ReportToSingleDC(Hashtable ThisServerInfo, string ADServerName, string Domain, List<SFEventRecord> EventRecords, int Format, string AgentName)
        {
            // get the server address because it's fairly common
            string ServerAddress = ThisServerInfo["host"].ToString();

            // legacy support
            try
            {
                ReportToSingleDC_Internal(ThisServerInfo, ADServerName, Domain, EventRecords, Format, AgentName);
            }
            catch (Exception)
            {
                DB.UpdateZenderiaDC(ServerAddress, Format, "unavailable");
                DCStatus[ServerAddress] = "unavailable";
            }
        }


        /// <summary>
        /// Reports to a given Zenderia DC using the master MySQL connection.  This should only be called once per DC at a time.
        /// </summary>
        /// <param name="ThisServerInfo">The connection information of the DC</param>
        /// <param name="ADServerName">The AD server that the updates came from</param>
        /// <param name="Domain">The domain of the reported users</param>
        /// <param name="EventRecords">The event records to report</param>
        /// <param name="Format">The data format the DC expects</param>
        /// <param name="AgentName">The name of the reporting agent</param>
        private static void ReportToSingleDC_Internal(Hashtable ThisServerInfo, string ADServerName, string Domain, List<SFEventRecord> EventRecords, int Format, string AgentName)
        {

            // clean up the name thing
            string ServerAddress = ThisServerInfo["host"].ToString();

            string ServerPassword = ThisServerInfo["password"].ToString();
            string ServerPasswordIV = ThisServerInfo["password_iv_bytes"].ToString();
            // An empty stored password means this DC uses the built-in account password rather
            // than a per-DC encrypted one.
            if (!string.IsNullOrEmpty(ServerPassword))
            {
                ServerPassword = DorriMex.Decrypt3DES(ServerPassword, ServerPasswordIV);
            }
            else
            {
                ServerPassword = DBPassword;
            }

            // if nothing to send, then no reason to do any work!
            if (EventRecords == null || EventRecords.Count == 0)
            {
                return;
            }

            // double check to see if the server is currently out; don't even try to report and enter it in the
            // table if it is
            if (DCStatus[ServerAddress].ToString() == "unavailable")
            {
                // The host must already be a key in DCStatus. Otherwise the Hashtable indexer
                // returns null and ToString throws before the try below. Both callers catch that
                // and mark the DC unavailable.
                return;
            }

            // create the basic query and cap the beginning to be sure we can add more values
            string fcomma = "";
            MySqlCommand MySQLCommand = new MySqlCommand();
            // ReportTime ends as the latest event time among records that pass the filters. That
            // can include rows later skipped as duplicates or as unsupported by the format. It is
            // the time logged on failure and copied into LastSavedTime at each flush.
            DateTime ReportTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc); // track the time of the last item to report for the logger
            DateTime LastSavedTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc); // track the time of the last record successfully inserted
            DateTime DefaultDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc); // the initial value of the times above

            MySqlConnection cnn = new MySqlConnection("server=" + ServerAddress + ";database="
                + DBName + ";uid=" + DBUserID + ";password=" + ServerPassword + ";SslMode=required;charset=utf8");

            int RecordsReported = 0;
            string Command = "";
            string LocalInsertBuffer = "";
            HashSet<string> BufferedRows = new HashSet<string>();
            // RowIndex gives each buffered row its own parameter names, e.g. "@r0_username",
            // "@r1_username". It is not reset at a flush. The names stay unique because only
            // buffered rows advance it.
            int RowIndex = 0;

            // Format 2 writes one row per record, including network and machine types and v6
            // addresses. Any other format writes a PHP-serialized mapping, and only for
            // non-machine records that have a v4 address.
            if (Format == 2)
            {
                Command = "INSERT INTO agent_messages (username, time, ipaddr_v4, ipaddr_v6, ad_server, domain, reporting_agent, message_type) VALUES ";
            }
            else
            {
                Command = "INSERT INTO Messages_In (source_serial, command_type, command_text) VALUES ";
            }

            MySQLCommand.Connection = cnn;
            MySQLCommand.CommandText = "";

            try
            {

                foreach (SFEventRecord ThisEventRecord in EventRecords)
                {
                    // tabulate data
                    DateTime EventTime = ThisEventRecord.ReportTime;
                    // unixTime and numAddressV4 are numbers and go into the SQL text directly.
                    // Every string value is bound as a parameter instead.
                    long unixTime = MimeDex.DateTimeToUnixTime(EventTime);
                    string Username = ThisEventRecord.Account;
                    uint numAddressV4 = MimeDex.INET_ATON(ThisEventRecord.AddressV4);
                    string strAddressV4 = ThisEventRecord.AddressV4;
                    // A record is reported only in two cases. Either its numeric v4 address is
                    // nonzero, or its expanded v6 address is neither the unspecified nor the
                    // loopback address.
                    string strAddressV6 = MimeDex.INET6_Expand(ThisEventRecord.AddressV6, true);
                    string strAddressV6_raw = strAddressV6.Replace(":", "");
                    string TypeToReport = ThisEventRecord.TypeToReport;
                    // FullUserName lets the user lists match either the bare name or user@domain.
                    // In the filters below, a tracked user or address passes even when excluded.
                    // When a tracking list is null, only the exclusion list applies. An untracked
                    // user still passes unless excluded.
                    string FullUserName = Username + "@" + Domain;

                    // enforce minimum logic
                    // filter localhost logins (this covers not filtering filtered users
                    // because those can't be localhost if we're worth our salt)
                    if (numAddressV4 != 0 || (strAddressV6 != "" && strAddressV6 != "00000000000000000000000000000000" && strAddressV6 != "00000000000000000000000000000001"))
                    {
                        // check user filtering lists
                        if ((TrackedUsers != null && (TrackedUsers.ContainsKey(Username) || TrackedUsers.ContainsKey(FullUserName))) || (!ExcludedUsers.ContainsKey(Username) && !ExcludedUsers.ContainsKey(FullUserName)))
                        {
                            // check address filtering lists
                            if ((TrackedAddresses != null && (TrackedAddresses.ContainsKey(strAddressV4) || TrackedAddresses.ContainsKey(strAddressV6))) || (!ExcludedAddresses.ContainsKey(strAddressV4) && !ExcludedAddresses.ContainsKey(strAddressV6)))
                            {
                                // this is actually written every time...
                                if (ReportTime == DefaultDateTime || EventTime > ReportTime) ReportTime = EventTime;

                                // extend the query with this event "row"
                                string ParamPrefix = "@r" + RowIndex + "_";
                                string LocalCommandBuffer = "";
                                string RowKey = "";
                                List<MySqlParameter> RowParameters = new List<MySqlParameter>();
                                if (Format == 2)
                                {
                                    LocalCommandBuffer += "(" + ParamPrefix + "username,"
                                        + unixTime + ","
                                        + numAddressV4.ToString() + ",UNHEX("
                                        + ParamPrefix + "v6),"
                                        + ParamPrefix + "adserver,"
                                        + ParamPrefix + "domain,"
                                        + ParamPrefix + "agent,"
                                        + ParamPrefix + "type)";
                                    RowKey = Username + "|" + unixTime + "|" + numAddressV4 + "|" + strAddressV6_raw + "|" + TypeToReport;
                                    RowParameters.Add(new MySqlParameter(ParamPrefix + "username", Username));
                                    RowParameters.Add(new MySqlParameter(ParamPrefix + "v6", strAddressV6_raw));
                                    RowParameters.Add(new MySqlParameter(ParamPrefix + "adserver", ADServerName));
                                    RowParameters.Add(new MySqlParameter(ParamPrefix + "domain", Domain));
                                    RowParameters.Add(new MySqlParameter(ParamPrefix + "agent", AgentName));
                                    RowParameters.Add(new MySqlParameter(ParamPrefix + "type", TypeToReport));
                                }
                                else if (TypeToReport != "machine" && strAddressV4 != "")
                                {
                                    Hashtable ThisMapping = new Hashtable();
                                    ThisMapping["date_discovered"] = unixTime;
                                    ThisMapping["serial"] = "ZENDERIA";
                                    ThisMapping["protocol"] = "ADLOG";
                                    ThisMapping["ip_address"] = strAddressV4;
                                    ThisMapping["data2"] = "LOGIN";
                                    ThisMapping["data1"] = Username;

                                    string SerializedMapping = MimeDex.PHPSerialize(ThisMapping);
                                    LocalCommandBuffer += "('ZENDERIA','sniffer'," + ParamPrefix + "text)";
                                    RowKey = SerializedMapping;
                                    RowParameters.Add(new MySqlParameter(ParamPrefix + "text", SerializedMapping));
                                }

                                // A row whose key is empty is skipped here, as is a row already in
                                // the buffer. An empty key means a machine or v6-only record
                                // outside format 2. A skipped row adds no SQL text, no parameters
                                // and no count, and does not advance RowIndex.
                                if (RowKey != "" && !BufferedRows.Contains(RowKey))
                                {
                                    RecordsReported++;
                                    BufferedRows.Add(RowKey);
                                    LocalInsertBuffer += fcomma + LocalCommandBuffer;
                                    fcomma = ",";
                                    RowIndex++;
                                    foreach (MySqlParameter RowParameter in RowParameters)
                                    {
                                        MySQLCommand.Parameters.Add(RowParameter);
                                    }
                                }

                                // check buffer
                                if (LocalInsertBuffer.Length > 4000)
                                {
                                    // Flush once the buffered VALUES text passes 4000 characters.
                                    // Each flush opens and closes the connection and sends every
                                    // buffered row as one multi-row INSERT, with the parameters
                                    // collected for those rows.
                                    cnn.Open();
                                    MySQLCommand.CommandText = Command + LocalInsertBuffer;
                                    MySQLCommand.ExecuteNonQuery();
                                    // reset stuffs
                                    LocalInsertBuffer = "";
                                    fcomma = "";
                                    // Duplicate detection covers only the rows in the current
                                    // buffer. Clearing it here means an identical record arriving
                                    // after a flush is inserted again.
                                    BufferedRows.Clear();
                                    MySQLCommand.Parameters.Clear();
                                    LastSavedTime = ReportTime;
                                    cnn.Close();
                                }
                            }
                        }
                    }
                }

                // finish off the insert
                if (LocalInsertBuffer.Length > 0)
                {
                    cnn.Open();
                    MySQLCommand.CommandText = Command + LocalInsertBuffer;
                    MySQLCommand.ExecuteNonQuery();
                    LastSavedTime = ReportTime;
                    cnn.Close();
                }

                string rtString = "";
                if (RecordsReported > 0)
                {
                    rtString = "[2203] - Reported " + RecordsReported + " events (" + ADServerName + " -> " + ServerAddress + ").";
                    DB.DebugLogging(rtString, 3);
                }
        
                // store the time of this record's creation as the last record that we reported
                if (LastSavedTime != DefaultDateTime)
                {
                    // This runs only after every flush has succeeded. If a later flush throws,
                    // control goes to the catch, and the time reached by earlier successful
                    // flushes is not stored either. With no flush at all, LastSavedTime stays at
                    // the epoch value it started with and nothing is written.
                    DB.UpdateReportingState(ADServerName, ServerAddress, LastSavedTime);
                }

                DB.UpdateDCLastReported(ServerAddress);
                DB.UpdateZenderiaDC(ServerAddress, Format, "available");
                
            }
            catch (Exception e)
            {
                string ErrorMessage = e.Message;
                // log it
                DB.Logging(LoggingSeverity.error, "[2201] - Report login information from  " + ADServerName + " to  " + ServerAddress + " failed after " + ReportTime.ToString() + ". [" + ErrorMessage + "].");
                // Rethrown so that ReportToAllDCs or ReportToSingleDC can mark the DC unavailable.
                throw;
            }
            finally
            {
                // Disposing the connection also closes it if a flush threw between Open and Close.
                cnn.Dispose();
                MySQLCommand.Dispose();
            }
        }

        /// <summary>
        /// Escapes a variable for safe MySQL entry.  Call before inserting a user submitted
        /// string.
        /// </summary>
        /// <param name="param">The value to be cleaned</param>
        public static string PrepForSql(string param)
        {
            return param.Replace("'", "\\'");
        }

    }

}
