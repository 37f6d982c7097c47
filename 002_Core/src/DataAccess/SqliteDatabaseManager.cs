/*
 * Runs SQL text on the single connection and returns the result as a string, a DataTable or a
 * count of affected rows, with values bound as parameters. The lock is a reentrant monitor, so the
 * thread that called StartTransaction can keep making ordinary calls, and CreateCommand attaches
 * the open transaction to each of them; other threads block until the transaction ends. Statements
 * that run often can be prepared once under a key and then run with new parameters each time; the
 * manager owns and disposes those commands. Dispose closes the connection and clears the
 * initialised flag, so later calls without the override flag throw.
 */
namespace Core.DataAccess
{
    using log4net;
    using Mono.Data.Sqlite;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// IDatabaseManager over one SQLite file through Mono.Data.Sqlite. One connection is kept open;
    /// every call takes the same lock, and a transaction holds it from StartTransaction until
    /// CommitTransaction or RollbackTransaction on the same thread. Until MarkInitialised is called
    /// only the calls with the ignore/override flag run.
    /// </summary>
    public class SqliteDatabaseManager : IDatabaseManager, IDisposable
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This one monitor guards the connection, the prepared statements and _transaction.
        /// StartTransaction keeps it held across calls, and reentrancy lets the holding thread's
        /// own calls through.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Commands created by PrepareStatement; they are disposed when replaced, cleared or at
        /// Dispose.
        /// </summary>
        private readonly Dictionary<string, SqliteCommand> _preparedStatements = new Dictionary<string, SqliteCommand>();
        private SqliteConnection _connection;
        /// <summary>
        /// Set only while a transaction is open; CreateCommand and ExecutePreparedNonQuery attach
        /// it to every command, so those commands join the transaction.
        /// </summary>
        private SqliteTransaction _transaction;
        private bool _initialised;

        public string DatabasePath { get; private set; }

        public SqliteDatabaseManager(string databasePath)
        {
            DatabasePath = databasePath;
            // The connection is opened here and held until Dispose. SQLite creates a missing file,
            // and ":memory:" gives a database that lasts only as long as the connection.
            _connection = new SqliteConnection("Data Source=" + databasePath + ";Version=3;");
            _connection.Open();
        }

        /// <summary>
        /// Set once the schema is in place; from then on every call runs.
        /// </summary>
        public void MarkInitialised()
        {
            _initialised = true;
        }

        public string ExecuteScalar(string sql, bool ignoreInitialisedState = false)
        {
            return ExecuteScalar(sql, null, ignoreInitialisedState);
        }

        public string ExecuteScalar(string sql, Dictionary<string, object> parameters, bool ignoreInitialisedState = false)
        {
            // The check runs before the lock is taken and throws InvalidOperationException unless
            // the flag overrides it.
            CheckInitialised(ignoreInitialisedState);
            lock (_lock)
            {
                using (var command = CreateCommand(sql, parameters))
                {
                    var result = command.ExecuteScalar();
                    // A query that returns no row and a NULL value both come back as null, so
                    // callers cannot tell them apart.
                    if (result == null || result is DBNull)
                    {
                        return null;
                    }
                    // Invariant culture keeps the text independent of the locale: a REAL 1.5 gives
                    // "1.5" and a count of 42 gives "42", which callers parse back with Convert.
                    return Convert.ToString(result, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
        }

        public DataTable GetDataTable(string sql, bool overrideInitialisationCheck = false)
        {
            return GetDataTable(sql, null, overrideInitialisationCheck);
        }

        public DataTable GetDataTable(string sql, Dictionary<string, object> parameters, bool overrideInitialisationCheck = false)
        {
            CheckInitialised(overrideInitialisationCheck);
            lock (_lock)
            {
                using (var command = CreateCommand(sql, parameters))
                using (var reader = command.ExecuteReader())
                {
                    var table = new DataTable();
                    // The reader is drained into the table before the reader and the lock are
                    // released, so callers get detached rows and hold no open cursor.
                    table.Load(reader);
                    return table;
                }
            }
        }

        public int ExecuteNonQuery(string sql, bool ignoreInitialisedState = false)
        {
            return ExecuteNonQuery(sql, null, ignoreInitialisedState);
        }

        public int ExecuteNonQuery(string sql, Dictionary<string, object> parameters, bool ignoreInitialisedState = false)
        {
            CheckInitialised(ignoreInitialisedState);
            lock (_lock)
            {
                using (var command = CreateCommand(sql, parameters))
                {
                    // The number of rows the statement changed; callers use it to tell an update
                    // that matched nothing from one that matched a row.
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The row id of the last insert on this connection.
        /// </summary>
        public long LastInsertRowId()
        {
            lock (_lock)
            {
                // last_insert_rowid is per connection. With one shared connection it is only
                // meaningful while the caller holds the lock, as it does inside a transaction,
                // because no other insert can run in between.
                using (var command = CreateCommand("SELECT last_insert_rowid()", null))
                {
                    return Convert.ToInt64(command.ExecuteScalar());
                }
            }
        }

        public bool StartTransaction()
        {
            // There is no matching exit here. On success the lock stays held by this thread until
            // CommitTransaction or RollbackTransaction, which must run on the same thread because
            // Monitor.Exit from another thread throws.
            Monitor.Enter(_lock);
            try
            {
                _transaction = _connection.BeginTransaction();
                return true;
            }
            catch (Exception ex)
            {
                _transaction = null;
                // On failure the lock is released at once and false is returned. Commit and
                // Rollback would then return straight away because _transaction is null.
                Monitor.Exit(_lock);
                LogWriter.Error("Failed to start transaction", ex);
                return false;
            }
        }

        public bool CommitTransaction()
        {
            // With no open transaction this returns false without touching the lock.
            if (_transaction == null)
            {
                return false;
            }
            try
            {
                _transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed to commit transaction", ex);
                return false;
            }
            finally
            {
                // The finally block disposes the transaction and releases the lock even when
                // Commit throws, so a failed commit also ends the transaction.
                _transaction.Dispose();
                _transaction = null;
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Abandons the transaction opened by StartTransaction.
        /// </summary>
        public void RollbackTransaction()
        {
            if (_transaction == null)
            {
                return;
            }
            try
            {
                _transaction.Rollback();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Failed to roll back transaction", ex);
            }
            finally
            {
                // As in CommitTransaction, the lock is released whether or not the rollback
                // succeeded.
                _transaction.Dispose();
                _transaction = null;
                Monitor.Exit(_lock);
            }
        }

        public bool PrepareStatement(string key, string sql)
        {
            lock (_lock)
            {
                try
                {
                    SqliteCommand existing;
                    // Reusing a key replaces its statement and disposes the earlier command.
                    if (_preparedStatements.TryGetValue(key, out existing))
                    {
                        existing.Dispose();
                    }
                    var command = _connection.CreateCommand();
                    command.CommandText = sql;
                    command.Prepare();
                    _preparedStatements[key] = command;
                    return true;
                }
                catch (Exception ex)
                {
                    LogWriter.Error("Failed to prepare statement [" + key + "]", ex);
                    return false;
                }
            }
        }

        public int ExecutePreparedNonQuery(string key, Dictionary<string, object> parameters)
        {
            CheckInitialised(false);
            lock (_lock)
            {
                // An unknown key throws KeyNotFoundException, so the key must have been prepared
                // first.
                var command = _preparedStatements[key];
                // The current transaction, or null, is set on every run because the stored command
                // outlives any single transaction.
                command.Transaction = _transaction;
                // Clearing first stops the previous run's parameters from carrying over.
                command.Parameters.Clear();
                AddParameters(command, parameters);
                return command.ExecuteNonQuery();
            }
        }

        public void ClearPreparedStatements(string[] statementKeysToClear)
        {
            lock (_lock)
            {
                foreach (var key in statementKeysToClear)
                {
                    SqliteCommand command;
                    // Keys that are not present are ignored.
                    if (_preparedStatements.TryGetValue(key, out command))
                    {
                        command.Dispose();
                        _preparedStatements.Remove(key);
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // The keys are copied first because ClearPreparedStatements removes entries from
                // the dictionary; the inner call takes the already-held lock again through
                // reentrancy.
                ClearPreparedStatements(new List<string>(_preparedStatements.Keys).ToArray());
                if (_connection != null)
                {
                    _connection.Close();
                    _connection.Dispose();
                    _connection = null;
                }
                _initialised = false;
            }
        }

        private void CheckInitialised(bool ignoreInitialisedState)
        {
            // For example, before MarkInitialised with the flag false the call throws; with the
            // flag true it runs even though the schema may be incomplete.
            if (!ignoreInitialisedState && !_initialised)
            {
                throw new InvalidOperationException("Database [" + DatabasePath + "] is not initialised");
            }
        }

        private SqliteCommand CreateCommand(string sql, Dictionary<string, object> parameters)
        {
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = _transaction;
            AddParameters(command, parameters);
            return command;
        }

        private static void AddParameters(SqliteCommand command, Dictionary<string, object> parameters)
        {
            if (parameters == null)
            {
                return;
            }
            foreach (var parameter in parameters)
            {
                // Null values become DBNull, so they are stored as SQL NULL; keys are used as
                // given, with the @ prefix that the SQL names.
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
        }
    }
}
