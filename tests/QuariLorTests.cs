/*
 * Exercises the QuariLor library's database layer, logging, password encryption and address and
 * serialization helpers against the one database file that DB creates in the working folder.
 * Assertions read rows back through GuiTests.Sql and Count, so they check what was stored rather
 * than only what a method returned. Parallel runs are switched off because every test shares that
 * file and its settings, and tests that change a setting restore it in a finally block. InNewRun
 * starts a fresh application domain so DB's static setup runs again, letting a test see what a
 * restarted program sees; values cross that boundary through the "input" and "output" domain data
 * slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuariLor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The library on its database. Every test of the run shares the one database file that the
    /// first use of DB creates in the working folder, as the programs do.
    /// </summary>
    public class QuariLorTests
    {
        internal static int Count(string sql, params object[] values)
        {
            return int.Parse(GuiTests.Sql(sql, values).Single());
        }

        /// <summary>
        /// Matches message and severity exactly, so a result of 1 proves the message was stored
        /// once and under that severity.
        /// </summary>
        static int LogRows(string message, string severity)
        {
            return Count("SELECT COUNT(*) FROM agent_log WHERE message = @p0 AND severity = @p1", message, severity);
        }

        /// <summary>Runs a static method as a second start of the program: a new application domain
        /// in the same working folder, where DB's static constructor runs again.</summary>
        internal static object InNewRun(CrossAppDomainDelegate job, params object[] input)
        {
            // The new domain copies the current setup, and the working directory is process wide,
            // so the second run opens the same database file.
            AppDomain run = AppDomain.CreateDomain("second run", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Input is set before the callback runs because the job reads it from its own
                // domain; if the job never calls Output, GetData returns null.
                run.SetData("input", input);
                run.DoCallBack(job);
                return run.GetData("output");
            }
            finally
            {
                // Unloading in finally discards the second run's static state even when the job
                // throws.
                AppDomain.Unload(run);
            }
        }

        static object[] Input { get { return (object[])AppDomain.CurrentDomain.GetData("input"); } }

        static void Output(object value) { AppDomain.CurrentDomain.SetData("output", value); }

        /// <summary>
        /// Both settings are joined with a bar so one string carries them back across the domain
        /// boundary.
        /// </summary>
        static void ReadUniqueName() { Output(DB.GetSetting("UniqueName") + "|" + DB.GetSetting("LocalLoginIP")); }

        static void DecryptSaved() { Output(DorriMex.Decrypt3DES((string)Input[0], (string)Input[1])); }

        static void ReadRevision() { Output(DB.GetSetting("DBSchemaRevision")); }

        [Fact]
        public void FirstRunCreatesEveryTableAndDefaultSettingAndASecondRunOpensThem()
        {
            // The first use of DB creates the database, so this line also creates it if no earlier
            // test has.
            Assert.Equal("2.5.0", DB.GetSetting("DBSchemaRevision"));
            Assert.True(File.Exists("UserAgent.s3"));
            foreach (string table in new[] { "user_ip_mappings", "zenderia_dcs", "pending_zenderia_dcs", "last_reported_data",
                "pending_excluded_users", "excluded_users", "pending_excluded_addresses", "excluded_addresses", "event_records",
                "agent_log", "active_directory_servers", "pending_active_directory_servers", "settings" })
            {
                // The count itself is unused: a query on a missing table would throw, so the loop
                // proves each table exists.
                Count("SELECT COUNT(*) FROM " + table);
            }
            Assert.Equal(17, Count("SELECT COUNT(*) FROM settings"));
            Hashtable settings = DB.GetSystemSettingsCache();
            Assert.Equal("1 hour", settings["MaxADPollLength"]);
            Assert.Equal("30 minutes", settings["WorkstationPollingInterval"]);
            Assert.False(settings.ContainsKey("StaleData"));
            Assert.StartsWith("UserAgent on ", (string)settings["UniqueName"]);

            // A second run must read the saved address, and the value is then cleared so later
            // tests see the default.
            DB.SaveSetting("LocalLoginIP", "10.9.9.9");
            Assert.Equal(settings["UniqueName"] + "|10.9.9.9", InNewRun(ReadUniqueName));
            DB.SaveSetting("LocalLoginIP", "");
        }

        [Fact]
        public void ADatabaseOlderThan221WithoutADServersIsUpgraded()
        {
            string home = Directory.GetCurrentDirectory();
            // A fresh temporary folder gives this test its own database, leaving the shared file
            // untouched.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
            try
            {
                // The first run in the empty folder builds a current database, which the next
                // lines rewind to an older schema.
                InNewRun(ReadRevision);
                foreach (string table in new[] { "active_directory_servers", "pending_active_directory_servers" })
                    GuiTests.Sql("ALTER TABLE " + table + " DROP COLUMN password_iv_bytes");
                // With password_iv_bytes gone and the revision set to 2.2.0, the next run must
                // upgrade the file back to 2.5.0.
                GuiTests.Sql("UPDATE settings SET value = '2.2.0' WHERE setting = 'DBSchemaRevision'");
                Assert.Equal("2.5.0", InNewRun(ReadRevision));
            }
            finally
            {
                // Restoring the folder points later tests back at the shared database.
                Directory.SetCurrentDirectory(home);
            }
        }

        [Fact]
        public void AnUnknownSettingIsNotStored()
        {
            // A name that is not already a settings row is not saved, and GetSetting returns an
            // empty string for it.
            DB.SaveSetting("NoSuchSetting", "x");
            Assert.Equal("", DB.GetSetting("NoSuchSetting"));
        }

        [Fact]
        public void EachMessageIsLoggedOnceWithItsSeverityAndDebugMessagesByLevel()
        {
            string stamp = Guid.NewGuid().ToString("N");
            DB.Logging(LoggingSeverity.error, "error " + stamp);
            // Only the text says critical; it is logged with error severity and must be stored as
            // error.
            DB.Logging(LoggingSeverity.error, "critical " + stamp);
            DB.Logging(LoggingSeverity.warning, "warning " + stamp);
            DB.Logging("information " + stamp);
            Assert.Equal(1, LogRows("error " + stamp, "error"));
            Assert.Equal(1, LogRows("critical " + stamp, "error"));
            Assert.Equal(1, LogRows("warning " + stamp, "warning"));
            Assert.Equal(1, LogRows("information " + stamp, "information"));
            // Every message ends with the unique stamp, so 4 proves no call wrote an extra row.
            Assert.Equal(4, Count("SELECT COUNT(*) FROM agent_log WHERE message LIKE @p0", "%" + stamp));

            // DebugLogLevel is 1: level 2 is dropped, level 1 is kept as 'debug'.
            DB.Logging(LoggingSeverity.debug, "level two " + stamp, 2);
            DB.Logging(LoggingSeverity.debug, "level one " + stamp, 1);
            Assert.Equal(0, Count("SELECT COUNT(*) FROM agent_log WHERE message = @p0", "level two " + stamp));
            Assert.Equal(1, LogRows("level one " + stamp, "debug"));

            // A message of only spaces must not throw; no row is checked for it.
            DB.Logging(LoggingSeverity.error, "   ");
            string longMessage = new string('x', 300) + stamp;
            DB.Logging(LoggingSeverity.warning, longMessage);
            // A long message is cut to its first 250 characters plus " ...": 300 x's and the stamp
            // become 250 x's and " ...".
            Assert.Equal(1, LogRows(longMessage.Substring(0, 250) + " ...", "warning"));
            // Writing to the application log only has to complete without throwing.
            MimeDex.LogToAppLog("disk full [12]", LoggingSeverity.warning);
        }

        [Fact]
        public void NoMessageIsKeptWhenTheMessageCacheIsZero()
        {
            string stamp = Guid.NewGuid().ToString("N");
            // The setting takes its display text, and finally restores never delete, which the
            // next test depends on.
            DB.SaveSetting("MessageCacheSize", "0 (do not keep)");
            try
            {
                DB.Logging(LoggingSeverity.error, "not kept " + stamp);
            }
            finally
            {
                DB.SaveSetting("MessageCacheSize", "all (never delete)");
            }
            Assert.Equal(0, Count("SELECT COUNT(*) FROM agent_log WHERE message LIKE @p0", "%" + stamp));
        }

        [Fact]
        public void NoMessageIsPrunedWhenTheMessageCacheIsNeverDelete()
        {
            string stamp = Guid.NewGuid().ToString("N");
            // A row two days old would fall to any age limit; under never delete, PruneUserLogs
            // must leave it.
            GuiTests.Sql("INSERT INTO agent_log (time, severity, message) VALUES (@p0, 'warning', @p1)", DateTime.Now.AddDays(-2), stamp);
            DB.PruneUserLogs();
            Assert.Equal(1, LogRows(stamp, "warning"));
        }

        [Fact]
        public void PasswordsDecryptAfterARestartAndAWrongIVGivesEmpty()
        {
            string iv;
            // The IV comes back through the out parameter and is needed, with the cipher text, to
            // decrypt.
            string cipher = DorriMex.Encrypt3DES("Pa55word!", out iv);
            Assert.NotEqual("", cipher);
            Assert.NotEqual("Pa55word!", cipher);
            // Decrypting in a new run shows the same key is used after a restart.
            Assert.Equal("Pa55word!", InNewRun(DecryptSaved, cipher, iv));
            // A 4-byte IV and text that is not base64 both yield an empty string instead of an
            // exception.
            Assert.Equal("", DorriMex.Decrypt3DES(cipher, Convert.ToBase64String(new byte[4])));
            Assert.Equal("", DorriMex.Decrypt3DES("not base64!", iv));
        }

        [Fact]
        public void LegacyPasswordsDecryptWithTheLegacyKey()
        {
            using (var des = new TripleDESCryptoServiceProvider())
            {
                // A fixed key and IV encrypt UTF-16 text, which LegacyDecrypt3DES must reverse
                // without being given an IV.
                des.Key = Encoding.ASCII.GetBytes("LEGACY_KEY_PLACEHOLDER__");
                des.IV = Encoding.ASCII.GetBytes("LEGACYIV");
                byte[] plain = Encoding.Unicode.GetBytes("old secret");
                string cipher = Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
                Assert.Equal("old secret", DorriMex.LegacyDecrypt3DES(cipher));
            }
        }

        [Fact]
        public void EventRecordsAreOrderedByTimeNotByText()
        {
            string server = "order-" + Guid.NewGuid().ToString("N");
            DateTime now = DateTime.Now;
            // Records are passed out of time order so the result order must come from sorting.
            DB.PersistEventRecords(server, new List<SFEventRecord>
            {
                new SFEventRecord(now.AddMinutes(-30), "late", "10.0.0.1", "", "interactive"),
                new SFEventRecord(now.AddHours(-7), "early", "10.0.0.3", "", "interactive"),
                new SFEventRecord(now.AddHours(-3), "middle", "10.0.0.4", "", "network"),
            });
            List<SFEventRecord> kept = DB.GetEventRecords(server, now.AddDays(-2), now);
            Assert.Equal(new[] { "early", "middle", "late" }, kept.ConvertAll(r => r.Account).ToArray());
            // Comparing through ToString drops fractions of a second, so the check holds whatever
            // precision the store keeps.
            Assert.Equal(now.AddHours(-3).ToString(), kept[1].ReportTime.ToString());
            // The newest record, 30 minutes ago, is the most recent event time.
            Assert.Equal(now.AddMinutes(-30).ToString(), DB.GetMostRecentEventTime(server).ToString());
        }

        [Fact]
        public void LastPolledIsStampedOnThePolledServerOnly()
        {
            string polled = "polled-" + Guid.NewGuid().ToString("N"), other = "other-" + Guid.NewGuid().ToString("N");
            string[] tables = { "active_directory_servers", "pending_active_directory_servers" };
            foreach (string table in tables)
                GuiTests.Sql("INSERT INTO " + table + " (host) VALUES (@p0), (@p1)", polled, other);
            try
            {
                DB.UpdateADLastPolled(polled);
                foreach (string table in tables)
                {
                    Assert.Equal(1, Count("SELECT COUNT(*) FROM " + table + " WHERE host = @p0 AND last_polled IS NOT NULL", polled));
                    Assert.Equal(1, Count("SELECT COUNT(*) FROM " + table + " WHERE host = @p0 AND last_polled IS NULL", other));
                }
            }
            finally
            {
                foreach (string table in tables)
                    GuiTests.Sql("DELETE FROM " + table + " WHERE host IN (@p0, @p1)", polled, other);
            }
        }

        [Fact]
        public void ReportingStateOnlyMovesForwardAndTheIntervalIsClampedToTheMaxPollLength()
        {
            string server = "state-" + Guid.NewGuid().ToString("N");
            DateTime now = DateTime.Now;
            // Three hours back exceeds the one hour MaxADPollLength default, so the start is
            // clamped to about an hour ago; five seconds either side allows for run time.
            DB.UpdateReportingState(server, "dc", now.AddHours(-3));
            DateTime start = DB.GetBeginningOfReportInterval(server, "dc");
            Assert.InRange(start, now.AddHours(-1).AddSeconds(-5), now.AddHours(-1).AddSeconds(5));

            DB.UpdateReportingState(server, "dc", now.AddMinutes(-10));
            // The older thirty-minute time is ignored, so the start stays at ten minutes ago.
            DB.UpdateReportingState(server, "dc", now.AddMinutes(-30));
            Assert.Equal(now.AddMinutes(-10).ToString(), DB.GetBeginningOfReportInterval(server, "dc").ToString());
        }

        [Fact]
        public void AddressesAndMappingsAreSerializedAsTheDCsExpect()
        {
            // The zone index after % is dropped and each group padded to four upper-case hex
            // digits, so fe80::1%4 becomes FE80, six 0000 groups, then 0001.
            Assert.Equal("FE80:0000:0000:0000:0000:0000:0000:0001", MimeDex.INET6_Expand("fe80::1%4", true));
            // Each helper handles only its own family: an IPv4 address expands to empty, and an
            // IPv6 address converts to 0.
            Assert.Equal("", MimeDex.INET6_Expand("10.0.0.1"));
            Assert.Equal(0u, MimeDex.INET_ATON("::1"));
            // An empty table gives an empty string rather than an empty PHP array.
            Assert.Equal("", MimeDex.PHPSerialize(new Hashtable()));
            // PHP lengths count UTF-8 bytes: "josé" has four characters but é takes two bytes,
            // giving s:5.
            Assert.Equal("a:1:{s:5:\"data1\";s:5:\"jos\u00e9\";}", MimeDex.PHPSerialize(new Hashtable { { "data1", "jos\u00e9" } }));
            // A non-string value is written as its text, so true becomes "True" with length 4.
            Assert.Equal("a:1:{s:2:\"ok\";s:4:\"True\";}", MimeDex.PHPSerialize(new Hashtable { { "ok", true } }));
            Assert.True(MimeDex.ValidServerName("dc-1.corp.local"));
            // IPv6 literals pass as server names, while a space makes a name invalid.
            Assert.True(MimeDex.ValidServerName("fe80::1"));
            Assert.False(MimeDex.ValidServerName("bad name"));
            Assert.False(MimeDex.ValidIPAddress("1234"));
            DateTime time = new DateTime(2026, 12, 14, 9, 30, 15, DateTimeKind.Utc);
            // Seconds since the Unix epoch convert back to the same UTC time.
            Assert.Equal(1797240615L, MimeDex.DateTimeToUnixTime(time));
            Assert.Equal(time, MimeDex.UnixTimeToDateTime(1797240615L));
            // Text that does not parse as a WMI time yields a DateTime of 1000 ticks instead of an
            // exception.
            Assert.Equal(new DateTime(1000), MimeDex.WMITimeToDateTime("not a time"));
        }
    }
}
