using System;
using System.Data;
using System.Data.SqlServerCe;

namespace GUI
{
    /// <summary>
    /// Data sets the settings window binds its grids to. Each holds one table, named as its
    /// binding source's DataMember, with the columns the grid shows and, where the grid is edited,
    /// the key its changes are written back by.
    /// </summary>
    public class ZenderiaUserAgentDataSet : DataSet
    {
        public ZenderiaUserAgentDataSet()
        {
            Tables.Add(TableAdapter.NewTable("agent_log", "time", typeof(DateTime), "severity", typeof(string), "message", typeof(string)));
        }

        public DataTable agent_log { get { return Tables["agent_log"]; } }
    }

    public class ZenderiaUserAgentDataSet4 : DataSet
    {
        public ZenderiaUserAgentDataSet4()
        {
            Tables.Add(TableAdapter.NewTable("excluded_users", "username", typeof(string), "domain", typeof(string), "idx", typeof(long)));
        }

        public DataTable excluded_users { get { return Tables["excluded_users"]; } }
    }

    public class ZenderiaUserAgentDataSet5 : DataSet
    {
        public ZenderiaUserAgentDataSet5()
        {
            Tables.Add(TableAdapter.NewTable("excluded_addresses", "address", typeof(string), "idx", typeof(long)));
        }

        public DataTable excluded_addresses { get { return Tables["excluded_addresses"]; } }
    }

    public class zenderia_dcs_data_set : DataSet
    {
        public zenderia_dcs_data_set()
        {
            Tables.Add(TableAdapter.NewTable("pending_zenderia_dcs", "host", typeof(string), "server_status", typeof(string), "last_reported", typeof(DateTime)));
        }

        public DataTable pending_zenderia_dcs { get { return Tables["pending_zenderia_dcs"]; } }
    }

    public class ad_servers_data_set : DataSet
    {
        public ad_servers_data_set()
        {
            Tables.Add(TableAdapter.NewTable("pending_active_directory_servers", "host", typeof(string), "server_status", typeof(string), "last_polled", typeof(DateTime),
                "rt_status", typeof(string), "last_reported", typeof(DateTime), "real_time", typeof(bool)));
        }

        public DataTable pending_active_directory_servers { get { return Tables["pending_active_directory_servers"]; } }
    }

    /// <summary>
    /// Fills a table from its SELECT and writes the table's changes back, on the connection named
    /// by the application settings.
    /// </summary>
    public class TableAdapter
    {
        private string selectCommandText;

        public TableAdapter(string selectCommandText)
        {
            this.selectCommandText = selectCommandText;
        }

        public bool ClearBeforeFill { get; set; }

        /// <summary>
        /// Makes a table with the given name and (column name, column type) pairs.
        /// </summary>
        public static DataTable NewTable(string name, params object[] columns)
        {
            DataTable table = new DataTable(name);
            for (int i = 0; i < columns.Length; i += 2)
                table.Columns.Add((string)columns[i], (Type)columns[i + 1]);
            return table;
        }

        public int Fill(DataTable dataTable)
        {
            if (ClearBeforeFill)
                dataTable.Clear();
            using (SqlCeConnection connection = new SqlCeConnection(Properties.Settings.Default.use_ZenderiaUserAgentConnectionString))
            using (SqlCeDataAdapter adapter = new SqlCeDataAdapter(selectCommandText, connection))
            {
                return adapter.Fill(dataTable);
            }
        }

        /// <summary>
        /// The INSERT, UPDATE and DELETE statements are built from the SELECT, which therefore
        /// includes the table's key.
        /// </summary>
        protected int Update(DataTable dataTable)
        {
            using (SqlCeConnection connection = new SqlCeConnection(Properties.Settings.Default.use_ZenderiaUserAgentConnectionString))
            using (SqlCeDataAdapter adapter = new SqlCeDataAdapter(selectCommandText, connection))
            {
                new SqlCeCommandBuilder(adapter);
                return adapter.Update(dataTable);
            }
        }
    }
}

namespace GUI.ZenderiaUserAgentDataSetTableAdapters
{
    // Newest first.
    public class agent_logTableAdapter : TableAdapter
    {
        public agent_logTableAdapter() : base("SELECT time, severity, message FROM agent_log ORDER BY time DESC, id DESC") { }
    }
}

namespace GUI.ZenderiaUserAgentDataSet4TableAdapters
{
    // The grid edits the pending table; saving publishes it.
    public class excluded_usersTableAdapter : TableAdapter
    {
        public excluded_usersTableAdapter() : base("SELECT username, domain, idx FROM pending_excluded_users") { }

        public int Update(ZenderiaUserAgentDataSet4 dataSet) { return Update(dataSet.excluded_users); }
    }
}

namespace GUI.ZenderiaUserAgentDataSet5TableAdapters
{
    // The grid edits the pending table; saving publishes it.
    public class excluded_addressesTableAdapter : TableAdapter
    {
        public excluded_addressesTableAdapter() : base("SELECT address, idx FROM pending_excluded_addresses") { }

        public int Update(ZenderiaUserAgentDataSet5 dataSet) { return Update(dataSet.excluded_addresses); }
    }
}

namespace GUI.zenderia_dcs_data_setTableAdapters
{
    public class pending_zenderia_dcsTableAdapter : TableAdapter
    {
        public pending_zenderia_dcsTableAdapter() : base("SELECT host, server_status, last_reported FROM pending_zenderia_dcs") { }
    }
}

namespace GUI.ad_servers_data_setTableAdapters
{
    public class pending_active_directory_serversTableAdapter : TableAdapter
    {
        public pending_active_directory_serversTableAdapter() : base("SELECT host, server_status, last_polled, rt_status, last_reported, real_time FROM pending_active_directory_servers") { }
    }
}
