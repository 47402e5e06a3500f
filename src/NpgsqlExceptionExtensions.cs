namespace DatabaseWorker
{
    using Npgsql;

    /// <summary>
    /// The error fields that every catch reads, taken from the PostgresException that the server sent.
    /// </summary>
    internal static class NpgsqlExceptionExtensions
    {
        extension(NpgsqlException ex)
        {
            public string Code => (ex as PostgresException)?.SqlState;

            public string Detail => (ex as PostgresException)?.Detail;

            public string ErrorSql => (ex as PostgresException)?.Statement?.SQL;
        }
    }
}
