// Stand-in for SQL Server Compact (System.Data.SqlServerCe), an embedded engine with Windows-only
// native code. Only the members the project calls; the work is handed to SQLite (Mono.Data.Sqlite).
// Statements are read as SQL Server Compact reads them: [name] identifiers, N'..' literals,
// IDENTITY (a,b) columns, ALTER TABLE .. ADD CONSTRAINT .. PRIMARY KEY (..), and datetime literals
// written as DateTime.ToString(en-US), which are stored as sortable times so that they compare and
// order as times.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum ResultSetOptions { Scrollable = 2 }

    public class SqlCeError
    {
        public SqlCeError(int nativeError) { NativeError = nativeError; }
        public int NativeError { get; private set; }
    }

    public class SqlCeException : Exception
    {
        public SqlCeException(string message, int nativeError, Exception inner) : base(message, inner)
        {
            Errors = new List<SqlCeError> { new SqlCeError(nativeError) };
        }
        public List<SqlCeError> Errors { get; private set; }
    }

    public class SqlCeInvalidDatabaseFormatException : SqlCeException
    {
        public SqlCeInvalidDatabaseFormatException(string message, Exception inner) : base(message, 25017, inner) { }
    }

    internal static class Dialect
    {
        static readonly CultureInfo UsDate = new CultureInfo("en-US");
        static readonly Regex Literal = new Regex(@"N?'(?:[^']|'')*'");
        static readonly Regex Identity = new Regex(@"\bbigint\s+NOT\s+NULL\s+IDENTITY\s*\(\s*(\d+)\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase);
        static readonly Regex AddPrimaryKey = new Regex(@"^\s*ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+PRIMARY\s+KEY\s*(\(.*\))", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+\[?(\w+)\]?", RegexOptions.IgnoreCase);

        /// <summary>The datetime text SQLite stores: it sorts and compares as time.</summary>
        public const string StoredTime = "yyyy-MM-dd HH:mm:ss";

        public static string DataSource(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq).Replace(" ", "").Equals("DataSource", StringComparison.OrdinalIgnoreCase))
                    return part.Substring(eq + 1).Trim().Trim('"');
            }
            throw new ArgumentException("No Data Source in connection string: " + connectionString);
        }

        /// <summary>Rewrites one statement into SQLite's dialect. Text inside literals is left as it is,
        /// except that en-US datetimes become stored times.</summary>
        public static string Translate(string sql)
        {
            Match pk = AddPrimaryKey.Match(sql);
            if (pk.Success)
                return "CREATE UNIQUE INDEX " + pk.Groups[2].Value + " ON " + pk.Groups[1].Value + " " + pk.Groups[3].Value;
            sql = Literal.Replace(sql, m =>
            {
                string text = m.Value.StartsWith("N") ? m.Value.Substring(1) : m.Value;
                DateTime time;
                if (DateTime.TryParseExact(text.Trim('\''), "G", UsDate, DateTimeStyles.None, out time))
                    return "'" + time.ToString(StoredTime, CultureInfo.InvariantCulture) + "'";
                return text;
            });
            Match identity = Identity.Match(sql);
            if (identity.Success)
            {
                // SQLite numbers a column itself only as INTEGER PRIMARY KEY; the seed goes to sqlite_sequence.
                long seed = long.Parse(identity.Groups[1].Value);
                sql = Identity.Replace(sql, "INTEGER PRIMARY KEY AUTOINCREMENT").TrimEnd().TrimEnd(';');
                sql += "; INSERT INTO sqlite_sequence (name, seq) VALUES ('" + CreateTable.Match(sql).Groups[1].Value + "', " + (seed - 1) + ")";
            }
            return sql;
        }
    }

    public class SqlCeEngine : IDisposable
    {
        readonly string path;

        public SqlCeEngine(string connectionString) { path = Dialect.DataSource(connectionString); }

        public void CreateDatabase()
        {
            if (File.Exists(path))
                throw new SqlCeException("The database file already exists. [ " + path + " ]", 25114, null);
            SqliteConnection.CreateFile(path);
        }

        /// <summary>SQLite files have one format: there is nothing to upgrade.</summary>
        public void Upgrade(string destinationConnectionString) { }

        public void Shrink()
        {
            using (var connection = new SqlCeConnection("Data Source=" + path))
            {
                connection.Open();
                new SqlCeCommand("VACUUM", connection).ExecuteNonQuery();
            }
        }

        public void Dispose() { }
    }

    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            Inner = new SqliteConnection("Data Source=" + Dialect.DataSource(connectionString) + ";FailIfMissing=True;Default Timeout=30");
        }

        public ConnectionState State { get { return Inner.State; } }

        public void Open()
        {
            try
            {
                Inner.Open();
                new SqliteCommand("SELECT COUNT(*) FROM sqlite_master", Inner).ExecuteScalar();
            }
            catch (SqliteException e)
            {
                Inner.Close();
                if (e.ErrorCode == SQLiteErrorCode.NotADatabase)
                    throw new SqlCeInvalidDatabaseFormatException(e.Message, e);
                throw new SqlCeException("Unable to open the database file. " + e.Message, 25039, e);
            }
        }

        public void Close() { Inner.Close(); }

        public void Dispose() { Inner.Dispose(); }
    }

    public class SqlCeCommand : IDisposable
    {
        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            Parameters = new SqlCeParameterCollection();
        }

        public string CommandText { get; set; }
        public SqlCeConnection Connection { get; set; }
        public SqlCeParameterCollection Parameters { get; private set; }

        SqliteCommand Prepare()
        {
            var command = new SqliteCommand(Dialect.Translate(CommandText), Connection.Inner);
            foreach (KeyValuePair<string, object> parameter in Parameters.Values)
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            return command;
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Prepare())
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// options is ignored, and every row is read before this returns, so the result is always
        /// scrollable and holds no open reader; SQL Server Compact instead gives a live cursor,
        /// forward-only unless Scrollable is asked for.
        /// </summary>
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            using (SqliteCommand command = Prepare())
            using (SqliteDataReader reader = command.ExecuteReader())
                return new SqlCeResultSet(reader);
        }

        public void Dispose() { }
    }

    public class SqlCeParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(new KeyValuePair<string, object>(parameterName, value ?? DBNull.Value));
        }
    }

    /// <summary>A scrollable result: every row is read when the command runs, so ReadFirst can go
    /// back to the first row after Read.</summary>
    public class SqlCeResultSet : IDisposable
    {
        readonly List<object[]> rows = new List<object[]>();
        int position = -1;

        internal SqlCeResultSet(SqliteDataReader reader)
        {
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                rows.Add(row);
            }
        }

        public bool HasRows { get { return rows.Count > 0; } }

        public bool Read() { return ++position < rows.Count; }

        public bool ReadFirst()
        {
            position = 0;
            return rows.Count > 0;
        }

        object Value(int ordinal) { return rows[position][ordinal]; }

        public bool IsDBNull(int ordinal) { return Value(ordinal) == DBNull.Value; }

        /// <summary>
        /// These getters convert the stored value with Convert, so a number read with GetString or
        /// a string of digits read with GetInt32 succeeds, where SQL Server Compact throws
        /// InvalidCastException for a column of another type.
        /// </summary>
        public string GetString(int ordinal) { return Convert.ToString(Value(ordinal), CultureInfo.InvariantCulture); }

        public int GetInt32(int ordinal) { return Convert.ToInt32(Value(ordinal)); }

        public byte GetByte(int ordinal) { return Convert.ToByte(Value(ordinal)); }

        public DateTime GetDateTime(int ordinal)
        {
            object value = Value(ordinal);
            return value is DateTime ? (DateTime)value : DateTime.Parse((string)value, CultureInfo.InvariantCulture);
        }

        public void Dispose() { rows.Clear(); }
    }

    public class SqlCeDataAdapter : IDisposable
    {
        internal readonly SqliteDataAdapter Inner;

        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection connection)
        {
            Inner = new SqliteDataAdapter(Dialect.Translate(selectCommandText), connection.Inner);
        }

        public int Fill(DataTable dataTable) { return Inner.Fill(dataTable); }

        public int Update(DataTable dataTable) { return Inner.Update(dataTable); }

        public void Dispose() { Inner.Dispose(); }
    }

    /// <summary>Makes the INSERT, UPDATE and DELETE statements of an adapter from its SELECT.</summary>
    public class SqlCeCommandBuilder
    {
        public SqlCeCommandBuilder(SqlCeDataAdapter adapter) { new SqliteCommandBuilder(adapter.Inner); }
    }
}
