/*
 * Checks DbParser.GetDataFromDb on a fresh database with one table, city, that three other tables
 * reference, and checks its answer when the login fails.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DatabaseWorker.Tests
{
    public class ParserTests
    {
        [Fact]
        public void GetDataFromDbReadsTheKeyColumnsOfEveryTable()
        {
            string list = Server.NewDatabase();
            // person has both its own primary key and a reference to city; visit and note carry
            // one city reference each, and note has no primary key at all.
            Server.Scalar(list, "CREATE TABLE city (code text PRIMARY KEY, name text);"
                + "CREATE TABLE person (code text PRIMARY KEY, city text REFERENCES city (code));"
                + "CREATE TABLE visit (id int PRIMARY KEY, city text REFERENCES city (code)); CREATE TABLE note (city text REFERENCES city (code));"
                + "INSERT INTO city VALUES ('par', 'Paris'), ('rom', 'Rome'); INSERT INTO person VALUES ('ann', 'rom'), ('bob', 'par');"
                + "INSERT INTO visit VALUES (1, 'rom'); INSERT INTO note VALUES ('par')");

            Hashtable tables;
            Assert.Equal("00000", DbParser.GetDataFromDb(list, out tables).Code);

            // Every table is returned, including city, which references nothing, and note, which
            // has no primary key.
            Assert.Equal(new[] { "city", "note", "person", "visit" }, new SortedSet<string>(tables.Keys.Cast<string>()));
            // person's rows are "par" and "rom", the values of its city reference, and not "ann"
            // and "bob" from its own primary key. Each row holds a single value.
            Assert.Equal(new[] { "par", "rom" }, new SortedSet<string>(((List<List<string>>)tables["person"]).Select(row => row.Single())));
            Assert.Equal("rom", ((List<List<string>>)tables["visit"]).Single().Single());
            Assert.Equal("par", ((List<List<string>>)tables["note"]).Single().Single());
        }

        [Fact]
        public void GetDataFromDbWithAWrongPasswordAnswers28P01AndNoTables()
        {
            Hashtable tables;
            Assert.Equal("28P01", DbParser.GetDataFromDb(Server.With(password: "wrong"), out tables).Code);
            // When the login fails, the out Hashtable is still assigned and empty rather than
            // null.
            Assert.Empty(tables);
        }
    }
}
