// Stand-in for SQL Server and for its client library Microsoft.Data.SqlClient: SQL Server can't run here and no
// package stands in for it. It keeps the traffic database in a SQLite file, <Database>.db (relative to the working
// folder), and carries out what the ingestion service sends: the two stored procedures of its scripts
// (traffic.IngestWebRequests, traffic.PurgeWebRequests), the SchemaVersion statements, the application lock and the
// creation of the database. Other statements (the T-SQL of the migration scripts) are accepted and not run. Build
// against the real Microsoft.Data.SqlClient package to use a real SQL Server.
using Microsoft.Data.Sqlite;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        internal SqlException(string message, int number, Exception? inner = null) : base(message, inner)
        {
            Number = number;
        }

        /// <summary>The SQL Server error number; -1 when the database file could not be used.</summary>
        public int Number { get; }
    }

    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string InitialCatalog
        {
            get => TryGetValue("Initial Catalog", out var value) || TryGetValue("Database", out value) ? $"{value}" : string.Empty;
            set
            {
                Remove("Database");
                this["Initial Catalog"] = value;
            }
        }
    }

    public sealed class SqlConnection : DbConnection
    {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
        private string _connectionString;
        private SqliteConnection? _sqlite;
        private readonly HashSet<string> _heldLocks = [];

        public SqlConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        [AllowNull]
        public override string ConnectionString { get => _connectionString; set => _connectionString = value ?? string.Empty; }
        public override string Database => new SqlConnectionStringBuilder(_connectionString).InitialCatalog;
        /// <summary>
        /// Gives the full path of the SQLite file, not the server named in the connection string as
        /// the real SqlConnection does.
        /// </summary>
        public override string DataSource => File;
        /// <summary>
        /// A fixed string, unlike the real class, which reports the server's version.
        /// </summary>
        public override string ServerVersion => "SQLite stand-in";
        public override ConnectionState State => _sqlite?.State ?? ConnectionState.Closed;

        internal string File => DatabaseFile(Database);
        internal static string DatabaseFile(string database) => Path.GetFullPath(database + ".db");
        internal bool IsMaster => Database.Equals("master", StringComparison.OrdinalIgnoreCase);
        internal SqliteConnection? Sqlite => _sqlite;

        public override void Open()
        {
            // For master this stub opens nothing and State stays Closed. The real client connects
            // to the server's master database.
            if (IsMaster)
            {
                return;
            }
            try
            {
                _sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = File, Pooling = false }.ToString());
                _sqlite.Open();
            }
            catch (SqliteException ex)
            {
                _sqlite = null;
                throw new SqlException($"Cannot open database \"{Database}\" ({ex.Message}).", -1, ex);
            }
        }

        public override void Close()
        {
            foreach (var resource in _heldLocks.ToList())
            {
                ReleaseLock(resource);
            }
            _sqlite?.Dispose();
            _sqlite = null;
        }

        /// <summary>
        /// Always throws in this stub, while the real SqlConnection switches to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        /// <summary>
        /// The isolation level is ignored here, whereas the real client starts the transaction at
        /// the level asked for.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
            => new SqlTransaction(this, Sqlite!.BeginTransaction());

        protected override DbCommand CreateDbCommand() => new SqlCommand(string.Empty, this);

        internal void TakeLock(string resource, TimeSpan timeout)
        {
            // The lock is a semaphore inside this process, keyed by file and resource. SQL
            // Server's application lock holds across every session on the server, so a second
            // process is not held back here.
            if (!_locks.GetOrAdd(File + "|" + resource, _ => new SemaphoreSlim(1, 1)).Wait(timeout))
            {
                throw new SqlException("The database is being migrated by another service, and it took too long.", 50000);
            }
            _heldLocks.Add(resource);
        }

        internal void ReleaseLock(string resource)
        {
            if (_heldLocks.Remove(resource))
            {
                _locks[File + "|" + resource].Release();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlTransaction : DbTransaction
    {
        private readonly SqlConnection _connection;

        internal SqlTransaction(SqlConnection connection, SqliteTransaction sqlite)
        {
            _connection = connection;
            Sqlite = sqlite;
        }

        internal SqliteTransaction Sqlite { get; }
        public override IsolationLevel IsolationLevel => Sqlite.IsolationLevel;
        protected override DbConnection DbConnection => _connection;
        public override void Commit() => Sqlite.Commit();
        public override void Rollback() => Sqlite.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Sqlite.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlParameter : DbParameter
    {
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        [AllowNull]
        public override string ParameterName { get; set; } = string.Empty;
        public override int Size { get; set; }
        [AllowNull]
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }
        public override object? Value { get; set; }
        /// <summary>The table type of a table-valued parameter.</summary>
        public string TypeName { get; set; } = string.Empty;
        public override void ResetDbType() => DbType = DbType.Object;
        internal string Name => ParameterName.TrimStart('@');
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> _items = [];

        public SqlParameter AddWithValue(string parameterName, object? value)
        {
            var parameter = new SqlParameter { ParameterName = parameterName, Value = value };
            _items.Add(parameter);
            return parameter;
        }

        internal object? ValueOf(string name) => _items.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value
            ?? throw new SqlException($"The parameter @{name} was not supplied.", 201);

        public override int Count => _items.Count;
        public override object SyncRoot => _items;
        public override int Add(object value) { _items.Add((SqlParameter)value); return _items.Count - 1; }
        public override void AddRange(Array values) => _items.AddRange(values.Cast<SqlParameter>());
        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => _items.Contains((SqlParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        public override int IndexOf(object value) => _items.IndexOf((SqlParameter)value);
        public override int IndexOf(string parameterName) => _items.FindIndex(o => o.ParameterName == parameterName);
        public override void Insert(int index, object value) => _items.Insert(index, (SqlParameter)value);
        public override void Remove(object value) => _items.Remove((SqlParameter)value);
        public override void RemoveAt(int index) => _items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => _items[index] = (SqlParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (SqlParameter)value;
    }
}
