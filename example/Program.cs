/*
 * Takes one connection list as its only argument and passes it to DbRoleCreator.GetUserList and
 * then DbParser.GetDataFromDb, printing each call's code with the user names or the row count of
 * each returned table. A wrong argument count exits with 2. Otherwise the exit code is 0 only when
 * GetDataFromDb answers CodeType.COMMON.SUCCESS, and 1 in every other case.
 */
namespace DatabaseWorker.Example
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Takes a connection list user;password;host;port;database and prints the users that
    /// databasename holds and the key columns' data of every table.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example user;password;host;port;database");
                return 2;
            }

            List<string> users;
            DbQueryResult result = DbRoleCreator.GetUserList(args[0], out users);
            Console.WriteLine("GetUserList: {0} {1}", result.Code, string.Join(", ", users));

            Hashtable tables;
            result = DbParser.GetDataFromDb(args[0], out tables);
            Console.WriteLine("GetDataFromDb: {0} {1}", result.Code, result.Message);
            foreach (DictionaryEntry table in tables)
            {
                // Each table's value is cast to List<List<string>>, one inner list per row, so the
                // count printed is the number of rows read for that table.
                Console.WriteLine("  {0}: {1} rows", table.Key, ((List<List<string>>)table.Value).Count);
            }

            // The result of GetUserList has been overwritten by now, so a failed user listing is
            // printed but does not change the exit code.
            return result.Code == CodeType.COMMON.SUCCESS ? 0 : 1;
        }
    }
}
