/*
 * Keeps the agent's configuration and runtime data in one SQL Server Compact file reached through
 * a single shared connection: settings, AD servers and DCs, exclusion lists, user/IP mappings,
 * event records and the agent's own log. The static constructor runs once. It calls Init to move
 * or create the file and build Con, opens Con (upgrading an old file format if needed), loads the
 * settings table into the SysSettings cache, and runs UpdateDB when the stored schema revision
 * differs from currentSchemaRevision. Statements go through ExecuteNonQuery, ExecuteQuery and
 * ExecuteMultipleNonQueries, which hold LOCK and report errors as text in a ref stat string.
 * Callers check that string against "" and write any failure through Logging. Edits land in
 * pending_ tables. SyncPendingTableChanges copies them over the saved tables, and InitShadowTables
 * copies saved rows back into the pending tables.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using System.Security.Principal;
using System.Security.AccessControl;

namespace QuariLor
{
    /// <summary>
    /// Every member relies on the static constructor having finished. If that constructor throws,
    /// the runtime reports a TypeInitializationException for DB, and the type stays unusable for
    /// the rest of the process.
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// Threshold revision for UpdateDB. Any stored revision that SchemaVersionEarlierThan ranks
        /// below this gets the password_iv_bytes columns added and its AD passwords re-encrypted.
        /// </summary>
        const string schemaRevisionEncryptionBitsDeglobalized = "2.2.1";

        /// <summary>
        /// Init moves the file at this path to FileName, but only when FileName does not exist yet.
        /// </summary>
        public static string LegacyFilename = @"C:\ZenderiaUserAgent.sdf";
        /// <summary>
        /// Static field initializers run in textual order before the static constructor body.
        /// FileName and MaxDBFileSize must stay above ConnectionString, or that string would be
        /// built from null and 0.
        /// </summary>
        public static string FileName = LookupFilename();

        /// <summary>
        /// Goes into the connection string as Max Database Size, which SQL Server Compact reads in
        /// megabytes.
        /// </summary>
        public static int MaxDBFileSize = 4000;
        /// <summary>
        /// For a FileName of C:\data\agent.sdf this gives DataSource="C:\data\agent.sdf";Max
        /// Database Size=4000. The quotes keep paths that contain spaces or semicolons intact.
        /// </summary>
        public static string ConnectionString = string.Format(@"DataSource=""{0}"";Max Database Size={1}", FileName, MaxDBFileSize);

        /// <summary>
        /// Init creates this connection, the static constructor opens it, and Close disposes it.
        /// Every query helper builds its commands on it.
        /// </summary>
        public static SqlCeConnection Con = null;
        /// <summary>
        /// Serializes every statement on Con, because the helpers share one connection across
        /// callers.
        /// </summary>
        private static object LOCK = new object();

        /// <summary>
        /// Timestamps are inlined into SQL as text formatted with this culture, so they always use
        /// month/day order whatever the machine's regional setting is.
        /// </summary>
        private static System.Globalization.CultureInfo usDate = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Maps setting name to string value. GetSystemSettingsCache fills it at startup,
        /// GetSetting and SaveSetting update single entries, and Logging, DebugLogging,
        /// PruneUserLogs, UpdateDB and the poll-length readers look values up here. A missing key
        /// reads as null.
        /// </summary>
        private static Hashtable SysSettings = new Hashtable();

        // Actually used by the upgrade logic - only tests on this revision.
        // There is perhaps a delta between the actual currently revision of the Agent,
        // and the revision the schema is currently upgraded to.
        private static string currentSchemaRevision = "2.5.0";

        static string LookupFilename()
        {
            return Properties.Resources.UserAgentDatabasePath;
        }

        /// <summary>
        /// Initialization runs in a fixed order: Init first, because Con is null until Init runs;
        /// then open; then load settings; then upgrade the schema. Any failure is classified for a
        /// permissions message and then rethrown.
        /// </summary>
        static DB()
        {
            try
            {
                Init();

                try
                {
                    // Opens the connection that every later statement uses. It stays open until
                    // Close is called.
                    Con.Open();
                }
                catch (SqlCeInvalidDatabaseFormatException)
                {
                    // An invalid-format exception means the file was written by an older engine
                    // format. Upgrade converts it in place using the same connection string, and
                    // the open is then retried once. An exception from the retry goes to the outer
                    // catch.
                    SqlCeEngine engine = new SqlCeEngine(ConnectionString);
                    engine.Upgrade(ConnectionString);
                    Con.Open();
                    DB.Logging("User Agent DB upgraded from MS SQL CE from v3.5.SP2 to 4.0.SP1");
                }


                // The cache must be loaded before the revision check, because both that check and
                // UpdateDB read DBSchemaRevision from SysSettings.
                SysSettings = GetSystemSettingsCache();

                // Any difference triggers UpdateDB, not only an older revision. If the settings
                // could not be read, the cache is empty, the lookup gives null, ToString throws
                // NullReferenceException, and the outer catch rethrows it.
                if (SysSettings["DBSchemaRevision"].ToString() != currentSchemaRevision)
                {
                    UpdateDB();
                }

            }
            catch (Exception e)
            {
                // Only two cases count as a connection problem here: a SqlCeException carrying
                // native error 25039, or an UnauthorizedAccessException. Every other exception is
                // rethrown without a message.
                bool unableToConnect = false;

                SqlCeException sqlCeException = e as SqlCeException;
                if (sqlCeException != null)
                {
                    // A SqlCeException can hold several errors. The loop stops at the first one
                    // whose NativeError matches.
                    foreach (SqlCeError sqlError in sqlCeException.Errors)
                    {
                        Int32 unableToOpenNativeError = 25039;
                        if (unableToOpenNativeError == sqlError.NativeError)
                        {
                            unableToConnect = true;
                            break;
                        }
                    }
                }

                if (e is UnauthorizedAccessException)
                {
                    unableToConnect = true;
                }


                // The report is extra output only. The exception is still rethrown on the next
                // line.
                if ( unableToConnect ) ReportInsufficientPermissionsToDatabase();

                // A bare throw keeps the original stack trace, so type initialization fails with
                // the real cause.
                throw;
            }

            // JIT the encryption function.
            string discardedIV;
            // Reached only after successful initialization. The ciphertext and IV are discarded;
            // the call only makes the first real encryption cheaper.
            DorriMex.Encrypt3DES("TacoTime", out discardedIV);
        }

        /// <summary>
        /// Compares dotted numeric revisions part by part and treats a missing part as 0. Example:
        /// "2.1.0" against "2.2.1" ties at 2, then 1 &lt; 2 gives true. "2.5" against "2.5.0" ties
        /// everywhere and gives false. A part that is not a number makes Convert.ToInt32 throw
        /// FormatException.
        /// </summary>
        private static bool SchemaVersionEarlierThan( string first, string second )
        {
            string[] serialFirst = first.Split( '.' );
            string[] serialSecond = second.Split( '.' );

            // Runs to the length of the longer string, so the shorter one is padded with zeros
            // instead of being cut off.
            for ( int i = 0; i < serialFirst.Length || i < serialSecond.Length; i++ )
            {
                int sf = i >= serialFirst.Length ? 0 : Convert.ToInt32( serialFirst[i] );
                int ss = i >= serialSecond.Length ? 0 : Convert.ToInt32( serialSecond[i] );

                if ( sf < ss ) return true;
                if ( ss < sf ) return false;
            }
            // Equal revisions are not earlier, so calling this with the same value on both sides
            // returns false.
            return false;
        }

        /// <summary>
        /// The service name matched against Win32_Service.name in the WMI query.
        /// </summary>
        static string AgentServiceUniqueName = "AgentService";

        /// <summary>
        /// Asks WMI for the account (startname) under which the named service runs and returns the
        /// first non-empty value. If no service matches, or every match has an empty startname, it
        /// logs 2050 and returns "". PlaceDefaultDBFilePermissions treats that "" as a signal to
        /// skip the service ACL entry.
        /// </summary>
        private static string DetermineAgentServiceRunningUserName()
        {

            // from http://stackoverflow.com/a/1214613
            SelectQuery wmiServiceQuery = new SelectQuery(
                string.Format( "select startname from Win32_Service where name = '{0}'", AgentServiceUniqueName ) );

            // The using block disposes the searcher even when the method returns from inside the
            // loop.
            using ( var searcher = new ManagementObjectSearcher( wmiServiceQuery ) )
            {
                foreach ( ManagementObject mo in searcher.Get() )
                {
                    // Empty start names are skipped, so a later matching object can still supply
                    // the account.
                    if ( !String.IsNullOrEmpty( mo["startname"].ToString() ) )
                    {
                        var wmiServiceStartUser = mo["startname"];
                        return wmiServiceStartUser.ToString();
                    }
                }
            }
            Logging( LoggingSeverity.error, string.Format("[2050] - Unable to determine user which runs '{0}' service.", AgentServiceUniqueName ));                                        
            return "";
        }

        /// <summary>
        /// Replaces the database file's ACL with a freshly built one. The current identity's owner
        /// gets FullControl, LocalService gets Modify, and the service's run-as account gets Modify
        /// when it can be resolved. Failure to apply the ACL is logged as 2052 and not thrown, so
        /// Init and UpdateDB continue either way.
        /// </summary>
        public static void PlaceDefaultDBFilePermissions(string dbPath)
        {
            // File ACLs exist only on Windows; elsewhere the file keeps the permissions it was created with.
            if (Environment.OSVersion.Platform == PlatformID.Unix) return;

            // A new FileSecurity starts with no rules. The file therefore ends up with only the
            // entries added below, not the ones it had before.
            FileSecurity accessControl = new FileSecurity();

            // Protecting the rules stops the file from inheriting entries from its folder, so
            // folder-level grants no longer reach the database.
            accessControl.SetAccessRuleProtection( true, true );
            
            // The owner SID of the current Windows identity gets full control, so the process
            // creating or upgrading the file can keep using it.
            var currentUserAccess = new FileSystemAccessRule(
                    WindowsIdentity.GetCurrent().Owner,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow);
            accessControl.AddAccessRule( currentUserAccess );

            // Modify lets the service accounts read, write and delete the file, but not change its
            // permissions.
            FileSystemRights serviceAccessRights = FileSystemRights.Modify;
            var localServiceSid = new SecurityIdentifier( WellKnownSidType.LocalServiceSid, null );
            var localServiceAccess = new FileSystemAccessRule( localServiceSid, serviceAccessRights, AccessControlType.Allow );
            accessControl.AddAccessRule( localServiceAccess );
            
            // not guessable securely without hardcoding or best effort reading of config file
            string winUserRunning = DetermineAgentServiceRunningUserName();
            // With no account name from WMI only the two rules above apply, and the gap is logged
            // as 2051.
            if (string.IsNullOrEmpty(winUserRunning))
            {
                DB.Logging( LoggingSeverity.error, string.Format("[2051] - Unable to add {0} running user to DB Permissions.", AgentServiceUniqueName));
            }
            else {
                try
                {
                    var serviceUnderAccount = new NTAccount(winUserRunning);
                    // Translate turns the account name into a SID. A name that cannot be mapped
                    // raises IdentityNotMappedException, and the code then falls through with the
                    // first two rules only.
                    var serviceAccountSid = (SecurityIdentifier)serviceUnderAccount.Translate( typeof( SecurityIdentifier ) );
                    var agentServiceAccess = new FileSystemAccessRule( serviceAccountSid, serviceAccessRights, AccessControlType.Allow );
                    accessControl.AddAccessRule( agentServiceAccess );
                }
                catch ( IdentityNotMappedException )
                {
                    // squelch - appropriate behavior is to ACL the file for --current user-- (for interactive runs)
                }
            }
            
            try
            {
                // Setting the ACL needs rights to change the file's permissions. Without them the
                // file keeps its old ACL and only the 2052 log entry records it.
                File.SetAccessControl( dbPath, accessControl );
            } catch (UnauthorizedAccessException)
            {
                DB.Logging( LoggingSeverity.error, string.Format("[2052] - Permision Denied while updating access controls of file at '{0}'.", dbPath ) );
            }
        }

        /// <summary>
        /// Touches the file system only when FileName is missing. It then either moves the legacy
        /// file into place or creates a new database, and in both cases applies the default ACL. An
        /// existing file keeps its ACL here. Con is constructed but not opened; the static
        /// constructor opens it.
        /// </summary>
        private static void Init()
        {
            if (!File.Exists(FileName))
            {
                if (File.Exists(LegacyFilename))
                {

                    // The moved file keeps its old data and schema. The revision check in the
                    // static constructor then brings it up to date through UpdateDB.
                    File.Move(LegacyFilename, FileName);
                }
                else
                {
                    // CreateDB catches its own errors and logs them to the application log. If
                    // creation failed, the failure surfaces later as an exception from Con.Open.
                    CreateDB();
                }

                // Runs for both the moved and the newly created file, so either one gets the same
                // ACL.
                PlaceDefaultDBFilePermissions( FileName );
            }


            // A new connection object built on the static ConnectionString. It is not opened here.
            Con = new SqlCeConnection(ConnectionString);
        }

        static string InsufficientPermissionsToDBMessageBoxCaption = "Zenderia Active Directory User Agent";
        /// <summary>
        /// Format slots: {0} is the Windows user name and {1} is the database path.
        /// </summary>
        static string InsufficientPermissionsToDBFileErrorString =
            "User '{0}' has insufficient permissions to file '{1}'.\n\nAgent cannot function without read+write permission to this file, and will now exit.";


        /// <summary>
        /// Writes the permissions message to the log and, in an interactive session only, shows it
        /// in a message box. A service therefore never blocks on a dialog.
        /// </summary>
        private static void ReportInsufficientPermissionsToDatabase()
        {
            string currentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;            
            string errString = string.Format(InsufficientPermissionsToDBFileErrorString,
                    currentUser, FileName 
                );

            // At this point the database usually can't be written. Logging's insert fails, sets
            // its status, and the text goes to MimeDex.LogToAppLog instead.
            DB.Logging( LoggingSeverity.error, string.Format( "[2051] - {0}", errString ) );
            
            if ( Environment.UserInteractive )
            {
                // The message box is owned by a new TopMost form, so it shows above other windows
                // instead of behind them.
                MessageBox.Show( new Form { TopMost = true }, errString, InsufficientPermissionsToDBMessageBoxCaption );
            }
        }
                    
        /// <summary>
        /// Builds a fresh name-to-value table from every settings row except StaleData, turning
        /// NULL values into "". When the query fails or the table is empty it logs 0200 and returns
        /// an empty Hashtable. The static constructor assigns the result to SysSettings.
        /// </summary>
        public static Hashtable GetSystemSettingsCache()
        {
            // Opens Con if needed, so this method can also be called when the connection has not
            // been opened yet.
            if (Con.State != ConnectionState.Open)
                Con.Open();
            var settings = new Hashtable();

            var stat = "";
            var SQL = "SELECT setting, value FROM settings";
            SqlCeResultSet results = null;

            DB.ExecuteQuery(ref results, SQL, ref stat);
            // When stat is set, results is null. The || short-circuits first, so HasRows is never
            // read on null.
            if (stat != "" || !results.HasRows)
            {
                DB.Logging(LoggingSeverity.error, "[0200] - Unable to get settings. - " + stat);
            }
            else
            {
                while (results.Read())
                {
                    string key = results.GetString(0);
                    string val = results.IsDBNull(1) ? "" : results.GetString(1);
                    // StaleData is kept out of this cache, and GetSetting doesn't cache it either,
                    // so readers get it from the table. SaveSetting still stores whatever it
                    // writes into the cache.
                    if (key != "StaleData")
                    {
                        // setting is the primary key, so Add never sees a duplicate key here.
                        settings.Add(results.GetString(0), val);
                    }
                }
            }
            // Disposal errors are swallowed, so a failed Dispose cannot discard the settings
            // already read.
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }

            return settings;
        }

        /// <summary>
        /// Reads one setting straight from the table and refreshes its cache entry, except for
        /// StaleData. A failed query, a missing row and a NULL value all return "", and the first
        /// two also log 0200, so callers cannot tell these cases apart by the return value.
        /// </summary>
        public static string GetSetting(string SettingName)
        {
            var Output = "";
            var Stat = "";

            // The name is inlined with its single quotes doubled by PrepForSql: a name of it's
            // becomes 'it''s' in the SQL.
            var SQL = "SELECT value FROM settings WHERE setting='" + PrepForSql(SettingName) + "'";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "" || !results.HasRows)
            {
                DB.Logging(LoggingSeverity.error, "[0200] - Unable to get setting '" + SettingName + "'. - " + Stat);
                // results is null when the query failed, so it is disposed only when it exists,
                // and the method returns early.
                if (results != null) results.Dispose();
                return "";
            }
            // HasRows was checked above, so ReadFirst lands on the single row matched by the
            // primary key.
            results.ReadFirst();
            Output = results.IsDBNull(0) ? "" : results.GetString(0);
            if (SettingName != "StaleData")
            {
                SysSettings[SettingName] = Output;
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return Output;
        }

        /// <summary>
        /// Returns domain mapped to string[] { username, encrypted password, IV } from the saved AD
        /// server table. When several servers share a domain, the first row read wins. Query
        /// failure logs 0204 and returns null; an empty table gives an empty Hashtable.
        /// </summary>
        public static Hashtable GetDomainCredentials()
        {
            var RetVal = new Hashtable();

            var Stat = "";
            string SQL = "SELECT domain, username, password, password_iv_bytes FROM active_directory_servers";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0204] - Error retreiving domain credentials: " + Stat);
                RetVal = null;
            }
            else
            {
                // All four columns are read as strings without IsDBNull checks, so these rows are
                // expected to have values in each of them.
                while (results.Read())
                {
                    string KeyName = results.GetString(0);
                    string uname = results.GetString(1);
                    string pass = results.GetString(2);
                    string iv = results.GetString( 3 );
                    string[] credentials = new[] { uname, pass, iv };
                    // A later row for an already-seen domain is dropped instead of overwriting the
                    // first one or throwing on a duplicate key.
                    if (!RetVal.ContainsKey(KeyName))
                        RetVal.Add(KeyName, credentials);
                }
            }

            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Uses the "AD" type, so UpdateServerLastReported stamps active_directory_servers and then
        /// its pending twin.
        /// </summary>
        public static void UpdateADLastReported(string ServerName)
        {
            UpdateServerLastReported("AD", ServerName);
        }

        /// <summary>
        /// Stamps the server's last_polled with the current local time on the saved table, then on
        /// the pending table. The pending update is skipped when the first update fails.
        /// </summary>
        public static void UpdateADLastPolled(string ServerName)
        {
            string Stat = "";
            string SQL = "";

            // first update the "saved" table
            SQL = "UPDATE active_directory_servers SET last_polled='" + DateTime.Now.ToString(usDate) + "' WHERE host=@p0";
            // ServerName is passed through the params array and bound as @p0, so it needs no
            // PrepForSql. Only the time is written into the SQL text.
            DB.ExecuteNonQuery(SQL, ref Stat, ServerName);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0245] - Unable to update last polled for " + ServerName + ": " + Stat);
                return;
            }

            // update the pending table
            Stat = "";
            SQL = "UPDATE pending_active_directory_servers SET last_polled='" + DateTime.Now.ToString(usDate) + "' WHERE host=@p0";
            DB.ExecuteNonQuery(SQL, ref Stat, ServerName);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0245] - Unable to update last polled for (p)" + ServerName + ": " + Stat);
                return;
            }
        }

        /// <summary>
        /// Counts rows for the host in the pending AD server table and returns whether there is at
        /// least one. Because Exists starts as true, a failed query logs 0210 and reports the
        /// server as already saved.
        /// </summary>
        public static bool CheckADServerSaved(string ServerName)
        {
            var Stat = "";
            // The pending table is checked, not the saved one, so a server added since the last
            // sync already counts as saved.
            string SQL = "SELECT COUNT(*) FROM pending_active_directory_servers WHERE host = '" + PrepForSql(ServerName) + "' ";
            bool Exists = true;
            int Count = 0;
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0210] - Unable to determine if AD server " + ServerName + " exists in config: " + Stat);
            }
            else
            {
                // COUNT(*) always returns one row, so ReadFirst needs no HasRows check.
                results.ReadFirst();
                Count = results.GetInt32(0);
                Exists = Count > 0;
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return Exists;
        }

        /// <summary>
        /// Returns the hosts in the saved AD server table whose real_time is 1, skipping NULL
        /// hosts. A failed query logs 0211 and returns null; no matches give an empty list.
        /// </summary>
        public static List<string> GetADServersToListenTo()
        {
            var RetVal = new List<string>() { };
            var Stat = "";
            var SQL = "SELECT host FROM active_directory_servers WHERE real_time=1";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0211] - Unable to get real-time servers: " + Stat);
                RetVal = null;
            }
            else
            {


                while (results.Read())
                {
                    if (!results.IsDBNull(0))
                        RetVal.Add(results.GetString(0));
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Returns { ipaddr, username, domain } for each user_ip_mappings row in which all three
        /// values are non-NULL. A failed query returns null; an empty table gives an empty list.
        /// </summary>
        public static List<String[]> GetWindowsMachinesWithUserMappings()
        {
            var retVal = new List<String[]>() { };
            var stat = "";
            var sql = "SELECT ipaddr, username, domain FROM user_ip_mappings ";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, sql, ref stat);
            if (stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0211] - Unable to get Windows machines with user mappings: " + stat);
                retVal = null;
            }
            else
            {


                while (results.Read())
                {
                    if (!results.IsDBNull(0) && !results.IsDBNull(1) && !results.IsDBNull(2))
                    {
                        retVal.Add(new String[] { results.GetString(0), results.GetString(1), results.GetString(2) });
                    }
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns host mapped to a Hashtable of that server's fields from the saved AD server
        /// table, with the text values trimmed. A failed query returns null, and an empty table
        /// also returns null, so callers need a null check either way. UpdateDB guards with ?? for
        /// this reason.
        /// </summary>
        public static Hashtable GetAllADServers()
        {
            Hashtable RetVal = new Hashtable();
            var SQL = "SELECT host, domain, username, password, password_iv_bytes, last_reported, real_time, server_status, os, local_login_ip FROM active_directory_servers";
            var Stat = "";
            string val = "";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0212] - Unable to retrieve list of AD servers: " + Stat);
                RetVal = null;
            }
            else
            {
                // An empty table returns null rather than an empty Hashtable.
                if (!results.HasRows) RetVal = null;
                while (results.Read())
                {
                    Hashtable ThisEntry = new Hashtable();
                    // server_status, rt_status and password_iv_bytes are nchar columns, which pad
                    // values with spaces to their full width. Trim strips that padding, so a
                    // status of ok stored in nchar(12) comes back as "ok".
                    ThisEntry.Add("host", results.GetString(0).Trim());
                    ThisEntry.Add("domain", results.GetString(1).Trim());
                    ThisEntry.Add("username", results.GetString(2).Trim());
                    ThisEntry.Add("password", results.GetString(3).Trim());
                    ThisEntry.Add("password_iv_bytes", results.GetString(4).Trim());
                    // last_reported is formatted with the current culture, not usDate, so this
                    // text follows the machine's regional format. NULL becomes "".
                    val = results.IsDBNull(5) ? "" : results.GetDateTime(5).ToString().Trim();
                    ThisEntry.Add("last_reported", val);
                    // Any non-zero value reads as enabled. 1 gives "1" and then "true", 2 also
                    // gives "true", and NULL gives "0" and then "false".
                    val = results.IsDBNull(6) ? "0" : results.GetInt32(6).ToString();
                    val = val == "0" ? "false" : "true";
                    ThisEntry.Add("real_time", val);
                    ThisEntry.Add("server_status", results.GetString(7).Trim());
                    ThisEntry.Add("os", results.GetString(8).Trim());
                    ThisEntry.Add("local_login_ip", results.GetString(9).Trim());
                    // The key is the trimmed host. A second row with the same trimmed host makes
                    // Hashtable.Add throw ArgumentException, which this method does not catch.
                    RetVal.Add(ThisEntry["host"], ThisEntry);
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Runs a count query and returns true only when the count is 6 or more. Six is the number
        /// of columns zenderia_dcs has once password and password_iv_bytes exist, so fewer columns
        /// means the two password columns are missing. Query failure or no rows gives false.
        /// </summary>
        public static bool checkIfDCPasswordColumnsExist(string countQuery)
        {
            bool RetVal = false;
            var Stat = "";

            SqlCeResultSet results = null;
            // countQuery is run as given. It is built by checkIfDCPasswordColumnsAlreadyExist and
            // contains no caller input.
            DB.ExecuteQuery(ref results, countQuery, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[2055] Failed to execute DC-Password related count query");
                RetVal = false;
            }
            else if (results.HasRows)
            {
                results.ReadFirst();
                var count = results.GetInt32(0);
                // For the DC table as CreateDB builds it, the count is 6 (host, server_status,
                // last_reported, data_format, password, password_iv_bytes), which gives true. A
                // four-column table gives false.
                bool isDCPasswordAvailable = count >= 6;
                if (isDCPasswordAvailable)
                    RetVal = true;
            }

            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Returns true only when both the saved and the pending DC table pass the column count.
        /// The &amp;&amp; skips the pending query when the saved table already fails.
        /// </summary>
        public static bool checkIfDCPasswordColumnsAlreadyExist()
        {
            string zenderiaDCsCountQuery = "SELECT count(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'zenderia_dcs' ";
            string pendingZenderiaDCsCountQuery = @"SELECT count(*) FROM   INFORMATION_SCHEMA.COLUMNS WHERE  TABLE_NAME = 'pending_zenderia_dcs'";
            if (checkIfDCPasswordColumnsExist(zenderiaDCsCountQuery) && checkIfDCPasswordColumnsExist(pendingZenderiaDCsCountQuery))
                return true;

            return false;
        }

        /// <summary>
        /// Sets server_status for one host, first in the pending table and then in the saved table,
        /// mapping "" to "unknown". If the pending update fails, it logs 0213 and returns without
        /// touching the saved table. An update that matches no host changes nothing and reports no
        /// error.
        /// </summary>
        public static void UpdateADServerStatus(string HostName, string ServerStatus)
        {
            string Stat = "";
            var SQL = "";

            // Only an empty string becomes "unknown". A null ServerStatus passes through
            // PrepForSql, which writes it as ''.
            if (ServerStatus == "") ServerStatus = "unknown";

            // first - update the PENDING table
            SQL = @"UPDATE pending_active_directory_servers SET server_status = '" + PrepForSql(ServerStatus) + "' " +
                    "WHERE (host = '" + PrepForSql(HostName) + "')";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0213] - Unable to update server status: " + Stat + " - [" + SQL + "]");
                return;
            }
            // then, if there's an update to the last saved config, wites that, too.

            Stat = "";

            // Stat was cleared just before this, because ExecuteNonQuery writes to it only on
            // failure. Leftover text from the first statement would otherwise be read as a failure
            // here.
            SQL = @"UPDATE active_directory_servers SET server_status = '" + PrepForSql(ServerStatus) + "' " +
                    "WHERE (host = '" + PrepForSql(HostName) + "')";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0213] - Unable to update server status: " + Stat + " - [" + SQL + "]");
                return;
            }
        }

        /// <summary>
        /// Same order and rules as UpdateADServerStatus, but for rt_status.
        /// </summary>
        public static void UpdateADServerRTStatus(string HostName, string RTStatus)
        {
            string Stat = "";

            var SQL = "";

            if (RTStatus == "") RTStatus = "unknown";


            SQL = @"UPDATE pending_active_directory_servers SET rt_status = '" + PrepForSql(RTStatus) + "' " +
                    "WHERE (host = '" + PrepForSql(HostName) + "')";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0213] - Unable to update server real-time status (p): " + Stat);
                return;
            }

            Stat = "";
            SQL = @"UPDATE active_directory_servers SET rt_status = '" + PrepForSql(RTStatus) + "' " +
                    "WHERE (host = '" + PrepForSql(HostName) + "')";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0213] - Unable to update server real-time status: " + Stat);
                return;
            }
        }

        /// <summary>
        /// Writes only to the pending AD server table. An empty OriginalName inserts a new row with
        /// both statuses set to 'pending'. Any other OriginalName updates the row with that host,
        /// so a rename works by passing the old name there and the new one in NewName. The saved
        /// table changes only when SyncPendingTableChanges copies the pending table over it.
        /// </summary>
        public static void UpsertADServer(string OriginalName, string NewName, string NewUsername, string NewPassword, string passwordIVBytesBase64, string NewDomainName, bool NewRealTimeBool, string newOS, string LocalLoginIP)
        {
            string SQL = "";
            string Stat = "";
            // real_time is stored as 1 or 0. GetAllADServers and GetADServerInfo map every
            // non-zero value back to "true".
            var RTval = NewRealTimeBool ? "1" : "0";
            if (OriginalName == "")
            {
                SQL = "INSERT INTO pending_active_directory_servers (host, server_status, rt_status, domain, username, password, password_iv_bytes, real_time, os, local_login_ip)"
                        + " VALUES ('" + PrepForSql(NewName) + "','pending','pending','" + PrepForSql(NewDomainName) + "','" + PrepForSql(NewUsername) + "','" + PrepForSql(NewPassword) + "','" + PrepForSql(passwordIVBytesBase64) + "','" + RTval + "','" + PrepForSql(newOS) + "', " +
                        "'" + PrepForSql(LocalLoginIP) + "')";
            }
            else
            {
                // Updating a host that is not in the pending table affects zero rows and is not
                // reported as a failure.
                SQL = @"UPDATE pending_active_directory_servers set
                        host='" + PrepForSql(NewName) + "', " +
                        "domain='" + PrepForSql(NewDomainName) + "', " +
                        "username='" + PrepForSql(NewUsername) + "', " +
                        "password='" + PrepForSql(NewPassword) + "', " +
                        "password_iv_bytes='" + PrepForSql(passwordIVBytesBase64) + "', " +
                        "real_time='" + RTval + "', " +
                        "os='" + PrepForSql(newOS) + "', " +
                        "local_login_ip='" + PrepForSql(LocalLoginIP) + "' " +
                        "WHERE host='" + PrepForSql(OriginalName) + "'";
            }
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0214] - Unable to insert AD Server " + NewName + ": " + Stat);
            }
        }

        /// <summary>
        /// Deletes only from the pending table. The server leaves the saved table when
        /// SyncPendingTableChanges next replaces it.
        /// </summary>
        public static void RemoveADServer(string ServerName)
        {
            var SQL = @"DELETE FROM pending_active_directory_servers WHERE host='" + PrepForSql(ServerName) + "'";
            string Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0215] - Unable to remove AD Server: " + Stat);
            }
        }

        /// <summary>
        /// Reads one host from the saved table when UseSavedTable is true, otherwise from the
        /// pending table. Unlike GetAllADServers it does not trim values, so nchar padding stays on
        /// server_status, and the "host" entry is the name the caller passed rather than the stored
        /// value. A failed query logs 0216 and returns null.
        /// </summary>
        public static Hashtable GetADServerInfo(string ServerName, bool UseSavedTable)
        {
            var TableName = UseSavedTable ? "active_directory_servers" : "pending_active_directory_servers";
            string SQL = "SELECT host, domain, username, password, password_iv_bytes, " +
                        "last_reported, real_time, server_status, os, local_login_ip " +
                    "FROM " + TableName + " " +
                    "WHERE host = '" + PrepForSql(ServerName) + "' ";

            string Stat = "";
            Hashtable RetVal = new Hashtable();
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0216] - Unable to get information for  " + ServerName + "[AD] ");
                RetVal = null;
            }
            else
            {
                // The return value of ReadFirst is not checked, so callers pass a host known to
                // exist in the chosen table.
                results.ReadFirst();
                RetVal.Add("host", ServerName);
                RetVal.Add("domain", results.GetString(1));
                RetVal.Add("username", results.GetString(2));
                RetVal.Add("password", results.GetString(3));
                RetVal.Add( "password_iv_bytes", results.GetString( 4 ));
                string val;
                val = results.IsDBNull(5) ? "" : results.GetDateTime(5).ToString();
                RetVal.Add("last_reported", val);

                // Uses the same mapping as GetAllADServers: NULL or 0 gives "false" and any other
                // number gives "true".
                val = results.IsDBNull(6) ? "0" : results.GetInt32(6).ToString();
                val = val == "0" ? "false" : "true";
                RetVal.Add("real_time", val);
                RetVal.Add("server_status", results.GetString(7));
                RetVal.Add("os", results.GetString(8));
                RetVal.Add("local_login_ip", results.GetString(9));
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Checks pending_zenderia_dcs. As with AD servers, a query failure reports the DC as
        /// already saved.
        /// </summary>
        public static bool CheckZenderiaDCSaved(string ServerName)
        {
            bool Exists = true;

            var Stat = "";
            string SQL = "SELECT COUNT(*) FROM pending_zenderia_dcs WHERE host = '" + PrepForSql(ServerName) + "' ";
            int Count = 0;
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0218] - Unable to determine if DC already saved: " + Stat);
                Exists = true;
            }
            else
            {
                results.ReadFirst();
                Count = results.GetInt32(0);
                Exists = Count > 0;
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return Exists;
        }

        /// <summary>
        /// Adds a DC to the pending DC table with its host lowercased and server_status written as
        /// 'pending'. The password and its IV are stored as given, quote-escaped. A failure logs
        /// 0219 and is not returned to the caller.
        /// </summary>
        public static void InsertZenderiaDC(string ServerName, int DataFormat, string ServerStatus, string Password, string PasswordIVBytes)
        {
            string Stat = "";
            ServerName = ServerName.ToLower();
            if (ServerStatus == "") ServerStatus = "unknown";
            var SQL = @"INSERT INTO pending_zenderia_dcs (host, server_status, data_format, password, password_iv_bytes) " +
                    "values ('" + PrepForSql(ServerName) + "','pending','" + DataFormat + "','" + PrepForSql(Password) + "','" + PrepForSql(PasswordIVBytes) + "')";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0219] - Unable to insert DC " + ServerName + ".");
            }
        }

        /// <summary>
        /// Updates one DC in the pending table and then in the saved table, using the same SET
        /// clause for both. data_format is included only when DataFormat &gt; 0, and an empty
        /// status becomes "unknown". For DataFormat 0, status "ok" and host dc1 the text is UPDATE
        /// ... set  server_status='ok' WHERE (host='dc1'  ). With DataFormat 2 it adds
        /// data_format='2', before the status. A failed pending update returns before the saved
        /// table is touched.
        /// </summary>
        public static void UpdateZenderiaDC(string ServerName, int DataFormat, string ServerStatus)
        {
            string Stat = "";
            var SQL = "UPDATE pending_zenderia_dcs set ";

            if (ServerStatus == "") ServerStatus = "unknown";
            if (DataFormat > 0)
            {
                SQL = SQL + " data_format='" + DataFormat + "',";
            }
            if (ServerStatus != null)
            {
                SQL += " server_status='" + PrepForSql(ServerStatus);
            }
            SQL += "' WHERE (host='" + PrepForSql(ServerName) + "'  )";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0219] - Unable to update server (p)" + ServerName + ": " + Stat);
                return;
            }

            Stat = "";
            // Stat was cleared just before, so only a failure of this second update is logged with
            // the saved-table wording.
            SQL = "UPDATE zenderia_dcs set ";

            if (DataFormat > 0)
            {
                SQL = SQL + " data_format='" + DataFormat + "',";
            }
            if (ServerStatus != null)
            {
                SQL += " server_status='" + PrepForSql(ServerStatus);
            }
            SQL += "' WHERE (host='" + PrepForSql(ServerName) + "'  )";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0219] - Unable to update server " + ServerName + ": " + Stat);
            }
        }

        /// <summary>
        /// Deletes only from the pending DC table. The saved DC table loses the row on the next
        /// SyncPendingTableChanges.
        /// </summary>
        public static void RemoveZenderiaDC(string ServerName)
        {
            var SQL = @"DELETE FROM pending_zenderia_dcs WHERE host='" + PrepForSql(ServerName) + "'";
            string Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0220] - Unable to Remove DC " + ServerName + ".");
            }
        }

        /// <summary>
        /// Returns host mapped to a Hashtable of that DC's fields from the saved DC table, with
        /// NULL columns turned into "". Unlike GetAllADServers, an empty table gives an empty
        /// Hashtable, not null. A failed query logs 0221 and returns null.
        /// </summary>
        public static Hashtable GetAllZenderiaDCs()
        {
            Hashtable RetVal = new Hashtable();
            var SQL = "SELECT host, server_status, last_reported, data_format, password, password_iv_bytes FROM zenderia_dcs";
            string Stat = "";
            string val = "";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0221] - Unable to retrieve SFDCs: " + Stat);
                RetVal = null;
            }
            else
            {

                while (results.Read())
                {
                    Hashtable thisDC = new Hashtable();
                    thisDC.Add("host", results.GetString(0));
                    val = results.IsDBNull(1) ? "" : results.GetString(1);
                    thisDC.Add("server_status", val);
                    val = results.IsDBNull(2) ? "" : results.GetDateTime(2).ToString();
                    thisDC.Add("last_reported", val);
                    // data_format is a tinyint column, so it is read with GetByte and turned into
                    // decimal text, for example "2".
                    val = results.IsDBNull(3) ? "" : results.GetByte(3).ToString();
                    thisDC.Add("data_format", val);
                    val = results.IsDBNull(4) ? "" : results.GetString(4); //password
                    thisDC.Add("password", val);
                    val = results.IsDBNull(5) ? "" : results.GetString(5); //password_iv_bytes
                    thisDC.Add("password_iv_bytes", val);
                    // Keyed by the stored host. Two rows with the same host make Add throw
                    // ArgumentException.
                    RetVal.Add(results.GetString(0), thisDC);
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Uses the "DC" type, so UpdateServerLastReported stamps the saved DC table and then its
        /// pending twin.
        /// </summary>
        public static void UpdateDCLastReported(string ServerName)
        {
            UpdateServerLastReported("DC", ServerName);
        }

        /// <summary>
        /// Builds a case-insensitive set of excluded accounts from the saved exclusion table. A row
        /// with a domain becomes user@domain, and a row without one becomes just the user name. The
        /// value " " is only a placeholder, since callers test keys. Rows with a NULL username are
        /// skipped. A failed query logs 0205 and returns null.
        /// </summary>
        public static Hashtable GetExcludedUsers()
        {
            Hashtable RetVal = CollectionsUtil.CreateCaseInsensitiveHashtable();
            string SQL = "SELECT username , domain FROM excluded_users ";

            var Stat = "";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0205] - Error retreiving excluded users: " + Stat);
                RetVal = null;
            }
            else
            {

                while (results.Read())
                {

                    if (results.IsDBNull(0)) continue;
                    string key = results.GetString(0);

                    if (!results.IsDBNull(1))
                        key = key + "@" + results.GetString(1);

                    // Lowercasing plus the case-insensitive comparer means lookups match whatever
                    // case the caller uses. Each added entry is also written to the log at debug
                    // severity.
                    RetVal.Add(key.ToLower(), " ");
                    DB.Logging(LoggingSeverity.debug, "[0206] - " + key + " excluded. ");
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Builds a set of excluded addresses from the saved table, skipping NULL and empty values.
        /// The value " " is a placeholder. A failed query logs 0208 and returns null.
        /// </summary>
        public static Hashtable GetExcludedAddresses()
        {
            Hashtable RetVal = new Hashtable();
            string SQL = "SELECT address FROM excluded_addresses ";

            var Stat = "";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0208] - Error retreiving excluded addresses: " + Stat);
                RetVal = null;
            }
            else
            {

                while (results.Read())
                {
                    string Key = results.IsDBNull(0) ? "" : results.GetString(0);
                    if (Key != "")
                    {
                        // Uses the default case-sensitive Hashtable, unlike GetExcludedUsers, so
                        // address keys are matched exactly.
                        RetVal.Add(Key, " ");
                        DB.Logging(LoggingSeverity.debug, "[0207] - " + Key + " excluded.");
                    }
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Replaces the pending address list with the keys of NewValues; the values are ignored. It
        /// first deletes every pending row, then inserts one row per non-empty key. On the first
        /// failed insert it returns false, leaving the rows inserted so far, and the earlier delete
        /// is not undone. It returns true only when every statement succeeded.
        /// </summary>
        public static bool UpdateExcludedAddressesFromFileContents(Hashtable NewValues)
        {
            var Stat = "";
            var SQL = "";

            // first, clear out what's there
            SQL = @"DELETE FROM pending_excluded_addresses";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0240] - Error importing addresses: " + Stat);
                return false;
            }

            // then, add new stuff
            foreach (DictionaryEntry HT in NewValues)
            {
                string NewAddress = HT.Key.ToString();
                if (NewAddress != "")
                {
                    // address is nvarchar(39) in the table CreateDB builds, so a longer key makes
                    // this insert fail and the method return false.
                    SQL = @"INSERT INTO pending_excluded_addresses (address) 
                            values('" + PrepForSql(NewAddress) + "')";
                    Stat = "";
                    DB.ExecuteNonQuery(SQL, ref Stat);
                    if (Stat != "")
                    {
                        DB.Logging(LoggingSeverity.error, "[0240] - Error importing addresses: " + Stat + " - [" + SQL + "]");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the pending user exclusions with entries parsed from the keys of NewValues.
        /// Each key must have the form "user","domain", including the outer quotes. It deletes
        /// first and then inserts row by row, returning false at the first failure just as the
        /// address import does.
        /// </summary>
        public static bool UpdateExcludedUsersFromFileContents(Hashtable NewValues)
        {
            var Stat = "";
            var SQL = "";

            // first, clear out what's there
            SQL = @"DELETE FROM pending_excluded_users";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0241] - Error importing addresses: " + Stat + " - [" + SQL + "]");
                return false;
            }

            // then, add new stuff
            foreach (DictionaryEntry HT in NewValues)
            {
                // Splits on the three-character separator "," (quote, comma, quote). The key
                // "user1","example" becomes the two parts "user1 and example", without the outer
                // quotes. A key without the separator leaves ThisLine with one element, and
                // reading ThisLine[1] then throws IndexOutOfRangeException out of this method.
                string[] ThisLine = HT.Key.ToString().Split(new String[] { "\",\"" }, StringSplitOptions.None);
                // Substring(1) drops the leading quote and Substring(0, Length - 1) drops the
                // trailing one, giving user1 and example.
                string Username = ThisLine[0].Substring(1);
                string DomainName = ThisLine[1].Substring(0, ThisLine[1].Length - 1);

                // Entries with an empty user name are skipped. An empty domain is stored as ''.
                if (Username != "")
                {
                    SQL = @"INSERT INTO pending_excluded_users (username, domain) 
                            values('" + PrepForSql(Username) + "','" + PrepForSql(DomainName) + "')";
                    Stat = "";
                    DB.ExecuteNonQuery(SQL, ref Stat);
                    if (Stat != "")
                    {
                        DB.Logging(LoggingSeverity.error, "[0241] - Error importing addresses: " + Stat + " - [" + SQL + "]");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the non-empty saved excluded addresses as a list. Unlike GetExcludedAddresses, a
        /// failed query returns an empty list instead of null: results stays null, the loop guard
        /// skips reading, and the warning 0242 is logged after the loop.
        /// </summary>
        public static List<string> GetExcludedAddressesForExport()
        {
            List<string> RetVal = new List<string>();

            String Stat = "";
            String SQL = @"SELECT address FROM excluded_addresses";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            while (results != null && results.Read())
            {
                String Key = results.IsDBNull(0) ? "" : results.GetString(0);
                if (Key != "")
                {
                    RetVal.Add(Key);
                }
            }
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0242] - Unable to get excluded addresses for export: " + Stat);
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Returns string[] { username, domain } for each saved exclusion with a non-empty user
        /// name, turning a NULL domain into "". A failed query logs 0241 and returns null.
        /// </summary>
        public static ArrayList GetExcludedUsersForExport()
        {
            ArrayList RetVal = new ArrayList();
            String Stat = "";
            String SQL = @"SELECT username, domain FROM excluded_users";

            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0241] - unable to get excluded users for export: " + Stat);
                RetVal = null;
            }
            else
            {


                while (results.Read())
                {
                    string Username = results.IsDBNull(0) ? "" : results.GetString(0);
                    string DomainName = results.IsDBNull(1) ? "" : results.GetString(1);
                    if (Username != "")
                    {
                        RetVal.Add(new String[] { Username, DomainName });
                    }
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        public static void ClearMessageLog(bool IncludingDebug)
        {
            // When IncludingDebug is false, only debug rows survive, because the condition keeps
            // severity = 'debug'.
            var SQL = IncludingDebug ? "DELETE FROM agent_log " : "DELETE FROM agent_log where severity <> 'debug' ";
            var Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0223] - SQL error: " + Stat + " - [" + SQL + "]");
            }
        }

        /// <summary>
        /// Writes a debug row only when ThisMessageLevel is at or below the DebugLogLevel setting.
        /// With the setting at "1", a level 2 message returns immediately and a level 1 message is
        /// written. A missing setting converts to 0, so only levels of 0 or less pass. Unlike
        /// Logging, the message is not cut to 255 characters. A message too long for the column
        /// makes the insert fail, and both the failure and the message then go to
        /// MimeDex.LogToAppLog.
        /// </summary>
        public static void DebugLogging(string Message, int ThisMessageLevel)
        {

            // Convert.ToInt16 gives 0 for null and throws FormatException for text that is not a
            // number, so the setting must hold an integer string.
            int CurrentMessageLevel = System.Convert.ToInt16(SysSettings["DebugLogLevel"]);
            if (CurrentMessageLevel < ThisMessageLevel) return;

            String Stat = "";
            try
            {
                DB.ExecuteNonQuery("INSERT INTO agent_log (time, severity, message) VALUES ('" + DateTime.Now.ToString(usDate) + "','debug','" + PrepForSql(Message) + "')", ref Stat);
            }
            catch
            {
            }
            // When the database write failed, both the failure and the original message go to the
            // application log, so nothing is lost.
            if (Stat != "")
            {
                MimeDex.LogToAppLog("[0299] - Unable to write to application database: " + Stat, LoggingSeverity.error);
                MimeDex.LogToAppLog(Message, LoggingSeverity.debug);
            }
        }

        public static void Logging(string message)
        {
            Logging(LoggingSeverity.information, message);
        }

        /// <summary>
        /// Only debug severity uses Level, routing through DebugLogging's threshold. Other
        /// severities ignore Level and go to the two-argument overload.
        /// </summary>
        public static void Logging(LoggingSeverity Severity, string Message, int Level)
        {
            if (Severity == LoggingSeverity.debug)
            {
                DebugLogging(Message, Level);
                return;
            }

            DB.Logging(Severity, Message);
        }

        /// <summary>
        /// Empty or whitespace messages are ignored. Longer messages are cut to fit the
        /// 255-character message column: text over 255 characters keeps its first 250 characters
        /// plus " ...".
        /// </summary>
        public static void Logging(LoggingSeverity Severity, string Message)
        {
            // Message is trimmed without a null check, so a null message throws
            // NullReferenceException here.
            if (Message.Trim() == "")
            {
                return;
            }
            if (String.IsNullOrEmpty(Message.Trim()))
            {
                return;
            }
            if (String.IsNullOrWhiteSpace(Message.Trim()))
            {
                return;
            }
            if (Message.Length > 255)
            {
                // A 300-character message keeps its first 250 characters plus " ...", 254
                // characters in all. PrepForSql later doubles quotes only inside the SQL text, so
                // the stored length is unchanged.
                Message = Message.Substring(0, 250) + " ...";
            }

            bool ToAppLog = false;
            String Stat = "";
            // Convert.ToBoolean turns a null (missing) setting into false and parses "True" or
            // "False". Before the cache is loaded, during the static constructor, this gives
            // false.
            ToAppLog = System.Convert.ToBoolean(SysSettings["LogToAppLog"]);

            // If the user set the message cache to 0, don't bother storing logs
            object CacheObject = SysSettings["MessageCacheSize"];
            // "0 (do not keep)" returns here, which skips the insert and the application
            // event log fallback below.
            if (CacheObject != null && CacheObject.ToString() == "0 (do not keep)")
            {
                return;
            }
            Stat = "";
            // Written with its namespace because, inside DB, the bare name Logging resolves to
            // this class's Logging methods rather than the type.
            string SevString = QuariLor.Logging.LoggingSeverityToLegacyString(Severity);
            var SQL = "INSERT INTO agent_log (time, severity, message) VALUES ('" + DateTime.Now.ToString(usDate) + "','" + SevString + "','" + PrepForSql(Message) + "')";
            try
            {
                DB.ExecuteNonQuery(SQL, ref Stat);
            }
            catch
            {
                // An exception escaping the write also forces the application-log copy, though
                // ExecuteNonQuery normally reports errors through Stat instead.
                ToAppLog = true;
            }
            finally
            {
                // Runs in finally, so a failed insert reported through Stat always writes the 0299
                // error to the application log before the message itself.
                if (Stat != "")
                {
                    ToAppLog = true;
                    MimeDex.LogToAppLog("[0299] - Unable to write to application database: " + Stat, LoggingSeverity.error);
                }
            }
            // When configured, or when writing to the DB table failed, log to the windows application event log.
            if (ToAppLog) MimeDex.LogToAppLog(Message, Severity);
        }

        /// <summary>
        /// Returns { latest log time, row count } for agent_log, excluding debug rows when
        /// ShowDebug is false. Both strings start at the Unix epoch and "0". An empty table gives a
        /// NULL MAX(time), and the epoch stays. Any time not after the epoch is also shown as the
        /// epoch. A failed query logs 0239 and returns the defaults.
        /// </summary>
        public static string[] GetLogLabelInfo(bool ShowDebug)
        {
            DateTime Beginning = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            string[] RetVal = new[] { Beginning.ToString(), "0" };
            string Stat = "";
            var SQL = "SELECT MAX(time), count(*) FROM agent_log";
            if (!ShowDebug) SQL += " WHERE severity<>'debug' ";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0239] - Unable to read latest log entry: " + Stat);
            }
            else
            {
                results.ReadFirst();

                DateTime newres = results.IsDBNull(0) ? Beginning : results.GetDateTime(0);

                // DateTime comparison uses ticks only, so the Unspecified value read from the
                // database compares directly with the UTC epoch.
                RetVal[0] = newres > Beginning ? newres.ToString() : Beginning.ToString();
                RetVal[1] = results.GetInt32(1).ToString();
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Returns string[] { time, severity, message } for each log row, oldest first, leaving out
        /// debug rows unless ShowDebugging is true. Times use the current culture. A failed query
        /// logs 0225 and returns null.
        /// </summary>
        public static ArrayList GetAllAgentLogEvents(bool ShowDebugging)
        {
            ArrayList RetVal = new ArrayList();
            var Stat = "";
            string SQL = "SELECT time, severity, message FROM agent_log ";
            SQL += ShowDebugging ? "" : " WHERE severity <> 'debug' ";
            SQL += " ORDER BY time ASC ";
            SqlCeResultSet results = null;

            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0225] - Error retrieving log information: " + Stat);
                RetVal = null;
            }
            else
            {

                while (results.Read())
                {
                    string[] ThisLog = new string[] { results.GetDateTime(0).ToString(), results.GetString(1), results.GetString(2) };
                    RetVal.Add(ThisLog);
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Runs the four prunes in sequence. Each one logs its own failure and returns, so a
        /// failure in one does not stop the next.
        /// </summary>
        public static void PruneAgentLogs()
        {
            DB.PruneDebugLogs();
            DB.PruneUserLogs();
            DB.PruneEventRecordLog();
            DB.PruneLocalUserIPMappings();

        }

        public static void PruneDebugLogs()
        {
            // Debug rows are always kept for 7 days, whatever MessageCacheSize says.
            DateTime Now = DateTime.Now;

            String Beginning = Now.Subtract(new TimeSpan(7, 0, 0, 0)).ToString(usDate);
            // The cutoff is inlined as en-US text and compared against the datetime column, so
            // rows with a time earlier than now minus 7 days and debug severity are removed.
            String SQL = @"DELETE FROM agent_log where time<'" + Beginning + "' and severity='debug' ";
            var Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0233] - Unable to truncate debug logs: " + Stat);
            }
        }

        /// <summary>
        /// Keeps non-debug rows for the number of days chosen in MessageCacheSize. "all (never
        /// delete)" keeps them all; any other value not listed falls back to one day. A missing
        /// setting makes ToString throw.
        /// </summary>
        public static void PruneUserLogs()
        {
            var LogPrefs = SysSettings["MessageCacheSize"].ToString();
            int ThisDaysHistory = 1;
            if (LogPrefs == "7 days") ThisDaysHistory = 7;
            if (LogPrefs == "14 days") ThisDaysHistory = 14;
            if (LogPrefs == "30 days") ThisDaysHistory = 30;
            if (LogPrefs == "60 days") ThisDaysHistory = 60;
            if (LogPrefs == "90 days") ThisDaysHistory = 90;
            // This check comes after the day mapping, so "all (never delete)" returns before any
            // SQL runs. "0 (do not keep)" is not in the list, falls back to 1 day, and deletes
            // older rows here, while Logging stops adding new rows for that value.
            if (LogPrefs == "all (never delete)") return;
            TimeSpan ThisSpan = new TimeSpan(ThisDaysHistory, 0, 0, 0);
            DateTime Now = System.DateTime.Now;

            // With "14 days", the cutoff is now minus 14 days, and every non-debug row older than
            // that is deleted.
            String Beginning = Now.Subtract(ThisSpan).ToString(usDate);
            String SQL = @"DELETE FROM agent_log where time<'" + Beginning + "' and severity<>'debug' ";
            var Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0234] - Unable to truncate agent logs: " + Stat);
            }

        }

        /// <summary>
        /// useUserOverride false ignores the user's regional customizations even when en-US is the
        /// current culture. usDate's one-argument constructor would pick them up in that case.
        /// </summary>
        private static System.Globalization.CultureInfo s_EN_US_Culture = new System.Globalization.CultureInfo("en-US", false);

        /// <summary>
        /// Keeps the latest reported event time per (AD server, DC) pair in last_reported_data.
        /// With no row for the pair, it inserts one. With a stored time older than
        /// LastEventThisPoll, it updates it. With a stored time that is equal or newer, it leaves
        /// the row as is, so the stored time never moves backwards through this method.
        /// </summary>
        public static void UpdateReportingState(string ADServerName, string DCName, DateTime LastEventThisPoll)
        {
            
            String LastEventTimeReported = LastEventThisPoll.ToString(s_EN_US_Culture);
            String SQL = "SELECT last_event_reported from last_reported_data " +
                    "WHERE ad_server='" + PrepForSql(ADServerName) + "' AND zenderia_dc='" + PrepForSql(DCName) + "'";
            String Stat = "";
            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0229][1] - Unable to update reporting state. (" + ADServerName + " -> " + DCName + " ): " + Stat);
            }
            else
            {
                // A row whose stored time is NULL also takes the INSERT branch, the same as a
                // missing row.
                if (results.ReadFirst() && !results.IsDBNull(0))
                {
                    // When this comparison is false, SQL still holds the SELECT, so the
                    // ExecuteNonQuery below runs that read again and changes nothing.
                    if (LastEventThisPoll > results.GetDateTime(0))
                    {
                        SQL = "UPDATE last_reported_data SET " +
                                "last_event_reported='" + LastEventTimeReported + "' " +
                                "WHERE ad_server='" + PrepForSql(ADServerName) + "' AND zenderia_dc='" + PrepForSql(DCName) + "'  ";
                    }
                }
                else
                {
                    SQL = "INSERT INTO last_reported_data (ad_server, zenderia_dc, last_event_reported) " +
                            "VALUES('" + PrepForSql(ADServerName) + "','" + PrepForSql(DCName) + "','" + LastEventTimeReported + "')";
                }
                Stat = "";
                DB.ExecuteNonQuery(SQL, ref Stat);
                if (Stat != "")
                {
                    DB.Logging(LoggingSeverity.warning, "[0229][2] - Unable to update reporting state. (" + ADServerName + " -> " + DCName + " - " + LastEventTimeReported + " ): " + Stat);
                }
            }

            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns where the next report interval for an (AD server, DC) pair begins: the stored
        /// last_event_reported, but never earlier than now minus MaxADPollLength. With "1 hour", a
        /// stored time 90 minutes ago is raised to 60 minutes ago, and one 10 minutes ago is
        /// returned as is. A missing row, a NULL value or a failed query returns now minus the poll
        /// length.
        /// </summary>
        public static DateTime GetBeginningOfReportInterval(string ADServer, string ZenderiaDC)
        {
            var Stat = "";

            // A missing MaxADPollLength setting makes ToString throw NullReferenceException.
            string MaxPollLength = SysSettings["MaxADPollLength"].ToString();

            DateTime RetVal = new DateTime();

            DateTime Now = System.DateTime.Now;


            int ThisPollLength = 0;
            switch (MaxPollLength)
            {
                case "1 minute": 
                    ThisPollLength = 1; 
                    break;
                case "5 minutes": 
                    ThisPollLength = 5; 
                    break;
                case "10 minutes":
                    ThisPollLength = 10;
                    break;
                case "30 minutes":
                    ThisPollLength = 30;
                    break;
                case "1 hour": 
                    ThisPollLength = 60; 
                    break;
                case "2 hours": 
                    ThisPollLength = 120; 
                    break;
                // Any value not listed, including "4 hours" or an empty string, uses 240 minutes.
                // GetMostRecentEventTime maps the same setting differently.
                default:
                    ThisPollLength = 240;
                    break;
            }

            TimeSpan Duration = new TimeSpan(0, ThisPollLength, 0);

            Now = Now.Subtract(Duration);
            string SQL = "SELECT last_event_reported FROM last_reported_data " +
                    "WHERE ad_server='" + PrepForSql(ADServer) + "' AND zenderia_dc='" + PrepForSql(ZenderiaDC) + "' ";

            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0230] - Unable to retrieve last time records from " + ZenderiaDC + " were reported to " + ADServer + ": " + Stat);
                RetVal = Now;
            }
            else if (results.ReadFirst() && !results.IsDBNull(0))
            {
                RetVal = results.GetDateTime(0);
                if (RetVal < Now) RetVal = Now;
            }
            else
            {
                RetVal = Now;
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Resets server_status, and for AD servers also rt_status, to 'unknown' in the saved
        /// tables for every host except localhost. Failures are logged at debug severity through
        /// the two-argument Logging, so DebugLogLevel does not filter them.
        /// </summary>
        public static void InitServerStatuses()
        {
            var Stat = "";
            var SQL = "";

            SQL = "UPDATE active_directory_servers SET server_status='unknown', rt_status='unknown' WHERE host<>'localhost' ";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
                DB.Logging(LoggingSeverity.debug, "[0217] - Unable to init server status (AD).");

            SQL = "UPDATE zenderia_dcs SET server_status='unknown' WHERE host<>'localhost' ";
            Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
                DB.Logging(LoggingSeverity.debug, "[0217] - Unable to init server status (DC).");

        }

        /// <summary>
        /// Copies each saved table over its pending twin. The two server table copies use "*" and
        /// so also run InitServerStatuses, which therefore runs twice per call.
        /// </summary>
        public static void InitShadowTables()
        {
            DB.MoveTableContents("active_directory_servers", "pending_active_directory_servers");
            DB.MoveTableContents("zenderia_dcs", "pending_zenderia_dcs");
            // The exclusion tables have IDENTITY idx columns, which an INSERT cannot write to.
            // Copying only the named data columns lets the destination number its own idx.
            DB.MoveTableContents("excluded_users", "pending_excluded_users", "username, domain");
            DB.MoveTableContents("excluded_addresses", "pending_excluded_addresses", "address");
        }

        /// <summary>
        /// Copies every pending table over its saved table, making the edits staged in the pending
        /// tables take effect.
        /// </summary>
        public static void SyncPendingTableChanges()
        {
            // INSERT ... SELECT * matches columns by position. In the layout CreateDB builds, the
            // two server tables differ only in the sixth column's name (processed_last_event
            // against last_pinged), and both are datetime, so values move between those two
            // columns.
            DB.MoveTableContents("pending_active_directory_servers", "active_directory_servers");
            DB.MoveTableContents("pending_zenderia_dcs", "zenderia_dcs");
            DB.MoveTableContents("pending_excluded_users", "excluded_users", "username, domain");
            DB.MoveTableContents("pending_excluded_addresses", "excluded_addresses", "address");
        }

        public static void MoveTableContents(string SourceTable, string DestinationTable)
        {
            MoveTableContents(SourceTable, DestinationTable, "*", true);
        }

        public static void MoveTableContents(string SourceTable, string DestinationTable, string Fields)
        {
            MoveTableContents(SourceTable, DestinationTable, Fields, false);
        }

        /// <summary>
        /// Replaces DestinationTable's rows with SourceTable's: a DELETE, then an INSERT ... SELECT
        /// of Fields. Both statements run under one LOCK hold but not in one transaction, so an
        /// INSERT failure leaves the destination empty and is logged as 0249.
        /// ForceInitServerStatuses runs InitServerStatuses afterwards even when the copy failed.
        /// </summary>
        public static void MoveTableContents(string SourceTable, string DestinationTable, string Fields, bool ForceInitServerStatuses)
        {
            String Stat = "";

            List<string> SQL = new List<string>() { };
            SQL.Add("DELETE FROM " + DestinationTable);
            if (Fields == "*")
            {
                SQL.Add("INSERT INTO " + DestinationTable + " SELECT " + Fields + " FROM " + SourceTable);
            }
            else
            {
                // With Fields "address" this builds INSERT INTO excluded_addresses (address)
                // SELECT address FROM pending_excluded_addresses.
                SQL.Add("INSERT INTO " + DestinationTable + " (" + Fields + ") SELECT " + Fields + " FROM " + SourceTable);
            }

            DB.ExecuteMultipleNonQueries(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0249] - Unable to populate " + DestinationTable + ": " + Stat);
            }

            if (ForceInitServerStatuses) DB.InitServerStatuses();
        }

        /// <summary>
        /// "DC" targets zenderia_dcs; any other type targets active_directory_servers. The pending
        /// twin is named with the "pending_" prefix. Both are stamped with the same time value.
        /// </summary>
        public static void UpdateServerLastReported(string ServerType, string Name)
        {
            // Any ServerType other than exactly "DC", including "AD", selects the AD server
            // tables.
            bool isDC = ServerType == "DC";

            string TableName = isDC ? "zenderia_dcs" : "active_directory_servers";
            String Stat = "";
            String Val = "";
            String SQL = "";
            SqlCeResultSet results = null;

            // One timestamp is taken and reused, so both tables get the identical value.
            Val = DateTime.Now.ToString(usDate);
            SQL = "UPDATE " + TableName + " set last_reported = '" + Val + "' " +
                    "WHERE  host = '" + PrepForSql(Name) + "'";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0246] - Error updating last reported time for " + ServerType + " " + Name + ": " + Stat);
            }

            // The pending table name is built by adding the "pending_" prefix to the saved name,
            // which the CreateDB schema follows for both server types.
            SQL = "UPDATE pending_" + TableName + " set last_reported = '" + Val + "' " +
                    "WHERE  host = '" + PrepForSql(Name) + "'";
            Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0246] - Error updating last reported time for " + ServerType + " " + Name + ": " + Stat);
            }

            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Upgrades a database whose stored revision differs from currentSchemaRevision, choosing
        /// steps by that stored revision. 2.3.1 and 2.4.0 get the DC password columns. 2.1.0 gets
        /// wider AD password columns, local_login_ip and lowercased exclusions. 2.1.0 and 2.2.0 get
        /// the default file ACL again. Anything earlier than 2.2.1 gets password_iv_bytes and
        /// re-encrypted AD passwords. The early returns skip the revision write, so the next start
        /// retries those steps. IV-step failures are only logged, and the revision is still bumped.
        /// A revision that matches none of the steps is only relabelled.
        /// </summary>
        public static void UpdateDB()
        {
            // SysSettings must already be loaded. The static constructor runs
            // GetSystemSettingsCache before calling this.
            var CurrentRevision = SysSettings["DBSchemaRevision"].ToString();

            string Stat;

            if ((CurrentRevision == "2.3.1" || CurrentRevision == "2.4.0"))
            {
                Stat = "";
                
                //Before schema update check if these columns already exists
                bool isColumnExistsAlready = checkIfDCPasswordColumnsAlreadyExist();
                // The column check keeps a second run from failing because the columns already
                // exist, for example after an earlier attempt added them without saving the new
                // revision.
                if (!isColumnExistsAlready)
                {
                    // Both ALTERs share Stat, and ExecuteNonQuery sets it only on failure, so a
                    // failure in either one leaves it non-empty for the check below.
                    DB.ExecuteNonQuery("ALTER TABLE zenderia_dcs ADD COLUMN [password] nvarchar(255) NULL, password_iv_bytes nchar(12) NULL", ref Stat);
                    DB.ExecuteNonQuery("ALTER TABLE pending_zenderia_dcs ADD COLUMN [password] nvarchar(255) NULL, password_iv_bytes nchar(12) NULL", ref Stat);
                    DB.Logging(LoggingSeverity.debug, "[2053] DC-Password support related schema altered");
                    if (Stat != "")
                    {
                        DB.Logging("There were issues bringing the database up to date. Stop Service. Close UI. Delete database file. " +
                                     "Restart UI. Details follow.");
                        return;
                    }
                }
                else
                {
                    DB.Logging(LoggingSeverity.debug, "[2054] DC-Password support related schema already existed");
                }
            }

            if ((CurrentRevision == "2.1.0"))
            {
                var Stat1 = "";
                var Stat2 = "";
                String Stat3 = "";
                String Stat4 = "";
                String Stat5 = "";

                // Each statement gets its own status variable, so all five run even when an
                // earlier one fails, and each failure is logged separately under its number.
                DB.ExecuteNonQuery("ALTER TABLE active_directory_servers ALTER COLUMN password nvarchar(255) ", ref Stat1);
                DB.ExecuteNonQuery("ALTER TABLE pending_active_directory_servers ALTER COLUMN password nvarchar(255) ", ref Stat2);
                DB.ExecuteNonQuery("ALTER TABLE pending_active_directory_servers ADD COLUMN local_login_ip nvarchar(64) NOT NULL DEFAULT '' ", ref Stat3);
                DB.ExecuteNonQuery("ALTER TABLE active_directory_servers ADD COLUMN local_login_ip nvarchar(64)NOT NULL DEFAULT ''", ref Stat4);
                // Lowercases stored exclusions, matching the lowercased keys GetExcludedUsers
                // builds.
                DB.ExecuteNonQuery("UPDATE excluded_users SET username=LOWER(username), domain=LOWER(domain) ", ref Stat5);
                if (Stat1 != "" || Stat2 != "" || Stat3 != "" || Stat4 != "" || Stat5 != "")
                {
                    DB.Logging("There were issues bringing the database up to date. Stop Service. Close UI. Delete database file. " +
                                 "Restart UI. Details follow.");
                    if (Stat1 != "") DB.Logging("[9999] - (1) " + Stat1);
                    if (Stat2 != "") DB.Logging("[9999] - (2) " + Stat2);
                    if (Stat3 != "") DB.Logging("[9999] - (3) " + Stat3);
                    if (Stat4 != "") DB.Logging("[9999] - (4) " + Stat4);
                    if (Stat5 != "") DB.Logging("[9999] - (5) " + Stat5);
                    return;
                }
            }

            if (CurrentRevision == "2.1.0" || CurrentRevision == "2.2.0")
            {
                // Reapplies the ACL that PlaceDefaultDBFilePermissions builds to an existing file.
                // Init applies it only when it creates or moves the file.
                if (File.Exists(FileName))
                {
                    PlaceDefaultDBFilePermissions( FileName );
                    DB.Logging(LoggingSeverity.information, string.Format("[2049] - Modified access permissions of agent configuration file at {0}.", FileName));
                }
            }

            // Only add in the extra encryption initial vector bits,
            // if the schema revision is earlier than the one which introduced the encryption initial vector bits.
            if ( SchemaVersionEarlierThan( CurrentRevision, schemaRevisionEncryptionBitsDeglobalized ) )
            {
                Stat = "";
                // The saved table is altered first. If that fails, the pending table and the
                // passwords are left as they are.
                DB.ExecuteNonQuery( "ALTER TABLE active_directory_servers ADD COLUMN password_iv_bytes nchar(12) NOT NULL DEFAULT ''", ref Stat );
                if ( !string.IsNullOrEmpty( Stat ) )
                {
                    DB.Logging( string.Format( "[9998] - Failure altering database from {0} to {1}: {2}.", CurrentRevision, currentSchemaRevision, Stat ) );
                }
                else
                {
                    Stat = "";
                    DB.ExecuteNonQuery( "ALTER TABLE pending_active_directory_servers ADD COLUMN password_iv_bytes nchar(12) NOT NULL DEFAULT ''", ref Stat );

                    if ( !string.IsNullOrEmpty( Stat ) )
                    {
                        DB.Logging( string.Format( "[9997] - Failure altering database from {0} to {1}: {2}.", CurrentRevision, currentSchemaRevision, Stat ) );
                    }
                    else
                    {
                        // GetAllADServers returns null both for an empty table and for a failed
                        // query. The ?? turns that into an empty loop.
                        Hashtable knownADServers = DB.GetAllADServers();
                        foreach ( DictionaryEntry currentADServer in knownADServers ?? new Hashtable() )
                        {
                            Hashtable adServerData = currentADServer.Value as Hashtable;

                            var encryptedPassword = (string)adServerData["password"];
                            // Decrypts with the legacy scheme, then encrypts again with
                            // Encrypt3DES, which returns a fresh IV through its out parameter.
                            // Each server row therefore gets its own IV.
                            var plainPassword =
                                DorriMex.LegacyDecrypt3DES( encryptedPassword );

                            string encryptInitializationVector;
                            string reencryptedPassword =
                                DorriMex.Encrypt3DES( plainPassword, out encryptInitializationVector );

                            // Only the saved AD server table is rewritten here. The row is matched
                            // by the trimmed host that GetAllADServers returned.
                            string sqlUpdate =
                                "UPDATE active_directory_servers set password='" +
                                DB.PrepForSql( reencryptedPassword ) +
                                "', password_iv_bytes='" + encryptInitializationVector + "' WHERE host='" +
                                DB.PrepForSql( (string)adServerData["host"] ) + "'";
                            DB.ExecuteNonQuery( sqlUpdate, ref Stat );

                            if ( !string.IsNullOrEmpty( Stat ) )
                            {
                                DB.Logging(
                                    string.Format( "[9996 - Failure altering database from {0} to {1}: {2}.",
                                        CurrentRevision,
                                        currentSchemaRevision, Stat ) );
                            }
                        }
                    }
                }
            }

            // SaveSetting updates both the table row and the cache, so later reads in this process
            // see the new revision.
            DB.SaveSetting("DBSchemaRevision", currentSchemaRevision);
            SysSettings["DBSchemaRevision"] = currentSchemaRevision;//adding to local settings so that it can be fetched from  getSettings
        }

        /// <summary>
        /// Creates a new database file and builds the full schema and default settings on a
        /// separate connection, running the statements one by one in array order. The first failing
        /// statement stops the rest and leaves a partly built file. The outcome is written only to
        /// MimeDex.LogToAppLog, whether it succeeded or not. Errors are caught here and not thrown
        /// to Init.
        /// </summary>
        public static void CreateDB()
        {
            var Success = false;
            var Details = "";
            SqlCeEngine engine = null;
            SqlCeConnection cn = null;
            SqlCeCommand command = null;
            try
            {
                engine = new SqlCeEngine(ConnectionString);
                engine.CreateDatabase();
                cn = new SqlCeConnection(ConnectionString);
                cn.Open();
                command = new SqlCeCommand("", cn);


                // Each ALTER or INDEX statement must follow the CREATE TABLE it refers to. The
                // settings rows include DBSchemaRevision set to currentSchemaRevision, so a fresh
                // file does not trigger UpdateDB on the next check.
                string[] commands = new[] { 
                "CREATE TABLE [user_ip_mappings] ( [ipaddr] nvarchar(64) NOT NULL, [username] nvarchar(256) NOT NULL, [time] datetime NOT NULL, [domain] nvarchar(128) NOT NULL, [last_verified] datetime NULL);" 
                ,"ALTER TABLE [user_ip_mappings] ADD CONSTRAINT [PK__user_ip_mappings__01] PRIMARY KEY ([ipaddr],[username],[domain]) "
                ,"CREATE TABLE [zenderia_dcs] (  [host] nvarchar(64) NULL, [server_status] nvarchar(12) NULL, [last_reported] datetime NULL, [data_format] tinyint NULL, [password] nvarchar(255) NULL, [password_iv_bytes] nchar(12) NULL)" 
                ,"CREATE TABLE [pending_zenderia_dcs] (  [host] nvarchar(64) NULL, [server_status] nvarchar(12) NULL, [last_reported] datetime NULL, [data_format] tinyint NULL, [password] nvarchar(255) NULL, [password_iv_bytes] nchar(12) NULL)" 
                ,"CREATE TABLE [last_reported_data] (  [ad_server] nvarchar(128) NOT NULL, [zenderia_dc] nvarchar(128) NOT NULL, [last_event_reported] datetime NULL) "
                ,"ALTER TABLE [last_reported_data] ADD CONSTRAINT [PK_last_reported_data] PRIMARY KEY ([ad_server],[zenderia_dc]) "
                ,"CREATE TABLE [pending_excluded_users] ( [username] nvarchar(255) NULL, [domain] nvarchar(255) NULL, [idx] bigint NOT NULL IDENTITY (1,1)); " 
                ,"CREATE TABLE [excluded_users] ( [username] nvarchar(255) NULL, [domain] nvarchar(255) NULL, [idx] bigint NOT NULL IDENTITY (1,1)); " 
                ,"ALTER TABLE [excluded_users] ADD CONSTRAINT [PK__excluded_users__01] PRIMARY KEY ([idx]);" 
                ,"CREATE UNIQUE INDEX [UQ_excluded_users_01] ON [excluded_users] ([username] ASC,[domain] ASC);  "
                ,"CREATE TABLE [pending_excluded_addresses] (  [address] nvarchar(39) NOT NULL, [idx] bigint NOT NULL  IDENTITY (4,1)) "
                ,"CREATE TABLE [excluded_addresses] (  [address] nvarchar(39) NOT NULL, [idx] bigint NOT NULL  IDENTITY (4,1)) "
                ,"ALTER TABLE [excluded_addresses] ADD CONSTRAINT [PK__excluded_addresses__01] PRIMARY KEY ([idx]) "
                ,"CREATE TABLE [event_records] (  [time] datetime NOT NULL, [account] nvarchar(128) NULL, [address_v4] nvarchar(15) NULL, [address_v6] nvarchar(39) NULL, [type] nvarchar(16) NULL, [ad_server] nvarchar(128) NULL) "
                ,"CREATE INDEX [time_index] ON [event_records] ([time] DESC) "
                ,@"CREATE TABLE [agent_log] (  [id] bigint NOT NULL  IDENTITY (2715,1), [time] datetime NULL, [severity] nvarchar(11) NULL, [message] nvarchar(255) NULL) "
                ,"CREATE UNIQUE INDEX [UQ__agent_log__01] ON [agent_log] ([id] ASC) "
                ,"CREATE TABLE [active_directory_servers] (  [host] nvarchar(128) NULL, [server_status] nchar(12) NULL, [rt_status] nchar(12) NULL, [last_reported] datetime NULL, [last_polled] datetime NULL, [processed_last_event] datetime NULL, [domain] nvarchar(255) NULL, [username] nvarchar(64) NULL, [password] nvarchar(255) NULL, [real_time] int NULL, [os] nvarchar(16) NULL, local_login_ip nvarchar(64) NOT NULL DEFAULT '', [password_iv_bytes] nchar(12) NULL)" 
                ,"CREATE TABLE [pending_active_directory_servers] (  [host] nvarchar(128) NULL, [server_status] nchar(12) NULL, [rt_status] nchar(12) NULL, [last_reported] datetime NULL, [last_polled] datetime NULL, [last_pinged] datetime NULL, [domain] nvarchar(255) NULL, [username] nvarchar(64) NULL, [password] nvarchar(255) NULL, [real_time] int NULL, [os] nvarchar(16) NULL, local_login_ip nvarchar(64) NOT NULL DEFAULT '', [password_iv_bytes] nchar(12) NULL)" 
                ,"CREATE TABLE [settings] (  [setting] nvarchar(100) NOT NULL, [value] nvarchar(256) NULL) "
                ,"ALTER TABLE [settings] ADD CONSTRAINT [PK_settings] PRIMARY KEY ([setting]) "
                ,@"INSERT INTO [settings] ([setting],[value]) VALUES (N'UniqueName',N'" + Properties.Resources.DefaultAgentNameString + "') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'ADServerPollingInterval',N'1 minute') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'MessageCacheSize',N'all (never delete)') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'DCPollingInterval',N'60 minutes') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'WorkstationPollingInterval',N'30 minutes') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'ApplicationPath',N'') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'HeartbeatInterval',N'180000') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'DBMaintInterval',N'60000') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'StaleData',N'0') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'ShowDebug',N'False') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'MaxADPollLength',N'1 hour') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'LogToAppLog',N'False') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'SupportUnicode',N'0') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'DBSchemaRevision',N'" + currentSchemaRevision + "') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'DebugLogLevel',N'1') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'ServiceProcessPriority',N'Normal') "
                ,"INSERT INTO [settings] ([setting],[value]) VALUES (N'LocalLoginIP',N'') "


             };

                // One command object is reused, changing only CommandText, so each statement runs
                // on the same open connection.
                for (int i = 0; i < commands.Count(); i++)
                {
                    command.CommandText = commands[i];
                    command.ExecuteNonQuery();
                }
                Success = true;
                Details = "[0237] - Database created.";
            }
            catch (System.Exception e)
            {
                Success = false;
                Details = "[0238] - Could not create Database: " + e.Message;
            }
            finally
            {
                // Disposal happens in finally, so the engine, command and connection are released
                // whether creation succeeded or failed. Close and Dispose errors are swallowed so
                // they cannot hide the real outcome.
                if (engine != null)
                {
                    try
                    {
                        engine.Dispose();
                    }
                    catch
                    {
                    }
                }
                if (command != null)
                {
                    try
                    {
                        command.Dispose();
                    }
                    catch
                    {
                    }
                }
                if (cn != null)
                {
                    try
                    {
                        cn.Close();
                        cn.Dispose();
                    }
                    catch
                    {
                    }
                }

                // Reached on both paths, so every CreateDB call leaves an entry, either 0237 or
                // 0238, in the application log.
                LoggingSeverity sv = (Success ? LoggingSeverity.information : LoggingSeverity.error);
                MimeDex.LogToAppLog(Details, sv);
            }
        }

        /// <summary>
        /// Updates an existing settings row and then the cache. An UPDATE that matches no row adds
        /// nothing to the table, and a failed UPDATE is logged as 0201. In both cases the cache
        /// line still stores the new value.
        /// </summary>
        public static void SaveSetting(string SettingName, string SettingValue)
        {
            String Stat = "";
            var SQL = "UPDATE settings set value ='" + PrepForSql(SettingValue) + "' WHERE setting = '" + PrepForSql(SettingName) + "' ";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0201] - Error while saving setting '" + SettingName + "' [" + SettingValue + "]: " + Stat);
            }
            SysSettings[SettingName] = SettingValue;
        }

        public static void Shrink()
        {
            DB.DBShrink();
        }

        /// <summary>
        /// Shrinks the database file with a separate engine built on a plain Data Source string,
        /// returning "success" or the exception's full text. A failure is also logged as 0248.
        /// </summary>
        public static String DBShrink()
        {
            try
            {
                string cstrEngine = @"Data Source=" + FileName;
                SqlCeEngine engine = new SqlCeEngine(cstrEngine);
                engine.Shrink();
                engine.Dispose();
                return "success";
            }
            catch (Exception e)
            {
                DB.Logging(LoggingSeverity.error, "[0248] - Unable to shrink database.");
                return e.ToString();
            }

        }

        /// <summary>
        /// All statements go through LOCK on the one shared connection. Errors come back as text in
        /// stat instead of being thrown. Values are passed as parameters @p0, @p1, ...
        /// </summary>
        public static void ExecuteNonQuery(string SQL, ref string stat, params object[] values)
        {
            lock (LOCK)
            {
                try
                {
                    DB._ExecuteNonQuery(SQL, ref stat, values);
                }
                catch (Exception e)
                {
                    // Also catches exceptions raised outside the inner try, such as building the
                    // command or binding parameters, so the caller always gets them as text in
                    // stat.
                    stat = e.ToString();
                }

            }
        }

        /// <summary>
        /// Runs one statement on Con and writes the full exception text into stat on failure. The
        /// caller must already hold LOCK; both public wrappers do.
        /// </summary>
        private static void _ExecuteNonQuery(string SQL, ref string stat, params object[] values)
        {
            SqlCeCommand _command = new SqlCeCommand(SQL, Con);
            // values[0] binds to @p0, values[1] to @p1, and so on. UpdateADLastPolled passes the
            // host this way as @p0.
            for (int i = 0; i < values.Length; i++) _command.Parameters.AddWithValue("@p" + i, values[i]);
            try
            {

                _command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                stat = e.ToString();
            }
            finally
            {
                if (_command != null)
                {
                    try
                    {
                        _command.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs a query on Con and hands back a result set through Results, or null with the
        /// exception text in stat. Only the execute call holds LOCK. Callers read the rows
        /// afterwards, outside the lock, and dispose the set themselves.
        /// </summary>
        public static void ExecuteQuery(ref SqlCeResultSet Results, string SQL, ref string stat)
        {
            var _command = new SqlCeCommand(SQL, Con);
            // Results is cleared first, so a failed query always leaves null behind. That is why
            // callers check stat before touching Results.
            Results = null;
            try
            {
                lock (LOCK)
                {
                    try
                    {
                        // The Scrollable option is what lets callers move with ReadFirst and read
                        // HasRows.
                        Results = _command.ExecuteResultSet(ResultSetOptions.Scrollable);
                    }
                    catch (Exception e)
                    {
                        stat = e.ToString();
                    }
                }
            }
            finally
            {
                if (_command != null)
                {
                    try
                    {
                        _command.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs a list of statements under one LOCK hold, so no other statement on Con can slip in
        /// between them, for example between a DELETE and its INSERT. It is not a transaction. It
        /// keeps going after a failure, and stat ends with the text of the last failure. Statements
        /// that succeed afterwards do not clear it.
        /// </summary>
        public static String ExecuteMultipleNonQueries(List<string> SQL, ref string stat)
        {
            lock (LOCK)
            {
                foreach (string ThisSQL in SQL)
                {
                    try
                    {
                        DB._ExecuteNonQuery(ThisSQL, ref stat);
                    }
                    catch (Exception e)
                    {
                        // An exception reaching this catch stores only its Message, while failures
                        // inside _ExecuteNonQuery store the full ToString text.
                        stat = e.Message;
                    }
                }
            }
            return stat;
        }

        public static void Open()
        {
            DB.Con.Open();
        }

        /// <summary>
        /// Close and Dispose errors are swallowed. Con keeps the disposed object afterwards; it is
        /// not set to null.
        /// </summary>
        public static void Close()
        {
            if (DB.Con != null)
            {
                try
                {
                    DB.Con.Close();
                    DB.Con.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Accepts "mapping", "event" or "state", each emptying one table. Any other value leaves
        /// SQL as "", which is still passed to ExecuteNonQuery.
        /// </summary>
        public static void ClearCache(string which)
        {
            var Stat = "";
            String SQL = "";

            if (which == "mapping") SQL = "DELETE FROM user_ip_mappings";
            if (which == "event") SQL = "DELETE FROM event_records";
            if (which == "state") SQL = "DELETE FROM last_reported_data";

            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0232] - Error clearing cache (" + which + "): " + Stat);
            }
        }

        /// <summary>
        /// Inserts one event_records row per record, tagged with ReportingServer. The time is
        /// formatted with the en-US culture that has overrides off. An empty list returns before
        /// any SQL runs. Each insert is a separate statement, so a failure is logged and the loop
        /// moves on to the next record.
        /// </summary>
        public static void PersistEventRecords(string ReportingServer, List<SFEventRecord> EventRecords)
        {
            if (EventRecords.Count == 0) return;
            string Stat = "";
            String SQL = "";
            foreach (SFEventRecord ThisRecord in EventRecords)
            {
                string ThisReportTime = ThisRecord.ReportTime.ToString(s_EN_US_Culture);
                SQL = "INSERT INTO event_records (time, account, address_v4, address_v6, type, ad_server) " +
                        "VALUES('" + ThisReportTime + "','" + PrepForSql(ThisRecord.Account) + "','" +
                            PrepForSql(ThisRecord.AddressV4) + "','" + PrepForSql(ThisRecord.AddressV6) + "','" + PrepForSql(ThisRecord.TypeToReport) + "','" + PrepForSql(ReportingServer) + "')";
                DB.ExecuteNonQuery(SQL, ref Stat);
                if (Stat != "")
                {
                    DB.Logging(LoggingSeverity.warning, "[0226] - Unable to write to log events: [" + SQL + "]: '" + Stat + "'.");
                }
            }
        }

        /// <summary>
        /// Keeps only 8 hours of event records. Rows with a time earlier than now minus 8 hours are
        /// deleted.
        /// </summary>
        public static void PruneEventRecordLog()
        {
            DateTime Now = System.DateTime.Now;

            String Beginning = Now.Subtract(new TimeSpan(8, 0, 0)).ToString(usDate);
            String SQL = @"DELETE FROM event_records where time<'" + Beginning + "'  ";
            var Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0235] - Unable to prune event records: " + Stat);
            }

        }

        /// <summary>
        /// Removes user/IP mappings last verified more than 8 hours ago. A row with a NULL
        /// last_verified fails the comparison under SQL's NULL rules and is kept.
        /// </summary>
        public static void PruneLocalUserIPMappings()
        {
            DateTime Now = System.DateTime.Now;
            String Beginning = Now.Subtract(new TimeSpan(8, 0, 0)).ToString(usDate);
            String SQL = @"DELETE FROM user_ip_mappings where last_verified<'" + Beginning + "'  ";
            var Stat = "";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0236] - Unable to prune user/ip mappings: " + Stat);
            }

        }

        /// <summary>
        /// Returns the event records of one AD server with times from StartTime to EndTime, both
        /// ends inclusive, ordered by time. A failed query logs 0227 and returns null.
        /// </summary>
        public static List<SFEventRecord> GetEventRecords(string ADServer, DateTime StartTime, DateTime EndTime)
        {
            List<SFEventRecord> RetVal = new List<SFEventRecord>() { };

            string stat = "";
            // SELECT * returns the columns in CreateDB's order: time, account, address_v4,
            // address_v6, type, ad_server. The reads below rely on those positions and leave
            // ad_server (index 5) unread.
            string SQL = @"SELECT * FROM event_records
                            WHERE time >='" + StartTime.ToString(usDate) + @"' AND time<='" + EndTime.ToString(usDate) + @"'
                            AND ad_server= '" + PrepForSql(ADServer) + @"'
                            ORDER BY time";

            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref stat);
            if (stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0227] - Unable to retrieve records: " + stat);
                RetVal = null;
            }
            else
            {
                while (results.Read())
                {
                    // A NULL time is replaced by the current time when the record is read.
                    DateTime Time = results.IsDBNull(0) ? DateTime.Now : results.GetDateTime(0);
                    string Account = results.IsDBNull(1) ? "" : results.GetString(1);
                    string AddressV4 = results.IsDBNull(2) ? "" : results.GetString(2);
                    string AddressV6 = results.IsDBNull(3) ? "" : results.GetString(3);
                    string Type = results.IsDBNull(4) ? "" : results.GetString(4);
                    RetVal.Add(new SFEventRecord(Time, Account, AddressV4, AddressV6, Type));
                }
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Returns the newest event time stored for an AD server, but never earlier than now minus
        /// MaxADPollLength. Any setting value not listed here, including "1 minute" and "5
        /// minutes", maps to 480 minutes, unlike GetBeginningOfReportInterval. With "2 hours", a
        /// newest event 3 hours old is raised to 2 hours ago. No rows, a NULL maximum or a failed
        /// query return now minus the poll length.
        /// </summary>
        public static DateTime GetMostRecentEventTime(string ADServer)
        {
            string Stat = "";
            String maxPollLength = SysSettings["MaxADPollLength"].ToString();
            DateTime RetVal = new DateTime();
            DateTime Now = System.DateTime.Now;
            int ThisPollLength = 0;
            switch (maxPollLength)
            {
                case "10 minutes":
                    ThisPollLength = 10;
                    break;
                case "30 minutes":
                    ThisPollLength = 30;
                    break;
                case "1 hour":
                    ThisPollLength = 60;
                    break;
                case "2 hours":
                    ThisPollLength = 120;
                    break;
                case "4 hours":
                    ThisPollLength = 240;
                    break;
                default:
                    ThisPollLength = 480;
                    break;
            }
            TimeSpan Duration = new TimeSpan(0, ThisPollLength, 0);
            Now = Now.Subtract(Duration);

            String SQL = @"SELECT max(time) FROM event_records 
                    WHERE ad_server='" + PrepForSql(ADServer) + @"' ";

            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.warning, "[0228] - Unable to retrieve most recent event time for " + ADServer + ": " + Stat);
                RetVal = Now;
            }
            else if (results.ReadFirst() && !results.IsDBNull(0))
            {
                RetVal = results.GetDateTime(0);
                if (RetVal < Now) RetVal = Now;
            }
            else
            {
                RetVal = Now;
            }
            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Maps IP address to string[] { user or user@domain, time, last_verified }, with the times
        /// in the current culture. When an IP appears more than once, the first row read wins.
        /// Unlike most readers, a failed query logs 0202 and returns an empty Hashtable, not null.
        /// </summary>
        public static Hashtable GetUserIPMappings()
        {
            DB.Logging(LoggingSeverity.debug, "[2328] - Build user/IP map.");

            Hashtable RetVal = new Hashtable() { };
            // Read from actual db table of user / IP mappings

            var Stat = "";
            var SQL = "SELECT ipaddr, username, domain, time, last_verified FROM user_ip_mappings";

            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0202] - Error retreiving user/IP map data: " + Stat);
            }
            else
            {
                while (results.Read())
                {
                    String IP = results.GetString(0);
                    String UN = results.GetString(1);
                    String Dom = results.IsDBNull(2) ? "" : results.GetString(2);
                    String LT = results.GetDateTime(3).ToString();
                    String LV = results.GetDateTime(4).ToString();
                    // The domain is appended only when it is present, so a row with user bob and
                    // domain corp gives bob@corp, and one without a domain gives just bob.
                    UN += Dom != "" ? "@" + Dom : "";
                    var thisRow = new string[] { UN, LT, LV };
                    if (!RetVal.ContainsKey(IP)) RetVal.Add(IP, thisRow);
                }
            }

            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Maps address to string[] { account, time } from the machine-type event records. The rows
        /// come newest first, and only the first per address is kept, so each address maps to its
        /// most recent account. A failed query logs 0202 and returns an empty Hashtable.
        /// </summary>
        public static Hashtable GetMachineIPMappings()
        {
            DB.Logging(LoggingSeverity.debug, "[2328] - Build Windows machine/IP map.");

            Hashtable RetVal = new Hashtable() { };

            var Stat = "";
            var SQL = "SELECT time, account, address_v4, address_v6 FROM event_records WHERE (type = 'machine') order by time desc";

            SqlCeResultSet results = null;
            DB.ExecuteQuery(ref results, SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0202] - Error retreiving Machine/IP map data: " + Stat);
            }
            else
            {
                while (results.Read())
                {
                    DateTime Timestamp = results.GetDateTime(0);
                    String Account = results.GetString(1);
                    String v4 = results.GetString(2);
                    String v6 = results.GetString(3);

                    // The IPv4 address is preferred. An empty IPv4 value falls back to IPv6, and a
                    // row with both empty is keyed by "".
                    String Address = v4 == "" ? v6 : v4;

                    var thisRow = new string[] { Account, Timestamp.ToString() };
                    if (!RetVal.ContainsKey(Address)) RetVal.Add(Address, thisRow);
                }
            }

            if (results != null)
            {
                try
                {
                    results.Dispose();
                }
                catch
                {
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Sets last_verified only on the row matching all three of user name, domain and IP. When
        /// no row matches, nothing changes and no error is reported.
        /// </summary>
        public static void UpdateLastSeen(string UN, string Dom, string Addr, DateTime VerTime)
        {
            String Stat = "";
            String SQL = "UPDATE user_ip_mappings SET last_verified='" + VerTime.ToString(usDate) + "' " +
                    "WHERE username='" + PrepForSql(UN) + "' and domain='" + PrepForSql(Dom) + "' and ipaddr='" + PrepForSql(Addr) + "' ";
            DB.ExecuteNonQuery(SQL, ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0231] - Unable to update user last seen in database: " + Stat + " - [" + SQL + "]");
            }
        }

        /// <summary>
        /// Records that Addr now belongs to UN@Dom. It deletes every mapping for that IP and then
        /// inserts one row with both time and last_verified set to NewTime, so each IP holds at
        /// most one mapping afterwards. Both statements run under one LOCK hold, but a failed
        /// insert still leaves the delete in place.
        /// </summary>
        public static void UpdatePersistentUserMap(string UN, string Dom, string Addr, DateTime NewTime)
        {
            String Stat = "";
            DB.ExecuteMultipleNonQueries(
                new List<string>()
                {
                      "DELETE FROM user_ip_mappings where (ipaddr='" + PrepForSql(Addr) + "') " 
                    , "INSERT INTO user_ip_mappings (ipaddr, username, domain, time, last_verified) VALUES" + 
                        "('" + PrepForSql(Addr) + "','" + PrepForSql(UN) + "','" + PrepForSql(Dom) + "','" + NewTime.ToString(usDate) +"','" + NewTime.ToString(usDate) +"') " 
                },
                ref Stat);
            if (Stat != "")
            {
                DB.Logging(LoggingSeverity.error, "[0203] - Unable to update user map to database: " + Stat);
            }

        }

        /// <summary>
        /// Turns null into "" and doubles each single quote so the value fits inside a quoted SQL
        /// string literal: it's becomes it''s.
        /// </summary>
        public static String PrepForSql(String param)
        {
            return param == null ? "" : param.Replace("'", "''");
        }

    }
}
