using System.Data.SqlServerCe;
using System.Management;
using System.Windows.Forms;

using Microsoft.Win32;

namespace QuariLor
{
    public enum LoggingSeverity
    {
        warning, information, debug, error,
        Warning = warning, Information = information, Informational = information, Info = information, Notice = debug, Debug = debug, Error = error, Critical = error
    }
}
