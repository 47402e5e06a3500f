using Npgsql;
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Data;
using System.Collections;
using System.IO.Compression;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
namespace DatabaseWorker
{
    /// <summary>
    /// Unpacks database packages, compares their versions with the working db
    /// Then creates or updates the database and returns the response
    /// </summary>
    public class DbChecker
    {
        /// <summary>
        /// property to hold the working db sql connection
        /// </summary>
        private NpgsqlConnection connect;

        /// <summary>
        /// Unpacks every database package in the folder and creates or updates the database from it
        /// </summary>
        /// <param name="String connectString"> working db connection string </param>
        /// <param name="string dbName"> name of the database</param>
        /// <param name="string owner"> owner of the database</param>
        /// <param name="string path"> path to the folder where db files are stored </param>
        /// <returns> query result </returns>
        public DbQueryResult CheckDatabase(string connectString, string dbName, string owner, string path)
        {
            DbQueryResult queryResult = new DbQueryResult();
            try
            {
                // Packages are handled in the order Directory.GetFiles returns them, and each
                // one's outcome depends on the version the database reports at that moment.
                List<string> files = Directory.GetFiles(path, "*.zip").ToList();
                string dbPath = "";
                foreach (string file in files)
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    string dbpath = string.Format(@"{0}\{1}", path, name);
                    // ZipFile.ExtractToDirectory throws if a file it would write already exists,
                    // so a folder left by an earlier run is removed first.
                    if (Directory.Exists(dbpath))
                        Directory.Delete(dbpath, true);
                    ZipFile.ExtractToDirectory(file, dbpath);
                    string dbfile = string.Format(@"{0}\dbProperties.xml", dbpath, name);
                    string queryfile = string.Format(@"{0}\dbQuery.xml", dbpath, name);
                    Hashtable hstable = new Hashtable();
                    using (FileStream fs = new FileStream(string.Format(@"{0}\Hashtable.Bin", dbpath), FileMode.Open))
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        // The binder rejects every type outside the list HashtableBinder allows
                        // with a SerializationException, which none of the catch blocks below
                        // handle.
                        formatter.Binder = new HashtableBinder();
                        hstable = (Hashtable)formatter.Deserialize(fs);
                        fs.Close();
                    }
                    XmlDocument doc = new XmlDocument();
                    doc.Load(dbfile);
                    string version = "";
                    // Any failure to read the version (no database, no db_version table, no rows)
                    // leaves version as "", which means there is no database to update.
                    try
                    {
                        DataTable table = new DataTable();
                        using (var conn = new NpgsqlConnection(
                            DbConnectionStringBuilder.GetConnectionString(string.Format("{0};Database={1}", connectString, dbName)))) // builds new connection to check db version
                        using (var adapter = new NpgsqlDataAdapter(string.Format("select db_version from db_version", dbName), conn))
                        {
                            adapter.Fill(table);
                        }
                        version = table.Rows[0].ItemArray[0].ToString();
                    }
                    catch (System.Exception)
                    {
                        version = "";
                    }
                    string docVersion = doc.DocumentElement.Attributes["DbVersion"].Value;
                    // This is a string comparison, not a numeric one, and "" sorts before any
                    // non-empty version.
                    int value = String.Compare(version, docVersion);
                    if (value > 0) // version in db is greater than in the file
                    {
                        // Remembers the description of the newest package that is still older than
                        // the database, so a later update can first create the tables that
                        // description has.
                        dbPath = dbfile;
                        continue;
                    }
                    // The database exists but is older than this package. Missing tables are
                    // created from the remembered description, then the package's queries run. The
                    // version is stored only when both steps succeed.
                    if (value < 0 && version != "")
                    {
                        if (dbPath != "")
                        {
                            queryResult = CreateDatabase(connectString, dbPath, dbName, owner, hstable);
                        }
                        // When no description was remembered, this tests the result left by the
                        // previous package or the initial result.
                        if (queryResult.Code == CodeType.COMMON.SUCCESS)
                            queryResult = UpdateDbStructure(string.Format("{0};Database={1}", connectString, dbName), queryfile);
                        if (queryResult.Code != CodeType.COMMON.SUCCESS)
                            break;
                        DbCreator.SetDbVersion(dbName, docVersion, connectString);
                    }
                    // Also runs when the versions are equal and when there is no database. It
                    // creates missing tables and checks the existing ones against this package's
                    // description.
                    queryResult = CreateDatabase(connectString, dbfile, dbName, owner, hstable);
                    if (queryResult.Code != CodeType.COMMON.SUCCESS)
                        break;
                }
            }
            catch (NpgsqlException nex)
            {
                queryResult.SetFields(nex.Code, nex.Message, "DB error", nex.Detail, nex.ErrorSql);
            }
            catch (FileNotFoundException fileEx)
            {
                queryResult.SetFields("2", fileEx.Message, "file not found", fileEx.FileName, "");
            }
            catch (DirectoryNotFoundException dirEx)
            {
                queryResult.SetFields("3", dirEx.Message, "directory not found", "", "");
                // Returns before the cleanup, because listing the same missing folder there would
                // throw again.
                return queryResult;
            }
            // Only folders that have a sibling .zip, which are the extraction folders, are
            // removed. Other folders in path stay. Exceptions not caught above skip this cleanup.
            string[] dirs = Directory.GetDirectories(path).Where(dir => File.Exists(dir + ".zip")).ToArray();
            for (int i = 0; i < dirs.Length; i++)
            {
                //remove database folder
                Directory.Delete(dirs[i], true);
            }
            return queryResult;
        }

        /// <summary>
        /// Checks over the existing table and an sql-table
        /// Takes XML-object of table
        /// Reads all table columns names, types, nullable, and max length from the database
        /// Compares them to the table's attributes and reports the first mismatch or the missing columns
        /// </summary>
        /// <param name="DbTable table"> object of table to get it's parameters </param>
        /// <returns> query result </returns>
        private DbQueryResult CheckTable(DbTable table)
        {
            DbQueryResult queryResult = new DbQueryResult();
            try
            {
                // The fifth selected column is a literal null, so the "NULL" branch below always
                // puts DBNull into the length slot.
                using (NpgsqlCommand cmd = new NpgsqlCommand("select column_name, is_nullable, udt_name, character_maximum_length, null, numeric_precision " +
                    "from information_schema.columns where table_schema = current_schema() and table_name = @tableName", connect)
                    { Parameters = { new NpgsqlParameter("tableName", table.Name) } })
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    List<string> attrInDb = new List<string>();
                    bool isValid = true;
                    // The loop stops after the first mismatching column, so only that column is
                    // reported.
                    while (reader.Read() & isValid)
                    {
                        object[] paramStr = new object[6];
                        reader.GetValues(paramStr);
                        // information_schema reports is_nullable as "YES" or "NO". It is mapped to
                        // "true" or "false" so Convert.ToBoolean can parse it in CompareAttribute.
                        paramStr[1] = paramStr[1].ToString() == "YES" ? "true" : "false";
                        attrInDb.Add(paramStr[0].ToString());
                        if (paramStr[2].ToString() == "NULL")
                        {
                            paramStr[3] = paramStr[4];
                        }
                        else if (paramStr[2].ToString() == "numeric" || paramStr[2].ToString() == "decimal")
                        {
                            // For numeric and decimal columns the precision stands in for the
                            // length, e.g. numeric(10,2) is compared as "10".
                            paramStr[3] = paramStr[5];
                        }
                        DbAttribute attribute = table.Attributes.Find(attr => attr.AttributeName == paramStr[0].ToString());
                        if (attribute != null)
                        {
                            if (attribute.DataType == "nvarchar")
                            {
                                // This changes the attribute of the table object itself, so later
                                // uses of it see "text".
                                attribute.DataType = "text";
                            }
                            isValid = CompareAttribute(attribute, paramStr);
                            if (!isValid)
                            {
                                queryResult.SetFields("1", string.Format("Table {0}, atribute {1}", table.Name, attribute.AttributeName), "Wrong attribute", "", "");
                            }
                        }
                    }
                    // Extra columns in the database also make the counts differ. In that case the
                    // missing list can be empty.
                    if (attrInDb.Count != table.Attributes.Count & isValid)
                    {
                        List<string> missing = table.Attributes.Where(attr => attrInDb.IndexOf(attr.AttributeName) == -1)
                            .Select(attr => attr.AttributeName).ToList();
                        queryResult.SetFields("Column", string.Format("table {0} with columns {1} {2}",
                                         table.Name, missing.Count > 3 ? "amount " : missing.Count == 1 ? "amoun" : "a", string.Join("; ", missing)),
                                         "Column count Error", "", "");
                    }
                }
            }
            catch (NpgsqlException nex)
            {
                queryResult.SetFields(nex.Code, nex.Message, "DB error", nex.Detail, nex.ErrorSql);
            }
            return queryResult;
        }

        /// <summary>
        /// Compares the table attribute with the column description read from the database
        /// </summary>
        /// <param name="DbAttribute attribute"> attribute of the table </param>
        /// <param name="object[] paramStr"> name, nullable, type and max length of the column </param>
        /// <returns> true if they match </returns>
        private bool CompareAttribute(DbAttribute attribute, object[] paramStr)
        {
            // Non-character columns have no maximum length. Turning DBNull into "" lets them match
            // an empty MaxLen.
            if (paramStr[3] is DBNull)
            {
                paramStr[3] = "";
            }
            if (attribute.AttributeName != paramStr[0].ToString())
                return false;
            if (attribute.IsNullable != Convert.ToBoolean(paramStr[1]))
                return false;
            if (attribute.DataType != paramStr[2].ToString() &&
                !(attribute.DataType == "integer" && paramStr[2].ToString() == "int4"))
                return false;
            // The length is compared as text, e.g. 255 from the database must match MaxLen "255".
            return attribute.MaxLen == paramStr[3].ToString();
        }

        /// <summary>
        /// Creates database from xml file
        /// Creates the tables that are missing, fills them with the stored rows and adds their constraints
        /// Existing tables are checked against their description
        /// </summary>
        /// <param name="string connectString"> working db connection string </param>
        /// <param name="string dbFile"> path to the xml file of the database </param>
        /// <param name="string dbName"> name of the database</param>
        /// <param name="string owner"> owner of the database</param>
        /// <param name="Hashtable tables"> rows of the tables by table name </param>
        /// <returns> query result </returns>
        private DbQueryResult CreateDatabase(string connectString, string dbFile, string dbName, string owner, Hashtable tables)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(dbFile);
            DbQueryResult queryResult = new DbCreator().CreateDatabase(connectString, dbName, owner, doc.DocumentElement);
            // 42P04 is the PostgreSQL code for an existing database. That case goes on to check
            // and complete the tables.
            if (queryResult.Code != CodeType.COMMON.SUCCESS && queryResult.Code != "42P04")
                return queryResult;
            string dbConnectString = string.Format("{0};Database={1}", connectString, dbName);
            // Sets the connect field that GetTables and CheckTable use. The finally block closes
            // it.
            queryResult = DbConnectionFactory.OpenConnection(dbConnectString, out connect);
            if (queryResult.Code != CodeType.COMMON.SUCCESS)
                return queryResult;
            try
            {
                List<string> existingTables = GetTables();
                // The second child node of the document is taken as the root, so exactly one node,
                // such as the XML declaration, must come before it.
                XmlNodeList tableNodes = doc.ChildNodes[1].SelectNodes("Table");
                // Holds one entry per table node in document order, because the constraint pass
                // below pairs them by position.
                List<bool> created = new List<bool>();
                foreach (XmlNode node in tableNodes)
                {
                    DbTable table = new DbTable(node);
                    // GetTables has no schema filter, so a table of the same name in any schema
                    // counts as existing.
                    if (existingTables.IndexOf(node.Attributes["name"].Value) > -1)
                    {
                        queryResult = CheckTable(table);
                        created.Add(false);
                    }
                    else
                    {
                        using (NpgsqlCommand cmd = new NpgsqlCommand(table.CreateCommand(), connect))
                        {
                            cmd.ExecuteNonQuery();
                        }
                        // Stored rows hold values only for the non-key columns, in attribute
                        // order.
                        List<string> columns = table.Attributes.Where(attribute => !attribute.IsPrimaryKey).ToList()
                            .Select(attr => attr.AttributeName).ToList();
                        // A missing entry or a value of another type gives null, and the table is
                        // left empty.
                        List<List<string>> rows = tables[node.Attributes["name"].Value] as List<List<string>>;
                        DbQueryExecutor queryExecutor = new DbQueryExecutor();
                        queryExecutor.ConnectToDb(dbConnectString);
                        if (rows != null && rows.Count > 0)
                        {
                            queryResult = queryExecutor.ExecuteNonQuery(DbQueryBuilder.InsertQuery(table, columns, rows));
                        }
                        queryExecutor.CloseConnection();
                        created.Add(true);
                    }
                    // A failed check or insert stops the loop, and then no constraints are added
                    // at all.
                    if (queryResult.Code != CodeType.COMMON.SUCCESS)
                        break;
                }
                // Constraints are added only after every new table exists and is filled. This lets
                // them refer to tables that come later in the file, and the inserted rows are not
                // checked against constraints while loading.
                if (queryResult.Code == CodeType.COMMON.SUCCESS)
                {
                    int index = 0;
                    foreach (XmlNode node in tableNodes)
                    {
                        if (created[index++])
                        {
                            DbTable table = new DbTable(node);
                            foreach (string constraint in table.Constraints)
                            {
                                using (NpgsqlCommand cmd = new NpgsqlCommand(string.Format("ALTER TABLE {0} ADD {1}", table.Name, constraint), connect))
                                {
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
            }
            catch (NpgsqlException nex)
            {
                queryResult.SetFields(nex.Code, nex.Message, "DB error", nex.Detail, nex.ErrorSql);
            }
            finally
            {
                DbConnectionFactory.CloseConnection(connect);
            }
            return queryResult;
        }

        /// <summary>
        /// Connects to the database and runs the queries of the update file until one fails
        /// </summary>
        /// <param name="String connectString"> working db connection string </param>
        /// <param name="string queryFile"> file with the queries separated by ';'</param>
        /// <returns> result of the last query, or of the first that failed </returns>
        public DbQueryResult UpdateDbStructure(string connectString, string queryFile) // throws NpgsqlException
        {
            DbQueryExecutor queryExecutor = new DbQueryExecutor();
            DbQueryResult queryResult = queryExecutor.ConnectToDb(connectString);
            if (queryResult.Code != CodeType.COMMON.SUCCESS)
                return queryResult;
            // Queries are split on every ';', so a single query must not contain ';' anywhere in
            // its text.
            string[] queries = File.ReadAllText(queryFile)
            .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < queries.Length; i++)
            {
                string query = queries[i];
                queryResult = queryExecutor.ExecuteNonQuery(query.Trim('\r', '\n'));
                if (queryResult.Code != CodeType.COMMON.SUCCESS)
                    break;
            }
            queryExecutor.CloseConnection();
            return queryResult;
        }

        /// <summary>
        /// Gets all db's tables and returns them
        /// </summary>
        /// <returns> list of all tables </returns>
        private List<string> GetTables()
        {
            List<string> tables = new List<string>();
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT table_name FROM information_schema.tables", connect))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    tables.Add(reader[0].ToString());
                }
            }
            return tables;
        }

        /// <summary>
        /// Allows only the types a table rows hashtable consists of
        /// </summary>
        private sealed class HashtableBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType returns null for a type it cannot load, and that is rejected like a
                // type that is not allowed.
                Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
                if (type == null || !IsAllowed(type))
                    throw new SerializationException(string.Format("Type {0} is not allowed", typeName));
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // An array is allowed when its element type is allowed, e.g. string[].
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                // Of the generic types only List<T> is allowed, checked recursively, so
                // List<List<string>> passes.
                if (type.IsGenericType)
                    return type.GetGenericTypeDefinition() == typeof(List<>) && type.GetGenericArguments().All(IsAllowed);
                return type == typeof(Hashtable) || type == typeof(string) || type == typeof(object) || type.IsPrimitive
                    || (typeof(StringComparer).IsAssignableFrom(type) && type.Assembly == typeof(string).Assembly);
            }
        }
    }
}
