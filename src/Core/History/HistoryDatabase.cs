/*
 * Opens one SQLite file, creates its tables when they are missing and gives the history classes
 * small helpers for running parameterised SQL on that single connection. runs holds counts and an
 * optional manifest id, and results holds per-test rows keyed by run id. manifests, manifest_files
 * and blobs hold captured source trees, with each content stored once per hash, and baselines pins
 * names to runs. The connection stays open until Dispose.
 */
using Microsoft.Data.Sqlite;

namespace TestBench.Core.History;

/// The open history database. Every class that reads or writes history is handed one.
public sealed class HistoryDatabase : IDisposable
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the schema on each open leaves an existing
    /// database as it is. The time columns hold DateTime ticks.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS runs (id INTEGER PRIMARY KEY AUTOINCREMENT, project_path TEXT NOT NULL,
            finished_utc INTEGER NOT NULL, duration_seconds REAL NOT NULL, passed INTEGER NOT NULL, failed INTEGER NOT NULL,
            skipped INTEGER NOT NULL, command TEXT, runner_failure INTEGER NOT NULL, did_build INTEGER NOT NULL,
            agent TEXT, note TEXT, manifest_id INTEGER);
        CREATE TABLE IF NOT EXISTS results (run_id INTEGER NOT NULL, name TEXT NOT NULL, status TEXT NOT NULL,
            duration_ms REAL NOT NULL, message TEXT, stack_trace TEXT, output TEXT);
        CREATE INDEX IF NOT EXISTS results_by_run ON results (run_id);
        CREATE TABLE IF NOT EXISTS manifests (id INTEGER PRIMARY KEY AUTOINCREMENT, root TEXT NOT NULL,
            tree_hash TEXT NOT NULL, created_utc INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS manifest_files (manifest_id INTEGER NOT NULL, path TEXT NOT NULL, blob_hash TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS manifest_files_by_manifest ON manifest_files (manifest_id);
        CREATE TABLE IF NOT EXISTS blobs (hash TEXT PRIMARY KEY, content BLOB NOT NULL);
        CREATE TABLE IF NOT EXISTS baselines (name TEXT PRIMARY KEY, run_id INTEGER NOT NULL,
            created_utc INTEGER NOT NULL, note TEXT);
        """;

    private HistoryDatabase(SqliteConnection connection, string path)
    {
        Connection = connection;
        Path = path;
    }

    /// <LocalApplicationData>/TestBench, where the default database and per-agent build folders live.
    internal static string DefaultRoot =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TestBench");

    internal SqliteConnection Connection { get; }

    internal string Path { get; }

    /// The folder that holds the database; replays and bisections are written beneath it.
    internal string Root => System.IO.Path.GetDirectoryName(Path)!;

    public static HistoryDatabase Open(string? path)
    {
        // A null or blank path falls back to history.db under DefaultRoot; a relative path is
        // resolved against the current directory.
        var full = System.IO.Path.GetFullPath(string.IsNullOrWhiteSpace(path)
            ? System.IO.Path.Combine(DefaultRoot, "history.db")
            : path);
        // The folder must exist before SQLite can create the file in it.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        // With pooling off, disposing the connection closes the file instead of keeping it in a
        // pool.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = full, Pooling = false }.ToString());
        connection.Open();
        var database = new HistoryDatabase(connection, full);
        database.Execute(Schema);
        return database;
    }

    /// A command with $name parameters taken from the pairs given.
    internal SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = Connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A null value is sent as DBNull so the column gets SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    internal int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        // Returns the number of rows changed, which SetNote uses to tell whether the run existed.
        return command.ExecuteNonQuery();
    }

    internal object? Scalar(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        var value = command.ExecuteScalar();
        // An empty result and a NULL column both come back as null, so callers test the result
        // with patterns such as is long.
        return value is DBNull ? null : value;
    }

    internal List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        // Rows are read eagerly into a list so the reader and the command are disposed before the
        // caller sees them.
        var rows = new List<T>();
        while (reader.Read())
        {
            rows.Add(read(reader));
        }
        return rows;
    }

    public void Dispose() => Connection.Dispose();
}
