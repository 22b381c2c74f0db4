// Stand-in for SQL Server and its client library (see SqlClient.cs): the statements the ingestion service sends, carried
// out on the SQLite file.
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private SqlConnection? _connection;

        public SqlCommand(string commandText, SqlConnection connection, SqlTransaction? transaction = null)
        {
            CommandText = commandText;
            _connection = connection;
            Transaction = transaction;
        }

        [AllowNull]
        public override string CommandText { get; set; } = string.Empty;
        /// <summary>
        /// CommandTimeout is stored but never applied in this stub, while SqlClient ends a command
        /// that runs longer than this many seconds with a SqlException.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlParameterCollection Parameters { get; } = new();
        public new SqlTransaction? Transaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => Parameters;
        protected override DbConnection? DbConnection { get => _connection; set => _connection = (SqlConnection?)value; }
        protected override DbTransaction? DbTransaction { get => Transaction; set => Transaction = (SqlTransaction?)value; }
        /// <summary>
        /// Does nothing in this stub, whereas SqlClient tries to cancel the command that is
        /// running.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlParameter();

        public override int ExecuteNonQuery() => Run().Affected;
        public override object? ExecuteScalar() => Run().Rows.FirstOrDefault()?[0];
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqlDataReader(Run());
        /// <summary>
        /// Runs to the end on the calling thread and ignores the token, unlike SqlClient, which
        /// runs the command asynchronously and can cancel it through the token.
        /// </summary>
        public new Task<SqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken) => Task.FromResult(new SqlDataReader(Run()));

        private SqlConnection Connection => _connection ?? throw new InvalidOperationException("The command has no connection.");

        private SqliteCommand Sqlite(string text, params (string Name, object? Value)[] parameters)
        {
            var command = Connection.Sqlite!.CreateCommand();
            command.CommandText = text;
            command.Transaction = Transaction?.Sqlite;
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return command;
        }

        private int Execute(string text, params (string Name, object? Value)[] parameters)
        {
            using var command = Sqlite(text, parameters);
            return command.ExecuteNonQuery();
        }

        private string Resource() => Regex.Match(CommandText, @"@Resource\s*=\s*'([^']*)'").Groups[1].Value;

        private SqlResult Run()
        {
            try
            {
                if (CommandType == CommandType.StoredProcedure)
                {
                    return CommandText switch
                    {
                        "traffic.IngestWebRequests" => SqlResult.Scalar(Ingest((DataTable)Parameters.ValueOf("Requests")!)),
                        "traffic.PurgeWebRequests" => SqlResult.Scalar(Purge((DateTime)Parameters.ValueOf("OlderThanUtc")!, Convert.ToInt32(Parameters.ValueOf("BatchSize")))),
                        _ => throw new SqlException($"Could not find stored procedure '{CommandText}'.", 2812)
                    };
                }

                if (CommandText.Contains("sp_getapplock"))
                {
                    var timeout = Regex.Match(CommandText, @"@LockTimeout\s*=\s*(\d+)");
                    // Only @Resource and @LockTimeout are read, so any lock mode or owner in the
                    // text is ignored, and a missing @LockTimeout means 0 ms here, whereas SQL
                    // Server falls back to the session's lock timeout.
                    Connection.TakeLock(Resource(), TimeSpan.FromMilliseconds(timeout.Success ? int.Parse(timeout.Groups[1].Value) : 0));
                }
                else if (CommandText.Contains("sp_releaseapplock"))
                {
                    Connection.ReleaseLock(Resource());
                }
                else if (CommandText.Contains("DB_ID(@name)"))
                {
                    var file = SqlConnection.DatabaseFile($"{Parameters.ValueOf("name")}");
                    bool created = !File.Exists(file);
                    using (var sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
                    {
                        sqlite.Open();
                    }
                    return SqlResult.Scalar(created);
                }
                else if (CommandText.Contains("CREATE TABLE traffic.SchemaVersion"))
                {
                    Execute("CREATE TABLE IF NOT EXISTS SchemaVersion (ScriptName TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, AppliedUtc TEXT NOT NULL)");
                }
                else if (CommandText.StartsWith("SELECT ScriptName FROM traffic.SchemaVersion"))
                {
                    using var select = Sqlite("SELECT ScriptName FROM SchemaVersion");
                    using var reader = select.ExecuteReader();
                    var result = new SqlResult(["ScriptName"]);
                    while (reader.Read())
                    {
                        result.Rows.Add([reader.GetString(0)]);
                    }
                    return result;
                }
                else if (CommandText.StartsWith("INSERT traffic.SchemaVersion"))
                {
                    return new SqlResult([]) { Affected = Execute("INSERT INTO SchemaVersion (ScriptName, AppliedUtc) VALUES ($name, $applied)",
                        ("$name", Parameters.ValueOf("name")), ("$applied", Text(DateTime.UtcNow))) };
                }
                // Text that matches none of the cases above is not run at all and gives no rows
                // and -1 affected, where SqlClient would send it to the server.
                return new SqlResult([]);
            }
            catch (SqliteException ex)
            {
                throw new SqlException(ex.Message, -1, ex);
            }
        }

        private static string Text(DateTime value)
            => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

        /// <summary>Stores the rows whose EventId is not stored yet; returns how many were stored.</summary>
        private int Ingest(DataTable requests)
        {
            var columns = requests.Columns.Cast<DataColumn>().Select(o => o.ColumnName).ToList();
            Execute($"CREATE TABLE IF NOT EXISTS WebRequest ({string.Join(", ", columns)}, UNIQUE (EventId))");
            Execute("CREATE INDEX IF NOT EXISTS IX_WebRequest_ObservedUtc ON WebRequest (ObservedUtc)");

            int inserted = 0;
            foreach (DataRow row in requests.Rows)
            {
                inserted += Execute($"INSERT OR IGNORE INTO WebRequest ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select(o => "$" + o))})",
                    columns.Select(o => ("$" + o, Value(row[o]))).ToArray());
            }
            return inserted;
        }

        private static object? Value(object value) => value switch
        {
            DBNull => null,
            Guid guid => guid.ToString(),
            DateTime time => Text(time),
            bool flag => flag ? 1 : 0,
            _ => value
        };

        /// <summary>Deletes at most batchSize rows from before the cutoff; returns how many were deleted.</summary>
        private int Purge(DateTime olderThanUtc, int batchSize)
        {
            using (var exists = Sqlite("SELECT COUNT(*) FROM sqlite_master WHERE name = 'WebRequest'"))
            {
                if (exists.ExecuteScalar() is 0L)
                {
                    return 0;
                }
            }
            return Execute("DELETE FROM WebRequest WHERE rowid IN (SELECT rowid FROM WebRequest WHERE ObservedUtc < $cutoff LIMIT $batch)",
                ("$cutoff", Text(olderThanUtc)), ("$batch", batchSize));
        }
    }

    internal sealed class SqlResult(List<string> columns)
    {
        public List<string> Columns { get; } = columns;
        public List<object?[]> Rows { get; } = [];
        public int Affected { get; set; } = -1;

        public static SqlResult Scalar(object value) => new(["Result"]) { Rows = { new[] { value } } };
    }

    public sealed class SqlDataReader : DbDataReader
    {
        private readonly SqlResult _result;
        private int _row = -1;

        internal SqlDataReader(SqlResult result)
        {
            _result = result;
        }

        private object? Current(int ordinal) => _result.Rows[_row][ordinal];

        public override bool Read() => ++_row < _result.Rows.Count;
        public override bool NextResult() => false;
        public override int FieldCount => _result.Columns.Count;
        public override bool HasRows => _result.Rows.Count > 0;
        /// <summary>
        /// Stays false even after Close or Dispose in this stub, unlike SqlClient.
        /// </summary>
        public override bool IsClosed => false;
        public override int RecordsAffected => _result.Affected;
        public override int Depth => 0;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override string GetName(int ordinal) => _result.Columns[ordinal];
        /// <summary>
        /// Gives -1 for a name that is not a column in this stub, whereas SqlDataReader throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override int GetOrdinal(string name) => _result.Columns.FindIndex(o => o.Equals(name, StringComparison.OrdinalIgnoreCase));
        public override object GetValue(int ordinal) => Current(ordinal) ?? DBNull.Value;
        public override bool IsDBNull(int ordinal) => Current(ordinal) is null;
        public override Type GetFieldType(int ordinal) => Current(ordinal)?.GetType() ?? typeof(object);
        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;
        public override string GetString(int ordinal) => (string)Current(ordinal)!;
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(Current(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(Current(ordinal));
        public override char GetChar(int ordinal) => Convert.ToChar(Current(ordinal));
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(Current(ordinal));
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(Current(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(Current(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(Current(ordinal));
        public override Guid GetGuid(int ordinal) => Guid.Parse($"{Current(ordinal)}");
        public override short GetInt16(int ordinal) => Convert.ToInt16(Current(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(Current(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(Current(ordinal));
        public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }
        /// <summary>
        /// Yields the raw row arrays here, while SqlDataReader's enumerator yields one IDataRecord
        /// per row.
        /// </summary>
        public override System.Collections.IEnumerator GetEnumerator() => _result.Rows.GetEnumerator();
    }
}
