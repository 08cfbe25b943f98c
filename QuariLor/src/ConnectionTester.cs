/*
 * Checks whether remote hosts and a MySQL data source can be reached, and reports each outcome as
 * a numeric or text status. Verify and GetRemoteOperatingSystem open a WMI scope on the host's
 * root\CIMV2 namespace, and GetRemoteOperatingSystem also reads the Win32_OperatingSystem caption.
 * GetDCStatus opens a connection to the Zenderia database and runs a test query. Passwords pass
 * through DorriMex.Decrypt3DES with the accompanying IV string before use.
 */
using Microsoft.Win32;
using System;
using System.Management;
using System.Security;
using MySql.Data.MySqlClient;

namespace QuariLor
{
    public static class ConnectionTester
    {
        /// <summary>
        /// Returns 0 when the WMI scope connects, 1 for a ManagementException, 2 for an
        /// UnauthorizedAccessException and 3 for any other exception. Each failure's full exception
        /// text goes to DB.Logging with a tag matching the code.
        /// </summary>
        public static int Verify(string ServerName, string UserName, string Password, string PasswordIVBytes, string Domain)
        {
            string error = "";
            int ret;
            try
            {
                // set up connection to remote host
                ConnectionOptions options = new ConnectionOptions();
                // Credentials are set only for a remote host, because WMI rejects explicit
                // credentials on a local connection. The password is therefore decrypted only in
                // this branch.
                if (ServerName != "localhost")
                {
                    options.Username = UserName;
                    Password = DorriMex.Decrypt3DES(Password, PasswordIVBytes);
                    options.Password = Password;
                    options.Authority = "ntlmdomain:" + Domain;
                    options.Authentication = AuthenticationLevel.PacketPrivacy;
                }
                // A two-second timeout keeps an unreachable host from stalling the check, and
                // whatever that timeout throws lands in one of the catch blocks.
                options.Timeout = new TimeSpan(0, 0, 2);

                ManagementScope scope = new ManagementScope("\\\\" + ServerName + "\\root\\CIMV2", options);
                // Connecting is the whole test; nothing in the namespace is queried.
                scope.Connect();
                options = null;
                scope = null;
                ret = 0;
            }          
            catch (ManagementException e)
            {
                error = e.ToString();
                DB.Logging(LoggingSeverity.error, "[0001] - Error connecting to " + ServerName + ": " + error);
                ret = 1;
            }
            catch (UnauthorizedAccessException e)
            {
                error = e.ToString();
                DB.Logging(LoggingSeverity.error, "[0002] - Error connecting to " + ServerName + ": " + error);
                ret = 2;
            }
            catch (Exception e)
            {
                error = e.ToString();
                DB.Logging(LoggingSeverity.error, "[0003] - Error connecting to " + ServerName + ": " + error);
                ret = 3;
            }
            error = null;
            return ret;
        }

        /// <summary>
        /// Returns 0 when the MySQL connection can't be opened, 1 when it opens but the
        /// agent_messages query throws, and 2 when the query runs.
        /// </summary>
        public static short GetDCStatus(string DCName, string Password, string PasswordIVBytes)
        {
            // get a Data Source Connection
            if (!string.IsNullOrEmpty(Password))
            {
                // A null or empty password selects the fixed fallback below instead of decryption.
                Password = DorriMex.Decrypt3DES(Password, PasswordIVBytes);
            }
            else
            {
                Password = "<DEFAULT_DB_PASSWORD>";
            }

            short ret = 0;

            // SslMode=Preferred uses TLS when the server offers it and otherwise falls back to an
            // unencrypted link.
            string cstr = "server=" + DCName + ";database=Zenderia;uid=agent_reader;password=" + Password + ";SslMode=Preferred";
            MySqlConnection cnn = new MySqlConnection(cstr);
            try
            {
                cnn.Open();
            }
            catch (Exception e)
            {
                string err = e.ToString();
                DB.Logging(LoggingSeverity.error, "[0003] - Error connecting to FMC " + DCName + ": " + err);
                // Returning here means the query step below runs only on an open connection.
                return 0;
            }

            try
            {
                //check that the agent message table can be read
                MySqlCommand myCmd = new MySqlCommand();
                myCmd.CommandText = "SELECT COUNT(*) FROM agent_messages";
                myCmd.Connection = cnn;
                MySqlDataReader reader = myCmd.ExecuteReader();
                // Executing the reader without an exception is enough to report 2; the count
                // itself is never read.
                ret = 2;
                myCmd.Dispose();
                reader.Dispose();
            }
            catch (Exception)
            {
                ret = 1;
            }
            cnn.Close();
            cnn.Dispose();
            return ret;
        }

        // returns a status code and the Operating System Name of a remote host
        public static string[] GetRemoteOperatingSystem(string hostname, string username, string password, string passwordIVBytes, string domain)
        {
            // decrypt the password
            password = DorriMex.Decrypt3DES(password, passwordIVBytes);
            // the caption of the host's operating system
            string caption = "";
            // Only ManagementException and UnauthorizedAccessException are caught. Other
            // exceptions, including any thrown by the decryption above, reach the caller.
            try
            {
                // set up a default connection
                ConnectionOptions options = new ConnectionOptions();

                if (hostname != "localhost")
                {
                    options.Username = username;
                    options.Password = password;
                    options.Authority = "ntlmdomain:" + domain;
                }

                // connect to the management scope (required for wmi objects)
                ManagementScope scope = new ManagementScope("\\\\" + hostname + "\\root\\CIMV2", options);
                scope.Connect();

                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                // If several objects come back, the caption of the last one is kept.
                foreach (ManagementObject mgmtObj in searcher.Get())
                {
                    caption = mgmtObj["Caption"].ToString();
                }

                string desOS = "";
                // The tests run in order and a later match overwrites an earlier one, so a caption
                // holding both 2008 and 2012 gives WinServer2012. A caption containing none of the
                // years returns status "0" with an empty label.
                if (caption.IndexOf("2003") > -1)
                {
                    desOS = "WinServer2003";
                }
                if (caption.IndexOf("2008") > -1)
                {
                    desOS = "WinServer2008";
                }
                if (caption.IndexOf("2012") > -1)
                {
                    desOS = "WinServer2012";
                }

                // cleanup
                scope = null;
                options = null;
                query = null;

                return new string[] { "0", desOS };
            }
            catch (ManagementException e)
            {
                // Both failures report status "1"; only the message prefix tells them apart.
                return new string[] { "1", "can't get wmi data - " + e.Message };
            }
            catch (UnauthorizedAccessException e)
            {
                return new string[] { "1", "can't connect - " + e.Message };
            }
        }
    }
}
