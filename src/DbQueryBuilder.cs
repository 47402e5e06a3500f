/*
 * Builds PostgreSQL INSERT, DELETE and UPDATE statements as plain text by concatenation. The
 * insert builders quote ordinary values using the column types from DbTable and write the quoted
 * forms back into the caller's collections; DELETE and UPDATE place filter and SET values into the
 * text exactly as given.
 */
namespace DatabaseWorker
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public static class DbQueryBuilder
    {
        public static string InsertQuery(DbTable table, List<string> fields, Hashtable values)
        {
            var query = string.Format("INSERT INTO {0} ({1}) VALUES (", table.Name, string.Join(", ", fields));
            foreach (var field in fields)
            {
                var attribute = table.GetAttribute(field);
                // SERIAL, TIMESTAMP, DATE and BYTEA values and the literal string "null" pass
                // through unquoted, so "null" becomes SQL NULL.
                if (attribute.DataType != "SERIAL" && attribute.DataType != "TIMESTAMP" && attribute.DataType != "DATE"
                    && attribute.DataType != "BYTEA" && values[field].ToString() != "null")
                {
                    if (values[field].ToString() != string.Empty)
                    {
                        // All leading and trailing apostrophes are stripped and inner ones
                        // doubled: O'Brien becomes 'O''Brien', and 'abc' stays 'abc'. The result
                        // replaces the entry in the caller's Hashtable.
                        values[field] = string.Format("'{0}'", values[field].ToString().Trim('\'').Replace("'", "''"));
                    }
                    else
                    {
                        // An empty string lets the column fall back to its default.
                        values[field] = "DEFAULT";
                    }
                }
            }

            query = fields.Aggregate(
                query,
                (current, field) => current + (string.Format("{0}, ", values[field])));

            // Drops the trailing ", " left by the aggregate before closing the value list.
            query = query.TrimEnd(' ', ',') + ");";
            return query;
        }

        public static string InsertQuery(DbTable table, List<string> fields, List<List<string>> values)
        {
            var query = string.Format("INSERT INTO {0} ({1}) VALUES ", table.Name, string.Join(", ", fields));
            // Column types are checked once, and the positions of columns needing quoting are
            // reused for every row.
            var otherTypesIndexes = new List<int>();

            for (var i = 0; i < fields.Count; i++)
            {
                var attribute = table.GetAttribute(fields[i]);
                if (attribute.DataType != "SERIAL" && attribute.DataType != "TIMESTAMP" && attribute.DataType != "DATE"
                    && attribute.DataType != "BYTEA")
                {
                    otherTypesIndexes.Add(i);
                }
            }

            foreach (var t in values)
            {
                foreach (var id in otherTypesIndexes)
                {
                    // Same rules as the single-row overload, applied in place to each row list.
                    if (t[id] != "null")
                    {
                        if (t[id] != string.Empty)
                        {
                            t[id] = string.Format("'{0}'", t[id].Trim('\'').Replace("'", "''"));
                        }
                        else
                        {
                            t[id] = "DEFAULT";
                        }
                    }
                }
            }

            query = values.Aggregate(
                query,
                (current, value) =>
                current + string.Format("({0}), ", string.Join(", ", value)));

            // Removes the final ", "; unlike the single-row overload, no semicolon is appended.
            return query.Trim(' ', ',');
        }

        public static string DeleteQuery(
            string tableName,
            List<string> filterFields,
            Hashtable filterConditions,
            Hashtable filterValues,
            Hashtable filterLogicOperations)
        {
            var query = string.Format("DELETE FROM {0}", tableName);

            // Each filter contributes " {operation} {field}{condition} {value}". With fields [id,
            // name], no operation for id, AND for name, conditions "=" and values 5 and 'x', the
            // result is "DELETE FROM t WHERE  id= 5 AND name= 'x'"; a missing Hashtable key
            // formats as empty.
            query = filterFields.Aggregate(
                filterFields.Count > 0 ? query + " WHERE" : query,
                (current, field) =>
                current + (string.Format(" {0} {1}{2} {3}", filterLogicOperations[field], field, filterConditions[field], filterValues[field]))).Trim();
            return query;
        }

        public static string UpdateQuery(
            string tableName,
            List<string> fields,
            Hashtable values,
            List<string> filterFields,
            Hashtable filterConditions,
            Hashtable filterValues,
            Hashtable filterLogicOperations)
        {
            var query = string.Format("UPDATE {0} SET ", tableName);
            query = fields.Aggregate(query, (current, field) => current + (string.Format("{0} = {1}, ", field, values[field])))
                .Trim(',', ' ');

            // Without filters no WHERE clause is added, so every row is updated.
            if (filterFields.Count > 0)
            {
                query = string.Format(
                    "{0} WHERE {1}",
                    query,
                    filterFields.Aggregate(string.Empty, (current, field) => current + (string.Format(" {0} {1}{2} {3}", filterLogicOperations[field], field, filterConditions[field], filterValues[field]))).Trim());
            }

            return query;
        }
    }
}
