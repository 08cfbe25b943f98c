/*
 * Drives the Troubleshooter window through its private event handlers, invoked by reflection, and
 * checks the text, grids, files and message boxes each one leaves behind. Each test builds a
 * window with Open, or directly when the database must be absent. It fills controls with Enter or
 * the list helpers, fires a handler with Handle, then reads results back with Text and Get. Tests
 * that stage hosts, user mappings or AD servers undo them in a finally block, so other tests on
 * the shared database and hosts folder start from the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Reflection;
using QuariLor;
using Tools;
using Xunit;
using static Security.Tests.GuiTests;

namespace Security.Tests
{
    /// <summary>
    /// The Troubleshooter window's jobs through its own handlers, on the shared agent database,
    /// the hosts folder and the DCs. Its controls are reached by reflection (this project does not
    /// reference System.Windows.Forms); message boxes are closed by a timer on the same thread.
    /// </summary>
    public class TroubleshooterTests
    {
        /// <summary>
        /// With no arguments the handler gets the (sender, EventArgs.Empty) pair an event handler
        /// expects, so click handlers need nothing extra. Any explicit arguments replace that pair
        /// entirely; DumpMapToFile, for example, gets only a file path.
        /// </summary>
        static void Handle(Troubleshooter form, string handler, params object[] args)
        {
            Call(form, handler, args.Length == 0 ? new object[] { null, EventArgs.Empty } : args);
        }

        /// <summary>
        /// After setting SelectedIndex, TabChangeHandler is fired directly, so whatever it loads
        /// for that tab is in place before the test reads it; the settings test relies on this to
        /// see its grid refilled.
        /// </summary>
        static void ShowTab(Troubleshooter form, int index)
        {
            Set(Get(form, "Options"), "SelectedIndex", index);
            Handle(form, "TabChangeHandler");
        }

        /// <summary>
        /// The item becomes the list's SelectedItem before the handler runs, so the handler sees
        /// that selection. Passing null models a double-click with nothing selected, as
        /// ADoubleClickOnNoListedServerDoesNothing does.
        /// </summary>
        static void DoubleClick(Troubleshooter form, string list, string item, string handler)
        {
            Set(Get(form, list), "SelectedItem", item);
            Handle(form, handler);
        }

        /// <summary>Runs the job and returns the text of the message box it showed (null: none).</summary>
        static string MessageOf(Action job) { return Answering(job).SingleOrDefault(); }

        /// <summary>
        /// Removes every mapping row for the address, whatever user it names, undoing the
        /// UpdatePersistentUserMap staging done by the tests below.
        /// </summary>
        static void Unmap(string address) { Sql("DELETE FROM user_ip_mappings WHERE ipaddr = @p0", address); }

        /// <summary>The window on the agent's database, made first (QuariLor's first use makes it).</summary>
        static Troubleshooter Open()
        {
            DB.GetSetting("DBSchemaRevision");
            return new Troubleshooter();
        }

        [Fact]
        public void AWorkstationShowsPingTheOwnersOfExplorerAndTheMappedUser()
        {
            // The process list has explorer.exe owned by t1owner and a SYSTEM-owned svchost.exe.
            // The expected ActualUserInfo names only t1owner, so the check reports explorer's
            // owner and not every process owner.
            Agent.Host("127.0.0.3", "Secret1", "<Process Name=\"explorer.exe\" Owner=\"t1owner\" Domain=\"CORP\" /><Process Name=\"svchost.exe\" Owner=\"SYSTEM\" />");
            DB.UpdatePersistentUserMap("t1mapped", "CORP", "127.0.0.3", DateTime.Now);
            try
            {
                Troubleshooter form = Open();
                Enter(form, "WorkstationName", "127.0.0.3");
                Enter(form, "WorkstationDomain", "CORP");
                Enter(form, "WorkstationUsername", "admin");
                Enter(form, "WorkstationPassword", "Secret1");
                Handle(form, "TestWSConnection_Click");

                // Three CRLF-ended lines: the ping result, the connection result, then the owner.
                Assert.Equal("Ping 127.0.0.3 OK!\r\nConnect to workstation successful!\r\nt1owner\r\n", Text(form, "ActualUserInfo"));
                // StartsWith because the logged-in time that follows comes from DateTime.Now at
                // staging.
                Assert.StartsWith("User t1mapped@CORP\r\n  logged in since ", Text(form, "MappedUserInfo"));
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so the mapping and host file cannot
                // leak into later tests.
                Unmap("127.0.0.3");
                File.Delete(Agent.HostFile("127.0.0.3"));
            }
        }

        /// <summary>
        /// WorkstationDomain is left empty, so the handler refuses, and ActualUserInfo staying
        /// empty shows that no connection output was written.
        /// </summary>
        [Fact]
        public void AWorkstationCheckWithAMissingFieldIsRefused()
        {
            Troubleshooter form = Open();
            Enter(form, "WorkstationName", "127.0.0.1");
            Enter(form, "WorkstationUsername", "admin");
            Enter(form, "WorkstationPassword", "Secret1");
            Assert.Equal("All fields are required.", MessageOf(() => Handle(form, "TestWSConnection_Click")));
            Assert.Equal("", Text(form, "ActualUserInfo"));
        }

        [Fact]
        public void AnADServerDoubleClickedConnectsReadsItsOSAndItsListenerReportsANewEvent()
        {
            // Registered both as a host and as an AD server, so the address appears in
            // ADServerList and accepts Secret1.
            string server = "127.0.0.4";
            Agent.Host(server, "Secret1", "");
            Agent.ADServer(server, "CORP", false, "");
            try
            {
                Troubleshooter form = Open();
                ShowTab(form, 1);
                DoubleClick(form, "ADServerList", server, "populateADServerDetails");

                // Secret1 appearing here shows that the double-click loaded the stored details
                // into the fields.
                Assert.Equal("Secret1", Text(form, "ADServerPassword"));
                Assert.Equal("Ping 127.0.0.4 OK!\r\nAble to connect to read security logs. Polling OK. \r\n\r\nListener Successfully Attached. ", Text(form, "ADServerConnectInfo"));
                // A logon event added after the listener attached reaches it asynchronously. Until
                // polls the info text, so the assertion that follows does not race the listener.
                Agent.AddEvent(server, Agent.Logon(4624, "t2user", "10.77.2.1", 3, "Kerberos", DateTime.Now));
                Agent.Until(() => Text(form, "ADServerConnectInfo").EndsWith("Real-time event received from 127.0.0.4."));
                Assert.EndsWith("Listener Successfully Attached. Real-time event received from 127.0.0.4.", Text(form, "ADServerConnectInfo"));
            }
            finally
            {
                DB.RemoveADServer(server);
                DB.SyncPendingTableChanges();
                File.Delete(Agent.HostFile(server));
            }
        }

        [Fact]
        public void ADoubleClickOnNoListedServerDoesNothing()
        {
            Troubleshooter form = Open();
            // Both lists get a null selection. Because the two info texts are concatenated, the
            // single empty-string check proves that neither handler wrote anything.
            DoubleClick(form, "ADServerList", null, "populateADServerDetails");
            DoubleClick(form, "DCList", null, "populateZenderiaDCDetails");
            Assert.Equal("", Text(form, "ADServerConnectInfo") + Text(form, "DCConnectInfo"));
        }

        [Fact]
        public void AnADServerWithAWrongPasswordShowsTheAuthenticationError()
        {
            // The host expects Secret1 while the form sends Wrong1, so the connect attempt must
            // fail authentication.
            Agent.Host("127.0.0.5", "Secret1", "");
            try
            {
                Troubleshooter form = Open();
                Enter(form, "ADServerName", "127.0.0.5");
                Enter(form, "ADServerUsername", "admin");
                Enter(form, "ADServerPassword", "Wrong1");
                Enter(form, "ADServerDomain", "CORP");
                Handle(form, "testADServerConnect_Click");

                string info = Text(form, "ADServerConnectInfo");
                // The error is checked in two pieces, since the text between them is not fixed by
                // this test.
                Assert.Contains("Authentication Error connecting to 127.0.0.5\r\nSystem.UnauthorizedAccessException: Access is denied.", info);
                // The OS lookup fails as well, and its message ends in a bare LF, unlike the CRLF
                // lines before it.
                Assert.EndsWith("Unable to determine AD Server's OS. - can't connect - Access is denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))\n", info);
            }
            finally
            {
                File.Delete(Agent.HostFile("127.0.0.5"));
            }
        }

        [Fact]
        public void EachDCDoubleClickedOrWithATypedPasswordShowsItsReportFormat()
        {
            // Both DCs as the service tests save them: the format-1 one without a password, so the
            // Troubleshooter sends its own built-in one.
            Agent.DCs();
            Troubleshooter form = Open();
            ShowTab(form, 2);
            // Each double-click's report ends with the message table the agent will use for that
            // DC's format.
            DoubleClick(form, "DCList", Agent.Format2DC, "populateZenderiaDCDetails");
            Assert.EndsWith("Zenderia DC is reachable and is 5.0.1 or above. \r\nAgent will use Zenderia.agent_messages", Text(form, "DCConnectInfo"));
            DoubleClick(form, "DCList", Agent.Format1DC, "populateZenderiaDCDetails");
            Assert.EndsWith("Zenderia DC is reachable and is 5.0 or below. \r\nAgent will use Zenderia.Messages_In", Text(form, "DCConnectInfo"));

            // The typed path: name and password are entered by hand and testDCConnect_Click is
            // run, expecting the same format-2 result. The password comes from DC_PASSWORD when it
            // is set and falls back to a fixed value otherwise.
            Enter(form, "ZenderiaDCName", Agent.Format2DC);
            Enter(form, "ZendeRiaDCPassword", Environment.GetEnvironmentVariable("DC_PASSWORD") ?? "dc-secret");
            Handle(form, "testDCConnect_Click");
            Assert.EndsWith("Agent will use Zenderia.agent_messages", Text(form, "DCConnectInfo"));
        }

        [Fact]
        public void TheMapIsExportedForV4OnlyV6OnlyAndBoth()
        {
            // One IPv4 and one IPv6 mapping are staged, so each export filter has a known row to
            // find.
            DB.UpdatePersistentUserMap("t4four", "CORP", "10.77.4.1", DateTime.Now);
            DB.UpdatePersistentUserMap("t4six", "CORP", "fd77::4:1", DateTime.Now);
            // A unique temp folder keeps runs apart. Files are named from the dictionary's count
            // before each insert, giving 0.csv, 1.csv and 2.csv.
            string folder = Path.Combine(Path.GetTempPath(), "t4-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Troubleshooter form = Open();
                var files = new Dictionary<string, string[]>();
                // Each pair is (ExportV4, ExportV6): v4 only, v6 only, then both. Its joined form,
                // for example "True,False", keys the file's lines.
                foreach (var families in new[] { new[] { true, false }, new[] { false, true }, new[] { true, true } })
                {
                    Enter(form, "ExportV4", families[0]);
                    Enter(form, "ExportV6", families[1]);
                    string file = Path.Combine(folder, files.Count + ".csv");
                    // Each export must report success through a message box before its file is
                    // read.
                    Assert.Equal("User/IP map written to file.", MessageOf(() => Handle(form, "DumpMapToFile", file)));
                    files[string.Join(",", families)] = File.ReadAllLines(file);
                }

                foreach (string[] lines in files.Values) Assert.Equal("\"ip_address\",\"username\",\"domain\",\"first_login\",\"last_seen\"", lines[0]);
                Assert.Contains(files["True,False"], l => l.StartsWith("\"10.77.4.1\",\"t4four\",\"CORP\","));
                // A row's address family is judged by a colon in its first column: no v4-only row
                // has one, and every v6-only row does.
                Assert.All(files["True,False"].Skip(1), l => Assert.DoesNotContain(":", l.Split(',')[0]));
                Assert.Contains(files["False,True"], l => l.StartsWith("\"fd77::4:1\",\"t4six\",\"CORP\","));
                Assert.All(files["False,True"].Skip(1), l => Assert.Contains(":", l.Split(',')[0]));
                // The both-families file, minus its header, must hold exactly as many rows as the
                // two single-family files together. For example, 5 v4 rows and 2 v6 rows give 7
                // rows plus the header, 8 lines.
                Assert.Equal(files["True,True"].Length - 1, files["True,False"].Length - 1 + files["False,True"].Length - 1);
            }
            finally
            {
                Unmap("10.77.4.1");
                Unmap("fd77::4:1");
                // The recursive delete removes the three exports along with the folder.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnExportWithNoAddressTypeIsRefused()
        {
            Troubleshooter form = Open();
            // On a new window neither address-type checkbox is ticked, so button4_Click refuses
            // the export.
            Assert.Equal("No ip address type selected.", MessageOf(() => Handle(form, "button4_Click")));
        }

        [Fact]
        public void TheSettingsTabShowsTheSettingsTableAndRefillsIt()
        {
            Troubleshooter form = Open();
            // The typed dataset is reached through its private field. Right after construction,
            // its settings table must hold every row of the database's settings table.
            DataTable settings = ((ZenderiaUserAgentDataSet)Get(form, "zenderiaUserAgentDataSet")).settings;
            int count = QuariLorTests.Count("SELECT COUNT(*) FROM settings");
            Assert.Equal(count, settings.Rows.Count);
            Assert.Contains(settings.Rows.Cast<DataRow>(), r => (string)r["setting"] == "DBSchemaRevision" && (string)r["value"] == DB.GetSetting("DBSchemaRevision"));

            // The window is shown before the settings tab is selected, and the finally block
            // disposes it so it does not outlive the test.
            Call(form, "Show");
            try
            {
                ShowTab(form, 4);
                Assert.Equal(count, settings.Rows.Count);
                // Three reflective hops read dataGridView1.Rows.Count, which must match the
                // table's row count after the refill.
                Assert.Equal(count, Get(Get(Get(form, "dataGridView1"), "Rows"), "Count"));
            }
            finally
            {
                ((IDisposable)(object)form).Dispose();
            }
        }

        [Fact]
        public void ASelectShowsItsRows()
        {
            Troubleshooter form = Open();
            // The WHERE clause matches exactly one row, and Single below fails if the result has
            // zero rows or several.
            Enter(form, "SQLText", "SELECT setting, value FROM settings WHERE setting = 'DBSchemaRevision'");
            Handle(form, "Exec_Click");
            // The result grid's DataSource holds the query output as a DataTable.
            DataTable result = (DataTable)Get(Get(form, "QueryResult"), "DataSource");
            Assert.Equal(DB.GetSetting("DBSchemaRevision"), result.Rows.Cast<DataRow>().Single()["value"]);
        }

        [Fact]
        public void AStatementThatChangesDataIsRefusedAndABadQueryShowsItsError()
        {
            DB.UpdatePersistentUserMap("t6user", "CORP", "10.77.6.1", DateTime.Now);
            try
            {
                Troubleshooter form = Open();
                Enter(form, "SQLText", "DELETE FROM user_ip_mappings WHERE ipaddr = '10.77.6.1'");
                // The DELETE is refused with a message box, and the count that follows proves the
                // staged row survived.
                Assert.Equal("Only SELECT statements are allowed", MessageOf(() => Handle(form, "Exec_Click")));
                Assert.Equal(1, QuariLorTests.Count("SELECT COUNT(*) FROM user_ip_mappings WHERE ipaddr = @p0", "10.77.6.1"));

                Enter(form, "SQLText", "SELECT nothing FROM no_such_table");
                Handle(form, "Exec_Click");
                // A failing SELECT raises no message box; instead, QueryError shows text that
                // starts with "Query Error: ".
                Assert.StartsWith("Query Error: ", Text(form, "QueryError"));
            }
            finally
            {
                Unmap("10.77.6.1");
            }
        }

        [Fact]
        public void WithoutTheDatabaseTheTabsThatNeedItAreHidden()
        {
            // A fresh, empty folder becomes the working directory, so the constructor finds no
            // database there.
            string before = Environment.CurrentDirectory, empty = Path.Combine(Path.GetTempPath(), "nodb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            Troubleshooter form;
            try
            {
                Environment.CurrentDirectory = empty;
                form = new Troubleshooter();
            }
            finally
            {
                // The working directory is restored and the folder removed before any assertion
                // runs, so a failure cannot leave the process pointed at the temp folder.
                Environment.CurrentDirectory = before;
                Directory.Delete(empty, true);
            }
            Assert.False(form.DBExists);
            // Only the four tabs that do not need the database remain, in this order.
            Assert.Equal(new[] { "CheckWorkstation", "CheckADServer", "CheckDC", "tabPage1" },
                ((IEnumerable)Get(Get(form, "Options"), "TabPages")).Cast<object>().Select(p => (string)Get(p, "Name")));
            // The export button is disabled as well.
            Assert.False((bool)Get(Get(form, "button4"), "Enabled"));
        }
    }
}
