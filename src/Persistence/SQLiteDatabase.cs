using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace TELTATRO.VideoProducerContext.DataAccess.Persistence;

/// <summary>
/// The one connection to one SQLite file, and the only place its lock lives. Every read and
/// every write passes through <see cref="_gate"/>, so a query never runs against a transaction
/// that has been opened but not committed, and a commit never lands between two statements of
/// another caller's read. That is the whole reason this type exists rather than handing the
/// connection around.
/// </summary>
public sealed class SQLiteDatabase : IAsyncDisposable
{
	/// <summary>
	/// The name of the folding function this type registers on its connection. Note this is the
	/// *database* name, not the .NET method it wraps: a scalar function is invoked from SQL as
	/// <c>vp_fold(column)</c>, so this is the identity the generated queries refer to.
	/// </summary>
	public const string FoldFunctionName = "vp_fold";

	/// <summary>
	/// One slot, so at most one of Initialize, a read, a write or DisposeAsync holds the connection
	/// at a time.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	private readonly string _databasePath;
	private SqliteConnection _connection;
	/// <summary>
	/// Either 0 or 1. It is swapped with Interlocked so that only the first DisposeAsync call does
	/// the closing.
	/// </summary>
	private int _disposed;

	public SQLiteDatabase(string databasePath)
	{
		_databasePath = databasePath;
	}

	/// <summary>The file this database opens.</summary>
	public string DatabasePath => _databasePath;

	/// <summary>
	/// Creates the folder the file lives in, opens the connection, enables WAL, and creates
	/// every table and index that does not already exist. Safe to call on an existing file -
	/// it is an upgrade as much as a first run - and a no-op once it has run.
	/// </summary>
	public async Task Initialize(CancellationToken token = default)
	{
		// Resolved to a full path first, so a bare file name still yields the current folder
		// rather than an empty directory name.
		var directory = Path.GetDirectoryName(Path.GetFullPath(_databasePath));
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);

		await _gate.WaitAsync(token);
		try
		{
			// Checked under the gate, so two overlapping Initialize calls open only one
			// connection.
			if (_connection != null)
				return;

			// Pooling off: this type owns the one connection, and pooling would stack a second
			// connection of our own under it for no benefit.
			var builder = new SqliteConnectionStringBuilder
			{
				DataSource = _databasePath,
				Pooling = false
			};

			var connection = new SqliteConnection(builder.ToString());
			try
			{
				connection.Open();

				// Registered before anything else runs against the connection, so the folding
				// queries work even while the schema is still being created.
				RegisterFoldFunction(connection);
				// Runs before any DDL or the version stamp, so a file from a newer build is
				// refused before this build changes it.
				ThrowWhenWrittenByANewerBuild(connection);

				Execute(connection, "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON;");

				foreach (var table in VideoProducerSchema.Tables)
					Execute(connection, table.CreateTableSQL());

				// Before the indexes: an index on a column the reconciler had not yet added
				// would take down the whole open, because CREATE TABLE IF NOT EXISTS is real
				// for a brand-new table and a no-op for every pre-existing one.
				SchemaReconciler.Reconcile(connection, VideoProducerSchema.Tables);

				foreach (var table in VideoProducerSchema.Tables.Where(table => table.Indexes.Count > 0))
					Execute(connection, table.CreateIndexSQL());

				// Written last, so the stamp only exists once every creation above has run.
				Execute(connection, $"PRAGMA user_version = {VideoProducerSchema.CurrentSchemaVersion};");
			}
			catch
			{
				// The half-built connection is closed and never published.
				connection.Dispose();
				throw;
			}

			// Assigned only after every step has succeeded. A failed open leaves the field null,
			// so Initialize can be tried again.
			_connection = connection;
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Runs a read under the gate. The delegate must be synchronous: SQLite is driven
	/// synchronously, and awaiting inside it would release the gate while another caller ran.
	/// </summary>
	public async Task<T> Read<T>(Func<SqliteConnection, T> work, CancellationToken token = default)
	{
		await _gate.WaitAsync(token);
		try
		{
			// The work runs to completion before the gate is released. Anything it awaits would
			// run after Release.
			return work(Connection());
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Runs a read-modify-write under the gate inside an open transaction, committing on
	/// success. On an exception the transaction rolls back and the exception propagates, so
	/// the caller's snapshot is dropped rather than half-applied.
	/// </summary>
	public async Task<T> Write<T>(Func<SqliteConnection, SqliteTransaction, T> work, CancellationToken token = default)
	{
		await _gate.WaitAsync(token);
		try
		{
			var connection = Connection();
			// Commands run inside the work need this transaction set on them, which is why Command
			// takes one.
			using var transaction = connection.BeginTransaction();
			try
			{
				var result = work(connection, transaction);
				transaction.Commit();
				return result;
			}
			catch
			{
				try
				{
					transaction.Rollback();
				}
				catch
				{
					// The original failure matters; a rollback that itself fails adds nothing.
				}

				throw;
			}
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>Runs a write under the gate with no result.</summary>
	public Task Write(Action<SqliteConnection, SqliteTransaction> work, CancellationToken token = default)
	{
		return Write(
			(connection, transaction) =>
			{
				work(connection, transaction);
				// The value is discarded. It only lets this overload reuse the generic Write.
				return true;
			},
			token);
	}

	/// <summary>
	/// Closes the connection for good. Taking the gate first means no caller can open a
	/// transaction between the check and the close.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		// A second call returns at once, possibly before the first has finished closing.
		if (Interlocked.Exchange(ref _disposed, 1) == 1)
			return;

		await _gate.WaitAsync();
		try
		{
			if (_connection != null)
				await _connection.DisposeAsync();
			_connection = null;
		}
		finally
		{
			_gate.Release();
			// After this, Initialize, Read and Write fail while waiting on the gate instead of
			// reaching a closed connection.
			_gate.Dispose();
		}
	}

	private SqliteConnection Connection()
	{
		return _connection ?? throw new InvalidOperationException("The database is not open. Call Initialize first.");
	}

	private static void ThrowWhenWrittenByANewerBuild(SqliteConnection connection)
	{
		using var command = connection.CreateCommand();
		command.CommandText = "PRAGMA user_version;";
		// A file no build has stamped, including a brand-new one, reports 0 and so always passes.
		var stamped = Convert.ToInt32(command.ExecuteScalar());
		if (stamped > VideoProducerSchema.CurrentSchemaVersion)
			throw new InvalidOperationException($"The database at {connection.DataSource} was written by a newer build (schema version {stamped}; this build supports {VideoProducerSchema.CurrentSchemaVersion}). Update the Video Producer, or set the file aside.");
	}

	private static void RegisterFoldFunction(SqliteConnection connection)
	{
		// Deterministic and side-effect free, which is what SQLite needs to be free to reorder
		// or discard the call.
		connection.CreateFunction<string, string>(FoldFunctionName, text => text?.ToUpperInvariant(), isDeterministic: true);
	}

	private static void Execute(SqliteConnection connection, string sql)
	{
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		command.ExecuteNonQuery();
	}
}
