/*
 * Drives the settings window and its entry dialogs through their own handlers against the agent's
 * real database file, and checks what each job writes to settings, pending and saved tables, logs
 * and files. Reflection helpers reach the window's private controls and handlers by name and build
 * Windows Forms event args from type names. Answering pairs a job with a queue of scripted answers
 * that a same-thread timer gives to each modal dialog in turn, and Sql arranges and checks rows
 * directly. Every test runs its window inside Window, which snapshots shared state first and
 * restores it afterwards. Rows a test adds outside that state are deleted in the test's own
 * finally block, and HoldingAgents keeps agents from other tests from reloading while StaleData is
 * checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlServerCe;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GUI;
using QuariLor;
using Service;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The settings window's jobs through its own handlers, shown (so that its grids bind) on the
    /// shared agent database, the hosts folder and the DCs. Controls are reached by reflection (this
    /// project does not reference System.Windows.Forms); a timer on the same thread answers the
    /// modal dialogs the handlers open.
    /// </summary>
    public class GuiTests
    {
        /// <summary>
        /// These flags find members of any visibility, instance or static, so private designer
        /// fields, handlers and internal constructors can all be reached by name.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// UserAgent's base class is the Windows Forms Form, so its assembly is the one the window
        /// was built against; timer, dialog and event-args types are looked up in it by name.
        /// </summary>
        static readonly Assembly Forms = typeof(UserAgent).BaseType.Assembly;
        /// <summary>
        /// The DC_PASSWORD environment variable overrides the password typed for the second DC in
        /// the DC test; without it, a fixed default is used.
        /// </summary>
        static readonly string DCPassword = Environment.GetEnvironmentVariable("DC_PASSWORD") ?? "dc-secret";

        static GuiTests()
        {
            // The program reads its data sets' connection from UserAgent.exe.config; the tests run
            // under the test runner's config, so it is given here: the file DB opens.
            var settings = (SettingsBase)typeof(UserAgent).Assembly.GetType("GUI.Properties.Settings").GetProperty("Default").GetValue(null, null);
            // The indexer changes the in-memory Default settings only and nothing is written to a
            // config file, so every data set the window fills in this process opens DB.FileName.
            settings["use_ZenderiaUserAgentConnectionString"] = "Data Source=" + DB.FileName;
        }

        /// <summary>
        /// Fields are tried before properties because designer controls are private fields. A name
        /// that is neither makes GetProperty return null, and the call then throws
        /// NullReferenceException.
        /// </summary>
        internal static object Get(object o, string name)
        {
            FieldInfo field = o.GetType().GetField(name, Any);
            return field != null ? field.GetValue(o) : o.GetType().GetProperty(name, Any).GetValue(o, null);
        }

        /// <summary>
        /// Unlike Get, this looks up public properties only, which is enough for Text, Checked,
        /// Enabled, Selected, Value and the like.
        /// </summary>
        internal static void Set(object o, string name, object value) { o.GetType().GetProperty(name).SetValue(o, value, null); }

        /// <summary>
        /// The first method with this name and this many parameters is taken, so overloads with the
        /// same count are not told apart by argument type. An exception thrown inside the method
        /// arrives wrapped in TargetInvocationException.
        /// </summary>
        internal static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
        }

        /// <summary>
        /// Invokes an event handler directly with a null sender and empty args, as if its event had
        /// fired, without going through any control.
        /// </summary>
        internal static void Handle(object form, string handler) { Call(form, handler, null, EventArgs.Empty); }

        internal static string Text(object form, string control) { return (string)Get(Get(form, control), "Text"); }

        /// <summary>
        /// A bool sets Checked and anything else sets Text. Both setters raise the control's change
        /// event, so handlers bound to it run as they would for typed input.
        /// </summary>
        internal static void Enter(object form, string control, object value) { Set(Get(form, control), value is bool ? "Checked" : "Text", value); }

        /// <summary>
        /// PerformClick raises Click only if the button can be selected, that is, if it is visible
        /// and enabled; otherwise nothing happens.
        /// </summary>
        static void Click(object form, string button) { Call(Get(form, button), "PerformClick"); }

        /// <summary>
        /// The int overload of each Item indexer is asked for by parameter type, because the cell
        /// collection also has an indexer by column name.
        /// </summary>
        static object Cell(object grid, int row, int column)
        {
            object cells = Get(Get(grid, "Rows").GetType().GetProperty("Item", new[] { typeof(int) }).GetValue(Get(grid, "Rows"), new object[] { row }), "Cells");
            return cells.GetType().GetProperty("Item", new[] { typeof(int) }).GetValue(cells, new object[] { column });
        }

        /// <summary>The grid row whose first cell holds text, made the only selected row.</summary>
        static int Select(object form, string grid, string text)
        {
            object g = Get(form, grid);
            int row = Enumerable.Range(0, (int)Get(g, "RowCount")).First(r => text.Equals(Get(Cell(g, r, 0), "Value")));
            Call(g, "ClearSelection");
            Set(Get(Cell(g, row, 0), "OwningRow"), "Selected", true);
            return row;
        }

        /// <summary>
        /// Only the first cell's own Style is read, so a colour set elsewhere, such as on the row's
        /// default style, would read as empty here.
        /// </summary>
        static Color BackColor(object form, string grid, int row) { return (Color)Get(Get(Cell(Get(form, grid), row, 0), "Style"), "BackColor"); }

        /// <summary>Calls a cell-validating handler as the grid does when a cell is left.</summary>
        static bool Refused(object form, string handler, int column, int row, string value)
        {
            object args = Activator.CreateInstance(Forms.GetType("System.Windows.Forms.DataGridViewCellValidatingEventArgs"), Any, null, new object[] { column, row, value }, null);
            Call(form, handler, null, args);
            return (bool)Get(args, "Cancel");
        }

        static string RowError(object form, string grid, int row) { return (string)Get(Get(Cell(Get(form, grid), row, 0), "OwningRow"), "ErrorText"); }

        /// <summary>
        /// Runs the job while a timer answers each modal dialog it opens, in turn: a message box by
        /// the button named by the answer (its text is returned), a file dialog by typing the answer
        /// as the file name, an entry form by the answer's action. A dialog left over is closed.
        /// </summary>
        internal static List<string> Answering(Action job, params object[] answers)
        {
            // said collects message-box texts, left holds the answers still to give in order, and
            // done makes sure each dialog is answered once although the timer keeps ticking while
            // that dialog is still open.
            var said = new List<string>();
            var left = new Queue<object>(answers);
            var done = new HashSet<object>();
            // A Windows Forms timer ticks through this thread's message loop, which a modal dialog
            // keeps running, so the tick handler runs while the job is blocked inside ShowDialog.
            object timer = Activator.CreateInstance(Forms.GetType("System.Windows.Forms.Timer"));
            Set(timer, "Interval", 100);
            timer.GetType().GetEvent("Tick").AddEventHandler(timer, new EventHandler((s, e) =>
            {
                // The last visible modal form not yet handled is taken, so a dialog opened from
                // another dialog is answered before the one beneath it.
                object dialog = ((IEnumerable)Forms.GetType("System.Windows.Forms.Application").GetProperty("OpenForms").GetValue(null, null)).Cast<object>()
                    .LastOrDefault(f => (bool)Get(f, "Modal") && (bool)Get(f, "Visible") && !done.Contains(f));
                if (dialog == null)
                    return;
                done.Add(dialog);
                // A dialog with a msgbox_text field is treated as a message box, and its text is
                // recorded; any other dialog is answered as a file dialog or an entry form.
                FieldInfo text = dialog.GetType().GetField("msgbox_text", Any);
                if (text != null)
                    said.Add((string)text.GetValue(dialog));
                // Once the answers run out, null is used, which simply closes the dialog.
                object answer = left.Count > 0 ? left.Dequeue() : null;
                var controls = ((IEnumerable)Get(dialog, "Controls")).Cast<object>().ToList();
                if (answer == null)
                    Call(dialog, "Close");
                else if (answer is Action<object>)
                    ((Action<object>)answer)(dialog);
                else if (text != null)
                    Call(controls.First(c => (string)Get(c, "Text") == (string)answer), "PerformClick");
                else
                {
                    // A file dialog gets the path typed into its topmost combo box and then has
                    // its Open or Save button clicked.
                    Set(controls.Where(c => c.GetType().Name == "ComboBox").OrderBy(c => (int)Get(c, "Top")).First(), "Text", answer);
                    Call(controls.First(c => c.GetType().Name == "Button" && new[] { "Open", "Save" }.Contains((string)Get(c, "Text"))), "PerformClick");
                }
            }));
            // The timer is enabled only after its handler is attached, so no tick can be missed.
            Set(timer, "Enabled", true);
            // Disposing the timer in finally stops it even when the job throws, so it never
            // answers dialogs opened by later tests.
            try { job(); }
            finally { ((IDisposable)timer).Dispose(); }
            // Every scripted answer must have been used, so a dialog that never opened fails the
            // test here.
            Assert.Empty(left);
            return said;
        }

        /// <summary>Runs a statement on the agent's database; a query gives its first column.</summary>
        internal static List<string> Sql(string sql, params object[] values)
        {
            using (var connection = new SqlCeConnection(DB.ConnectionString))
            {
                connection.Open();
                var command = new SqlCeCommand(sql, connection);
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                SqlCeResultSet rows = command.ExecuteResultSet(ResultSetOptions.Scrollable);
                var result = new List<string>();
                while (rows.Read()) result.Add(rows.IsDBNull(0) ? "" : rows.GetString(0));
                return result;
            }
        }

        /// <summary>
        /// The window as the program opens it with -debug, shown. Afterwards its timers stop, the
        /// settings it may have saved and the saved DCs' statuses are put back and the pending
        /// tables are the saved ones again.
        /// </summary>
        static void Window(Action<UserAgent> job)
        {
            // The state to restore is read before the window exists, so nothing the window does on
            // load can change the snapshot.
            Hashtable settings = DB.GetSystemSettingsCache();
            string stale = DB.GetSetting("StaleData");
            // Hosts and statuses are both ordered by host, so the same index pairs them in the
            // restore below.
            List<string> dcs = Sql("SELECT host FROM zenderia_dcs ORDER BY host"), dcStatuses = Sql("SELECT server_status FROM zenderia_dcs ORDER BY host");
            FieldInfo dcCache = typeof(DCReporter).GetField("DCStatus", Any);
            // DCReporter keeps DC statuses in a static Hashtable. A shallow clone is kept and put
            // back as a whole at the end.
            var cached = (Hashtable)((Hashtable)dcCache.GetValue(null)).Clone();
            var form = new UserAgent();
            form.DebugMode = true;
            // Show returns at once, unlike ShowDialog, so the job drives the window from this
            // thread.
            Call(form, "Show");
            try
            {
                job(form);
            }
            finally
            {
                // The window's refresh timers are turned off first, so none of them ticks during
                // the restore below.
                foreach (string timer in new[] { "ADServerGridRefreshTimer", "ZenderiaDCGridRefreshTimer", "LogGridRefreshTimer", "ServiceStatusRefreshTimer" })
                    Set(Get(form, timer), "Enabled", false);
                ((IDisposable)(object)form).Dispose();
                foreach (DictionaryEntry setting in settings)
                    DB.SaveSetting((string)setting.Key, (string)setting.Value);
                // StaleData is put back on its own, from the value read before the job, since
                // tests set it themselves.
                DB.SaveSetting("StaleData", stale);
                DB.InitShadowTables();
                // A saved change wakes any agent started in this process; its timers stop here. The
                // window and the agent mark saved DCs unknown, and the agent caches their status:
                // both are put back for the tests that follow.
                Agent.StopTimers();
                // Each saved DC gets back the status it had before the window opened.
                for (int i = 0; i < dcs.Count; i++)
                    Sql("UPDATE zenderia_dcs SET server_status = @p0 WHERE host = @p1", dcStatuses[i], dcs[i]);
                dcCache.SetValue(null, cached);
            }
        }

        /// <summary>Runs the job with agents started in this process by other tests held off their
        /// reload, which would clear StaleData at once.</summary>
        static void HoldingAgents(Action job)
        {
            // Waits for any reload in progress to end, then raises the flag itself so that other
            // agents treat a reload as running. The flag is cleared even if the job fails.
            Agent.Until(() => !ServiceSimulator.UpdatingConfig);
            ServiceSimulator.UpdatingConfig = true;
            try { job(); }
            finally { ServiceSimulator.UpdatingConfig = false; }
        }

        static string TempFile(string content)
        {
            // A unique .csv path in the temp folder. Null content leaves the file uncreated, for
            // exports that the window writes itself.
            string path = Path.Combine(Path.GetTempPath(), "gui-" + Guid.NewGuid().ToString("N") + ".csv");
            if (content != null) File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void SettingsAreLoadedChangedMarkedUnsavedAndSaved()
        {
            Window(form =>
            {
                // The form loads values from the database, so a freshly shown window matches the
                // saved setting and counts as unchanged.
                Assert.Equal(DB.GetSetting("MaxADPollLength"), Text(form, "MaxADPollLength"));
                Assert.False(form.ChangesMade);
                Enter(form, "UniqueName", "g1-agent");
                Enter(form, "DCPollingInterval", "15 minutes");
                Assert.True(form.ChangesMade && (bool)Get(Get(form, "UnsavedIndicator"), "Visible"));
                // StaleData is cleared first, so the check after the save shows that the save set
                // it to 1.
                DB.SaveSetting("StaleData", "0");

                // Agents are held off so that none reloads and resets StaleData between the save
                // and the check.
                HoldingAgents(() =>
                {
                    Assert.True((bool)Call(form, "SaveConfig"));
                    Assert.Equal("g1-agent|15 minutes|1", DB.GetSetting("UniqueName") + "|" + DB.GetSetting("DCPollingInterval") + "|" + DB.GetSetting("StaleData"));
                });
                Assert.False(form.ChangesMade || (bool)Get(Get(form, "UnsavedIndicator"), "Visible"));
                // A second window opened inside the first must load the saved interval, which
                // shows the value reached the database and not just the form.
                Window(again => Assert.Equal("15 minutes", Text(again, "DCPollingInterval")));
            });
        }

        [Fact]
        public void AMaxPollLengthShorterThanThePollingIntervalIsNotSaved()
        {
            Window(form =>
            {
                Enter(form, "UniqueName", "g1-agent");
                Enter(form, "ADServerPollingInterval", "10 minutes");
                Enter(form, "MaxADPollLength", "5 minutes");
                bool saved = true;
                // The refused save shows exactly one message box, answered OK, and returns false.
                var said = Answering(() => saved = (bool)Call(form, "SaveConfig"), "OK");
                Assert.False(saved);
                Assert.StartsWith("Changes not saved. Select an Active Directory Server Max Poll", said.Single());
                Assert.NotEqual("10 minutes", DB.GetSetting("ADServerPollingInterval"));
                // Closing the window and answering Yes: the failed save keeps it open.
                Answering(() => Call(form, "Close"), "Yes", "OK");
                Assert.False((bool)Get(form, "IsDisposed"));
            });
        }

        [Fact]
        public void ClosingWithUnsavedChangesAsksAndNoClosesWithoutSaving()
        {
            Window(form =>
            {
                Enter(form, "DCPollingInterval", "5 minutes");
                // btnCancelChanges_Click with pending changes asks whether to save; the answer No
                // closes and disposes the form without writing the interval, and logs entry 1013.
                var said = Answering(() => Handle(form, "btnCancelChanges_Click"), "No");
                Assert.Equal("Would you like to save changes before closing?", said.Single());
                Assert.True((bool)Get(form, "IsDisposed"));
                Assert.NotEqual("5 minutes", DB.GetSetting("DCPollingInterval"));
                Assert.Contains("[1013] - UI closed without saving.", Sql("SELECT message FROM agent_log"));
            });
        }

        [Fact]
        public void AnADServerIsCheckedAddedColouredByStatusEditedAndRemoved()
        {
            // error is filled inside the dialog callback, while the entry form is still open after
            // the wrong password.
            string host = "127.0.0.77", error = null;
            // Agent.Host sets up the host the entry form connects to; its file is removed in the
            // finally block.
            Agent.Host(host, "Secret1", "");
            // A server with only a link-local address leaves the local login IP empty.
            var linkLocal = new ADEntryForm();
            Enter(linkLocal, "ServerName", "fe80::1");
            Handle(linkLocal, "CheckForLocalhost");
            Assert.Equal("", Text(linkLocal, "LocalLoginIP"));
            ((IDisposable)(object)linkLocal).Dispose();
            try
            {
                Window(form =>
                {
                    // The entry form is driven from the timer while btnAddAD_Click waits in
                    // ShowDialog. The first OK, with a wrong password, must leave the form open
                    // with an error; the second OK saves the server and closes it.
                    Answering(() => Handle(form, "btnAddAD_Click"), (Action<object>)(entry =>
                    {
                        Enter(entry, "ServerName", host);
                        Handle(entry, "CheckForLocalhost");
                        Enter(entry, "AuthUser", "admin");
                        Enter(entry, "Password", "Wrong1");
                        Click(entry, "ADServerOKButton");
                        error = Text(entry, "ADServerErrorText");
                        Enter(entry, "Password", "Secret1");
                        Click(entry, "ADServerOKButton");
                    }));
                    Assert.Equal("There was an error connecting to the server.\nCheck username, password and permissions [1]", error);
                    Hashtable added = DB.GetADServerInfo(host, false);
                    Assert.Equal("admin|WinServer2008|true|127.0.0.77", added["username"] + "|" + added["os"] + "|" + added["real_time"] + "|" + added["local_login_ip"]);
                    // The stored password is ciphertext plus IV, and together they decrypt back to
                    // what was typed.
                    Assert.Equal("Secret1", DorriMex.Decrypt3DES((string)added["password"], (string)added["password_iv_bytes"]));

                    Call(form, "RefreshADServerGrid");
                    // StyleADServerGrid is an event handler, so it gets null sender and args. A
                    // new server with unknown status is LightGray; once both statuses are
                    // available it is PaleGreen.
                    Call(form, "StyleADServerGrid", null, null);
                    Assert.Equal(Color.LightGray, BackColor(form, "ADServerGrid", Select(form, "ADServerGrid", host)));
                    DB.UpdateADServerStatus(host, "available");
                    DB.UpdateADServerRTStatus(host, "available");
                    Call(form, "RefreshADServerGrid");
                    Call(form, "StyleADServerGrid", null, null);
                    Assert.Equal(Color.PaleGreen, BackColor(form, "ADServerGrid", Select(form, "ADServerGrid", host)));

                    // Editing opens the saved entry; tabbing through the password keeps it.
                    DB.SyncPendingTableChanges();
                    Select(form, "ADServerGrid", host);
                    Answering(() => Handle(form, "EditADServer"), (Action<object>)(entry =>
                    {
                        Handle(entry, "CheckPasswordEdited");
                        Enter(entry, "RealTime", false);
                        Click(entry, "ADServerOKButton");
                        Call(entry, "Close"); // a refused save leaves it open
                    }));
                    // Unchecking RealTime and saving is enough to change real_time, while the
                    // untouched password still decrypts to the original below.
                    Assert.Equal("false", DB.GetADServerInfo(host, false)["real_time"]);
                    Hashtable edited = DB.GetADServerInfo(host, false);
                    Assert.Equal("Secret1", DorriMex.Decrypt3DES((string)edited["password"], (string)edited["password_iv_bytes"]));
                    // A new local login IP alone is a change that is saved.
                    Select(form, "ADServerGrid", host);
                    Answering(() => Handle(form, "EditADServer"), (Action<object>)(entry =>
                    {
                        Call(Get(Get(entry, "LocalLoginIP"), "Items"), "Add", "127.0.0.78");
                        Enter(entry, "LocalLoginIP", "127.0.0.78");
                        Click(entry, "ADServerOKButton");
                    }));
                    Assert.Equal("127.0.0.78", DB.GetADServerInfo(host, false)["local_login_ip"]);

                    Select(form, "ADServerGrid", host);
                    // OK answers the removal question. Window does not put back AD servers, so the
                    // finally block removes the server, syncs and deletes its host file even when
                    // an assertion fails.
                    var said = Answering(() => Handle(form, "btnRemoveAD_Click"), "OK");
                    Assert.Equal("Are you sure you want to remove 127.0.0.77 from the list of Active Directory Servers?", said.Single());
                    Assert.False(DB.CheckADServerSaved(host));
                });
            }
            finally
            {
                DB.RemoveADServer(host);
                DB.SyncPendingTableChanges();
                File.Delete(Agent.HostFile(host));
            }
        }

        [Fact]
        public void DCsAreProbedForTheirFormatAddedUnlessUnreachableAndRemoved()
        {
            Window(form =>
            {
                // Both test DCs are removed first, so adding them again is not refused as already
                // saved.
                DB.RemoveZenderiaDC(Agent.Format1DC);
                DB.RemoveZenderiaDC(Agent.Format2DC);
                string refused = null;
                Answering(() => Handle(form, "btnAddDC_Click"), (Action<object>)(entry =>
                {
                    Enter(entry, "ServerName", "127.0.0.3");
                    Click(entry, "DCOKButton");
                    refused = Text(entry, "DCErrorText");
                    Enter(entry, "ServerName", Agent.Format1DC);
                    Click(entry, "DCOKButton");
                }));
                Answering(() => Handle(form, "btnAddDC_Click"), (Action<object>)(entry =>
                {
                    Enter(entry, "ServerName", Agent.Format2DC);
                    Enter(entry, "Password", DCPassword);
                    Click(entry, "DCOKButton");
                }));
                Assert.Equal("Unable to connect to 127.0.0.3.\nCheck the host name and password.", refused);
                Func<string, string, string> pending = (host, column) => Sql("SELECT " + column + " FROM pending_zenderia_dcs WHERE host = @p0", host).Single();
                // Each data_format is the probe's result, so the expected "2|1|" reads format 2,
                // format 1, and an empty stored password for the DC added without one.
                Assert.Equal("2|1|", pending(Agent.Format2DC, "data_format") + "|" + pending(Agent.Format1DC, "data_format") + "|" + pending(Agent.Format1DC, "password"));
                Assert.Equal(DCPassword, DorriMex.Decrypt3DES(pending(Agent.Format2DC, "password"), pending(Agent.Format2DC, "password_iv_bytes")));

                Call(form, "RefreshZenderiaDCGrid");
                Select(form, "ZenderiaDCGrid", Agent.Format1DC);
                var said = Answering(() => Handle(form, "btnRemoveDC_Click"), "OK");
                Assert.Equal("Are you sure you want to remove 127.0.0.2 from the list of Zenderia DCs?", said.Single());
                Assert.Equal(new[] { "127.0.0.1" }, Sql("SELECT host FROM pending_zenderia_dcs"));
            });
        }

        [Fact]
        public void ExcludedUsersAreImportedSavedAndExportedAsImported()
        {
            // Two quoted CSV rows, the second in mixed case. The expected g4_ben shows that
            // imported names are stored lowercased.
            string import = TempFile("\"g4_amy\",\"g4corp\"\r\n\"G4_Ben\",\"g4corp\"\r\n"), export = TempFile(null);
            try
            {
                Window(form =>
                {
                    // The answers are the import path for the file dialog, then two message boxes,
                    // the last of which reports success.
                    var said = Answering(() => Handle(form, "ImportExcludedUsers_Click"), import, "OK", "OK");
                    Assert.Equal("Data successfully imported.", said.Last());
                    Assert.Equal(new[] { "g4_amy", "g4_ben" }, Sql("SELECT username FROM pending_excluded_users WHERE domain = @p0 ORDER BY username", "g4corp"));
                    Enter(form, "UniqueName", "g4-agent");
                    Assert.True((bool)Call(form, "SaveConfig"));
                    Answering(() => Handle(form, "ExportExcludedUsers_Click"), export);
                    // Only this test's domain is compared, and sorted, because the export holds
                    // every excluded user.
                    Assert.Equal(new[] { "\"g4_amy\",\"g4corp\"", "\"g4_ben\",\"g4corp\"" }, File.ReadAllLines(export).Where(l => l.Contains("g4corp")).OrderBy(l => l));
                });
            }
            finally
            {
                // SaveConfig wrote these rows to the saved table, which Window does not restore,
                // so they are deleted here and the pending tables rebuilt.
                Sql("DELETE FROM excluded_users WHERE domain = @p0", "g4corp");
                DB.InitShadowTables();
                File.Delete(import);
                File.Delete(export);
            }
        }

        [Fact]
        public void ExcludedUsersRefuseDuplicatesAndMachineNamesAndADuplicateIsNotSaved()
        {
            Sql("INSERT INTO excluded_users (username, domain) VALUES (@p0, @p1)", "u4_cat", "u4corp");
            Sql("INSERT INTO excluded_users (username, domain) VALUES (@p0, @p1)", "u4_dan", "u4corp");
            try
            {
                Window(form =>
                {
                    int dan = Select(form, "ExcludedUsersGrid", "u4_dan");
                    // Renaming u4_dan to U4_Cat clashes with u4_cat regardless of case, so
                    // validating the row's domain cell refuses it and marks the row.
                    Set(Cell(Get(form, "ExcludedUsersGrid"), dan, 0), "Value", "U4_Cat");
                    Assert.True(Refused(form, "ExcludedUser_Validating", 1, dan, "u4corp"));
                    Assert.Equal("Duplicate username.", RowError(form, "ExcludedUsersGrid", dan));
                    Enter(form, "UniqueName", "u4-agent");
                    bool saved = true;
                    // The duplicate left in the grid makes SaveConfig refuse with one message box
                    // and return false.
                    var said = Answering(() => saved = (bool)Call(form, "SaveConfig"), "OK");
                    Assert.Equal("Changes not saved. Duplicate username exists in excluded users.", said.Single());
                    Assert.False(saved);

                    // A name ending in $ is refused too, with a different row error.
                    Set(Cell(Get(form, "ExcludedUsersGrid"), dan, 0), "Value", "pc4$");
                    Assert.True(Refused(form, "ExcludedUser_Validating", 1, dan, "u4corp"));
                    Assert.Equal("Invalid or null username.", RowError(form, "ExcludedUsersGrid", dan));
                });
            }
            finally
            {
                Sql("DELETE FROM excluded_users WHERE domain = @p0", "u4corp");
                DB.InitShadowTables();
            }
        }

        [Fact]
        public void ExcludedAddressesAreImportedWithV6ExpandedSavedAndExportedAsImported()
        {
            // v6 is fd00::45 in the form the window saves: fully expanded, upper case, four hex
            // digits per group.
            string import = TempFile("\"10.45.0.1\"\r\n\"fd00::45\"\r\n"), export = TempFile(null), v6 = "FD00:0000:0000:0000:0000:0000:0000:0045";
            try
            {
                Window(form =>
                {
                    var said = Answering(() => Handle(form, "ImportExcludedAddresses_Click"), import, "OK", "OK");
                    Assert.Equal("Data successfully imported.", said.Last());
                    Enter(form, "UniqueName", "g5-agent");
                    Assert.True((bool)Call(form, "SaveConfig"));
                    Assert.True(DB.GetExcludedAddresses().ContainsKey(v6));
                    Answering(() => Handle(form, "ExportExcludedAddresses_Click"), export);
                    Assert.Equal(new[] { "\"10.45.0.1\"", "\"" + v6 + "\"" }, File.ReadAllLines(export).Where(l => l.Contains("45")).OrderBy(l => l));
                });
            }
            finally
            {
                Sql("DELETE FROM excluded_addresses WHERE address IN (@p0, @p1)", "10.45.0.1", v6);
                DB.InitShadowTables();
                File.Delete(import);
                File.Delete(export);
            }
        }

        [Fact]
        public void ExcludedAddressesRefuseBadOnesAndAreSavedV6Expanded()
        {
            Sql("INSERT INTO excluded_addresses (address) VALUES (@p0)", "10.46.0.1");
            try
            {
                Window(form =>
                {
                    int row = Select(form, "ExcludedAddressesGrid", "10.46.0.1");
                    Assert.True(Refused(form, "ExcludedAddress_Validating", 0, row, "10.46.0.300"));
                    Assert.Equal("Duplicate, invalid or null IP address.", RowError(form, "ExcludedAddressesGrid", row));

                    Set(Cell(Get(form, "ExcludedAddressesGrid"), row, 0), "Value", "fd00::46");
                    // CellEndEdit is raised by hand for column 0, as the grid would raise it after
                    // an edit. EndEdit on the binding source then commits the row, so SaveConfig
                    // sees the new value.
                    Call(form, "ExcludedAddress_CellEndEdit", null, Activator.CreateInstance(Forms.GetType("System.Windows.Forms.DataGridViewCellEventArgs"), 0, row));
                    Call(Get(form, "excluded_addresses_binding_source"), "EndEdit");
                    Enter(form, "UniqueName", "u5-agent");
                    Assert.True((bool)Call(form, "SaveConfig"));
                    Assert.True(DB.GetExcludedAddresses().ContainsKey("FD00:0000:0000:0000:0000:0000:0000:0046"));
                    // The edit replaced the old address, so after the save only the expanded new
                    // one is saved.
                    Assert.False(DB.GetExcludedAddresses().ContainsKey("10.46.0.1"));
                });
            }
            finally
            {
                Sql("DELETE FROM excluded_addresses WHERE address IN (@p0, @p1)", "10.46.0.1", "FD00:0000:0000:0000:0000:0000:0000:0046");
                DB.InitShadowTables();
            }
        }

        [Fact]
        public void LogsShowNewestFirstFlagNewEventsShowDebugAndAreExportedAndCleared()
        {
            string stamp = Guid.NewGuid().ToString("N").Substring(0, 8), export = TempFile(null);
            DB.Logging(LoggingSeverity.information, "g6 first " + stamp);
            try
            {
                Window(form =>
                {
                    Set(Get(form, "Options"), "SelectedIndex", 5);
                    // The tab is switched and its handler called by hand before the log data set
                    // is read, and its rows must come newest first.
                    Handle(form, "TabChangeHandler");
                    DataTable log = ((ZenderiaUserAgentDataSet)Get(form, "agent_log_data_set")).agent_log;
                    var times = log.Rows.Cast<DataRow>().Select(r => (DateTime)r["time"]).ToList();
                    Assert.Equal(times.OrderByDescending(t => t), times);
                    Assert.Contains(log.Rows.Cast<DataRow>(), r => (string)r["message"] == "g6 first " + stamp);

                    // More than a second passes, so the new entries' times differ from those
                    // already shown even at whole-second precision.
                    Thread.Sleep(1100);
                    DB.Logging(LoggingSeverity.information, "g6 second " + stamp);
                    DB.Logging(LoggingSeverity.debug, "g6 debug " + stamp);
                    // CheckRefreshLogGrid notices the new entries and shows the label; refreshing
                    // the view loads them and hides it again.
                    Handle(form, "CheckRefreshLogGrid");
                    Assert.True((bool)Get(Get(form, "NewEventsLabel"), "Visible"));
                    Handle(form, "RefreshEventLogView_Click");
                    Assert.False((bool)Get(Get(form, "NewEventsLabel"), "Visible"));
                    Func<List<string>> shown = () => ((IEnumerable)Get(form, "agent_log_binding_source")).Cast<DataRowView>().Select(r => (string)r["message"]).ToList();
                    Assert.Contains("g6 second " + stamp, shown());
                    // Debug entries stay out of the bound view until ShowDebug is checked.
                    Assert.DoesNotContain("g6 debug " + stamp, shown());
                    Enter(form, "ShowDebug", true);
                    Assert.Contains("g6 debug " + stamp, shown());

                    // DumpLogsToFile is given the path directly, so no file dialog opens; only the
                    // confirmation box is answered.
                    var said = Answering(() => Call(form, "DumpLogsToFile", export), "OK");
                    Assert.Equal("Logs written to file.", said.Single());
                    string[] lines = File.ReadAllLines(export);
                    Assert.Equal("\"Timestamp\",\"Severity\",\"Message\"", lines[0]);
                    Assert.Contains(lines, l => l.EndsWith(",\"information\",\"g6 second " + stamp + "\""));

                    said = Answering(() => Handle(form, "ClearEventLog_Click"), "OK");
                    Assert.Equal("Are you sure you want to clear the message log?", said.Single());
                    // Of this test's three entries, only the debug one is left in agent_log after
                    // clearing.
                    Assert.Equal(new[] { "g6 debug " + stamp }, Sql("SELECT message FROM agent_log WHERE message LIKE @p0", "g6 %" + stamp));
                });
            }
            finally
            {
                File.Delete(export);
            }
        }

        [Fact]
        public void MaintenanceClearsTheMappingEventAndStateCachesAndMarksTheMapStale()
        {
            // One row goes into each cache, under names only this test uses, so the emptiness
            // checked below concerns these rows alone.
            DB.UpdatePersistentUserMap("g7user", "CORP", "10.47.0.1", DateTime.Now);
            DB.PersistEventRecords("g7-ad", new List<SFEventRecord> { new SFEventRecord(DateTime.Now, "g7user", "10.47.0.1", "", "login") });
            DB.UpdateReportingState("g7-ad", "g7-dc", DateTime.Now);
            Window(form =>
            {
                DB.SaveSetting("StaleData", "0");
                List<string> said = null;
                HoldingAgents(() =>
                {
                    // Each button asks for confirmation and then reports, hence six OKs, in the
                    // order mapping, event, state.
                    said = Answering(() => { Handle(form, "button1_Click"); Handle(form, "button2_Click"); Handle(form, "button3_Click"); }, "OK", "OK", "OK", "OK", "OK", "OK");
                    Assert.Equal("1", DB.GetSetting("StaleData"));
                });
                Assert.Equal(new[] { "mapping", "event", "state" }.SelectMany(c => new[] { "Are you sure you want to permanently remove this data?", "All cache " + c + " data has been removed." }), said);
                Assert.Empty(Sql("SELECT ipaddr FROM user_ip_mappings WHERE username = @p0", "g7user").Concat(Sql("SELECT account FROM event_records WHERE ad_server = @p0", "g7-ad"))
                    .Concat(Sql("SELECT zenderia_dc FROM last_reported_data WHERE ad_server = @p0", "g7-ad")));
            });
        }

        [Fact]
        public void SavePublishesThePendingTablesAndTheAgentStartedInDebugModeReloads()
        {
            // A saved AD server, so that the agent has one to bring DCs up to date from.
            Agent.ADServer("127.0.0.79", "CORP", false, "");
            try
            {
                Window(form =>
                {
                    // With DebugMode on, starting adds an in-process simulator named "sim" to
                    // AllSims instead of starting the service.
                    Handle(form, "StartService_Click");
                    Assert.True(form.AllSims.ContainsKey("sim"));
                    // The simulator's own first reload must finish before the edits, so the reload
                    // checked below is the one the save triggers.
                    Agent.Until(() => !ServiceSimulator.UpdatingConfig);
                    Enter(form, "UniqueName", "g9-agent");
                    ((ZenderiaUserAgentDataSet4)Get(form, "excluded_users_data_set")).excluded_users.Rows.Add("g9_user", "g9corp");

                    Assert.True((bool)Call(form, "SaveConfig"));
                    Assert.True(DB.GetExcludedUsers().ContainsKey("g9_user@g9corp"));
                    Assert.Contains(((ZenderiaUserAgentDataSet4)Get(form, "excluded_users_data_set")).excluded_users.Rows.Cast<DataRow>(),
                        r => (string)r["username"] == "g9_user" && r["idx"] != DBNull.Value);
                    // The save wakes the simulator; once StaleData is back to 0 and no reload is
                    // running, its settings and excluded users must hold the saved values.
                    Agent.Until(() => DB.GetSetting("StaleData") == "0" && !ServiceSimulator.UpdatingConfig);
                    Assert.Equal("g9-agent", ServiceSimulator.SysSettings["UniqueName"]);
                    Assert.True(ServiceSimulator.ExcludedUsers.ContainsKey("g9_user@g9corp"));

                    Handle(form, "StopService_Click");
                    Assert.False(form.AllSims.ContainsKey("sim"));

                    // An edit whose pending row another window has renewed meanwhile is not written: the save says so.
                    ((ZenderiaUserAgentDataSet4)Get(form, "excluded_users_data_set")).excluded_users.Rows.Cast<DataRow>().First(r => (string)r["username"] == "g9_user")["username"] = "g9_other";
                    // Rebuilding the pending tables under the edited row makes the save find the
                    // row changed, so it refuses with one message box.
                    DB.InitShadowTables();
                    bool saved = true;
                    Assert.Equal("Changes not saved. Unable to save excluded users or addresses.", Answering(() => saved = (bool)Call(form, "SaveConfig"), "OK").Single());
                    Assert.False(saved);
                });
            }
            finally
            {
                Sql("DELETE FROM excluded_users WHERE domain = @p0", "g9corp");
                DB.RemoveADServer("127.0.0.79");
                DB.SyncPendingTableChanges();
            }
        }

        [Fact]
        public void TheServiceIsStartedUnderMonoServiceAndStoppedAndItsStateShown()
        {
            // The started service keeps this lock file beside the test binaries, and its presence
            // and removal are checked.
            string lockFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentService.lock");
            Func<object, string> state = form => (bool)Get(Get(form, "ServiceRunningLabel"), "Visible") + "|" + (bool)Get(Get(form, "StartService"), "Enabled");
            Window(form =>
            {
                // With DebugMode off, the Start and Stop handlers act on the service rather than
                // on an in-process simulator.
                form.DebugMode = false;
                Call(form, "CheckService", null, EventArgs.Empty);
                Assert.Equal("False|True", state(form));
                try
                {
                    // The service's start ends by clearing StaleData; it is stopped once started.
                    HoldingAgents(() =>
                    {
                        DB.SaveSetting("StaleData", "1");
                        Handle(form, "StartService_Click");
                        Assert.True(File.Exists(lockFile));
                        // StaleData going back to 0 marks the end of the service's start.
                        Agent.Until(() => DB.GetSetting("StaleData") == "0");
                    });
                    Assert.Contains("[1008] - Service started.", Sql("SELECT message FROM agent_log"));
                    Call(form, "CheckService", null, EventArgs.Empty);
                    Assert.Equal("True|False", state(form));
                    Thread.Sleep(500);
                }
                finally
                {
                    // Stopping in finally means a failed assertion never leaves the service
                    // running for later tests.
                    Handle(form, "StopService_Click");
                }
                Assert.False(File.Exists(lockFile));
                Call(form, "CheckService", null, EventArgs.Empty);
                Assert.Equal("False|True", state(form));
                Assert.Contains("[1007] - Service stopped.", Sql("SELECT message FROM agent_log"));
            });
        }
    }
}
