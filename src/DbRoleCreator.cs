/*
 * Runs PostgreSQL role administration statements: creating groups and login roles, changing
 * passwords, granting and revoking privileges, dropping a role and listing user names. Each public
 * method opens its own connection from a connection string, builds SQL text, runs it, closes the
 * connection and returns a DbQueryResult. Most methods open the connection through
 * DbConnectionFactory into the shared static field and run commands via the static
 * DbQueryExecutor.ExecuteNonQuery. The sequence-aware GrantPermissions, DropRole and GetUserList
 * use their own DbQueryExecutor instance instead. A caught NpgsqlException is folded into the
 * returned result, so callers check its Code rather than catching.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;

namespace DatabaseWorker
{
    public static class DbRoleCreator
    {
        #region Private fields

        /// <summary>
        /// Connection used by the methods that open through DbConnectionFactory; every such call
        /// overwrites it through the out parameter and closes it before returning once opening
        /// succeeded.
        /// </summary>
        private static NpgsqlConnection _dbConnection;

        #endregion

        #region Public methods

        public static DbQueryResult CreateGroup
        (
            string connectStr, string groupName, string schema, List<string> tables
        )
        {
            DbQueryResult dbQueryResult = DbConnectionFactory.OpenConnection(connectStr, out _dbConnection);

            // When opening fails, the factory's result is returned unchanged and nothing else
            // runs.
            if (dbQueryResult.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    string cmdText =
                        string.Format (
                            "CREATE GROUP {0} NOLOGIN;", DbParser.QuoteIdentifier(groupName));
                    // Runs directly on NpgsqlCommand, so dbQueryResult keeps the successful open
                    // result unless an exception replaces its fields; if CREATE GROUP throws, the
                    // GRANT below is skipped.
                    using (var groupCmd = new NpgsqlCommand(cmdText, _dbConnection))
                        groupCmd.ExecuteNonQuery();

                    // A non-empty schema wins and the table list is ignored; with schema "" and
                    // tables ["a","b"] the target becomes both names quoted and joined with ", ".
                    string tablesStr = 
                        schema != "" ? $"ALL TABLES IN SCHEMA {DbParser.QuoteIdentifier(schema)}" : string.Join(", ", tables.Select(DbParser.QuoteIdentifier));
                    cmdText =
                        $"GRANT SELECT, INSERT, UPDATE, DELETE ON {tablesStr} TO {DbParser.QuoteIdentifier(groupName)};";
                    using (var groupCmd = new NpgsqlCommand(cmdText, _dbConnection))
                        groupCmd.ExecuteNonQuery();
                }
                catch (NpgsqlException ex)
                {
                    // Overwrites the fields of the same result object, and control still falls
                    // through to the close call below.
                    dbQueryResult.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }

                // Reached after both success and a caught NpgsqlException, so the connection is
                // released in either case.
                DbConnectionFactory.CloseConnection(_dbConnection);
            }

            return dbQueryResult;
        }

        public static DbQueryResult CreateRole(string connectStr, string roleName, string password)
        {
            DbQueryResult dbQueryResult =
                DbConnectionFactory.OpenConnection(connectStr, out _dbConnection);
            if (dbQueryResult.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    // Doubling single quotes keeps the password inside one SQL string literal:
                    // "it's" becomes 'it''s'. A null password becomes the empty literal ''.
                    string cmdText =
                        string.Format("CREATE ROLE {0} LOGIN ENCRYPTED PASSWORD '{1}';", DbParser.QuoteIdentifier(roleName),
                            (password ?? "").Replace("'", "''"));

                    // The executor's result replaces the open result, so the caller sees the
                    // outcome of CREATE ROLE itself.
                    dbQueryResult = DbQueryExecutor.ExecuteNonQuery(cmdText, _dbConnection);
                }
                catch (NpgsqlException ex)
                {
                    dbQueryResult.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }

                DbConnectionFactory.CloseConnection(_dbConnection);
            }

            return dbQueryResult;
        }

        public static DbQueryResult ChangePassword
        (
            string connectStr, string roleName, string newPassword
        )
        {
            DbQueryResult dbQueryResult =
                DbConnectionFactory.OpenConnection(connectStr, out _dbConnection);

            if (dbQueryResult.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    // Same quoting as in CreateRole: the role name goes through QuoteIdentifier
                    // and the password has its single quotes doubled.
                    string cmdText = 
                        string.Format("ALTER ROLE {0} ENCRYPTED PASSWORD '{1}';", DbParser.QuoteIdentifier(roleName),
                            (newPassword ?? "").Replace("'", "''"));
                    dbQueryResult = DbQueryExecutor.ExecuteNonQuery(cmdText, _dbConnection);
                }
                catch (NpgsqlException ex)
                {
                    dbQueryResult.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }

                DbConnectionFactory.CloseConnection(_dbConnection);
            }

            return dbQueryResult;
        }

        public static DbQueryResult GrantPermissions
        (
            string connectStr, string roleName, string schema
        )
        {
            DbQueryResult dbQueryResult =
                DbConnectionFactory.OpenConnection(connectStr, out _dbConnection);

            if (dbQueryResult.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    string cmdText = 
                        string.Format(@"GRANT SELECT, INSERT, UPDATE, DELETE ON ALL
                            TABLES IN SCHEMA {0} TO {1};", DbParser.QuoteIdentifier(schema), DbParser.QuoteIdentifier(roleName));
                    // Table privileges on every table in the schema come first; the function grant
                    // below depends on this result.
                    dbQueryResult = DbQueryExecutor.ExecuteNonQuery(cmdText, _dbConnection);

                    cmdText = 
                        string.Format(@"GRANT EXECUTE ON ALL
                            FUNCTIONS IN SCHEMA {0} TO {1};", DbParser.QuoteIdentifier(schema), DbParser.QuoteIdentifier(roleName));
                    // EXECUTE on functions is granted only if the table grant succeeded, so the
                    // returned result is from whichever statement ran last.
                    if (dbQueryResult.Code == CodeType.COMMON.SUCCESS)
                        dbQueryResult = DbQueryExecutor.ExecuteNonQuery(cmdText, _dbConnection);
                }
                catch (NpgsqlException ex)
                {
                    dbQueryResult.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }

                DbConnectionFactory.CloseConnection(_dbConnection);
            }

            return dbQueryResult;
        }

        public static DbQueryResult GrantPermissions
        (
            string connectStr, string roleName, List<string> tables
        )
        {
            // Uses its own executor rather than the shared field, so connecting and closing go
            // through that instance.
            var db = new DbQueryExecutor();
            DbQueryResult result = db.ConnectToDb(connectStr);

            if (result.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    DataTable tblResult;
                    // relkind 'S' selects sequences, and pg_table_is_visible keeps only those
                    // reachable through the current search path; despite the name tablesInDb, the
                    // list holds these sequence names.
                    result = db.ExecuteQuery("SELECT pg_class.relname AS name " +
                                             "FROM pg_catalog.pg_class WHERE pg_class.relkind = 'S' AND pg_catalog.pg_table_is_visible(pg_class.oid);", out tblResult);
                    if (result.Code == CodeType.COMMON.SUCCESS)
                    {
                        // Each requested table name is quoted before joining, so a table list of
                        // ["t1","t2"] yields the two quoted names separated by ", ".
                        string tablesToGrant = string.Join(", ", tables.Select(DbParser.QuoteIdentifier));
                        var tablesInDb = tblResult.Rows.Cast<DataRow>().
                            Select(row => DbParser.QuoteIdentifier(row.ItemArray[0].ToString())).ToList();
                        string tablesStr = string.Join(", ", tablesInDb);
                        result = db.ExecuteNonQuery(
                            string.Format(@"GRANT SELECT, INSERT, UPDATE, DELETE
                            ON TABLE {0} TO {1};", tablesToGrant, DbParser.QuoteIdentifier(roleName)));
                        // The sequence grant runs only if the table grant succeeded and at least
                        // one visible sequence was found; with no sequences the table grant's
                        // result is returned.
                        if (result.Code == CodeType.COMMON.SUCCESS && tablesInDb.Count > 0)
                            result = db.ExecuteNonQuery(
                            string.Format(@"GRANT USAGE, SELECT, UPDATE ON SEQUENCE {0} TO {1};",
                                tablesStr, DbParser.QuoteIdentifier(roleName)));
                    }
                }
                catch (NpgsqlException ex)
                {
                    // Adds a fixed user-facing message in the third field, unlike the other
                    // methods which pass an empty string.
                    result.SetFields(ex.Code, ex.Message, 
                        "При предоставлении прав произошла ошибка", ex.Detail, ex.ErrorSql);
                }
                db.CloseConnection();
            }

            return result;
        }

        public static DbQueryResult GrantPermissions
        (
            string connectStr, string roleName, string typeObject, 
            List<string> objectNames, List<string> permissions
        )
        {
            DbQueryResult dbQueryResult = 
                DbConnectionFactory.OpenConnection(connectStr, out _dbConnection);

            if (dbQueryResult.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    // Permissions, the object type and object names are inserted verbatim without
                    // quoting; only roleName is quoted. For permissions ["SELECT","INSERT"],
                    // typeObject "TABLE" and objectNames ["t1","t2"] the text is GRANT SELECT,
                    // INSERT ON TABLE t1, t2 TO followed by the quoted role.
                    string permissionsStr = string.Join(", ", permissions);
                    string objectNamesStr = string.Join(", ", objectNames);

                    dbQueryResult = DbQueryExecutor.ExecuteNonQuery(
                        string.Format(@"GRANT {0} ON {1} {2} TO {3};",
                            permissionsStr, typeObject, objectNamesStr, DbParser.QuoteIdentifier(roleName)), _dbConnection);
                }
                catch (NpgsqlException ex)
                {
                    dbQueryResult.SetFields(ex.Code, ex.Message,
                        "При предоставлении прав произошла ошибка", ex.Detail, ex.ErrorSql);
                }

                DbConnectionFactory.CloseConnection(_dbConnection);
            }

            return dbQueryResult;
        }

        public static DbQueryResult RevokePermissions(string connectStr, string roleName, string schema)
        {
            DbQueryResult result = DbConnectionFactory.OpenConnection(connectStr, out _dbConnection);

            if (result.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    // Covers every table in the schema and removes all privileges there, not only
                    // the four that GrantPermissions grants.
                    string tablesStr = String.Format("all tables in schema {0}", DbParser.QuoteIdentifier(schema));
                    result = DbQueryExecutor.ExecuteNonQuery(
                        String.Format("revoke all privileges on {0} from {1};", tablesStr, DbParser.QuoteIdentifier(roleName)),
                        _dbConnection);
                }
                catch (NpgsqlException ex)
                {
                    result.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }

                DbConnectionFactory.CloseConnection(_dbConnection);
            }

            return result;
        }

        public static DbQueryResult RevokePermissions(string connectStr, string roleName, List<string> tables)
        {
            DbQueryResult result = DbConnectionFactory.OpenConnection(connectStr, out _dbConnection);

            if (result.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    // Mirrors the table-list grant: each name is quoted and only SELECT, INSERT,
                    // UPDATE and DELETE are revoked.
                    string tablesToRevoke = string.Join(", ", tables.Select(DbParser.QuoteIdentifier));

                    result = DbQueryExecutor.ExecuteNonQuery(
                        string.Format(@"REVOKE SELECT, INSERT, UPDATE, DELETE
                        ON TABLE {0} FROM {1};", tablesToRevoke, DbParser.QuoteIdentifier(roleName)), _dbConnection);
                }
                catch (NpgsqlException ex)
                {
                    result.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }

                DbConnectionFactory.CloseConnection(_dbConnection);
            }

            return result;
        }

        public static DbQueryResult RevokePermissions
        (
            string connectStr, string roleName, string typeObject, 
            List<string> objectNames, List<string> permissions
        )
        {
            DbQueryResult result = DbConnectionFactory.OpenConnection(connectStr, out _dbConnection);

            if (result.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    // As in the matching GrantPermissions overload, these lists and typeObject are
                    // joined and inserted as given, with only roleName quoted.
                    string permissionsStr = string.Join(", ", permissions);
                    string objectNamesStr = string.Join(", ", objectNames);

                    result = DbQueryExecutor.ExecuteNonQuery(
                        string.Format(@"REVOKE {0} ON {1} {2} FROM {3};",
                            permissionsStr, typeObject, objectNamesStr, DbParser.QuoteIdentifier(roleName)), _dbConnection);
                }
                catch (NpgsqlException ex)
                {
                    result.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }

                DbConnectionFactory.CloseConnection(_dbConnection);
            }

            return result;
        }

        public static DbQueryResult DropRole(string connectStr, string roleName)
        {
            var q = new DbQueryExecutor();
            DbQueryResult result = q.ConnectToDb(connectStr);

            if (result.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    DataTable dt = new DataTable();
                    // Each returned usrname is treated as a group the role may belong to; the
                    // initial DataTable is replaced by the out value.
                    result = q.ExecuteQuery("select userfacl.usrname from userfacl", out dt);

                    if (result.Code == CodeType.COMMON.SUCCESS)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            string groupName = row.ItemArray[0].ToString();
                            // Removes roleName's membership in the group named by this row.
                            result = q.ExecuteNonQuery(
                                String.Format("revoke {0} from {1}", DbParser.QuoteIdentifier(groupName), DbParser.QuoteIdentifier(roleName)));
                            // Stops at the first failed revoke and keeps that failure as the
                            // result.
                            if (result.Code != CodeType.COMMON.SUCCESS)
                                break;
                        }

                        // The role is dropped only if every revoke succeeded; an empty userfacl
                        // result goes straight to the drop.
                        if (result.Code == CodeType.COMMON.SUCCESS)
                        {
                            result = q.ExecuteNonQuery(
                                String.Format("drop role {0}", DbParser.QuoteIdentifier(roleName)));
                        }
                    }
                }
                catch (NpgsqlException ex)
                {
                    result.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }

                q.CloseConnection();
            }

            return result;
        }

        public static DbQueryResult GetUserList(string connectStr, out List<string> users)
        {
            var result = new DbQueryResult();

            // Assigned before any work so callers always get a list, empty on failure.
            users = new List<string>();

            // Gates the whole lookup on the Code of a freshly constructed result.
            if (result.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    var db = new DbQueryExecutor();
                    result = db.ConnectToDb(connectStr);
                    // Starts as an empty table so the loop below adds nothing when connecting
                    // fails and the query is skipped.
                    System.Data.DataTable tblUsers = new DataTable();
                    if (result.Code == CodeType.COMMON.SUCCESS)
                        result = db.ExecuteQuery("select usrname from databasename;", out tblUsers);

                    foreach (System.Data.DataRow row in tblUsers.Rows)
                    {
                        users.Add(row.ItemArray[0].ToString());
                    }

                    // Sits inside the try, after the rows have been copied into users.
                    db.CloseConnection();
                }
                catch (NpgsqlException ex)
                {
                    result.SetFields(ex.Code, ex.Message, "", ex.Detail, ex.ErrorSql);
                }
            }

            return result;
        }
        #endregion
    }
}
