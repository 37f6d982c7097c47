/*
 * Wraps SQL access: scalar results as strings, DataTables, non-queries, a transaction, and
 * statements prepared under a key and run with parameter dictionaries. Optional flags let some
 * calls skip the initialisation check.
 */
namespace Core.DataAccess
{
    using System.Collections.Generic;
    using System.Data;

    public interface IDatabaseManager
    {
        string ExecuteScalar(string sql, bool ignoreInitialisedState = false);
        DataTable GetDataTable(string sql, bool overrideInitialisationCheck = false);

        bool StartTransaction();
        bool PrepareStatement(string key, string sql);
        int ExecuteNonQuery(string sql, bool ignoreInitialisedState = false);
        int ExecutePreparedNonQuery(string key, Dictionary<string, object> parameters);
        bool CommitTransaction();
        void ClearPreparedStatements(string[] statementKeysToClear);
    }
}
