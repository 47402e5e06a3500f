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
            Server.Scalar(list, "CREATE TABLE city (code text PRIMARY KEY, name text);"
                + "CREATE TABLE person (code text PRIMARY KEY, city text REFERENCES city (code));"
                + "INSERT INTO city VALUES ('par', 'Paris'), ('rom', 'Rome'); INSERT INTO person VALUES ('ann', 'rom'), ('bob', 'par')");

            Hashtable tables;
            Assert.Equal("00000", DbParser.GetDataFromDb(list, out tables).Code);

            Assert.Equal(new[] { "city", "person" }, new SortedSet<string>(tables.Keys.Cast<string>()));
            Assert.Equal(new[] { "par", "rom" }, new SortedSet<string>(((List<List<string>>)tables["person"]).Select(row => row.Single())));
        }

        [Fact]
        public void GetDataFromDbWithAWrongPasswordAnswers28P01AndNoTables()
        {
            Hashtable tables;
            Assert.Equal("28P01", DbParser.GetDataFromDb(Server.With(password: "wrong"), out tables).Code);
            Assert.Empty(tables);
        }
    }
}
