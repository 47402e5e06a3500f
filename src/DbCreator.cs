/*
 * Creates a PostgreSQL database described by an XML element, but only when no database of that
 * name exists, then sets the Version column of its public "Tables" table to the element's template
 * attribute. CreateDatabase opens a connection into the shared _connection field and lists
 * existing names. It then runs CREATE DATABASE, switches the connection to the new database and
 * calls the connection-taking SetDbVersion overload. NpgsqlException errors are folded into the
 * returned DbQueryResult, and the string overload of SetDbVersion opens its own connection for the
 * same update.
 */
using System;
using System.Linq;
using System.Xml;
using Npgsql;
using NpgsqlTypes;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DatabaseWorker
{
    public class DbCreator
    {
        /// <summary>
        /// Filled by each CreateDatabase call through the out parameter of OpenConnection and
        /// closed near the end of that call.
        /// </summary>
        private NpgsqlConnection _connection;

        /// <summary>
        /// Create database by Owner param. 
        /// Uses xmlElement attributes to set all needed optional parameters.
        /// If database with that name already exists - nothing is created.
        /// </summary>
        /// <param name="connectString"></param>
        /// <param name="dbName"></param>
        /// <param name="owner"></param>
        /// <param name="xmlElement"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DbQueryResult CreateDatabase(string connectString, string dbName, string owner, XmlElement xmlElement)
        {
            DbQueryResult result;
            result = DbConnectionFactory.OpenConnection(connectString, out _connection);
            // If opening fails, no query runs and the open result is returned unchanged.
            if (result.Code == CodeType.COMMON.SUCCESS)
            {
                try
                {
                    bool isDbContains = false;
                    using (var command = new NpgsqlCommand("SELECT datname FROM pg_catalog.pg_database", _connection))
                    {
                        using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            // C# string equality is ordinal and case-sensitive, so "Sales" and
                            // "sales" count as different databases.
                            if (reader[0].ToString() == dbName)
                            {   
                                isDbContains = true;
                                break;
                            }
                        }
                    }
                   
                    if (!isDbContains)
                    {
                        // Slots 0 and 1 hold name and owner. Later slots hold the values of all
                        // other attributes except template, in document order.
                        var paramsArray = new List<object> {dbName, owner};

                        /// Search all optional parameters in XmlElemnt
                        /// And add each parameter to paramsArray
                        foreach (XmlAttribute attributesCollection in xmlElement.Attributes)
                        {
                            if (attributesCollection.Name != "name" && attributesCollection.Name != "owner" && attributesCollection.Name != "template")
                            {
                                // Values go into the SQL verbatim, so an attribute must hold a
                                // whole option, e.g. ENCODING 'UTF8' yields CREATE DATABASE "a"
                                // WITH OWNER = "u" ENCODING 'UTF8'.
                                paramsArray.Add(attributesCollection.Value);
                            }
                        }

                        var formatArgs = paramsArray.ToArray();
                        // Doubling embedded quotes keeps the name inside its quoted identifier,
                        // e.g. my"db becomes "my""db".
                        formatArgs[0] = dbName.Replace("\"", "\"\"");
                        formatArgs[1] = owner == null ? null : owner.Replace("\"", "\"\"");

                        /// Creating database with needed params
                        using (var command = new NpgsqlCommand(string.Format("CREATE DATABASE \"{0}\" WITH OWNER = \"{1}\" {2}", formatArgs[0], formatArgs[1], string.Join(" ", formatArgs.Skip(2))), _connection))
                        {
                            command.ExecuteNonQuery();
                        }
                        
                        /// Copy the version of all tables from the template attribute
                        /// to the created database.
                        string dbTemplateName = xmlElement.Attributes["template"].Value;
                        // PostgreSQL accepts a database-qualified table name only for the current
                        // database, so the connection must move to dbName before the update.
                        _connection.ChangeDatabase(dbName);
                        SetDbVersion(dbName, dbTemplateName, _connection);
                    }
                }
                catch (NpgsqlException ex)
                {
                    // Only the error details are recorded, so a database already created before
                    // the failure stays in place.
                    result.SetFields(ex.Code, ex.Message, "CREATE_DATABASE_ERROR", ex.Detail, ex.ErrorSql);
                }

                DbConnectionFactory.CloseConnection(_connection);
            }

            return result;
        }
        /// <summary>
        /// Set all the versions of tables to the given version.
        /// </summary>
        /// <param name="dbName"></param>
        /// <param name="version"></param>
        /// <param name="connection"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetDbVersion(string dbName, string version, NpgsqlConnection connection)
        {
            // Updates every row of "Tables", with no filter. Binding the version as Unknown lets
            // the server infer the column's type.
            using (var command = new NpgsqlCommand(string.Format("UPDATE \"{0}\".public.\"Tables\" SET \"Version\" = @version", dbName == null ? null : dbName.Replace("\"", "\"\"")), connection))
            {
                command.Parameters.AddWithValue("version", NpgsqlDbType.Unknown, version);
                command.ExecuteNonQuery();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetDbVersion(string dbName, string version, string connectStr)
        {
            // Appending Database=dbName makes the connection target that database, as the
            // qualified table name in the update requires.
            using (var connection = new NpgsqlConnection(DbConnectionStringBuilder.GetConnectionString(string.Format("{0};Database={1}", connectStr, dbName))))
            {
                connection.Open();
                SetDbVersion(dbName, version, connection);
                connection.Close();
            }
        }
    }
}
