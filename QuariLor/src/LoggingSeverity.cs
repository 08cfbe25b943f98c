/*
 * Severity levels passed to DB.Logging with each logged message.
 */
using System.Data.SqlServerCe;
using System.Management;
using System.Windows.Forms;

using Microsoft.Win32;

namespace QuariLor
{
    public enum LoggingSeverity
    {
        warning, information, debug, error
    }
}
