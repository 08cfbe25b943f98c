/*
 * Converts a LoggingSeverity value into its legacy lowercase text name; the class holds no state
 * and only hosts this static mapping.
 */
using Microsoft.Win32;
using System.Security;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using System.Runtime.Serialization.Formatters.Binary;
using System.Data.SqlServerCe;
using System.Management;
using QuariLor.Properties;

namespace QuariLor
{
    public class Logging
    {
        public static string LoggingSeverityToLegacyString(LoggingSeverity loggingSeverity)
        {
            switch (loggingSeverity)
            {
                case LoggingSeverity.warning:
                    return "warning";
                case LoggingSeverity.information:
                    return "information";
                case LoggingSeverity.debug:
                    return "debug";
                case LoggingSeverity.error:
                    return "error";
                // Reached by any value without a case, such as a number cast to LoggingSeverity
                // that names no member.
                default:
                    return "<<Unknown>>";
            }
        }
    }
}
