/*
 * Wraps a single NpgsqlConnection: ConnectToDb stores the connection that
 * DbConnectionFactory.OpenConnection hands back, the instance ExecuteNonQuery and ExecuteQuery run
 * on it, and CloseConnection passes it back to the factory. ConnectToDb therefore has to come
 * before the other instance calls. The static ExecuteNonQuery works on any connection it is given.
 * Both executors catch only NpgsqlException and copy its SQLSTATE, message, detail and statement
 * text into a fresh DbQueryResult; any other exception propagates, and a run without an exception
 * returns the result exactly as constructed.
 */
namespace DatabaseWorker
{
    using System.Data;
    using Npgsql;

    /// <summary>
    /// Runs statements on a connection opened through DbConnectionFactory.
    /// Every call answers a DbQueryResult; an NpgsqlException becomes its fields.
    /// </summary>
    internal class DbQueryExecutor
    {
        private NpgsqlConnection _connection;

        public DbQueryResult ConnectToDb(string connectStr)
        {
            return DbConnectionFactory.OpenConnection(connectStr, out _connection);
        }

        public DbQueryResult ExecuteNonQuery(string cmdText)
        {
            return ExecuteNonQuery(cmdText, _connection);
        }

        public DbQueryResult ExecuteQuery(string cmdText, out DataTable table)
        {
            var result = new DbQueryResult();
            // The table is created before the try block, so the out parameter is assigned even
            // when Fill throws.
            table = new DataTable();

            try
            {
                using (var adapter = new NpgsqlDataAdapter(cmdText, _connection))
                {
                    adapter.Fill(table);
                }
            }
            catch (NpgsqlException ex)
            {
                // The third field is always string.Empty here. When the exception is not a
                // PostgresException, Code, Detail and ErrorSql read as null.
                result.SetFields(ex.Code, ex.Message, string.Empty, ex.Detail, ex.ErrorSql);
            }

            return result;
        }

        public void CloseConnection()
        {
            DbConnectionFactory.CloseConnection(_connection);
        }

        public static DbQueryResult ExecuteNonQuery(string cmdText, NpgsqlConnection connection)
        {
            var result = new DbQueryResult();

            try
            {
                using (var command = new NpgsqlCommand(cmdText, connection))
                {
                    // The affected-row count is discarded, so a statement that changes no rows
                    // still returns the unmodified result.
                    command.ExecuteNonQuery();
                }
            }
            catch (NpgsqlException ex)
            {
                result.SetFields(ex.Code, ex.Message, string.Empty, ex.Detail, ex.ErrorSql);
            }

            return result;
        }
    }
}
