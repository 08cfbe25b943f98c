/*
 * Windows Forms settings window that loads the agent's stored settings into tabbed controls,
 * tracks edits through the ChangesMade flag and the UnsavedIndicator label, and commits them only
 * from SaveConfig. Four WinForms timers drive the periodic work: a one-second service status check
 * always runs, while the AD server, DC and log grid timers are switched on only by
 * TabChangeHandler for the tab on display. Each grid is bound through a BindingSource to one table
 * of a typed data set that a table adapter refills. The two excluded-list grids are editable and
 * validated cell by cell, and SaveConfig sends their pending rows back through the adapters'
 * Update. Closing and Cancel both go through verifyFormClose, which offers to save when
 * ChangesMade is set and then disposes the form. FormClosing cancels the close if the form was not
 * disposed, and log export runs on a thread-pool thread before posting a grid refresh back to the
 * UI thread.
 */
using System;
using System.Data;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using QuariLor;
using Service; // Our Service project
using System.IO;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Drawing;

namespace GUI
{
    /// <summary>
    /// Settings window for the agent. It edits lists of directory servers, management centres and
    /// exclusions, plus polling and logging options. Edits are held until they are saved, and the
    /// window also starts and stops the agent service.
    /// </summary>
    public class UserAgent : Form
    {
        public Hashtable AllADs = new Hashtable();
        /// <summary>
        /// Holds the debug-mode ServiceSimulator under the key "sim". StartService_Click adds one
        /// only when the key is absent, and StopService_Click removes it, so the table holds zero
        /// or one simulator.
        /// </summary>
        public Hashtable AllSims = new Hashtable();
        /// <summary>
        /// Unsaved-edits flag. It is set only through FlagChanged(), and cleared by the constructor
        /// after loading and by SaveConfig after a full save. verifyFormClose reads it to decide
        /// whether to prompt before disposing.
        /// </summary>
        public Boolean ChangesMade;
        /// <summary>
        /// Settings cache. LoadConfig replaces it with the table returned by
        /// DB.GetSystemSettingsCache and reads it by key. A fully successful SaveConfig overwrites
        /// the same keys with the values it passed to DB.SaveSetting.
        /// </summary>
        public Hashtable SysSettings = new Hashtable();
        /// <summary>
        /// Column positions in ADServerGrid. They match the order the columns are added in
        /// InitializeComponent: host, polling status, last polled, real-time status, last reported,
        /// real-time checkbox. StyleADServerGrid colours columns 0 through
        /// ADServerGrid_RealtimeCheckboxColumn, so reordering the columns means updating these
        /// values.
        /// </summary>
        private const int ADServerGrid_HostColumn = 0;
        private const int ADServerGrid_PollingStatusColumn = 1;
        private const int ADServerGrid_LastPolledColumn = 2;
        private const int ADServerGrid_RealtimeStatusColumn = 3;
        private const int ADServerGrid_LastRealtimeReportColumn = 4;
        private const int ADServerGrid_RealtimeCheckboxColumn = 5;
        /// <summary>
        /// The four row add and remove delegates are built once in the constructor. The
        /// StartMonitoring and StopMonitoring methods attach and detach them, and every one of them
        /// ends in FlagChanged().
        /// </summary>
        public DataGridViewRowsAddedEventHandler ExcludedUserGridAddedHandler;
        public DataGridViewRowsRemovedEventHandler ExcludedUserGridRemovedHandler;
        public DataGridViewRowsAddedEventHandler ExcludedAddressesGridAddedHandler;
        public DataGridViewRowsRemovedEventHandler ExcludedAddressesGridRemovedHandler;
        /// <summary>
        /// When true, CheckService skips the service query, and the start and stop buttons create
        /// or drop a ServiceSimulator in AllSims instead of controlling the service. It is public
        /// and starts false.
        /// </summary>
        public Boolean DebugMode = false;
        public DateTime NewestLogShow = new DateTime();
        /// <summary>
        /// Latch for popMes. Once it is true, later popMes calls return without showing anything.
        /// </summary>
        public Boolean MesPopped = false;
        /// <summary>
        /// Keeps CheckService from logging the same failure every second. A failed status query
        /// logs only while this is true and then clears it, and a successful query sets it again.
        /// </summary>
        public Boolean WarnServiceStateMessage = true;
        /// <summary>
        /// These are System.Windows.Forms timers, so their Tick handlers run on the UI thread. The
        /// grid refresh handlers still post their work through BeginInvoke.
        /// </summary>
        public System.Windows.Forms.Timer ADServerGridRefreshTimer = new System.Windows.Forms.Timer();
        public System.Windows.Forms.Timer ZenderiaDCGridRefreshTimer = new System.Windows.Forms.Timer();
        public System.Windows.Forms.Timer LogGridRefreshTimer = new System.Windows.Forms.Timer();
        public System.Windows.Forms.Timer ServiceStatusRefreshTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Designer container. The binding sources, the tooltip and the notify icon are created
        /// with it, so the Dispose override releases them through this container.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl Options;
        private System.Windows.Forms.TabPage ADPanel;
        private System.Windows.Forms.TabPage DCPanel;
        private System.Windows.Forms.Button btnSaveConfig;
        private System.Windows.Forms.Button btnCancelChanges;
        private System.Windows.Forms.Button btnAddDC;
        private System.Windows.Forms.Button btnRemoveDC;
        private System.Windows.Forms.Button btnRemoveAD;
        private System.Windows.Forms.Button btnAddAD;
        private System.Windows.Forms.ToolTip Help;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage Logs;
        private System.Windows.Forms.TabPage GeneralOptionsPanel;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label versionLabel;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ComboBox WorkstationPollingInterval;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox UniqueName;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label ZenderiaDCsLabel;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button StartService;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Button StopService;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ComboBox ADServerPollingInterval;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.ComboBox DCPollingInterval;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label ADServersLabel;
        /// <summary>
        /// Each data grid is bound to a BindingSource over one table of a typed data set. The
        /// matching table adapter's Fill reloads that table, and ClearBeforeFill is set to true in
        /// InitializeComponent, so every Fill replaces the rows rather than appending to them.
        /// </summary>
        private ZenderiaUserAgentDataSet agent_log_data_set;
        private System.Windows.Forms.BindingSource agent_log_binding_source;
        private GUI.ZenderiaUserAgentDataSetTableAdapters.agent_logTableAdapter agent_log_table_adapter;
        private System.Windows.Forms.DataGridView ADServerGrid;
        private System.Windows.Forms.DataGridView ExcludedUsersGrid;
        private ZenderiaUserAgentDataSet4 excluded_users_data_set;
        private System.Windows.Forms.BindingSource excluded_users_binding_source;
        private GUI.ZenderiaUserAgentDataSet4TableAdapters.excluded_usersTableAdapter excluded_users_table_adapter;
        private ZenderiaUserAgentDataSet5 excluded_addresses_data_set;
        private System.Windows.Forms.BindingSource excluded_addresses_binding_source;
        private GUI.ZenderiaUserAgentDataSet5TableAdapters.excluded_addressesTableAdapter excluded_addresses_table_adapter;
        private System.Windows.Forms.Label ExcludedUsersHeader;
        private System.Windows.Forms.Label ExcludedAddressesHeader;
        private System.Windows.Forms.DataGridView ExcludedAddressesGrid;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.DataGridView LogGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private System.Windows.Forms.Button ClearEventLog;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.ComboBox MessageCacheSize;
        private System.Windows.Forms.DataGridViewTextBoxColumn usernameDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn domainDataGridViewTextBoxColumn;
        private System.Windows.Forms.Button ExportLogs;
        private System.Windows.Forms.CheckBox ShowDebug;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.ComboBox MaxADPollLength;
        private System.Windows.Forms.Label ServiceStoppedLabel;
        private System.Windows.Forms.Label ServiceRunningLabel;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.CheckBox LogToAppLog;
        private System.Windows.Forms.DataGridViewTextBoxColumn addressDataGridViewTextBoxColumn;
        private System.Windows.Forms.TabPage Maintenance;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label UnsavedIndicator;
        private System.Windows.Forms.Button ImportExcludedUsers;
        private System.Windows.Forms.Button ExportExcludedUsers;
        private System.Windows.Forms.Button ImportExcludedAddresses;
        private System.Windows.Forms.Button ExportExcludedAddresses;
        private System.Windows.Forms.Label NewEventsLabel;
        private System.Windows.Forms.Button RefreshEventLogView;
        private System.Windows.Forms.Label MoreEventsLabel;
        private System.Windows.Forms.DataGridView ZenderiaDCGrid;
        private zenderia_dcs_data_set zenderia_dcs_data_set;
        private System.Windows.Forms.BindingSource zenderia_dcs_binding_source;
        private GUI.zenderia_dcs_data_setTableAdapters.pending_zenderia_dcsTableAdapter zenderia_dcs_table_adapter;
        private ad_servers_data_set ad_servers_data_set;
        private System.Windows.Forms.BindingSource ad_servers_binding_source;
        private GUI.ad_servers_data_setTableAdapters.pending_active_directory_serversTableAdapter ad_servers_table_adapter;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column1;
        private System.Windows.Forms.DataGridViewTextBoxColumn serverstatusDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn lastreportedDataGridViewTextBoxColumn;
        private System.Windows.Forms.Label DebugLabel;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.ComboBox DebugLogLevel;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.ComboBox ServiceProcessPriority;
        private System.Windows.Forms.DataGridViewTextBoxColumn hostDataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn serverstatusDataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn lastpolledDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn rt_status;
        private System.Windows.Forms.DataGridViewTextBoxColumn lastreportedDataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewCheckBoxColumn realtimeDataGridViewTextBoxColumn;

        /// <summary>
        /// The order of steps matters. InitializeComponent must create the controls before
        /// LoadConfig writes into them, and ChangesMade can be cleared only after LoadConfig and
        /// the tab step have fired their change events.
        /// </summary>
        public UserAgent()
        {
            InitializeComponent();

            // Newlines are stripped because the build resource can end with a line break, which
            // would otherwise appear in the label.
            versionLabel.Text += "2.5 build " + Properties.Resources.BUILD.Replace("\n", "").Replace("\r", "");

            // Equal minimum and maximum sizes pin the window to 800 by 415.
            this.MaximumSize = new Size(800, 415);
            this.MinimumSize = new Size(800, 415);
            // When the stored ShowDebug value is true, the assignment inside LoadConfig fires
            // ShowDebug_CheckedChanged during loading. That handler also refreshes the log grid.
            LoadConfig();
            
            // The Maintenance page is shown only while debug events are shown. The same rule is
            // applied when the box changes.
            if (ShowDebug.Checked == false)
                this.Options.TabPages.Remove(this.Maintenance);

            // Loading settings into the controls fires their change events, which set the flag. It
            // is cleared here, after LoadConfig, so the form opens as unchanged.
            ChangesMade = false;

            // Initialize DB
            DB.InitServerStatuses();
            // Both DB init calls run after LoadConfig, but before the excluded-list grids are
            // filled at the end of the constructor and before any timer is enabled.
            DB.InitShadowTables();

            // Set up the timer used to refresh the AD Server grid when it is on display
            ADServerGridRefreshTimer.Interval = 3000;
            // The tick handler is the two-argument overload of RefreshADServerGrid. It only posts
            // the no-argument refresh back through BeginInvoke.
            ADServerGridRefreshTimer.Tick += new EventHandler(RefreshADServerGrid);
            ADServerGridRefreshTimer.Enabled = false;

            // Set up the timer used to refresh the Zenderia DC grid when it is on display
            ZenderiaDCGridRefreshTimer.Interval = 3000;
            ZenderiaDCGridRefreshTimer.Tick += new EventHandler(RefreshZenderiaDCGrid);
            ZenderiaDCGridRefreshTimer.Enabled = false;

            // Set up the timer used to refresh the Log grid when it is on display
            LogGridRefreshTimer.Interval = 3000;
            // CheckRefreshLogGrid does not refill the log grid. It compares timestamps and shows
            // labels, and the rows change only when the user asks for a refresh.
            LogGridRefreshTimer.Tick += new EventHandler(CheckRefreshLogGrid);
            LogGridRefreshTimer.Enabled = false;

            // Set up the timer used to refresh service status
            ServiceStatusRefreshTimer.Interval = 1000;
            ServiceStatusRefreshTimer.Tick += new EventHandler(CheckService);
            // Service status is the only timer that runs on every tab. The grid timers are
            // switched on by the tab-change handler only.
            ServiceStatusRefreshTimer.Enabled = true;

            // Handlers for the excluded users and addresses grid added and removed events
            ExcludedUserGridAddedHandler = new DataGridViewRowsAddedEventHandler(FlagChanged);
            // Each delegate binds to the FlagChanged overload that takes the matching added or
            // removed event arguments. Each of those only forwards to FlagChanged().
            ExcludedUserGridRemovedHandler = new DataGridViewRowsRemovedEventHandler(FlagChanged);
            ExcludedAddressesGridAddedHandler = new DataGridViewRowsAddedEventHandler(FlagChanged);
            ExcludedAddressesGridRemovedHandler = new DataGridViewRowsRemovedEventHandler(FlagChanged);

            // Kill unsaved indicator
            UnsavedIndicator.Visible = false;

            // Build those grids
            RefreshExcludedUsersGrid();
            // These first fills run before either grid has focus, so the row add and remove
            // delegates are not attached yet. The rows these fills load therefore do not reach
            // FlagChanged through them.
            RefreshExcludedAddressesGrid();
        }

        private void ClearEventLog_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear the message log?", "Save Changes", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                DB.ClearMessageLog(false);
            }

            // The log grid is refreshed whether or not the user confirmed, so pressing Cancel
            // still reloads the view.
            RefreshLogGrid();
        }

        /// <summary>
        /// The default name ends with a fourteen-digit local time stamp, year first down to the
        /// second, so exported names sort in time order.
        /// </summary>
        private void ExportLogs_Click(object sender, EventArgs e)
        {
            // Generate a default filename for the exported log file
            string defaultfilename = Properties.Resources.DefaultLogsFilenamePrefix + DateTime.Now.ToString("yyyyMMddHHmmss");

            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "csv file (*.csv)|*.csv|txt file (*.txt)|*.txt|All Files (*.*)|*.*";
            saveFileDialog1.Title = "Export User Agent Log";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.FileName = defaultfilename;

            // Cancel returns before any work is queued, so nothing is written and no grid refresh
            // happens.
            if (saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // Spin off to a new thread
            ThreadPool.QueueUserWorkItem(new WaitCallback(DumpLogsToFile), saveFileDialog1.FileName);
        }

        /// <summary>
        /// Runs on a thread-pool thread. UI work goes back to the form through BeginInvoke, except
        /// for the message boxes.
        /// </summary>
        public void DumpLogsToFile(object param)
        {
            // param comes from SaveFileDialog.FileName and must be a string, because the cast
            // throws on anything else.
            string path = (string)param;

            // An empty path skips the export, including the grid refresh.
            if (path != "")
            {
                // Each element is cast to string[] in the loop below, and indexes 0 to 2 are
                // written out under the Timestamp, Severity and Message headers.
                ArrayList log_event_data = DB.GetAllAgentLogEvents(true);
                StreamWriter logfile = null;

                if (log_event_data != null)
                {
                    try
                    {
                        // StreamWriter(path) writes UTF-8 and overwrites any existing file at that
                        // path.
                        logfile = new StreamWriter(path);
                        
                        // Output column headers
                        logfile.WriteLine("\"Timestamp\",\"Severity\",\"Message\"");

                        // Iterate through our event list and output to file
                        foreach (string[] row in log_event_data)
                        {
                            // Output line
                            logfile.WriteLine("\"" + row[0] + "\"," + "\"" + row[1] + "\"," + "\"" + row[2] + "\"");
                        }

                        DB.Logging(LoggingSeverity.information, "[1000] - Agent Message Log exported.");
                        MessageBox.Show("Logs written to file.");

                    }
                    catch
                    {
                        DB.Logging(LoggingSeverity.error, "[1001] - Unable to write export file.");
                        // Any exception while opening or writing ends up here, including one from
                        // a row with fewer than three entries. Lines already written are flushed
                        // when the writer is closed in the finally block.
                        MessageBox.Show("Unable to write Logs to file.");
                    }
                    finally
                    {
                        // The writer is closed whether or not the write succeeded, so the file
                        // handle is not held open after a failure.
                        if (logfile != null)
                        {
                            logfile.Close();
                            logfile.Dispose();
                        }
                    }
                }
                else
                {
                    // A null result skips the file entirely, so no file is created or overwritten.
                    DB.Logging(LoggingSeverity.information, "[1000] - No log data retrieved.");
                }

                // Refresh log grid in main thread
                this.BeginInvoke(new MethodInvoker(this.RefreshLogGrid));
            }
        }

        private void CheckExcludedUserLimit(object sender, DataGridViewRowEventArgs e)
        {
            // DefaultValuesNeeded fires when the user starts a new row. RowCount then includes
            // that new row, so the warning shows once the 501st row is begun. Moving focus to the
            // header label takes the user out of the grid.
            if (ExcludedUsersGrid.RowCount > 500)
            {
                MessageBox.Show("You may only exclude up to 500 users.", "Maximum enties", MessageBoxButtons.OK);
                ExcludedUsersHeader.Focus();
            }
        }
    
        private void CheckExcludedAddressLimit(object sender, DataGridViewRowEventArgs e)
        {
            // Same check as for users, with a limit of 100 addresses.
            if (ExcludedAddressesGrid.RowCount > 100)
            {
                MessageBox.Show("You may only exclude up to 100 addresses.", "Maximum enties", MessageBoxButtons.OK);
                ExcludedAddressesHeader.Focus();
            }
        }

        private void ExcludedAddress_Validating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // The check runs on the text as typed. IPv6 expansion happens later, in CellEndEdit.
            string ipaddress = e.FormattedValue.ToString();
            // An empty cell also fails address validation. It is handled separately below: the row
            // is removed instead of shown as an error.
            if (MimeDex.ValidIPAddress(ipaddress) == false)
            {
                if (ipaddress != null && ipaddress != "")
                {
                    // e.Cancel keeps focus in the cell until a passing address is entered or the
                    // edit is escaped.
                    ExcludedAddressesGrid.Rows[e.RowIndex].ErrorText = "Duplicate, invalid or null IP address.";
                    e.Cancel = true;
                }
                else if (ipaddress == "")
                {
                    // Clearing the address removes the row rather than saving an empty entry.
                    excluded_addresses_binding_source.RemoveCurrent();
                }
            }
        }

        private void ExcludedAddress_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Clear the row error in case the user presses ESC.
            ExcludedAddressesGrid.Rows[e.RowIndex].ErrorText = String.Empty;

            // Attempt to expand address if IPv6
            string address = ExcludedAddressesGrid[e.ColumnIndex, e.RowIndex].Value.ToString();
            // IPv4 text is left exactly as typed.
            if (MimeDex.IPAddressIsV6(address))
            {
                // IPv6 input is rewritten to its expanded form so that stored addresses compare as
                // equal text.
                address = MimeDex.INET6_Expand(address, true);
                // The expanded form is written back into the bound cell, so the data set row holds
                // it when SaveConfig calls Update.
                ExcludedAddressesGrid[e.ColumnIndex, e.RowIndex].Value = address;
            }
        }

        private void ExcludedAddresses_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Setting Cancel keeps the bad value in the cell for correction instead of raising the
            // grid's default error dialog.
            ExcludedAddressesGrid.Rows[e.RowIndex].ErrorText = "Duplicate, invalid or null IP address.";
            e.Cancel = true;
        }

        private void ExcludedUser_Validating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Validation runs only when the domain cell (column 1) is left. By then both username
            // and domain can be read from the row's edited values.
            if (e.ColumnIndex != 1)
                return;

            // EditedFormattedValue is read because the cell being validated has not yet committed
            // its value.
            string username = ExcludedUsersGrid.Rows[e.RowIndex].Cells[0].EditedFormattedValue.ToString();
            // editedUser is built from the edited values. For example, username "Bob" and domain
            // "CORP" give "Bob@CORP", which is lower-cased only when compared.
            string editedUser = username + "@" + ExcludedUsersGrid.Rows[e.RowIndex].Cells[1].EditedFormattedValue.ToString();

            if (username == "")
            {
                // An empty username removes the row instead of keeping a half-filled entry.
                excluded_users_binding_source.RemoveCurrent();
                // Returning here skips the "$" and duplicate checks for the row just removed.
                return;
            }

            // Do not accept machine names (ending in $) as excluded users, which will get through Validating function and prevent save                       
            if (username.IndexOf("$") != -1)
            {
                 // Cancel is set, but the method carries on into the duplicate scan. A duplicate
                 // found there replaces this row error with "Duplicate username.".
                 ExcludedUsersGrid.Rows[e.RowIndex].ErrorText = "Invalid or null username.";
                 e.Cancel = true;
            }
            
            //Scan for dupes
            bool dupe = false;
            // The scan covers every grid row, including the empty new-row placeholder. That row
            // gives "@", which could only match an edited row with an empty username, and that
            // case has already returned above.
            for (int i = 0; i < ExcludedUsersGrid.RowCount; i++)
            {
                // Rows are compared as lower-cased "user@domain", so "Bob@corp" and "bob@CORP" are
                // duplicates.
                string excludedUser = ExcludedUsersGrid.Rows[i].Cells[0].EditedFormattedValue.ToString() + "@" + ExcludedUsersGrid.Rows[i].Cells[1].EditedFormattedValue.ToString();

                if (excludedUser.ToLower() == editedUser.ToLower())
                {
                    // The row being edited always matches itself, so it is skipped.
                    if (i != e.RowIndex)
                    {
                        dupe = true;
                        // Setting i to RowCount ends the loop at the first duplicate found.
                        i = ExcludedUsersGrid.RowCount;
                    }
                }
            }

            // Deal with dupes
            if (dupe == true)
            {
                ExcludedUsersGrid.Rows[e.RowIndex].ErrorText = "Duplicate username.";
                e.Cancel = true;
            }
        }

        private void ExcludedUsers_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            //Clear the row error in case the user presses ESC.
            ExcludedUsersGrid.Rows[e.RowIndex].ErrorText = String.Empty;

            // Downcase the username
            string value = ExcludedUsersGrid[e.ColumnIndex, e.RowIndex].Value.ToString().ToLower();
            // Whichever column was edited, its value is stored lower-cased, which matches how
            // duplicates are compared.
            ExcludedUsersGrid[e.ColumnIndex, e.RowIndex].Value = value;
        }

        private void ExcludedUser_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Unlike the address grid, Cancel is not set here, so only the row error text is
            // shown.
            ExcludedUsersGrid.Rows[e.RowIndex].ErrorText = "Duplicate, invalid or null username";
        }

        private void ImportExcludedUsers_Click(object sender, EventArgs e)
        {
            // Used as a set keyed by the trimmed, lower-cased line. Its values are all empty
            // strings, and only the keys matter.
            Hashtable import_set = new Hashtable();
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "Import Excluded Users";
            Boolean invalid_data = false;
            Boolean dupe_data = false;
            // After a break, this holds the 1-based number of the line that failed.
            int current_line = 0;

            if (openFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            if (openFileDialog1.FileName != "")
            {
                // Cancelling at this prompt skips the import, but control still reaches the
                // StaleData call at the end of the method.
                if (MessageBox.Show("Are you sure you wish to replace the current excluded users list with the contents of " + openFileDialog1.FileName + "?", "Confirm Import", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    // Read lines from file and manipulate exclude hash
                    string[] imported_lines = File.ReadAllLines(openFileDialog1.FileName);

                    // The limit counts raw lines, blank ones included, and is checked before any
                    // parsing, so an over-long file is rejected without touching the list.
                    if (imported_lines.Length > 500)
                    {
                        // This return also skips the StaleData call at the end of the method.
                        MessageBox.Show("A maximum of 500 users may be excluded.", "Error", MessageBoxButtons.OK);
                        return;
                    }


                    // Parse lines
                    if (imported_lines.Length > 0)
                    {
                        foreach (string line in imported_lines)
                        {
                            // The whole trimmed, lower-cased line is the dedupe key, so two lines
                            // differing only in case or surrounding spaces count as duplicates.
                            string tline = line.Trim().ToLower();
                            // current_line is counted before the checks, so the message names the
                            // line that failed.
                            current_line++;

                            // The comma separates user from domain. For example, "  Bob,CORP "
                            // becomes "bob,corp" and splits into two parts. "a,b,c" gives three
                            // parts and an empty line gives one, so either of those aborts the
                            // import.
                            string[] which = tline.Split(',');

                            // line is invalid - not two comma separated values
                            if (which.Length != 2)
                            {
                                invalid_data = true;
                                break;
                            }

                            // line is dupe
                            if (import_set.ContainsKey(tline))
                            {
                                dupe_data = true;
                                break;
                            }

                            // line is OK.
                            import_set.Add(tline.ToLower(), "");
                        }

                        // Any bad line aborts the whole import before the database is touched, so
                        // a file is applied either completely or not at all.
                        if (invalid_data || dupe_data)
                        {
                            // current_line names the failing line, because the loop broke right
                            // after counting it.
                            MessageBox.Show("File contains invalid or duplicate data [line " + current_line + "].", "Warning", MessageBoxButtons.OK);
                            DB.Logging(LoggingSeverity.warning, "[1021] Unable to import excluded users. File contains invalid or duplicate data.");
                            return;
                        }
                        else
                        {
                            // Update the DB
                            Boolean rc = DB.UpdateExcludedUsersFromFileContents(import_set);

                            // Assume changes if import worked at all - changes will not be committed until user says so though.
                            FlagChanged();

                            // Set the message and dialog type/style
                            string message = "";
                            string type = "";
                            // rc only chooses the message and the log entry. FlagChanged has
                            // already run in both cases, and the grid is refilled either way.
                            if (rc == true)
                            {
                                message = "Data successfully imported.";
                                type = "Success";
                                DB.Logging(LoggingSeverity.information, "[1022] New excluded users file successfully imported. ");
                            }
                            else
                            {
                                message = "An error occured. See the logs for details";
                                type = "Warning";
                                DB.Logging(LoggingSeverity.warning, "[1023] New excluded users file not imported due to errors. ");
                            }

                            MessageBox.Show(message, type, MessageBoxButtons.OK);
                            // Fill replaces the grid rows with what the adapter reads now, so any
                            // unsaved edits in the excluded-users grid are dropped.
                            this.excluded_users_table_adapter.Fill(this.excluded_users_data_set.excluded_users);
                        }
                    }
                }
            }

            // Reached on every path that gets past the dialogs, including when the user cancels
            // the confirmation.
            DB.SaveSetting("StaleData", "1");
        }

        private void ExportExcludedUsers_Click(object sender, EventArgs e)
        {
            // The whole export is built in memory as one string and handed to a single write call
            // after the loop.
            string buffer = "";
            string fileName = Properties.Resources.DefaultExportedExcludedUsersFilename;

            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "csv file (*.csv)|*.csv|txt file (*.txt)|*.txt|All Files (*.*)|*.*";
            saveFileDialog1.Title = "Export Excluded Users";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.FileName = fileName;

            if (saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            if (saveFileDialog1.FileName != "")
            {
                // Get the excluded users
                ArrayList excluded_users = DB.GetExcludedUsersForExport();

                // A null list skips the write and only logs. An empty list still writes an empty
                // file, because buffer stays "".
                if (excluded_users != null)
                {
                    // Iterate through and append to buffer
                    string line;
                    for (int i = 0; i < excluded_users.Count; i++)
                    {
                        // Each element must be a string[] with at least two entries. The first two
                        // become the two quoted fields.
                        string[] temp = (string[])excluded_users[i];

                        line = "";
                        // Each user becomes "\"user\",\"domain\"" plus CRLF, the same shape that
                        // import splits on the comma.
                        line = "\"" + temp[0] + "\",\"" + temp[1] + "\"" + "\r\n";
                        buffer += line;
                    }

                    // Write out the file
                    try
                    {
                         // The buffer is written as UTF-8 bytes without a byte-order mark.
                         File.WriteAllBytes(saveFileDialog1.FileName, Encoding.UTF8.GetBytes(buffer));
                         DB.Logging(LoggingSeverity.information, "[1015] - Excluded users exported.");
                    }
                    catch
                    {
                        // A failure is only logged. Unlike the log export, no message box is shown
                        // here.
                        DB.Logging(LoggingSeverity.error, "[1016] - Unable to write excluded users export file.");
                    }
                }
                else
                {
                    DB.Logging(LoggingSeverity.information, "[1017] - No excluded users to export.");                    
                }
            }
        }

        private void ImportExcludedAddresses_Click(object sender, EventArgs e)
        {
                Hashtable import_set = new Hashtable();
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.Title = "Import Excluded Addresses";
                Boolean invalid_data = false;
                Boolean dupe_data = false;
                int current_line = 0;

                if (openFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                if (openFileDialog1.FileName != "")
                {
                    if (MessageBox.Show("Are you sure you wish to replace the current excluded addresses list with the contents of " + openFileDialog1.FileName + "?", "Confirm Import", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        // Read lines from file and manipulate the import hash
                        string[] imported_lines = File.ReadAllLines(openFileDialog1.FileName);

                        // Same rule as for users: the raw line count is checked against the
                        // 100-address limit before parsing.
                        if (imported_lines.Length > 100)
                        {
                            MessageBox.Show("A maximum of 100 addresses may be excluded.", "Error", MessageBoxButtons.OK);
                            // This return also skips the StaleData call at the end of the method.
                            return;
                        }

                        // Parse lines
                        if (imported_lines.Length > 0)
                        {
                            foreach (string line in imported_lines)
                            {
                                current_line++;
                                string tline = line;
                                tline = tline.Trim();

                                // line is too short to hold a quoted value
                                if (tline.Length < 2)
                                {
                                    // A line shorter than two characters, blank lines included,
                                    // cannot hold the wrapping pair, so it aborts the import.
                                    invalid_data = true;
                                    break;
                                }

                                tline = tline.Substring(1, tline.Length - 2);

                                // line is invalid IP
                                if (MimeDex.ValidIPAddress(tline) == false)
                                {
                                    invalid_data = true;
                                    break;
                                }

                                // line is dupe, v6 compared expanded
                                if (import_set.ContainsKey(MimeDex.IPAddressIsV6(tline) ? MimeDex.INET6_Expand(tline, true) : tline))
                                {
                                    dupe_data = true;
                                    break;
                                }

                                // Expand if necessary
                                if (MimeDex.IPAddressIsV6(tline))
                                {
                                    // Keys are stored in expanded form. The duplicate test above
                                    // expands the incoming line the same way, so both sides
                                    // compare in the same form.
                                    tline = MimeDex.INET6_Expand(tline, true);
                                }

                                // line is OK.
                                import_set.Add(tline, "");
                            }

                            if (invalid_data || dupe_data)
                            {
                                MessageBox.Show("File contains invalid or duplicate data [line " + current_line + "].", "Error", MessageBoxButtons.OK);
                                DB.Logging(LoggingSeverity.warning, "[1024] Unable to import excluded addresses. File contains invalid or duplicate data.");
                                return;
                            }
                            else
                            {
                                // Update the DB
                                Boolean rc = DB.UpdateExcludedAddressesFromFileContents(import_set);

                                // Assume changes if import worked at all - changes will not be committed until user says so though.
                                FlagChanged();

                                // Set the message and dialog type/style
                                string message = "";
                                string type = "";
                                if (rc == true)
                                {
                                    message = "Data successfully imported.";
                                    type = "Success";
                                    DB.Logging(LoggingSeverity.information, "[1025] New excluded addresses file successfully imported. ");
                                }
                                else
                                {
                                    message = "An error occured. See the logs for details";
                                    type = "Warning";
                                    DB.Logging(LoggingSeverity.warning, "[1026] New excluded users file not imported due to errors. ");
                                }

                                MessageBox.Show(message, type, MessageBoxButtons.OK);
                                // Refilling shows the rows as they are now read, and drops any
                                // unsaved edits in the address grid.
                                this.excluded_addresses_table_adapter.Fill(this.excluded_addresses_data_set.excluded_addresses);
                            }
                        }
                    }
                }

                DB.SaveSetting("StaleData", "1");
        }

        private void ExportExcludedAddresses_Click(object sender, EventArgs e)
        {
            string buffer = "";
            string fileName = Properties.Resources.DefaultExportedExcludedAddressesFilename;

            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "csv file (*.csv)|*.csv|txt file (*.txt)|*.txt|All Files (*.*)|*.*";
            saveFileDialog1.Title = "Export Excluded Addresses";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.FileName = fileName;

            if (saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            if (saveFileDialog1.FileName != "")
            {
                // Get the excluded addresses
                List<string> excluded_addresses = DB.GetExcludedAddressesForExport();

                // The addresses come as a List<string>, one address per entry, unlike the users
                // export's ArrayList of string[].
                if (excluded_addresses != null)
                {
                    // Iterate through and append to buffer
                    string line;
                    for (int i = 0; i < excluded_addresses.Count; i++)
                    {
                        string temp = excluded_addresses[i];
                        line = "";
                        // Each address is quoted on its own line, which is the form import expects
                        // before it strips the first and last character.
                        line = "\"" + temp + "\"" + "\r\n";
                        buffer += line;
                    }

                    // Write out the file
                    try
                    {
                        // Encoding.UTF8.GetBytes adds no byte-order mark, the same as in the users
                        // export.
                        File.WriteAllBytes(saveFileDialog1.FileName, Encoding.UTF8.GetBytes(buffer));
                        DB.Logging(LoggingSeverity.information, "[1018] - Excluded addresses exported.");
                    }
                    catch
                    {
                        DB.Logging(LoggingSeverity.error, "[1019] - Unable to write excluded addresses export file.");
                    }
                }
                else
                {
                    DB.Logging(LoggingSeverity.information, "[1020] - No excluded addresses to export.");
                }
            }
        }

        private void StartMonitoringExcludedUsersGrid(object sender, EventArgs e)
        {
            // Row add/remove events are attached only while the grid has focus. Rows added or
            // removed by Fill while the user is elsewhere therefore do not mark the form as
            // changed.
            ExcludedUsersGrid.RowsAdded += ExcludedUserGridAddedHandler;
            ExcludedUsersGrid.RowsRemoved += ExcludedUserGridRemovedHandler;
        }

        private void StopMonitoringExcludedUsersGrid(object sender, EventArgs e)
        {
            ExcludedUsersGrid.RowsAdded -= ExcludedUserGridAddedHandler;
            ExcludedUsersGrid.RowsRemoved -= ExcludedUserGridRemovedHandler;
        }

        private void StartMonitoringExcludedAddressesGrid(object sender, EventArgs e)
        {
            ExcludedAddressesGrid.RowsAdded += ExcludedAddressesGridAddedHandler;
            ExcludedAddressesGrid.RowsRemoved += ExcludedAddressesGridRemovedHandler;
        }

        private void StopMonitoringExcludedAddressesGrid(object sender, EventArgs e)
        {
            ExcludedAddressesGrid.RowsAdded -= ExcludedAddressesGridAddedHandler;
            ExcludedAddressesGrid.RowsRemoved -= ExcludedAddressesGridRemovedHandler;
        }

        /// <summary>
        /// Unlike btnAddAD_Click, no refresh follows this dialog. InsertNewDC refreshes the grid
        /// itself, and while the DC tab is shown its timer refreshes the grid every 3000 ms.
        /// </summary>
        private void btnAddDC_Click(object sender, EventArgs e)
        {
            DCEntryForm dceForm = new DCEntryForm();
            dceForm.ShowDialog(this);
            // Dispose is called explicitly because a form shown with ShowDialog is not disposed
            // when it closes.
            dceForm.Dispose();
        }

        private void btnAddAD_Click(object sender, EventArgs e)
        {
            ADEntryForm adForm = new ADEntryForm();
            adForm.ShowDialog(this);
            adForm.Dispose();
            RefreshADServerGrid();
        }

        /// <summary>
        /// Wired to CellContentDoubleClick, so it runs only when the double-click lands on cell
        /// content. With full-row selection, the clicked row is the selected row that is edited.
        /// </summary>
        public void EditADServer(object sender, EventArgs e)
        {
            // With MultiSelect off there is at most one selected row. With no selection it throws.
            string host = ADServerGrid.SelectedRows[0].Cells[ADServerGrid_HostColumn].Value.ToString();

            // Every key read below must be present and non-null in the returned table, because a
            // missing one throws on ToString and nothing here catches it.
            Hashtable ad_server_info = DB.GetADServerInfo(host, true);
            if (ad_server_info == null)
            {
                MessageBox.Show("Unable to retrieve Server Info.");
                return;
            }

            // real_time goes through Convert.ToBoolean on its text, so the stored value must read
            // "True" or "False", in any case.
            ADEntryForm editForm = new ADEntryForm(
                ad_server_info["host"].ToString(),
                ad_server_info["username"].ToString(),
                ad_server_info["password"].ToString(),
                ad_server_info["password_iv_bytes"].ToString(),
                ad_server_info["domain"].ToString(),
                Convert.ToBoolean(ad_server_info["real_time"].ToString()),
                ad_server_info["os"].ToString(),
                ad_server_info["local_login_ip"].ToString());
                
            editForm.ShowDialog(this);
            editForm.Dispose();

            // The grid is refreshed after the dialog is disposed, whether or not anything was
            // changed.
            RefreshADServerGrid();
        }

        /// <summary>
        /// Both names are passed to DB.UpsertADServer unchanged. This method checks only that
        /// newName is not empty.
        /// </summary>
        public void InsertNewADServer(string originalName, string newName, string newUsername, string newPassword, string passwordIVBytesAsBase64, string newDomainName, bool newRealTime, string OperatingSystem, string LocalLoginIP)
        {
            // An empty new name is ignored, so nothing is written or logged.
            if (newName == "")
                return;

            DB.UpsertADServer(originalName, newName, newUsername, newPassword, passwordIVBytesAsBase64, newDomainName, newRealTime, OperatingSystem, LocalLoginIP);
            DB.Logging("[1029] - Added Or Updated AD Server " + newName + ".");
            // Here FlagChanged runs after the DB calls, so an exception from them leaves the flag
            // as it was. btnRemoveAD_Click uses the reverse order.
            FlagChanged();
            RefreshADServerGrid();            
        }

        private void btnRemoveAD_Click(Object sender, EventArgs evtArgs)
        {
            try
            {
                // Throws when no row is selected. The catch below turns that into the "No server
                // selected" message.
                string host = ADServerGrid.SelectedRows[0].Cells[ADServerGrid_HostColumn].Value.ToString().ToLower();
                // The host is lower-cased before it is shown and passed on, so the removal uses
                // the lower-case form of the grid value.
                if (MessageBox.Show("Are you sure you want to remove " + host + " from the list of Active Directory Servers?", "Confirm Delete", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    // The change is flagged before the removal, so the flag is set even if the
                    // removal itself throws.
                    FlagChanged();
                    DB.RemoveADServer(host);
                    DB.Logging("[1029] - Removed AD Server " + host + ".");                    
                    RefreshADServerGrid();                  
                }
            }
            catch (Exception)
            {
                MessageBox.Show("No server selected.", "Error", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Every new DC is inserted with status "pending", which StyleZenderiaDCGrid shows as light
        /// grey until another status is stored.
        /// </summary>
        public void InsertNewDC(string Hostname, int DataFormat, string Password, string PasswordIVBytes)
        {
            DB.InsertZenderiaDC(Hostname, DataFormat, "pending", Password, PasswordIVBytes);
            DB.Logging(String.Format(Properties.Resources.InsertedNewDCLoggingString,Hostname));
            FlagChanged();
            RefreshZenderiaDCGrid();            
        }

        private void btnRemoveDC_Click(Object sender, EventArgs evtArgs)
        {
            try
            {
                // Column 0 is the host. As with AD servers, a missing selection throws and is
                // reported by the catch.
                string host = ZenderiaDCGrid.SelectedRows[0].Cells[0].Value.ToString().ToLower();
                string confirmationText = string.Format(Properties.Resources.ConfirmWantToRemoveDCFormatString, host);
                if (MessageBox.Show(confirmationText, "Confirm Delete", MessageBoxButtons.OKCancel) == DialogResult.OK)
                {
                    DB.RemoveZenderiaDC(host);
                    DB.Logging(String.Format(Properties.Resources.RemovedDCLoggingFormatString, host));
                    // Here FlagChanged follows the removal, the reverse of the order in
                    // btnRemoveAD_Click.
                    FlagChanged();
                    RefreshZenderiaDCGrid();
                }
            }
            catch (Exception)
            {
                MessageBox.Show("No server selected", "Error", MessageBoxButtons.OK);
            }
        }

        private void RefreshEventLogView_Click(object sender, EventArgs e)
        {
            RefreshLogGrid();
            // Take down button and flag
            NewEventsLabel.Visible = false;
        }

        /// <summary>
        /// Shared by the AD server, DC and log grids. Having any DataError handler attached stops
        /// DataGridView from showing its default error dialog, and this one does nothing else, so
        /// bad cell values pass silently.
        /// </summary>
        private void DataGridView_DataErrorHandler(object sender, DataGridViewDataErrorEventArgs evtArgs)
        {
        }

        /// <summary>
        /// Runs on every repaint of the grid, so colours follow the status values the refresh timer
        /// loads.
        /// </summary>
        private void StyleADServerGrid(object sender, PaintEventArgs e)
        {
            // Counts the rows styled without an exception, and that count sets btnAddAD.Enabled at
            // the end. AllowUserToAddRows is false, so RowCount holds only real server rows.
            int numADServersAdded = 0;

            for (int row = 0; row < ADServerGrid.RowCount; row++)
            {
                try
                {
                    string ADStatus = "";
                    string ADStatusRealTime = "";
                    bool RealTime = false;
                    string Status = "";
                    // PaleGoldenrod is only the starting value. Every branch below assigns its own
                    // colour.
                    Color BackgroundColor = Color.PaleGoldenrod;

                    // A row with no host leaves every status empty and RealTime false, so it falls
                    // to the white default below.
                    if (ADServerGrid.Rows[row].Cells[ADServerGrid_HostColumn].Value != null)
                    {
                        string host = ADServerGrid.Rows[row].Cells[ADServerGrid_HostColumn].Value.ToString().ToLower().Trim();
                        // Value.ToString throws if a status cell is null. The catch then logs at
                        // debug level, the row keeps its previous colours, and it is left out of
                        // the count.
                        ADStatus = ADServerGrid.Rows[row].Cells[ADServerGrid_PollingStatusColumn].Value.ToString().ToLower().Trim();
                        ADStatusRealTime = ADServerGrid.Rows[row].Cells[ADServerGrid_RealtimeStatusColumn].Value.ToString().ToLower().Trim();
                        // Convert.ToBoolean on the cell object passes a bool through unchanged and
                        // returns false for null. DBNull throws into the catch.
                        RealTime = Convert.ToBoolean(ADServerGrid.Rows[row].Cells[ADServerGrid_RealtimeCheckboxColumn].Value);
                    }

                    if (RealTime)
                    {
                        // In real-time mode both statuses are joined. For example,
                        // "available"+"unknown" gives "availableunknown", which is not a match
                        // case, so the default branch runs.
                        Status = ADStatus + ADStatusRealTime;

                        // Only the two matching pairs give green or pink. For example,
                        // "availableunavailable" falls to the default and contains neither
                        // substring, so it stays PaleGoldenrod.
                        switch (Status)
                        {
                            case "availableavailable":
                                BackgroundColor = Color.PaleGreen;
                                break;
                            case "unavailableunavailable":
                                BackgroundColor = Color.Pink;
                                break;
                            default:
                                BackgroundColor = Color.PaleGoldenrod;
                                // "pending" is tested after "unknown", so a row holding both is
                                // shown as pending (grey).
                                if (Status.IndexOf("unknown") > -1) { BackgroundColor = Color.Wheat; }
                                if (Status.IndexOf("pending") > -1) { BackgroundColor = Color.LightGray; }
                                break;
                        }                      
                    }
                    else
                    {
                        // Without real-time, only the polling status counts. Any text not listed,
                        // including the empty string from a row with no host, gives white.
                        switch (ADStatus)
                        {
                            case "unavailable":
                                BackgroundColor = Color.Pink;
                                break;
                            case "unknown":
                                BackgroundColor = Color.Wheat;
                                break;
                            case "available":
                                BackgroundColor = Color.PaleGreen;
                                break;
                            case "pending":
                                BackgroundColor = Color.LightGray;
                                break;
                            default:
                                BackgroundColor = Color.White;
                                break;
                        }
                    }

                    // Color those cells
                    for (int cell = 0; cell < ADServerGrid_RealtimeCheckboxColumn + 1; cell++)
                    {
                        // The loop bound is ADServerGrid_RealtimeCheckboxColumn + 1, which is 6,
                        // so all six columns, 0 to 5, take the row colour.
                        ADServerGrid.Rows[row].Cells[cell].Style.BackColor = BackgroundColor;
                    }

                    // Only rows styled without an exception count towards the server limit.
                    numADServersAdded++;
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                    DB.Logging(LoggingSeverity.debug, "[1003] - " + message + ".");
                }
            }

            // These settings are reapplied on every paint. Full-row single selection is what
            // EditADServer and btnRemoveAD_Click rely on when they read SelectedRows[0].
            ADServerGrid.AllowUserToResizeColumns = false;
            ADServerGrid.AllowUserToResizeRows = false;
            ADServerGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            ADServerGrid.MultiSelect = false;
            // Adding is disabled once more than four servers are counted, which caps the list at
            // five.
            btnAddAD.Enabled = (numADServersAdded <= 4);
        }

        /// <summary>
        /// Runs on every repaint. Severity is read from column 1 and compared lower-cased and
        /// trimmed.
        /// </summary>
        private void StyleLogGrid(object sender, PaintEventArgs e)
        {
            // Severity text is lower-cased and trimmed before it is matched, so "Error " and
            // "ERROR" both map to pink.
            const string EventType_Error = "error";
            const string EventType_Warning = "warning";
            const string EventType_Info = "information";
            const string EventType_Debug = "debug";

            // LogGrid does not allow users to add rows, so RowCount holds only log rows.
            for (int row = 0; row < LogGrid.RowCount; row++)
            {
                Color BackgroundColor = Color.White;
                try
                {
                    string EventType = "";
                    if (LogGrid.Rows[row].Cells[1].Value != null)
                    {
                         EventType = LogGrid.Rows[row].Cells[1].Value.ToString().ToLower().Trim();
                    }

                    switch (EventType)
                    {
                        case EventType_Error:
                            BackgroundColor = Color.Pink;
                            break;
                        case EventType_Warning:
                            BackgroundColor = Color.Wheat;
                            break;
                        case EventType_Info:
                            BackgroundColor = Color.PaleGreen;
                            break;
                        case EventType_Debug:
                            BackgroundColor = Color.LightGray;
                            break;
                        default:
                            BackgroundColor = Color.White;
                            break;
                    }

                    // Color those cells
                    for (int cell = 0; cell < 3; cell++)
                    {
                        // Columns 0 to 2 are the grid's three columns, bound to time, severity and
                        // message.
                        LogGrid.Rows[row].Cells[cell].Style.BackColor = BackgroundColor;
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text is logged here, while StyleADServerGrid logs only
                    // the message.
                    string message = ex.ToString();
                    DB.Logging(LoggingSeverity.debug, "[1004] - " + message + ".");
                }
            }

            LogGrid.AllowUserToResizeColumns = false;
            LogGrid.AllowUserToResizeRows = false;
            LogGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            LogGrid.MultiSelect = false;
        }

        /// <summary>
        /// Runs on every repaint. Status is read from column 1, and the colours match the AD grid's
        /// non-real-time scheme.
        /// </summary>
        private void StyleZenderiaDCGrid(object sender, PaintEventArgs e)
        {
            const string DCState_Available = "available";
            const string DCState_Unavailable = "unavailable";
            const string DCState_Unknown = "unknown";
            const string DCState_Pending = "pending";	
            // Counted the same way as numADServersAdded: rows that throw are left out. The grid
            // does not allow user-added rows, so the count covers real DC rows only.
            int numDCsAdded = 0;

            for (int row = 0; row < ZenderiaDCGrid.RowCount; row++)
            {
                Color BackgroundColor = Color.White;
                try
                {
                    string DCStatus = "";
                    if (ZenderiaDCGrid.Rows[row].Cells[1].Value != null)
                    {
                        DCStatus = ZenderiaDCGrid.Rows[row].Cells[1].Value.ToString().ToLower().Trim();
                    }

                    switch (DCStatus)
                    {
                        case DCState_Unavailable:
                            BackgroundColor = Color.Pink;
                            break;
                        case DCState_Unknown:
                            BackgroundColor = Color.Wheat;
                            break;
                        case DCState_Available:
                            BackgroundColor = Color.PaleGreen;
                            break;
                        case DCState_Pending:
                            BackgroundColor = Color.LightGray;
                            break;
                        default:
                            BackgroundColor = Color.White;
                            break;
                    }

                    // Color those cells
                    for (int cell = 0; cell < 3; cell++)
                    {
                        ZenderiaDCGrid.Rows[row].Cells[cell].Style.BackColor = BackgroundColor;
                    }

                    numDCsAdded++;
                }
                catch (Exception ex)
                {
                    string message = ex.ToString();
                    DB.Logging(LoggingSeverity.debug, "[1005] - " + message + ".");
                }
            }

            ZenderiaDCGrid.AllowUserToResizeColumns = false;
            ZenderiaDCGrid.AllowUserToResizeRows = false;
            ZenderiaDCGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            ZenderiaDCGrid.MultiSelect = false;
            // Same cap as for AD servers: at most five entries.
            btnAddDC.Enabled = (numDCsAdded <= 4);
        }

        /// <summary>
        /// Any exception from Fill is swallowed, and no message or log entry results.
        /// </summary>
        private void RefreshExcludedAddressesGrid()
        {
            try
            {                                
                this.excluded_addresses_table_adapter.Fill(this.excluded_addresses_data_set.excluded_addresses);             
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Called at construction and after a successful save. Because Fill replaces the rows,
        /// edits not yet sent by Update are dropped.
        /// </summary>
        private void RefreshExcludedUsersGrid()
        {
            try
            {                
                this.excluded_users_table_adapter.Fill(this.excluded_users_data_set.excluded_users);             
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Keeps the selection by position across a refill. For example, with row 2 selected, index
        /// 2 is saved, Fill reloads, ClearSelection empties the selection, and row 2 is selected
        /// again even if another host now sits there.
        /// </summary>
        private void RefreshADServerGrid()
        {
            // Track selected host - post refresh.
            Int32 SelectedRowIndex = -1;
            try
            {
                // With no selection this throws and the index stays -1, so no row is reselected.
                SelectedRowIndex = ADServerGrid.SelectedRows[0].Index;
            }
            catch (Exception)
            {
            }

            // Do Refresh
            try
            {                
                this.ad_servers_table_adapter.Fill(this.ad_servers_data_set.pending_active_directory_servers);
                // Fill can leave a default selection, so it is cleared and only the remembered row
                // is reselected.
                ADServerGrid.ClearSelection();
            }
            catch (Exception)
            {
            }

            // Handle selected host - if any
            if (SelectedRowIndex == -1)
            {
                return;
            }
            else
            {
                try
                {
                    // Reselection is by position, not by host. If rows were removed the index may
                    // be out of range, which the catch ignores.
                    ADServerGrid.Rows[SelectedRowIndex].Selected = true;
                }
                catch
                {
                    return;
                }
            }

        }

        private void RefreshLogGrid()
        {
            // Apply a filter to the data_source / grid based on the ShowDebug flag
            string filter = ((ShowDebug.Checked) ? "" : " severity <> 'debug' ");
            // The filter is set before Fill, so the reloaded rows arrive already filtered. With
            // ShowDebug ticked the filter is empty and all rows show; otherwise rows whose
            // severity is 'debug' are hidden from the grid.
            agent_log_binding_source.Filter = filter;
            
            try
            {                
                this.agent_log_table_adapter.Fill(this.agent_log_data_set.agent_log);
            }
            catch
            {
                return;
            }
        }

        private void RefreshZenderiaDCGrid()
        {
            // Track selected host - save last row selected
            Int32 SelectedRowIndex = -1;
            try
            {
                // Same position-based tracking as the AD grid. A missing selection leaves -1.
                SelectedRowIndex = ZenderiaDCGrid.SelectedRows[0].Index;
            }
            catch
            {
            }

            // Do refresh
            try
            {                
                this.zenderia_dcs_table_adapter.Fill(this.zenderia_dcs_data_set.pending_zenderia_dcs);
                ZenderiaDCGrid.ClearSelection();
            }
            catch
            {
            }

            // Handle selected host - if any
            if (SelectedRowIndex == -1)
            {
                return;
            }
            else
            {
                try
                {
                    ZenderiaDCGrid.Rows[SelectedRowIndex].Selected = true;
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// A WinForms timer tick already runs on the UI thread, so BeginInvoke here only queues the
        /// refresh to run after the tick handler returns.
        /// </summary>
        private void RefreshADServerGrid(Object source, EventArgs e)
        {
            // Default handler
            this.BeginInvoke(new MethodInvoker(this.RefreshADServerGrid));
        }

        private void RefreshZenderiaDCGrid(Object source, EventArgs e)
        {
            // Default handler
            this.BeginInvoke(new MethodInvoker(this.RefreshZenderiaDCGrid));
        }

        private void CheckRefreshLogGrid(Object source, EventArgs e)
        {
            // Compare timestamp of most recent log entry with what is in the log field 
            // and flag the 'get latest log info' button when it updates

            DateTime CurrentMostRecentTS = new DateTime();
            try
            {
                // The first grid row is taken as the newest entry. On an empty grid, or one whose
                // first cell won't parse, the catch falls back to the Unix epoch, so any entry in
                // the database counts as new.
                CurrentMostRecentTS = Convert.ToDateTime(LogGrid.Rows[0].Cells[0].Value.ToString());
            }
            catch
            {
                CurrentMostRecentTS = new DateTime(1970,01,01,00,00,00,DateTimeKind.Utc);
            }            

            string[] TSAndCountInfo = DB.GetLogLabelInfo(ShowDebug.Checked);            
            // Assumes GetLogLabelInfo returns the newest timestamp first and the count second,
            // both as parseable text.
            DateTime DBMostRecentTS = Convert.ToDateTime(TSAndCountInfo[0]);
            UInt32 LogCount = Convert.ToUInt32(TSAndCountInfo[1]); // How many logs we have in the DB any more

            // This only raises the "new events" flag. The grid itself is not refreshed until the
            // user clicks the refresh button, which hides the flag again.
            if (DBMostRecentTS > CurrentMostRecentTS)
            {
                // NewEventsLabel stays visible until RefreshEventLogView_Click hides it. Switching
                // tabs does not clear it.
                NewEventsLabel.Visible = true;
            }

            // The count covers the database, not the grid. Above 1000 entries the user is told
            // that more events exist than are shown. Once raised, this label is never hidden here.
            if (LogCount > 1000)
            {
                MoreEventsLabel.Visible = true;
            }
        }

        private void LogToAppLog_CheckedChanged(object sender, EventArgs e)
        {
            FlagChanged(sender, e);
        }

        /// <summary>
        /// FlagChanged runs on every toggle, so ticking and then unticking the box still leaves the
        /// form marked as changed.
        /// </summary>
        private void ShowDebug_CheckedChanged(object sender, EventArgs e)
        {
            if (ShowDebug.Checked)
            {
                // Maintenance is the seventh page, so index 6 puts it back at the end. This
                // assumes the other six pages are all present when the box is ticked.
                Options.TabPages.Insert(6, Maintenance);
            }
            else
            {
                Options.TabPages.Remove(Maintenance);
            }

            FlagChanged(sender, e);

            // The refresh reapplies the debug filter straight away, so debug rows appear or
            // disappear as soon as the box changes.
            RefreshLogGrid();
        }

        /// <summary>
        /// Every tab switch first stops all three grid timers, so at most one grid timer runs at a
        /// time, and only while its own tab is selected.
        /// </summary>
        private void TabChangeHandler(Object sender, EventArgs e)
        {
            // Turn off refresh timers by default
            ADServerGridRefreshTimer.Enabled = false;
            ZenderiaDCGridRefreshTimer.Enabled = false;
            LogGridRefreshTimer.Enabled = false;

            // Get e.g. TabIndex
            int index = this.Options.SelectedIndex;

            // Set refresh timer on currently indexed combo - if any
            switch (index)
            {
                // GERERAL OPTIONS
                case 0:
                    // Indexes follow the order the pages are added in InitializeComponent.
                    // Maintenance is last, so removing it does not shift indexes 0 to 5.
                    break; // Nothing                
                // ACTIVE DIRECTORY SERVERS
                case 1:
                    RefreshADServerGrid();
                    // The grid is refreshed once at once so it is current on entry, and the timer
                    // then repeats the refresh every 3000 ms.
                    ADServerGridRefreshTimer.Enabled = true;
                    ADServerGridRefreshTimer.Interval = 3000;
                    break;
                // DEFENSE CENTERS
                case 2:
                    RefreshZenderiaDCGrid();
                    ZenderiaDCGridRefreshTimer.Enabled = true;
                    ZenderiaDCGridRefreshTimer.Interval = 3000;
                    break;                
                // EXCLUDED USERS
                case 3:
                    // The excluded-users grid is not refilled on entry, so unsaved edits there
                    // survive switching tabs.
                    break; // Nothing
                // EXCLUDED ADDRESSES
                case 4:
                    // Refilling here drops any unsaved edits in the address grid.
                    this.RefreshExcludedAddressesGrid();
                    break;
                // LOGS
                case 5:
                    // The log grid is refilled on entry. Afterwards the timer only checks for new
                    // entries and does not refill the grid.
                    RefreshLogGrid();
                    LogGridRefreshTimer.Interval = 3000;
                    LogGridRefreshTimer.Enabled = true;
                    break;
            }
        }

        private void UserAgent_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Not wired: the form's FormClosing event goes to UserAgent_FormClosing.
            verifyFormClose();
        }

        /// <summary>
        /// Cancel takes the same path as closing the window, so it offers to save when anything
        /// changed instead of dropping the edits.
        /// </summary>
        private void btnCancelChanges_Click(object sender, EventArgs e)
        {
            verifyFormClose();
        }

        /// <summary>
        /// Called by the Cancel button and by FormClosing. Disposing closes the form, and
        /// FormClosing checks IsDisposed afterwards to decide whether to cancel the close.
        /// </summary>
        private void verifyFormClose()
        {
            if (ChangesMade == false)
            {
                // With nothing unsaved the form is disposed straight away, without a prompt.
                base.Dispose();
                return;
            }
            else
            {
                string Message = "Would you like to save changes before closing?";
                string Title = "Save Changes";

                if (MessageBox.Show(Message, Title, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // A failed save returns before disposing, so the form stays open for the user
                    // to correct the input.
                    if (SaveConfig() == false)
                        return;                    
                }
                else
                {
                    // Choosing No logs the event and disposes the form without saving and without
                    // a further prompt.
                    DB.Logging("[1013] - UI closed without saving.");
                }

                base.Dispose();
            }
        }
     
        private void LoadConfig()
        {
            // SysSettings is replaced by the returned table. SaveConfig later writes into this
            // same object.
            SysSettings = DB.GetSystemSettingsCache();
            // Every key read here must exist in the settings cache. A missing key throws on
            // ToString.
            UniqueName.Text = SysSettings["UniqueName"].ToString();                
            // The polling combo boxes are DropDownLists, so setting Text keeps a value only when
            // it matches one of their items.
            ADServerPollingInterval.Text = SysSettings["ADServerPollingInterval"].ToString();
            DCPollingInterval.Text = SysSettings["DCPollingInterval"].ToString();
            WorkstationPollingInterval.Text = SysSettings["WorkstationPollingInterval"].ToString();
            MessageCacheSize.Text = SysSettings["MessageCacheSize"].ToString();
            // Convert.ToBoolean needs the stored text to read "True" or "False", in any case. Any
            // other text throws.
            ShowDebug.Checked = Convert.ToBoolean(SysSettings["ShowDebug"].ToString());
            MaxADPollLength.Text = SysSettings["MaxADPollLength"].ToString();
            LogToAppLog.Checked = Convert.ToBoolean(SysSettings["LogToAppLog"].ToString());
            string SLEVEL = SysSettings["DebugLogLevel"].ToString();
            // An empty stored level shows as "1".
            DebugLogLevel.Text = ((SLEVEL == "") ? "1" : SLEVEL);
            ServiceProcessPriority.Text = SysSettings["ServiceProcessPriority"].ToString();
        }       

        /// <summary>
        /// Button handler. The Boolean result is discarded, so a failed save just leaves the form
        /// open with ChangesMade still set.
        /// </summary>
        private void SaveConfig(object sender, EventArgs e)
        {
            SaveConfig();            
        }

        /// <summary>
        /// Returns false, without saving anything, when the agent name, poll lengths or excluded
        /// users fail their checks. Settings are written only after every check passes. It also
        /// returns false, with the settings written, when the excluded lists cannot be written.
        /// </summary>
        private Boolean SaveConfig()
        {
            // The agent name is checked with MimeDex.ValidHostName first, so an invalid name stops
            // the save before any other check.
            if (MimeDex.ValidHostName(this.UniqueName.Text) == false)
            {
                MessageBox.Show("Invalid agent name.", "Error", MessageBoxButtons.OK);
                return false;
            }

            // Threshold rules for ADPollingInterval vs ADServerMaxPollLength
            int ADPollingInterval = 0;
            int ADServerMaxPollLength = 0;
            string ADPollingText = ADServerPollingInterval.Text;
            string ADMaxPollText = MaxADPollLength.Text;

            // The texts are matched exactly, case and spacing included, so they must equal the
            // combo box item texts.
            if (ADPollingText == "1 second") ADPollingInterval = 1;
            if (ADPollingText == "5 seconds") ADPollingInterval = 5;
            if (ADPollingText == "10 seconds") ADPollingInterval = 10;
            if (ADPollingText == "30 seconds") ADPollingInterval = 30;
            if (ADPollingText == "1 minute") ADPollingInterval = 60;
            if (ADPollingText == "5 minutes") ADPollingInterval = 300;
            if (ADPollingText == "10 minutes") ADPollingInterval = 600;

            if (ADMaxPollText == "1 minute") ADServerMaxPollLength = 60;
            if (ADMaxPollText == "5 minutes") ADServerMaxPollLength = 300;
            if (ADMaxPollText == "10 minutes") ADServerMaxPollLength = 600;
            if (ADMaxPollText == "30 minutes") ADServerMaxPollLength = 1800;
            if (ADMaxPollText == "1 hour") ADServerMaxPollLength = 3600;
            if (ADMaxPollText == "2 hours") ADServerMaxPollLength = 7200;
            if (ADMaxPollText == "4 hours") ADServerMaxPollLength = 14400;
            if (ADMaxPollText == "8 hours") ADServerMaxPollLength = 28800;

            // Both texts are turned into seconds before comparing. For example, a polling interval
            // of "10 minutes" (600) with a max poll length of "5 minutes" (300) is rejected. Text
            // that matches no case stays 0, so an unknown max length with any known interval is
            // also rejected.
            if (ADServerMaxPollLength < ADPollingInterval)
            {             
                MessageBox.Show("Changes not saved. Select an Active Directory Server Max Poll \nLength greater than the Active Directory Server Polling Interval.");
                return false;
            }

            // Validate that the excluded users data grid does not contain duplicates - the database will not let you save if it does.
            Hashtable usernames = new Hashtable();
            // The first repeated key stops the scan, so only the later of the two matching rows
            // gets the error text.
            for (int i = 0; i < ExcludedUsersGrid.RowCount; i++)
            {
                // Uses the same lower-cased "user@domain" key as cell validation, so a save cannot
                // get past a duplicate that slipped through editing.
                string userKey = ExcludedUsersGrid.Rows[i].Cells[0].EditedFormattedValue.ToString().ToLower() + "@" + ExcludedUsersGrid.Rows[i].Cells[1].EditedFormattedValue.ToString().ToLower();
                if (usernames.ContainsKey(userKey))
                {
                    MessageBox.Show("Changes not saved. Duplicate username exists in excluded users.");
                    ExcludedUsersGrid.Rows[i].ErrorText = "Duplicate username.";
                    // Index 3 is the excluded-users page, so the user lands on the row flagged as
                    // a duplicate.
                    Options.SelectedIndex = 3;
                    return false;
                }
                else
                {
                    usernames.Add(userKey, "");
                }
            }

            // System
            DB.SaveSetting("MaxADPollLength", MaxADPollLength.Text);
            DB.SaveSetting("UniqueName", this.UniqueName.Text);
            DB.SaveSetting("ADServerPollingInterval", ADServerPollingInterval.Text);
            DB.SaveSetting("DCPollingInterval", DCPollingInterval.Text);
            DB.SaveSetting("WorkstationPollingInterval", WorkstationPollingInterval.Text);
            DB.SaveSetting("MessageCacheSize", MessageCacheSize.Text);
            DB.SaveSetting("DebugLogLevel", DebugLogLevel.Text);
            // Booleans are stored through bool.ToString as "True" or "False", which LoadConfig
            // reads back with Convert.ToBoolean.
            DB.SaveSetting("ShowDebug", ShowDebug.Checked.ToString());
            DB.SaveSetting("LogToAppLog", LogToAppLog.Checked.ToString());
            DB.SaveSetting("ServiceProcessPriority", ServiceProcessPriority.Text);

            // Derive path from running user agent GUI program
            string ApplicationPath = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase.Replace(@"file:///", "");
            // Keeps everything up to and including the last '/'. For example, "C:/Agent/GUI.exe"
            // becomes "C:/Agent/". The trailing slash is part of the saved value.
            ApplicationPath = ApplicationPath.Substring(0, ApplicationPath.LastIndexOf(@"/") + 1);
            DB.SaveSetting("ApplicationPath", ApplicationPath);

            // Excluded user updates - the grids are already validated and de-duped via constraints in the database
            try
            {
                // Users are saved before addresses. A failure in either is reported and the save
                // returns false, before the grids are reloaded, so the user's edits stay on screen.
                this.excluded_users_table_adapter.Update(excluded_users_data_set);
                // Update sends only the rows added, changed or deleted in each data set. Unchanged
                // rows are not sent.
                this.excluded_addresses_table_adapter.Update(excluded_addresses_data_set);
            }
            catch (System.Data.DBConcurrencyException)
            {
                MessageBox.Show("Changes not saved. Unable to save excluded users or addresses.");
                return false;
            }
            catch (Exception)
            {
                MessageBox.Show("Changes not saved. Unable to save excluded users or addresses.");
                return false;
            }

            // Update settings cache
            SysSettings["MaxADPollLength"] = MaxADPollLength.Text;
            SysSettings["UniqueName"] = this.UniqueName.Text;
            SysSettings["ADServerPollingInterval"] = ADServerPollingInterval.Text;
            SysSettings["DCPollingInterval"] = DCPollingInterval.Text;
            SysSettings["WorkstationPollingInterval"] = WorkstationPollingInterval.Text;
            SysSettings["MessageCacheSize"] = MessageCacheSize.Text;
            SysSettings["DebugLogLevel"] = DebugLogLevel.Text;
            SysSettings["ShowDebug"] = ShowDebug.Checked.ToString();
            SysSettings["LogToAppLog"] = LogToAppLog.Checked.ToString();
            SysSettings["ServiceProcessPriority"] = ServiceProcessPriority.Text;
            SysSettings["ApplicationPath"] = ApplicationPath;

            // Touch StaleData field
            DB.SaveSetting("StaleData", "1");
            ChangesMade = false;
            UnsavedIndicator.Visible = false;
            // Pending tables are synced after the flag is cleared, and the grids are then reloaded
            // from the database.
            DB.SyncPendingTableChanges();

            RefreshExcludedUsersGrid();
            RefreshExcludedAddressesGrid();

            DB.Logging(LoggingSeverity.information, "[1006] - Configuration saved to database.");

            return true;
        }

        /// <summary>
        /// The overloads let one method group fit each event delegate used in InitializeComponent
        /// and the constructor. The (object, Object) overload is the one that fits
        /// DataGridViewCellEventHandler for the users grid's CellValueChanged.
        /// </summary>
        private void FlagChanged(Object sender, DataGridViewRowsRemovedEventArgs e)
        {
            FlagChanged();
        }

        public void FlagChanged(object sender, Object e)
        {
            FlagChanged();
        }

        private void FlagChanged(Object sender, EventArgs e)
        {
            FlagChanged();
        }

        private void FlagChanged(Object sender, DataGridViewRowsAddedEventArgs e)
        {
            FlagChanged();
        }
        /// <summary>
        /// The single point that sets the unsaved state. Every overload above funnels here.
        /// </summary>
        private void FlagChanged()
        {
            ChangesMade = true;
            UnsavedIndicator.Visible = true;
        }

        private void CheckService(Object source, EventArgs e)
        {
            // The service name comes from the Service project's UserAgentTitle resource. The start
            // and stop handlers use the same name.
            ServiceController ServiceObj = new ServiceController(Service.Properties.Resources.UserAgentTitle);
            bool ServiceRunning = false;

            // In debug mode the service is not queried. The label shows instead, and the start and
            // stop buttons keep their last state.
            if (DebugMode)
            {
                DebugLabel.Visible = true;
                return;
            }

            DebugLabel.Visible = false;
            
            try
            {
                // Only Running counts as running. Start-pending, stop-pending and paused all show
                // as stopped.
                ServiceRunning = (ServiceObj.Status == ServiceControllerStatus.Running);
                // A successful query re-arms the warning, so each run of failures is logged once
                // rather than every second.
                WarnServiceStateMessage = true;
            }
            catch
            {
                if (WarnServiceStateMessage == true)
                    DB.Logging(LoggingSeverity.warning, "[1010] - Unable to determine service state.");

                WarnServiceStateMessage = false;
            }
        
            // A failed query leaves ServiceRunning false, so the form shows the service as stopped
            // and enables Start.
            if (ServiceRunning)
            {
                ServiceRunningLabel.Visible = true;
                ServiceStoppedLabel.Visible = false;
                StartService.Enabled = false;
                StopService.Enabled = true;
            }
            else
            {
                ServiceRunningLabel.Visible = false;
                ServiceStoppedLabel.Visible = true;
                StartService.Enabled = true;
                StopService.Enabled = false;
            }

            // A controller is created and disposed on every one-second tick, so no handle is kept
            // between ticks.
            ServiceObj.Dispose();
        }

        /// <summary>
        /// Neither this handler nor StartService_Click updates the labels. The next CheckService
        /// tick, at most a second later, shows the new state.
        /// </summary>
        private void StopService_Click(Object sender, EventArgs e)
        {
            if (DebugMode)
            {
                // In debug mode, stopping drops the simulator from the table instead of
                // controlling the service.
                this.AllSims["sim"] = null;
                this.AllSims.Remove("sim");
            }
            else
            {
                try
                {
                    ServiceController ServiceObj = new ServiceController(Service.Properties.Resources.UserAgentTitle);
                    // The wait is capped at 3 seconds. A slower stop ends up in the catch and is
                    // logged as a timeout, even if the stop later completes.
                    TimeSpan timeout = TimeSpan.FromMilliseconds(3000);
                    // Stop throws if the service is not running or cannot be controlled. That
                    // exception goes to the same catch as a timeout and is logged with the timeout
                    // text.
                    ServiceObj.Stop();
                    ServiceObj.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    DB.Logging("[1007] - Service stopped.");
                }
                catch (Exception ex)
                {
                    DB.Logging(LoggingSeverity.debug, "[1011] - Timeout waiting for service to stop. Unable to automatically determine state: " + ex.Message);
                    DB.Logging(LoggingSeverity.warning, "[1011] - Timeout waiting for service to stop. Unable to automatically determine state.");
                }                
            }
        }

        /// <summary>
        /// Start throws if the service is already running or cannot be started. That exception is
        /// caught and logged with the timeout text, the same as a slow start.
        /// </summary>
        private void StartService_Click(Object sender, EventArgs e)
        {
            if (DebugMode)
            {
                // At most one simulator exists. A second start leaves the running one in place.
                if (!this.AllSims.ContainsKey("sim"))
                {
                    this.AllSims["sim"] = new ServiceSimulator();
                }
            }
            else
            {
                try
                {
                    ServiceController ServiceObj = new ServiceController(Service.Properties.Resources.UserAgentTitle);
                    TimeSpan timeout = TimeSpan.FromMilliseconds(3000);
                    ServiceObj.Start();
                    // The same 3-second cap applies while waiting for the service to start.
                    ServiceObj.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    DB.Logging("[1008] - Service started.");                    
                }
                catch (Exception ex)
                {
                    DB.Logging(LoggingSeverity.debug,"[1012] - Timeout waiting for service to start.  Unable to automatically determine state: " + ex.Message);
                    DB.Logging(LoggingSeverity.warning, "[1012] - Timeout waiting for service to start.  Unable to automatically determine state. ");
                }
            }                       
        }

        /// <summary>
        /// Only the "mapping" clear also calls DB.SaveSetting for StaleData, and it does so even
        /// when the user cancels the confirmation inside Clear.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            Clear("mapping");
            DB.SaveSetting("StaleData","1");
        }
        private void button2_Click(object sender, EventArgs e)
        {
            Clear("event");
        }
        private void button3_Click(object sender, EventArgs e)
        {
            Clear("state");
        }

        /// <summary>
        /// which is passed unchanged to DB.ClearCache and is also used in the message and log
        /// texts. For example, "event" gives "All cache event data has been removed.".
        /// </summary>
        private void Clear(string which)
        {
            // The data is cleared only after OK, and it cannot be recovered.
            if (MessageBox.Show("Are you sure you want to permanently remove this data?", "Confirm cache clear", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                DB.ClearCache(which);
                MessageBox.Show("All cache " + which + " data has been removed.", "Cache Cleared", MessageBoxButtons.OK);
                DB.Logging(LoggingSeverity.debug, "[1014] - " + which + " cache cleared.");
            }
        }

        private void popMes(string Message)
        {
            // Shows at most one message for the life of the form. Later calls are dropped.
            if (MesPopped)
                return;

            // MessageBox.Show blocks until the box is dismissed, so MesPopped is set only after
            // the user closes it.
            MessageBox.Show(Message);
            MesPopped = true;
        }

        private void MaxADPollLength_SelectedIndexChanged(Object sender, EventArgs e)
        {
            FlagChanged(sender, e);
        }

        private void MessageCacheSize_SelectedIndexChanged(Object sender, EventArgs e)
        {
            FlagChanged(sender, e);
        }

        /// <summary>
        /// If verifyFormClose disposed the form, e.Cancel becomes false and closing continues.
        /// Otherwise the close is cancelled.
        /// </summary>
        private void UserAgent_FormClosing(object sender, FormClosingEventArgs e)
        {
            verifyFormClose();
            // A failed save leaves the form undisposed: it stays open.
            e.Cancel = !IsDisposed;
        }

        private void DebugLogLevel_SelectedIndexChanged(object sender, EventArgs e)
        {
            FlagChanged(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            // Only designer components are disposed here. The timers created in the field
            // initialisers are not added to this container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer-built layout. It creates every control, wires the event handlers named in this
        /// class, and adds the seven tab pages in the index order 0 to 6 that TabChangeHandler and
        /// ShowDebug_CheckedChanged depend on. It also sets ClearBeforeFill on every table adapter,
        /// so Fill replaces rows rather than appending them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserAgent));
            this.btnAddDC = new System.Windows.Forms.Button();
            this.btnRemoveDC = new System.Windows.Forms.Button();
            this.Options = new System.Windows.Forms.TabControl();
            this.GeneralOptionsPanel = new System.Windows.Forms.TabPage();
            this.panel2 = new System.Windows.Forms.Panel();
            this.WorkstationPollingInterval = new System.Windows.Forms.ComboBox();
            this.label13 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.UniqueName = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.ServiceProcessPriority = new System.Windows.Forms.ComboBox();
            this.label22 = new System.Windows.Forms.Label();
            this.DebugLabel = new System.Windows.Forms.Label();
            this.ServiceStoppedLabel = new System.Windows.Forms.Label();
            this.ServiceRunningLabel = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.StartService = new System.Windows.Forms.Button();
            this.label12 = new System.Windows.Forms.Label();
            this.StopService = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.versionLabel = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.ADPanel = new System.Windows.Forms.TabPage();
            this.label17 = new System.Windows.Forms.Label();
            this.MaxADPollLength = new System.Windows.Forms.ComboBox();
            this.ADServerGrid = new System.Windows.Forms.DataGridView();
            this.hostDataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.serverstatusDataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lastpolledDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.rt_status = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lastreportedDataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.realtimeDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.ad_servers_binding_source = new System.Windows.Forms.BindingSource(this.components);
            this.ad_servers_data_set = new ad_servers_data_set();
            this.ADServersLabel = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.ADServerPollingInterval = new System.Windows.Forms.ComboBox();
            this.btnRemoveAD = new System.Windows.Forms.Button();
            this.btnAddAD = new System.Windows.Forms.Button();
            this.DCPanel = new System.Windows.Forms.TabPage();
            this.ZenderiaDCGrid = new System.Windows.Forms.DataGridView();
            this.Column1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.serverstatusDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lastreportedDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.zenderia_dcs_binding_source = new System.Windows.Forms.BindingSource(this.components);
            this.zenderia_dcs_data_set = new zenderia_dcs_data_set();
            this.label11 = new System.Windows.Forms.Label();
            this.DCPollingInterval = new System.Windows.Forms.ComboBox();
            this.ZenderiaDCsLabel = new System.Windows.Forms.Label();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.ImportExcludedUsers = new System.Windows.Forms.Button();
            this.ExportExcludedUsers = new System.Windows.Forms.Button();
            this.ExcludedUsersHeader = new System.Windows.Forms.Label();
            this.ExcludedUsersGrid = new System.Windows.Forms.DataGridView();
            this.usernameDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.domainDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.excluded_users_binding_source = new System.Windows.Forms.BindingSource(this.components);
            this.excluded_users_data_set = new ZenderiaUserAgentDataSet4();
            this.Logs = new System.Windows.Forms.TabPage();
            this.ImportExcludedAddresses = new System.Windows.Forms.Button();
            this.ExportExcludedAddresses = new System.Windows.Forms.Button();
            this.ExcludedAddressesHeader = new System.Windows.Forms.Label();
            this.ExcludedAddressesGrid = new System.Windows.Forms.DataGridView();
            this.addressDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.excluded_addresses_binding_source = new System.Windows.Forms.BindingSource(this.components);
            this.excluded_addresses_data_set = new ZenderiaUserAgentDataSet5();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.MoreEventsLabel = new System.Windows.Forms.Label();
            this.NewEventsLabel = new System.Windows.Forms.Label();
            this.RefreshEventLogView = new System.Windows.Forms.Button();
            this.LogToAppLog = new System.Windows.Forms.CheckBox();
            this.ShowDebug = new System.Windows.Forms.CheckBox();
            this.ExportLogs = new System.Windows.Forms.Button();
            this.LogGrid = new System.Windows.Forms.DataGridView();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.agent_log_binding_source = new System.Windows.Forms.BindingSource(this.components);
            this.agent_log_data_set = new ZenderiaUserAgentDataSet();
            this.ClearEventLog = new System.Windows.Forms.Button();
            this.label8 = new System.Windows.Forms.Label();
            this.MessageCacheSize = new System.Windows.Forms.ComboBox();
            this.Maintenance = new System.Windows.Forms.TabPage();
            this.label21 = new System.Windows.Forms.Label();
            this.DebugLogLevel = new System.Windows.Forms.ComboBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.button4 = new System.Windows.Forms.Button();
            this.label19 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.label16 = new System.Windows.Forms.Label();
            this.btnSaveConfig = new System.Windows.Forms.Button();
            this.btnCancelChanges = new System.Windows.Forms.Button();
            this.Help = new System.Windows.Forms.ToolTip(this.components);
            this.UnsavedIndicator = new System.Windows.Forms.Label();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.agent_log_table_adapter = new GUI.ZenderiaUserAgentDataSetTableAdapters.agent_logTableAdapter();
            this.excluded_users_table_adapter = new GUI.ZenderiaUserAgentDataSet4TableAdapters.excluded_usersTableAdapter();
            this.excluded_addresses_table_adapter = new GUI.ZenderiaUserAgentDataSet5TableAdapters.excluded_addressesTableAdapter();
            this.zenderia_dcs_table_adapter = new GUI.zenderia_dcs_data_setTableAdapters.pending_zenderia_dcsTableAdapter();
            this.ad_servers_table_adapter = new GUI.ad_servers_data_setTableAdapters.pending_active_directory_serversTableAdapter();
            this.Options.SuspendLayout();
            this.GeneralOptionsPanel.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.ADPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ADServerGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ad_servers_binding_source)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ad_servers_data_set)).BeginInit();
            this.DCPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ZenderiaDCGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.zenderia_dcs_binding_source)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.zenderia_dcs_data_set)).BeginInit();
            this.tabPage1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExcludedUsersGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.excluded_users_binding_source)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.excluded_users_data_set)).BeginInit();
            this.Logs.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExcludedAddressesGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.excluded_addresses_binding_source)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.excluded_addresses_data_set)).BeginInit();
            this.tabPage2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LogGrid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.agent_log_binding_source)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.agent_log_data_set)).BeginInit();
            this.Maintenance.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnAddDC
            // 
            resources.ApplyResources(this.btnAddDC, "btnAddDC");
            this.btnAddDC.Name = "btnAddDC";
            this.btnAddDC.UseVisualStyleBackColor = true;
            this.btnAddDC.Click += new System.EventHandler(this.btnAddDC_Click);
            // 
            // btnRemoveDC
            // 
            resources.ApplyResources(this.btnRemoveDC, "btnRemoveDC");
            this.btnRemoveDC.Name = "btnRemoveDC";
            this.btnRemoveDC.UseVisualStyleBackColor = true;
            this.btnRemoveDC.Click += new System.EventHandler(this.btnRemoveDC_Click);
            // 
            // Options
            // 
            this.Options.CausesValidation = false;
            this.Options.Controls.Add(this.GeneralOptionsPanel);
            this.Options.Controls.Add(this.ADPanel);
            this.Options.Controls.Add(this.DCPanel);
            this.Options.Controls.Add(this.tabPage1);
            this.Options.Controls.Add(this.Logs);
            this.Options.Controls.Add(this.tabPage2);
            this.Options.Controls.Add(this.Maintenance);
            resources.ApplyResources(this.Options, "Options");
            this.Options.Name = "Options";
            this.Options.SelectedIndex = 0;
            this.Options.SelectedIndexChanged += new System.EventHandler(this.TabChangeHandler);
            // 
            // GeneralOptionsPanel
            // 
            this.GeneralOptionsPanel.Controls.Add(this.panel2);
            this.GeneralOptionsPanel.Controls.Add(this.panel1);
            this.GeneralOptionsPanel.Controls.Add(this.label4);
            this.GeneralOptionsPanel.Controls.Add(this.label6);
            this.GeneralOptionsPanel.Controls.Add(this.versionLabel);
            this.GeneralOptionsPanel.Controls.Add(this.pictureBox1);
            this.GeneralOptionsPanel.Controls.Add(this.label3);
            this.GeneralOptionsPanel.Controls.Add(this.label2);
            this.GeneralOptionsPanel.Controls.Add(this.label1);
            resources.ApplyResources(this.GeneralOptionsPanel, "GeneralOptionsPanel");
            this.GeneralOptionsPanel.Name = "GeneralOptionsPanel";
            this.GeneralOptionsPanel.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel2.Controls.Add(this.WorkstationPollingInterval);
            this.panel2.Controls.Add(this.label13);
            this.panel2.Controls.Add(this.label9);
            this.panel2.Controls.Add(this.UniqueName);
            this.panel2.Controls.Add(this.label5);
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";
            // 
            // WorkstationPollingInterval
            // 
            this.WorkstationPollingInterval.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.WorkstationPollingInterval.FormattingEnabled = true;
            this.WorkstationPollingInterval.Items.AddRange(new object[] {
            resources.GetString("WorkstationPollingInterval.Items"),
            resources.GetString("WorkstationPollingInterval.Items1"),
            resources.GetString("WorkstationPollingInterval.Items2"),
            resources.GetString("WorkstationPollingInterval.Items3"),
            resources.GetString("WorkstationPollingInterval.Items4"),
            resources.GetString("WorkstationPollingInterval.Items5"),
            resources.GetString("WorkstationPollingInterval.Items6")});
            resources.ApplyResources(this.WorkstationPollingInterval, "WorkstationPollingInterval");
            this.WorkstationPollingInterval.Name = "WorkstationPollingInterval";
            this.WorkstationPollingInterval.SelectedValueChanged += new System.EventHandler(this.FlagChanged);
            // 
            // label13
            // 
            resources.ApplyResources(this.label13, "label13");
            this.label13.Name = "label13";
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // UniqueName
            // 
            resources.ApplyResources(this.UniqueName, "UniqueName");
            this.UniqueName.Name = "UniqueName";
            this.UniqueName.TextChanged += new System.EventHandler(this.FlagChanged);
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.ServiceProcessPriority);
            this.panel1.Controls.Add(this.label22);
            this.panel1.Controls.Add(this.DebugLabel);
            this.panel1.Controls.Add(this.ServiceStoppedLabel);
            this.panel1.Controls.Add(this.ServiceRunningLabel);
            this.panel1.Controls.Add(this.label15);
            this.panel1.Controls.Add(this.StartService);
            this.panel1.Controls.Add(this.label12);
            this.panel1.Controls.Add(this.StopService);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // ServiceProcessPriority
            // 
            this.ServiceProcessPriority.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ServiceProcessPriority.FormattingEnabled = true;
            this.ServiceProcessPriority.Items.AddRange(new object[] {
            resources.GetString("ServiceProcessPriority.Items"),
            resources.GetString("ServiceProcessPriority.Items1")});
            resources.ApplyResources(this.ServiceProcessPriority, "ServiceProcessPriority");
            this.ServiceProcessPriority.Name = "ServiceProcessPriority";
            this.ServiceProcessPriority.SelectedIndexChanged += new System.EventHandler(this.FlagChanged);
            // 
            // label22
            // 
            resources.ApplyResources(this.label22, "label22");
            this.label22.Name = "label22";
            // 
            // DebugLabel
            // 
            resources.ApplyResources(this.DebugLabel, "DebugLabel");
            this.DebugLabel.ForeColor = System.Drawing.Color.RoyalBlue;
            this.DebugLabel.Name = "DebugLabel";
            // 
            // ServiceStoppedLabel
            // 
            resources.ApplyResources(this.ServiceStoppedLabel, "ServiceStoppedLabel");
            this.ServiceStoppedLabel.ForeColor = System.Drawing.Color.Red;
            this.ServiceStoppedLabel.Name = "ServiceStoppedLabel";
            // 
            // ServiceRunningLabel
            // 
            resources.ApplyResources(this.ServiceRunningLabel, "ServiceRunningLabel");
            this.ServiceRunningLabel.ForeColor = System.Drawing.Color.Green;
            this.ServiceRunningLabel.Name = "ServiceRunningLabel";
            // 
            // label15
            // 
            resources.ApplyResources(this.label15, "label15");
            this.label15.Name = "label15";
            // 
            // StartService
            // 
            resources.ApplyResources(this.StartService, "StartService");
            this.StartService.ForeColor = System.Drawing.Color.Green;
            this.StartService.Name = "StartService";
            this.Help.SetToolTip(this.StartService, resources.GetString("StartService.ToolTip"));
            this.StartService.UseVisualStyleBackColor = true;
            this.StartService.Click += new System.EventHandler(this.StartService_Click);
            // 
            // label12
            // 
            resources.ApplyResources(this.label12, "label12");
            this.label12.Name = "label12";
            // 
            // StopService
            // 
            resources.ApplyResources(this.StopService, "StopService");
            this.StopService.ForeColor = System.Drawing.Color.Red;
            this.StopService.Name = "StopService";
            this.Help.SetToolTip(this.StopService, resources.GetString("StopService.ToolTip"));
            this.StopService.UseVisualStyleBackColor = true;
            this.StopService.Click += new System.EventHandler(this.StopService_Click);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // versionLabel
            // 
            resources.ApplyResources(this.versionLabel, "versionLabel");
            this.versionLabel.Name = "versionLabel";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // ADPanel
            // 
            this.ADPanel.Controls.Add(this.label17);
            this.ADPanel.Controls.Add(this.MaxADPollLength);
            this.ADPanel.Controls.Add(this.ADServerGrid);
            this.ADPanel.Controls.Add(this.ADServersLabel);
            this.ADPanel.Controls.Add(this.label7);
            this.ADPanel.Controls.Add(this.ADServerPollingInterval);
            this.ADPanel.Controls.Add(this.btnRemoveAD);
            this.ADPanel.Controls.Add(this.btnAddAD);
            resources.ApplyResources(this.ADPanel, "ADPanel");
            this.ADPanel.Name = "ADPanel";
            this.ADPanel.UseVisualStyleBackColor = true;
            // 
            // label17
            // 
            resources.ApplyResources(this.label17, "label17");
            this.label17.Name = "label17";
            // 
            // MaxADPollLength
            // 
            this.MaxADPollLength.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.MaxADPollLength.FormattingEnabled = true;
            this.MaxADPollLength.Items.AddRange(new object[] {
            resources.GetString("MaxADPollLength.Items"),
            resources.GetString("MaxADPollLength.Items1"),
            resources.GetString("MaxADPollLength.Items2"),
            resources.GetString("MaxADPollLength.Items3"),
            resources.GetString("MaxADPollLength.Items4"),
            resources.GetString("MaxADPollLength.Items5"),
            resources.GetString("MaxADPollLength.Items6"),
            resources.GetString("MaxADPollLength.Items7")});
            resources.ApplyResources(this.MaxADPollLength, "MaxADPollLength");
            this.MaxADPollLength.Name = "MaxADPollLength";
            this.MaxADPollLength.SelectedIndexChanged += new System.EventHandler(this.MaxADPollLength_SelectedIndexChanged);
            // 
            // ADServerGrid
            // 
            this.ADServerGrid.AllowUserToAddRows = false;
            this.ADServerGrid.AllowUserToDeleteRows = false;
            this.ADServerGrid.AllowUserToResizeColumns = false;
            this.ADServerGrid.AllowUserToResizeRows = false;
            this.ADServerGrid.AutoGenerateColumns = false;
            this.ADServerGrid.BackgroundColor = System.Drawing.SystemColors.Control;
            this.ADServerGrid.CausesValidation = false;
            this.ADServerGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ADServerGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.hostDataGridViewTextBoxColumn1,
            this.serverstatusDataGridViewTextBoxColumn1,
            this.lastpolledDataGridViewTextBoxColumn,
            this.rt_status,
            this.lastreportedDataGridViewTextBoxColumn1,
            this.realtimeDataGridViewTextBoxColumn});
            this.ADServerGrid.DataSource = this.ad_servers_binding_source;
            resources.ApplyResources(this.ADServerGrid, "ADServerGrid");
            this.ADServerGrid.Name = "ADServerGrid";
            this.ADServerGrid.ReadOnly = true;
            this.ADServerGrid.RowHeadersVisible = false;
            this.ADServerGrid.CellContentDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.EditADServer);
            this.ADServerGrid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.DataGridView_DataErrorHandler);
            this.ADServerGrid.Paint += new System.Windows.Forms.PaintEventHandler(this.StyleADServerGrid);
            // 
            // hostDataGridViewTextBoxColumn1
            // 
            this.hostDataGridViewTextBoxColumn1.DataPropertyName = "host";
            resources.ApplyResources(this.hostDataGridViewTextBoxColumn1, "hostDataGridViewTextBoxColumn1");
            this.hostDataGridViewTextBoxColumn1.Name = "hostDataGridViewTextBoxColumn1";
            this.hostDataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // serverstatusDataGridViewTextBoxColumn1
            // 
            this.serverstatusDataGridViewTextBoxColumn1.DataPropertyName = "server_status";
            resources.ApplyResources(this.serverstatusDataGridViewTextBoxColumn1, "serverstatusDataGridViewTextBoxColumn1");
            this.serverstatusDataGridViewTextBoxColumn1.Name = "serverstatusDataGridViewTextBoxColumn1";
            this.serverstatusDataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // lastpolledDataGridViewTextBoxColumn
            // 
            this.lastpolledDataGridViewTextBoxColumn.DataPropertyName = "last_polled";
            resources.ApplyResources(this.lastpolledDataGridViewTextBoxColumn, "lastpolledDataGridViewTextBoxColumn");
            this.lastpolledDataGridViewTextBoxColumn.Name = "lastpolledDataGridViewTextBoxColumn";
            this.lastpolledDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // rt_status
            // 
            this.rt_status.DataPropertyName = "rt_status";
            this.rt_status.FillWeight = 120F;
            resources.ApplyResources(this.rt_status, "rt_status");
            this.rt_status.Name = "rt_status";
            this.rt_status.ReadOnly = true;
            // 
            // lastreportedDataGridViewTextBoxColumn1
            // 
            this.lastreportedDataGridViewTextBoxColumn1.DataPropertyName = "last_reported";
            resources.ApplyResources(this.lastreportedDataGridViewTextBoxColumn1, "lastreportedDataGridViewTextBoxColumn1");
            this.lastreportedDataGridViewTextBoxColumn1.Name = "lastreportedDataGridViewTextBoxColumn1";
            this.lastreportedDataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // realtimeDataGridViewTextBoxColumn
            // 
            this.realtimeDataGridViewTextBoxColumn.DataPropertyName = "real_time";
            this.realtimeDataGridViewTextBoxColumn.FillWeight = 80F;
            resources.ApplyResources(this.realtimeDataGridViewTextBoxColumn, "realtimeDataGridViewTextBoxColumn");
            this.realtimeDataGridViewTextBoxColumn.Name = "realtimeDataGridViewTextBoxColumn";
            this.realtimeDataGridViewTextBoxColumn.ReadOnly = true;
            this.realtimeDataGridViewTextBoxColumn.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.realtimeDataGridViewTextBoxColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // ad_servers_binding_source
            // 
            this.ad_servers_binding_source.DataMember = "pending_active_directory_servers";
            this.ad_servers_binding_source.DataSource = this.ad_servers_data_set;
            // 
            // ad_servers_data_set
            // 
            this.ad_servers_data_set.DataSetName = "ad_servers_data_set";
            this.ad_servers_data_set.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // ADServersLabel
            // 
            resources.ApplyResources(this.ADServersLabel, "ADServersLabel");
            this.ADServersLabel.Name = "ADServersLabel";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // ADServerPollingInterval
            // 
            this.ADServerPollingInterval.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ADServerPollingInterval.FormattingEnabled = true;
            this.ADServerPollingInterval.Items.AddRange(new object[] {
            resources.GetString("ADServerPollingInterval.Items"),
            resources.GetString("ADServerPollingInterval.Items1"),
            resources.GetString("ADServerPollingInterval.Items2"),
            resources.GetString("ADServerPollingInterval.Items3"),
            resources.GetString("ADServerPollingInterval.Items4"),
            resources.GetString("ADServerPollingInterval.Items5"),
            resources.GetString("ADServerPollingInterval.Items6")});
            resources.ApplyResources(this.ADServerPollingInterval, "ADServerPollingInterval");
            this.ADServerPollingInterval.Name = "ADServerPollingInterval";
            this.ADServerPollingInterval.SelectedValueChanged += new System.EventHandler(this.FlagChanged);
            // 
            // btnRemoveAD
            // 
            resources.ApplyResources(this.btnRemoveAD, "btnRemoveAD");
            this.btnRemoveAD.Name = "btnRemoveAD";
            this.btnRemoveAD.UseVisualStyleBackColor = true;
            this.btnRemoveAD.Click += new System.EventHandler(this.btnRemoveAD_Click);
            // 
            // btnAddAD
            // 
            resources.ApplyResources(this.btnAddAD, "btnAddAD");
            this.btnAddAD.Name = "btnAddAD";
            this.btnAddAD.UseVisualStyleBackColor = true;
            this.btnAddAD.Click += new System.EventHandler(this.btnAddAD_Click);
            // 
            // DCPanel
            // 
            this.DCPanel.Controls.Add(this.ZenderiaDCGrid);
            this.DCPanel.Controls.Add(this.label11);
            this.DCPanel.Controls.Add(this.DCPollingInterval);
            this.DCPanel.Controls.Add(this.ZenderiaDCsLabel);
            this.DCPanel.Controls.Add(this.btnRemoveDC);
            this.DCPanel.Controls.Add(this.btnAddDC);
            resources.ApplyResources(this.DCPanel, "DCPanel");
            this.DCPanel.Name = "DCPanel";
            this.DCPanel.UseVisualStyleBackColor = true;
            // 
            // ZenderiaDCGrid
            // 
            this.ZenderiaDCGrid.AllowUserToAddRows = false;
            this.ZenderiaDCGrid.AllowUserToDeleteRows = false;
            this.ZenderiaDCGrid.AutoGenerateColumns = false;
            this.ZenderiaDCGrid.BackgroundColor = System.Drawing.SystemColors.Control;
            this.ZenderiaDCGrid.CausesValidation = false;
            this.ZenderiaDCGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ZenderiaDCGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Column1,
            this.serverstatusDataGridViewTextBoxColumn,
            this.lastreportedDataGridViewTextBoxColumn});
            this.ZenderiaDCGrid.DataSource = this.zenderia_dcs_binding_source;
            resources.ApplyResources(this.ZenderiaDCGrid, "ZenderiaDCGrid");
            this.ZenderiaDCGrid.Name = "ZenderiaDCGrid";
            this.ZenderiaDCGrid.ReadOnly = true;
            this.ZenderiaDCGrid.RowHeadersVisible = false;
            this.ZenderiaDCGrid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.DataGridView_DataErrorHandler);
            this.ZenderiaDCGrid.Paint += new System.Windows.Forms.PaintEventHandler(this.StyleZenderiaDCGrid);
            // 
            // Column1
            // 
            this.Column1.DataPropertyName = "host";
            resources.ApplyResources(this.Column1, "Column1");
            this.Column1.Name = "Column1";
            this.Column1.ReadOnly = true;
            // 
            // serverstatusDataGridViewTextBoxColumn
            // 
            this.serverstatusDataGridViewTextBoxColumn.DataPropertyName = "server_status";
            resources.ApplyResources(this.serverstatusDataGridViewTextBoxColumn, "serverstatusDataGridViewTextBoxColumn");
            this.serverstatusDataGridViewTextBoxColumn.Name = "serverstatusDataGridViewTextBoxColumn";
            this.serverstatusDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // lastreportedDataGridViewTextBoxColumn
            // 
            this.lastreportedDataGridViewTextBoxColumn.DataPropertyName = "last_reported";
            resources.ApplyResources(this.lastreportedDataGridViewTextBoxColumn, "lastreportedDataGridViewTextBoxColumn");
            this.lastreportedDataGridViewTextBoxColumn.Name = "lastreportedDataGridViewTextBoxColumn";
            this.lastreportedDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // zenderia_dcs_binding_source
            // 
            this.zenderia_dcs_binding_source.DataMember = "pending_zenderia_dcs";
            this.zenderia_dcs_binding_source.DataSource = this.zenderia_dcs_data_set;
            // 
            // zenderia_dcs_data_set
            // 
            this.zenderia_dcs_data_set.DataSetName = "zenderia_dcs_data_set";
            this.zenderia_dcs_data_set.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // DCPollingInterval
            // 
            this.DCPollingInterval.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DCPollingInterval.FormattingEnabled = true;
            this.DCPollingInterval.Items.AddRange(new object[] {
            resources.GetString("DCPollingInterval.Items"),
            resources.GetString("DCPollingInterval.Items1"),
            resources.GetString("DCPollingInterval.Items2"),
            resources.GetString("DCPollingInterval.Items3"),
            resources.GetString("DCPollingInterval.Items4"),
            resources.GetString("DCPollingInterval.Items5")});
            resources.ApplyResources(this.DCPollingInterval, "DCPollingInterval");
            this.DCPollingInterval.Name = "DCPollingInterval";
            this.DCPollingInterval.SelectedValueChanged += new System.EventHandler(this.FlagChanged);
            // 
            // ZenderiaDCsLabel
            // 
            resources.ApplyResources(this.ZenderiaDCsLabel, "ZenderiaDCsLabel");
            this.ZenderiaDCsLabel.Name = "ZenderiaDCsLabel";
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.ImportExcludedUsers);
            this.tabPage1.Controls.Add(this.ExportExcludedUsers);
            this.tabPage1.Controls.Add(this.ExcludedUsersHeader);
            this.tabPage1.Controls.Add(this.ExcludedUsersGrid);
            resources.ApplyResources(this.tabPage1, "tabPage1");
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // ImportExcludedUsers
            // 
            resources.ApplyResources(this.ImportExcludedUsers, "ImportExcludedUsers");
            this.ImportExcludedUsers.Name = "ImportExcludedUsers";
            this.ImportExcludedUsers.UseVisualStyleBackColor = true;
            this.ImportExcludedUsers.Click += new System.EventHandler(this.ImportExcludedUsers_Click);
            // 
            // ExportExcludedUsers
            // 
            resources.ApplyResources(this.ExportExcludedUsers, "ExportExcludedUsers");
            this.ExportExcludedUsers.Name = "ExportExcludedUsers";
            this.ExportExcludedUsers.UseVisualStyleBackColor = true;
            this.ExportExcludedUsers.Click += new System.EventHandler(this.ExportExcludedUsers_Click);
            // 
            // ExcludedUsersHeader
            // 
            resources.ApplyResources(this.ExcludedUsersHeader, "ExcludedUsersHeader");
            this.ExcludedUsersHeader.Name = "ExcludedUsersHeader";
            // 
            // ExcludedUsersGrid
            // 
            this.ExcludedUsersGrid.AutoGenerateColumns = false;
            this.ExcludedUsersGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ExcludedUsersGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.usernameDataGridViewTextBoxColumn,
            this.domainDataGridViewTextBoxColumn});
            this.ExcludedUsersGrid.DataSource = this.excluded_users_binding_source;
            resources.ApplyResources(this.ExcludedUsersGrid, "ExcludedUsersGrid");
            this.ExcludedUsersGrid.Name = "ExcludedUsersGrid";
            this.ExcludedUsersGrid.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.ExcludedUsers_CellEndEdit);
            this.ExcludedUsersGrid.CellValidating += new System.Windows.Forms.DataGridViewCellValidatingEventHandler(this.ExcludedUser_Validating);
            this.ExcludedUsersGrid.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.FlagChanged);
            this.ExcludedUsersGrid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.ExcludedUser_DataError);
            this.ExcludedUsersGrid.DefaultValuesNeeded += new System.Windows.Forms.DataGridViewRowEventHandler(this.CheckExcludedUserLimit);
            this.ExcludedUsersGrid.Enter += new System.EventHandler(this.StartMonitoringExcludedUsersGrid);
            this.ExcludedUsersGrid.Leave += new System.EventHandler(this.StopMonitoringExcludedUsersGrid);
            // 
            // usernameDataGridViewTextBoxColumn
            // 
            this.usernameDataGridViewTextBoxColumn.DataPropertyName = "username";
            this.usernameDataGridViewTextBoxColumn.FillWeight = 320F;
            resources.ApplyResources(this.usernameDataGridViewTextBoxColumn, "usernameDataGridViewTextBoxColumn");
            this.usernameDataGridViewTextBoxColumn.Name = "usernameDataGridViewTextBoxColumn";
            // 
            // domainDataGridViewTextBoxColumn
            // 
            this.domainDataGridViewTextBoxColumn.DataPropertyName = "domain";
            this.domainDataGridViewTextBoxColumn.FillWeight = 330F;
            resources.ApplyResources(this.domainDataGridViewTextBoxColumn, "domainDataGridViewTextBoxColumn");
            this.domainDataGridViewTextBoxColumn.Name = "domainDataGridViewTextBoxColumn";
            // 
            // excluded_users_binding_source
            // 
            this.excluded_users_binding_source.DataMember = "excluded_users";
            this.excluded_users_binding_source.DataSource = this.excluded_users_data_set;
            // 
            // excluded_users_data_set
            // 
            this.excluded_users_data_set.DataSetName = "excluded_users_data_set";
            this.excluded_users_data_set.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // Logs
            // 
            resources.ApplyResources(this.Logs, "Logs");
            this.Logs.Controls.Add(this.ImportExcludedAddresses);
            this.Logs.Controls.Add(this.ExportExcludedAddresses);
            this.Logs.Controls.Add(this.ExcludedAddressesHeader);
            this.Logs.Controls.Add(this.ExcludedAddressesGrid);
            this.Logs.Name = "Logs";
            this.Logs.UseVisualStyleBackColor = true;
            // 
            // ImportExcludedAddresses
            // 
            resources.ApplyResources(this.ImportExcludedAddresses, "ImportExcludedAddresses");
            this.ImportExcludedAddresses.Name = "ImportExcludedAddresses";
            this.ImportExcludedAddresses.UseVisualStyleBackColor = true;
            this.ImportExcludedAddresses.Click += new System.EventHandler(this.ImportExcludedAddresses_Click);
            // 
            // ExportExcludedAddresses
            // 
            resources.ApplyResources(this.ExportExcludedAddresses, "ExportExcludedAddresses");
            this.ExportExcludedAddresses.Name = "ExportExcludedAddresses";
            this.ExportExcludedAddresses.UseVisualStyleBackColor = true;
            this.ExportExcludedAddresses.Click += new System.EventHandler(this.ExportExcludedAddresses_Click);
            // 
            // ExcludedAddressesHeader
            // 
            resources.ApplyResources(this.ExcludedAddressesHeader, "ExcludedAddressesHeader");
            this.ExcludedAddressesHeader.Name = "ExcludedAddressesHeader";
            // 
            // ExcludedAddressesGrid
            // 
            this.ExcludedAddressesGrid.AutoGenerateColumns = false;
            this.ExcludedAddressesGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ExcludedAddressesGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.addressDataGridViewTextBoxColumn});
            this.ExcludedAddressesGrid.DataSource = this.excluded_addresses_binding_source;
            resources.ApplyResources(this.ExcludedAddressesGrid, "ExcludedAddressesGrid");
            this.ExcludedAddressesGrid.Name = "ExcludedAddressesGrid";
            this.ExcludedAddressesGrid.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.ExcludedAddress_CellEndEdit);
            this.ExcludedAddressesGrid.CellValidating += new System.Windows.Forms.DataGridViewCellValidatingEventHandler(this.ExcludedAddress_Validating);
            this.ExcludedAddressesGrid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.ExcludedAddresses_DataError);
            this.ExcludedAddressesGrid.DefaultValuesNeeded += new System.Windows.Forms.DataGridViewRowEventHandler(this.CheckExcludedAddressLimit);
            this.ExcludedAddressesGrid.Enter += new System.EventHandler(this.StartMonitoringExcludedAddressesGrid);
            this.ExcludedAddressesGrid.Leave += new System.EventHandler(this.StopMonitoringExcludedAddressesGrid);
            // 
            // addressDataGridViewTextBoxColumn
            // 
            this.addressDataGridViewTextBoxColumn.DataPropertyName = "address";
            this.addressDataGridViewTextBoxColumn.FillWeight = 700F;
            resources.ApplyResources(this.addressDataGridViewTextBoxColumn, "addressDataGridViewTextBoxColumn");
            this.addressDataGridViewTextBoxColumn.Name = "addressDataGridViewTextBoxColumn";
            // 
            // excluded_addresses_binding_source
            // 
            this.excluded_addresses_binding_source.DataMember = "excluded_addresses";
            this.excluded_addresses_binding_source.DataSource = this.excluded_addresses_data_set;
            // 
            // excluded_addresses_data_set
            // 
            this.excluded_addresses_data_set.DataSetName = "excluded_addresses_data_set";
            this.excluded_addresses_data_set.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.MoreEventsLabel);
            this.tabPage2.Controls.Add(this.NewEventsLabel);
            this.tabPage2.Controls.Add(this.RefreshEventLogView);
            this.tabPage2.Controls.Add(this.LogToAppLog);
            this.tabPage2.Controls.Add(this.ShowDebug);
            this.tabPage2.Controls.Add(this.ExportLogs);
            this.tabPage2.Controls.Add(this.LogGrid);
            this.tabPage2.Controls.Add(this.ClearEventLog);
            this.tabPage2.Controls.Add(this.label8);
            this.tabPage2.Controls.Add(this.MessageCacheSize);
            resources.ApplyResources(this.tabPage2, "tabPage2");
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // MoreEventsLabel
            // 
            resources.ApplyResources(this.MoreEventsLabel, "MoreEventsLabel");
            this.MoreEventsLabel.BackColor = System.Drawing.Color.Transparent;
            this.MoreEventsLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.MoreEventsLabel.ForeColor = System.Drawing.Color.Black;
            this.MoreEventsLabel.Name = "MoreEventsLabel";
            // 
            // NewEventsLabel
            // 
            resources.ApplyResources(this.NewEventsLabel, "NewEventsLabel");
            this.NewEventsLabel.BackColor = System.Drawing.Color.Transparent;
            this.NewEventsLabel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.NewEventsLabel.ForeColor = System.Drawing.Color.Black;
            this.NewEventsLabel.Name = "NewEventsLabel";
            // 
            // RefreshEventLogView
            // 
            resources.ApplyResources(this.RefreshEventLogView, "RefreshEventLogView");
            this.RefreshEventLogView.Name = "RefreshEventLogView";
            this.RefreshEventLogView.UseVisualStyleBackColor = true;
            this.RefreshEventLogView.Click += new System.EventHandler(this.RefreshEventLogView_Click);
            // 
            // LogToAppLog
            // 
            resources.ApplyResources(this.LogToAppLog, "LogToAppLog");
            this.LogToAppLog.Name = "LogToAppLog";
            this.LogToAppLog.UseVisualStyleBackColor = true;
            this.LogToAppLog.CheckedChanged += new System.EventHandler(this.LogToAppLog_CheckedChanged);
            // 
            // ShowDebug
            // 
            resources.ApplyResources(this.ShowDebug, "ShowDebug");
            this.ShowDebug.Name = "ShowDebug";
            this.ShowDebug.UseVisualStyleBackColor = true;
            this.ShowDebug.CheckedChanged += new System.EventHandler(this.ShowDebug_CheckedChanged);
            // 
            // ExportLogs
            // 
            resources.ApplyResources(this.ExportLogs, "ExportLogs");
            this.ExportLogs.Name = "ExportLogs";
            this.ExportLogs.UseVisualStyleBackColor = true;
            this.ExportLogs.Click += new System.EventHandler(this.ExportLogs_Click);
            // 
            // LogGrid
            // 
            this.LogGrid.AllowUserToAddRows = false;
            this.LogGrid.AllowUserToDeleteRows = false;
            this.LogGrid.AutoGenerateColumns = false;
            this.LogGrid.CausesValidation = false;
            this.LogGrid.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.Disable;
            this.LogGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.LogGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.dataGridViewTextBoxColumn1,
            this.dataGridViewTextBoxColumn2,
            this.dataGridViewTextBoxColumn3});
            this.LogGrid.DataSource = this.agent_log_binding_source;
            this.LogGrid.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            resources.ApplyResources(this.LogGrid, "LogGrid");
            this.LogGrid.MultiSelect = false;
            this.LogGrid.Name = "LogGrid";
            this.LogGrid.ReadOnly = true;
            this.LogGrid.RowHeadersVisible = false;
            this.LogGrid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.DataGridView_DataErrorHandler);
            this.LogGrid.Paint += new System.Windows.Forms.PaintEventHandler(this.StyleLogGrid);
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.DataPropertyName = "time";
            this.dataGridViewTextBoxColumn1.FillWeight = 150F;
            resources.ApplyResources(this.dataGridViewTextBoxColumn1, "dataGridViewTextBoxColumn1");
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.DataPropertyName = "severity";
            resources.ApplyResources(this.dataGridViewTextBoxColumn2, "dataGridViewTextBoxColumn2");
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            this.dataGridViewTextBoxColumn2.ReadOnly = true;
            // 
            // dataGridViewTextBoxColumn3
            // 
            this.dataGridViewTextBoxColumn3.DataPropertyName = "message";
            this.dataGridViewTextBoxColumn3.FillWeight = 453F;
            resources.ApplyResources(this.dataGridViewTextBoxColumn3, "dataGridViewTextBoxColumn3");
            this.dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
            this.dataGridViewTextBoxColumn3.ReadOnly = true;
            // 
            // agent_log_binding_source
            // 
            this.agent_log_binding_source.DataMember = "agent_log";
            this.agent_log_binding_source.DataSource = this.agent_log_data_set;
            this.agent_log_binding_source.Filter = "";
            // 
            // agent_log_data_set
            // 
            this.agent_log_data_set.DataSetName = "agent_log_data_set";
            this.agent_log_data_set.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // ClearEventLog
            // 
            resources.ApplyResources(this.ClearEventLog, "ClearEventLog");
            this.ClearEventLog.Name = "ClearEventLog";
            this.ClearEventLog.UseVisualStyleBackColor = true;
            this.ClearEventLog.Click += new System.EventHandler(this.ClearEventLog_Click);
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // MessageCacheSize
            // 
            this.MessageCacheSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.MessageCacheSize.FormattingEnabled = true;
            this.MessageCacheSize.Items.AddRange(new object[] {
            resources.GetString("MessageCacheSize.Items"),
            resources.GetString("MessageCacheSize.Items1"),
            resources.GetString("MessageCacheSize.Items2"),
            resources.GetString("MessageCacheSize.Items3"),
            resources.GetString("MessageCacheSize.Items4"),
            resources.GetString("MessageCacheSize.Items5"),
            resources.GetString("MessageCacheSize.Items6"),
            resources.GetString("MessageCacheSize.Items7")});
            resources.ApplyResources(this.MessageCacheSize, "MessageCacheSize");
            this.MessageCacheSize.Name = "MessageCacheSize";
            this.MessageCacheSize.SelectedIndexChanged += new System.EventHandler(this.MessageCacheSize_SelectedIndexChanged);
            // 
            // Maintenance
            // 
            this.Maintenance.Controls.Add(this.label21);
            this.Maintenance.Controls.Add(this.DebugLogLevel);
            this.Maintenance.Controls.Add(this.label14);
            this.Maintenance.Controls.Add(this.label10);
            this.Maintenance.Controls.Add(this.label20);
            this.Maintenance.Controls.Add(this.button4);
            this.Maintenance.Controls.Add(this.label19);
            this.Maintenance.Controls.Add(this.label18);
            this.Maintenance.Controls.Add(this.button3);
            this.Maintenance.Controls.Add(this.button2);
            this.Maintenance.Controls.Add(this.button1);
            this.Maintenance.Controls.Add(this.label16);
            resources.ApplyResources(this.Maintenance, "Maintenance");
            this.Maintenance.Name = "Maintenance";
            this.Maintenance.UseVisualStyleBackColor = true;
            // 
            // label21
            // 
            resources.ApplyResources(this.label21, "label21");
            this.label21.Name = "label21";
            // 
            // DebugLogLevel
            // 
            this.DebugLogLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DebugLogLevel.FormattingEnabled = true;
            this.DebugLogLevel.Items.AddRange(new object[] {
            resources.GetString("DebugLogLevel.Items"),
            resources.GetString("DebugLogLevel.Items1"),
            resources.GetString("DebugLogLevel.Items2")});
            resources.ApplyResources(this.DebugLogLevel, "DebugLogLevel");
            this.DebugLogLevel.Name = "DebugLogLevel";
            this.DebugLogLevel.SelectedIndexChanged += new System.EventHandler(this.DebugLogLevel_SelectedIndexChanged);
            // 
            // label14
            // 
            resources.ApplyResources(this.label14, "label14");
            this.label14.Name = "label14";
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.Name = "label10";
            // 
            // label20
            // 
            resources.ApplyResources(this.label20, "label20");
            this.label20.Name = "label20";
            // 
            // button4
            // 
            resources.ApplyResources(this.button4, "button4");
            this.button4.Name = "button4";
            this.button4.UseVisualStyleBackColor = true;
            // 
            // label19
            // 
            resources.ApplyResources(this.label19, "label19");
            this.label19.Name = "label19";
            // 
            // label18
            // 
            resources.ApplyResources(this.label18, "label18");
            this.label18.Name = "label18";
            // 
            // button3
            // 
            resources.ApplyResources(this.button3, "button3");
            this.button3.Name = "button3";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button2
            // 
            resources.ApplyResources(this.button2, "button2");
            this.button2.Name = "button2";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button1
            // 
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label16
            // 
            resources.ApplyResources(this.label16, "label16");
            this.label16.Name = "label16";
            // 
            // btnSaveConfig
            // 
            resources.ApplyResources(this.btnSaveConfig, "btnSaveConfig");
            this.btnSaveConfig.Name = "btnSaveConfig";
            this.btnSaveConfig.UseVisualStyleBackColor = true;
            this.btnSaveConfig.Click += new System.EventHandler(this.SaveConfig);
            // 
            // btnCancelChanges
            // 
            resources.ApplyResources(this.btnCancelChanges, "btnCancelChanges");
            this.btnCancelChanges.Name = "btnCancelChanges";
            this.btnCancelChanges.UseVisualStyleBackColor = true;
            this.btnCancelChanges.Click += new System.EventHandler(this.btnCancelChanges_Click);
            // 
            // UnsavedIndicator
            // 
            resources.ApplyResources(this.UnsavedIndicator, "UnsavedIndicator");
            this.UnsavedIndicator.BackColor = System.Drawing.Color.Transparent;
            this.UnsavedIndicator.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.UnsavedIndicator.ForeColor = System.Drawing.Color.Red;
            this.UnsavedIndicator.Name = "UnsavedIndicator";
            // 
            // notifyIcon1
            // 
            resources.ApplyResources(this.notifyIcon1, "notifyIcon1");
            // 
            // agent_log_table_adapter
            // 
            this.agent_log_table_adapter.ClearBeforeFill = true;
            // 
            // excluded_users_table_adapter
            // 
            this.excluded_users_table_adapter.ClearBeforeFill = true;
            // 
            // excluded_addresses_table_adapter
            // 
            this.excluded_addresses_table_adapter.ClearBeforeFill = true;
            // 
            // zenderia_dcs_table_adapter
            // 
            this.zenderia_dcs_table_adapter.ClearBeforeFill = true;
            // 
            // ad_servers_table_adapter
            // 
            this.ad_servers_table_adapter.ClearBeforeFill = true;
            // 
            // UserAgent
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.UnsavedIndicator);
            this.Controls.Add(this.btnCancelChanges);
            this.Controls.Add(this.btnSaveConfig);
            this.Controls.Add(this.Options);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "UserAgent";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UserAgent_FormClosing);
            this.Options.ResumeLayout(false);
            this.GeneralOptionsPanel.ResumeLayout(false);
            this.GeneralOptionsPanel.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ADPanel.ResumeLayout(false);
            this.ADPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ADServerGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ad_servers_binding_source)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ad_servers_data_set)).EndInit();
            this.DCPanel.ResumeLayout(false);
            this.DCPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ZenderiaDCGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.zenderia_dcs_binding_source)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.zenderia_dcs_data_set)).EndInit();
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExcludedUsersGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.excluded_users_binding_source)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.excluded_users_data_set)).EndInit();
            this.Logs.ResumeLayout(false);
            this.Logs.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ExcludedAddressesGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.excluded_addresses_binding_source)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.excluded_addresses_data_set)).EndInit();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LogGrid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.agent_log_binding_source)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.agent_log_data_set)).EndInit();
            this.Maintenance.ResumeLayout(false);
            this.Maintenance.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
