/*
 * Reads a PostgreSQL database into a Hashtable keyed by table name, where each value is a list of
 * rows and each cell is held as a string. GetDataFromDb opens the static _connection through
 * DbConnectionFactory and lists every base table outside the system schemas. For each table it
 * finds the primary key column and gets the key columns from GetPrimaryKeyInfoRows. It then
 * selects every key column except the primary key. The metadata helpers run their queries on the
 * same shared connection, so they only work while it is open, and GetDataFromDb closes it before
 * returning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;

namespace DatabaseWorker
{
    public static class DbParser
    {
        /// <summary>
        /// Assigned through the out argument in GetDataFromDb and used by every query method, so
        /// each new GetDataFromDb call replaces the connection the helpers see.
        /// </summary>
        private static NpgsqlConnection _connection;

        /// <summary>
        /// Wraps a name in double quotes and doubles any quote inside it, so my"tbl becomes
        /// "my""tbl". A null identifier throws NullReferenceException from Replace.
        /// </summary>
        internal static string QuoteIdentifier(string identifier)
        {
            return "\"" + identifier.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Returns one seven-value row per column of a PRIMARY KEY or FOREIGN KEY constraint on the
        /// table, sorted by constraint type so foreign keys come first. The values are: column
        /// name, '', constraint type, '', '', referenced table, and a constraint definition that
        /// can be null.
        /// </summary>
        private static List<object[]> GetPrimaryKeyInfoRows(string tableName)
        {
            var paramRows = new List<object[]>();

            using (var command = new NpgsqlCommand(
                "select kcu.COLUMN_NAME,'',tc.CONSTRAINT_TYPE,'','',ccu.TABLE_NAME ,(SELECT pg_get_constraintdef(con.oid) FROM pg_catalog.pg_constraint con INNER JOIN pg_catalog.pg_class rel ON rel.oid = con.conrelid INNER JOIN pg_catalog.pg_namespace nsp ON nsp.oid = connamespace WHERE kcu.COLUMN_NAME || ' '::text = ANY (STRING_TO_ARRAY(SUBSTRING(pg_get_constraintdef(con.oid),POSITION('(' IN pg_get_constraintdef(con.oid)) +1 ,POSITION(')' IN pg_get_constraintdef(con.oid)) -POSITION('(' IN pg_get_constraintdef(con.oid))-1),', ')) AND ('FOREIGN KEY CONSTRAINT' = ANY (STRING_TO_ARRAY(pg_get_constraintdef(con.oid), ' ')) OR kcu.CONSTRAINT_NAME = (kcu.TABLE_NAME || '_pkey')) AND rel.relname = @tableName AND nsp.nspname = 'public' AND rel.relname = tc.table_name) from INFORMATION_SCHEMA.TABLE_CONSTRAINTS TC JOIN  INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu ON tc.CONSTRAINT_CATALOG = kcu.CONSTRAINT_CATALOG AND tc.CONSTRAINT_SCHEMA = kcu.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME LEFT JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE ccu ON tc.constraint_name = ccu.constraint_name WHERE kcu.TABLE_NAME = @tableName and (tc.CONSTRAINT_TYPE = 'PRIMARY KEY' or tc.CONSTRAINT_TYPE = 'FOREIGN KEY') ORDER BY tc.CONSTRAINT_TYPE;",
                _connection))
            {
                // One parameter feeds both the outer query, which matches the table name in any
                // schema, and the subquery, which is limited to the public schema.
                command.Parameters.AddWithValue("tableName", tableName);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var paramRow = new object[7]; reader.GetValues(paramRow);

                        // The query always returns '' here, so this becomes "false"; only "YES"
                        // would give "true".
                        paramRow[1] = paramRow[1].ToString() != "YES" ? "false" : "true";
                        // Column 3 comes from column 4 ('') for a primary key, or from the
                        // referenced table name for a foreign key. For example, a foreign key row
                        // pointing at orders gets "orders". This runs before the cascade check
                        // below, so it sees the original type.
                        if (paramRow[2].ToString() == "PRIMARY KEY")
                            paramRow[3] = paramRow[4];
                        else if (paramRow[2].ToString() == "FOREIGN KEY" || paramRow[2].ToString() == "FOREIGN KEY TYPE")
                            paramRow[3] = paramRow[5];
                        // The LEFT JOIN yields a null referenced table when there is no usage row,
                        // and that is stored as "".
                        if (paramRow[3] is DBNull)
                            paramRow[3] = "";
                        // A null definition gives "" from DBNull.ToString, so only a definition
                        // that contains " ON DELETE CASCADE" relabels the row.
                        if (paramRow[6].ToString().IndexOf(" ON DELETE CASCADE", StringComparison.Ordinal) > -1)
                            paramRow[2] = "FOREIGN KEY CASCADE";
                        paramRows.Add(paramRow);
                    }
                }
            }

            return paramRows;
        }

        /// <summary>
        /// htValues is always created, even when the connection fails, and is then empty. On an
        /// NpgsqlException, the result holds the error details and htValues keeps the tables read
        /// before the failure.
        /// </summary>
        public static DbQueryResult GetDataFromDb(string connectionString, out Hashtable htValues)
        {
            var result = DbConnectionFactory.OpenConnection(connectionString, out _connection);
            htValues = new Hashtable();

            // A failed open returns the factory's result unchanged, before any query runs.
            if (result.Code != CodeType.COMMON.SUCCESS)
                return result;

            try
            {
                var tableNames = new List<string>();
                // Views are excluded, and table names are collected without their schema.
                using (var command = new NpgsqlCommand("select table_name from information_schema.tables where table_schema not in ('pg_catalog','information_schema') and table_type = 'BASE TABLE'; ", _connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            tableNames.Add(reader[0].ToString());
                    }
                }

                foreach (var t in tableNames)
                {
                    // Stays "" for a table without a primary key. With a composite key, only the
                    // last column read is kept.
                    var pk = "";

                    using (var command = new NpgsqlCommand(
                        "Select kcu.COLUMN_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS TC JOIN  INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu ON tc.CONSTRAINT_CATALOG = kcu.CONSTRAINT_CATALOG AND tc.CONSTRAINT_SCHEMA = kcu.CONSTRAINT_SCHEMA AND tc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME WHERE kcu.TABLE_NAME = @tableName AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'", _connection))
                    {
                        command.Parameters.AddWithValue("tableName", t);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                                pk = reader[0].ToString();
                        }
                    }

                    // For a table with primary key id and a foreign key customer_id, this gives
                    // ["customer_id"].
                    var columnHeaderRows = (from column in GetPrimaryKeyInfoRows(t) where column[0].ToString() != pk select column[0].ToString()).ToList();

                    // Quoting table and column names keeps mixed-case or reserved names intact and
                    // doubles embedded quotes. The pk filter is quoted the same way and compared as
                    // text; a table without a primary key is read without it.
                    using (var da = new NpgsqlDataAdapter(string.Format(pk == "" ? "SELECT {0} FROM {1}" : "SELECT {0} FROM {1} where not {2}::text = ''", string.Join(", ", columnHeaderRows.Select(QuoteIdentifier)), QuoteIdentifier(t), QuoteIdentifier(pk)), _connection))
                    {
                        // Each inner list is one row's cells in select-list order.
                        var items = new List<List<string>>();
                        var table = new DataTable();

                        // Fill leaves the already open shared connection open for the next table.
                        da.Fill(table);

                        foreach (DataRow row in table.Rows)
                        {
                            if (row == null) continue;
                            // DBNull cells become "", and numbers are formatted using the current
                            // culture.
                            var rowValues = row.ItemArray.Select(item => item.ToString()).ToList();
                            items.Add(rowValues);
                        }

                        // Hashtable.Add throws ArgumentException if a table of the same name from
                        // another schema was already added.
                        htValues.Add(t, items);
                    }
                }
            }
            catch (NpgsqlException e)
            {
                // Copies the Npgsql error details into the result. The loop stops at the first
                // failing table.
                result.SetFields(e.Code, e.Message, "ERROR", e.Detail, e.ErrorSql);
            }

            // Runs after success or after a caught Npgsql error. Helpers that use _connection need
            // it opened again after this.
            _connection.Close();

            return result;
        }

        /// <summary>
        /// Collects rows from a first query into dictionaries, then runs a second query per row to
        /// add a flag. The two passes are needed because Npgsql allows only one open reader per
        /// connection.
        /// </summary>
        private static List<Dictionary<string, object>> GetColumnInfoRows(object s)
        {
            var columnRows = new List<Dictionary<string, object>>();
            var columnKeys = new List<string> { "unreadable_1", "unreadable_2", "unreadable_3", "unreadable_4", "unreadable_5" };

            using (var command = new NpgsqlCommand(string.Format("unreadable_6", s), _connection))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Seven values are read, but values 5 and 6 only feed the checks below and
                        // are not stored.
                        var values = new object[7]; reader.GetValues(values);

                        values[1] = values[1].ToString() == "unreadable_7" ? "unreadable_8" : "unreadable_9";
                        if (values[3] is DBNull)
                            values[3] = "unreadable_10";
                        if (values[6].ToString().IndexOf("unreadable_11", StringComparison.Ordinal) > -1)
                            values[2] = "unreadable_12";
                        // Runs after the cascade check, so the value-2 test sees any replacement
                        // made just above.
                        if (values[4].ToString() == "unreadable_13" || values[2].ToString() != "unreadable_14")
                            values[4] = "";

                        var columnRow = new Dictionary<string, object>();
                        // Only the first five values are copied, each under the key at the same
                        // position in columnKeys.
                        for (var i = 0; i < 5; i++)
                            columnRow.Add(columnKeys[i], values[i]);
                        columnRows.Add(columnRow);
                    }
                }
            }

            foreach (var columnRow in columnRows)
            {
                // Keeps the default unless the per-row query returns at least one row.
                var flag = "unreadable_15";

                using (var command = new NpgsqlCommand(string.Format("unreadable_16", s, columnRow["unreadable_17"]), _connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            flag = "unreadable_18";
                    }
                }

                // Adds a sixth key to each dictionary.
                columnRow.Add("unreadable_19", flag);
            }

            return columnRows;
        }

        /// <summary>
        /// Adds to the caller's Hashtable in place. Constraint dictionaries are filed under the
        /// lowercased table name read from column 2, which can differ from the argument. The column
        /// dictionaries go under the argument exactly as given. Existing lists are appended to
        /// rather than replaced.
        /// </summary>
        public static void GetConstraintsFromTableXml(string table, ref Hashtable tableConstraints)
        {
            using (var command = new NpgsqlCommand(string.Format("unreadable_20", table), _connection))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var constraint = new Dictionary<string, string>
                        {
                            { "unreadable_21", reader[0].ToString().ToLower() },
                            { "unreadable_22", reader[4].ToString().ToLower() },
                            { "unreadable_23", reader[3].ToString().ToLower() },
                            { "unreadable_24", reader[5].ToString().ToLower() },
                            { "unreadable_25", "unreadable_26" },
                            { "unreadable_27", "unreadable_28" }
                        };
                        // Lowercasing makes names that differ only in case share one list.
                        var constraintTable = reader[2].ToString().ToLower();

                        if (!tableConstraints.ContainsKey(constraintTable))
                            tableConstraints.Add(constraintTable, new List<Dictionary<string, string>> { constraint });
                        else
                            (tableConstraints[constraintTable] as List<Dictionary<string, string>>).Add(constraint);
                    }
                }
            }

            var columns = new List<Dictionary<string, string>>();

            using (var command = new NpgsqlCommand(string.Format("unreadable_29", table), _connection))
            {
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var column = new Dictionary<string, string>();
                        column.Add("unreadable_30", reader[0].ToString().ToLower());
                        // Trims parentheses only at the ends, so "(10)" becomes "10".
                        column.Add("unreadable_31", reader[3].ToString().ToLower().Trim('(', ')'));
                        columns.Add(column);
                    }
                }
            }

            // This key is not lowercased, so "Orders" here and "orders" from the constraint pass
            // end up as separate entries.
            if (!tableConstraints.ContainsKey(table))
                tableConstraints.Add(table, columns);
            else
                (tableConstraints[table] as List<Dictionary<string, string>>).AddRange(columns);
        }
    }
}
