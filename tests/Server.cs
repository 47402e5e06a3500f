using System;
using System.IO;
using System.IO.Compression;
using Npgsql;
using Xunit;

// DbRoleCreator and DbParser keep their connection in a static field: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DatabaseWorker.Tests
{
    /// <summary>
    /// The server that .ci/run starts, named by the connection list in DBWORKER_CONNECTION;
    /// its database holds src/schema.sql.
    /// </summary>
    internal static class Server
    {
        public static readonly string List = Environment.GetEnvironmentVariable("DBWORKER_CONNECTION")
            ?? throw new InvalidOperationException("DBWORKER_CONNECTION is not set");

        /// <summary>
        /// The connection list with another database or password.
        /// </summary>
        public static string With(string database = null, string password = null, string user = null)
        {
            string[] parts = List.Split(';');
            parts[0] = user ?? parts[0];
            parts[1] = password ?? parts[1];
            parts[4] = database ?? parts[4];
            return string.Join(";", parts);
        }

        public static string User => List.Split(';')[0];

        public static string Database(string list) => list.Split(';')[4];

        public static string UniqueName(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N");

        public static object Scalar(string list, string sql)
        {
            using (var connection = new NpgsqlConnection(DbConnectionStringBuilder.GetConnectionString(list) + ";Pooling=false"))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Creates a database from the template (an empty one by default) and answers its connection list.
        /// </summary>
        public static string NewDatabase(string template = "template1")
        {
            string name = UniqueName("db");
            NpgsqlConnection.ClearAllPools();
            Scalar(With("postgres"), string.Format("CREATE DATABASE {0} TEMPLATE \"{1}\"", name, template));
            return With(name);
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), UniqueName("dir"))).FullName;
        }

        public static void WriteZip(string path, params (string Name, byte[] Data)[] entries)
        {
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (Stream stream = archive.CreateEntry(entry.Name).Open())
                    {
                        stream.Write(entry.Data, 0, entry.Data.Length);
                    }
                }
            }
        }
    }
}
