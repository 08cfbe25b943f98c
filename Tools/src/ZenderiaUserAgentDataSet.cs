using System.ComponentModel;
using System.Data;
using System.Data.SqlServerCe;

namespace Tools
{
    // The agent's settings table, shown on the settings tab.
    public class ZenderiaUserAgentDataSet : DataSet
    {
        public ZenderiaUserAgentDataSet() {
            settings = Tables.Add("settings");
            settings.Columns.Add("setting");
            settings.Columns.Add("value");
        }

        public DataTable settings { get; private set; }
    }

    // Bound by the designer to a binding source that no control uses.
    public class ZenderiaUserAgentDataSet1 : DataSet
    {
    }
}

namespace Tools.ZenderiaUserAgentDataSetTableAdapters
{
    // Fills the settings table from the agent's database.
    public class settingsTableAdapter : Component
    {
        public bool ClearBeforeFill { get; set; }

        public int Fill(DataTable dataTable) {
            if (ClearBeforeFill) {
                dataTable.Clear();
            }
            using (SqlCeConnection conn = new SqlCeConnection("DataSource=\"" + QuariLor.Properties.Resources.UserAgentDatabasePath + "\";" + "Max Database Size=" + Troubleshooter.MaxDBFileSize)) {
                conn.Open();
                using (SqlCeDataAdapter adapter = new SqlCeDataAdapter("SELECT setting, value FROM settings", conn)) {
                    return adapter.Fill(dataTable);
                }
            }
        }
    }
}
