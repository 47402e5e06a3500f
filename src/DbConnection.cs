/*
 * Turns a semicolon-separated parameter string into an Npgsql connection string and opens a
 * connection with it. Open failures come back as fields of a DbQueryResult instead of an
 * exception; the out connection is later handed to CloseConnection.
 */
namespace DatabaseWorker
{
    using Npgsql;
    using System;
    using System.Linq;

    public static class DbConnectionStringBuilder
    {
        public static string GetConnectionString(string paramStr)
        {
            // Empty entries are dropped, so "u;p;;h;5432;db" gives five parts and yields "User
            // ID=u;Password=p;Host=h;Port=5432;Database=db"; fewer than five parts make
            // string.Format throw FormatException.
            var paramsStr = paramStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (paramsStr.Length != 5)
            {
                // Parts after the fifth, such as "Database=name", follow the list's own and win over them.
                return string.Format("UserId={0};Password={1};Host={2};Port={3};Database={4};", paramsStr) + string.Join(";", paramsStr.Skip(5));
            }

            return string.Format("User ID={0};Password={1};Host={2};Port={3};Database={4}", paramsStr);
        }
    }

    internal static class DbConnectionFactory
    {
        public static DbQueryResult OpenConnection(string paramStr, out NpgsqlConnection connection)
        {
            var connectionStr = DbConnectionStringBuilder.GetConnectionString(paramStr);
            var dbQueryResult = new DbQueryResult();

            // Assigned before Open, so the caller receives the connection even when opening fails.
            connection = new NpgsqlConnection(connectionStr);

            try
            {
                connection.Open();
            }
            catch (NpgsqlException ex)
            {
                dbQueryResult.SetFields(ex.Code, ex.Message, string.Empty, ex.Detail, ex.ErrorSql);
            }

            return dbQueryResult;
        }

        public static void CloseConnection(NpgsqlConnection connection)
        {
            connection.Close();
        }
    }
}
