using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace NetProxy.Plugins.TrafficTracker.Ingestion.Database;

/// <summary>
/// Makes sure the database is there and up to date, whenever an ingestion service starts.
/// </summary>
/// <remarks>
/// Each embedded script runs once, in order, and is recorded in traffic.SchemaVersion
/// so that it is not run again.
/// </remarks>
public sealed partial class DatabaseMigrator
{
    private readonly ILogger<DatabaseMigrator> _logger;
    private readonly IngestionOptions _options;

    /// <summary>
    /// Creates the migrator.
    /// </summary>
    public DatabaseMigrator(IOptions<IngestionOptions> options, ILogger<DatabaseMigrator> logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// The batch separator the scripts use.
    /// </summary>
    [GeneratedRegex(@"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex BatchSeparator();

    /// <summary>
    /// Applies the scripts that have not been applied yet.
    /// </summary>
    public async Task MigrateAsync(CancellationToken cancellationToken)
    {
        // This throws on every attempt, and the subscriber logs it and tries again every 5 seconds
        // until the service is stopped.
        if (string.IsNullOrWhiteSpace(_options.ConnectionString))
            throw new InvalidOperationException("The connection string ConnectionStrings:Traffic is not set.");

        // This comes before the connection below, as that connection names the database that may
        // not exist yet.
        if (_options.CreateDatabaseIfMissing)
            await CreateDatabaseAsync(cancellationToken);

        await using SqlConnection connection = new(_options.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        /// <summary>
        /// Only one instance at a time must do this, as it would otherwise run a script twice
        /// and one of them would fail. The lock is held to the end of the session
        /// rather than to the end of a transaction.
        /// </summary>
        await ExecuteAsync(connection, null, @"DECLARE @result int;
EXEC @result = sp_getapplock @Resource = 'NetProxy.TrafficTracker.Migration', @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 60000;
IF @result < 0 THROW 50000, 'The database is being migrated by another service, and it took too long.', 1;", cancellationToken);

        try
        {
            // Both steps check first, so running them on every start changes nothing once they
            // exist.
            await ExecuteAsync(connection, null, @"IF SCHEMA_ID('traffic') IS NULL EXEC('CREATE SCHEMA traffic');
IF OBJECT_ID('traffic.SchemaVersion') IS NULL
    CREATE TABLE traffic.SchemaVersion (ScriptName nvarchar(200) NOT NULL CONSTRAINT PK_SchemaVersion PRIMARY KEY, AppliedUtc datetime2(3) NOT NULL);", cancellationToken);

            /// <summary>
            /// What has been applied already.
            /// </summary>
            HashSet<string> applied = new(StringComparer.OrdinalIgnoreCase);

            // Names are compared without regard to case, so a script renamed only in case is not
            // run again.
            await using (SqlCommand find = new("SELECT ScriptName FROM traffic.SchemaVersion", connection))
            await using (SqlDataReader reader = await find.ExecuteReaderAsync(cancellationToken))
            {
                while (await reader.ReadAsync(cancellationToken))
                    applied.Add(reader.GetString(0));
            }

            Assembly assembly = typeof(DatabaseMigrator).Assembly;

            /// <summary>
            /// The scripts are applied in the order of their resource names.
            /// </summary>
            List<string> scripts = [.. assembly.GetManifestResourceNames().Where(o => o.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)).OrderBy(o => o, StringComparer.Ordinal)];

            foreach (string script in scripts)
            {
                // Only the part after the Scripts folder is recorded, so a change to the
                // assembly's namespace does not run every script again.
                string name = ScriptName(script);
                if (applied.Contains(name))
                    continue;

                _logger.LogInformation("Updating the database: running {Script}.", name);
                await RunScriptAsync(connection, assembly, script, name, cancellationToken);
            }
        }
        finally
        {
            // No token is passed, so the lock is released even while the service is stopping.
            await ExecuteAsync(connection, null, "EXEC sp_releaseapplock @Resource = 'NetProxy.TrafficTracker.Migration', @LockOwner = 'Session';", CancellationToken.None);
        }
    }

    /// <summary>
    /// The name a script is recorded under, which is the part of its resource name after the Scripts folder.
    /// </summary>
    internal static string ScriptName(string resource)
    {
        // The last ".Scripts." counts: "A.Scripts.001_Init.sql" gives "001_Init.sql", and a name
        // without it is kept whole.
        int folder = resource.LastIndexOf(".Scripts.", StringComparison.Ordinal);
        return folder >= 0 ? resource[(folder + ".Scripts.".Length)..] : resource;
    }

    private static async Task RunScriptAsync(SqlConnection connection, Assembly assembly, string resource, string name, CancellationToken cancellationToken)
    {
        string text;
        using (Stream stream = assembly.GetManifestResourceStream(resource)!)
        using (StreamReader reader = new(stream))
            text = await reader.ReadToEndAsync(cancellationToken);

        // A script and its SchemaVersion row commit together, so a failed script leaves no row and
        // runs again on the next start.
        await using SqlTransaction transaction = (SqlTransaction) await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            // GO is not T-SQL but a batch separator, so the text is split on lines holding only
            // GO, and empty pieces are skipped.
            foreach (string statement in BatchSeparator().Split(text).Where(o => !string.IsNullOrWhiteSpace(o)))
                await ExecuteAsync(connection, transaction, statement, cancellationToken);

            await using SqlCommand record = new("INSERT traffic.SchemaVersion (ScriptName, AppliedUtc) VALUES (@name, SYSUTCDATETIME())", connection, transaction);
            record.Parameters.AddWithValue("@name", name);
            await record.ExecuteNonQueryAsync(cancellationToken);

            await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // No token is passed, so the rollback still runs when the failure was a cancellation.
            await transaction.RollbackAsync(CancellationToken.None);
            throw new InvalidOperationException($"The database script {name} failed: {ex.GetBaseException().Message}", ex);
        }
    }

    /// <summary>
    /// Makes the database when it is not there.
    /// </summary>
    private async Task CreateDatabaseAsync(CancellationToken cancellationToken)
    {
        SqlConnectionStringBuilder builder = new(_options.ConnectionString);
        string database = builder.InitialCatalog;
        if (string.IsNullOrWhiteSpace(database))
            throw new InvalidOperationException("The connection string needs a Database to make.");

        // The connection goes to master, as the database named in the connection string may not
        // exist.
        builder.InitialCatalog = "master";

        await using SqlConnection connection = new(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        // CREATE DATABASE takes no parameter for the name, so the name is quoted with QUOTENAME
        // and run as dynamic SQL.
        await using SqlCommand command = new(@"DECLARE @created bit = 0;
IF DB_ID(@name) IS NULL
BEGIN
    DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name);
    EXEC (@sql);
    SET @created = 1;
END
SELECT @created;", connection);
        command.Parameters.AddWithValue("@name", database);

        if ((bool) await command.ExecuteScalarAsync(cancellationToken))
            _logger.LogInformation("Made the database {Database}.", database);
    }

    private static async Task ExecuteAsync(SqlConnection connection, SqlTransaction? transaction, string sql, CancellationToken cancellationToken)
    {
        // Scripts may run long, so each statement gets 300 seconds rather than the default 30.
        await using SqlCommand command = new(sql, connection, transaction) { CommandTimeout = 300 };
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
