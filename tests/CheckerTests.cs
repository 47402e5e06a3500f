/*
 * Runs DbCreator.CreateDatabase, DbChecker.CheckDatabase and DbChecker.UpdateDbStructure against
 * the server named by Server.List. Package builds the input folder these calls read: a package.zip
 * holding the database description XML, the update queries and the row data as a
 * BinaryFormatter-serialized Hashtable. Each test works on a database created just for it, or on a
 * copy of the connection list's database, and then reads the effects back with Server.Scalar. The
 * assertions cover the returned SQLSTATE or plain numeric codes as well as the tables, rows,
 * constraints, versions and folders that remain.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using Npgsql;
using Xunit;

namespace DatabaseWorker.Tests
{
    public class CheckerTests
    {
        /// <summary>
        /// Placeholders are column name, type, maxLen, nullable and primaryKey; length is always
        /// left empty.
        /// </summary>
        private const string Column = "<xs:complexType name=\"{0}\" type=\"{1}\" maxLen=\"{2}\" length=\"\" nullable=\"{3}\" primaryKey=\"{4}\"/>";

        /// <summary>
        /// A folder holding one package: its XML, its update queries and its rows.
        /// </summary>
        private static string Package(string dbVersion, string tables, string queries, Hashtable rows)
        {
            string folder = Server.NewFolder();
            // DbVersion and template both receive dbVersion, so the package's version and template
            // number always match.
            var properties = string.Format("<?xml version=\"1.0\"?>\n<Database xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" DbVersion=\"{0}\" template=\"{0}\">{1}</Database>", dbVersion, tables);
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, rows);
                Server.WriteZip(Path.Combine(folder, "package.zip"), ("dbProperties.xml", Encoding.UTF8.GetBytes(properties)),
                    ("dbQuery.xml", Encoding.UTF8.GetBytes(queries)), ("Hashtable.Bin", stream.ToArray()));
            }

            return folder;
        }

        [Fact]
        public void CreateDatabaseCopiesTheTemplateAndSetsItsTableVersions()
        {
            // The template is a copy of the connection list's database, so it already has the
            // "Tables" table that the next line fills.
            string template = Server.NewDatabase(Server.Database(Server.List));
            Server.Scalar(template, "INSERT INTO \"Tables\" VALUES ('t', 1)");
            string name = Server.UniqueName("db");
            var document = new XmlDocument();
            document.LoadXml(string.Format("<database template=\"7\" options=\"TEMPLATE = {0}\" limit=\"CONNECTION LIMIT = 5\"/>", Server.Database(template)));

            Assert.Equal("00000", new DbCreator().CreateDatabase(Server.With("postgres"), name, Server.User, document.DocumentElement).Code);
            document.DocumentElement.SetAttribute("template", "9");
            Assert.Equal("00000", new DbCreator().CreateDatabase(Server.With("postgres"), name, Server.User, document.DocumentElement).Code);

            Assert.Equal(7, Server.Scalar(Server.With(name), "SELECT \"Version\" FROM \"Tables\""));
            Assert.Equal(Server.User, Server.Scalar(Server.List, string.Format("SELECT pg_get_userbyid(datdba)::text FROM pg_database WHERE datname = '{0}'", name)));
            Assert.Equal(5, Server.Scalar(Server.List, string.Format("SELECT datconnlimit FROM pg_database WHERE datname = '{0}'", name)));
        }

        [Fact]
        public void CheckDatabaseCreatesFillsAndConstrainsThePackageTables()
        {
            string list = Server.NewDatabase();
            // city has a serial primary key and a Key on name, which should become a unique
            // constraint; person has a UniqueKey on city_id that points at city(id) with cascading
            // actions, which should become a foreign key.
            string tables = "<Table name=\"city\">" + string.Format(Column, "id", "serial", "", "false", "true") + string.Format(Column, "name", "varchar", "50", "true", "false")
                + "<xs:sequence><xs:element name=\"Key\" value=\"name\"/></xs:sequence></Table>"
                + "<Table name=\"person\">" + string.Format(Column, "id", "serial", "", "false", "true") + string.Format(Column, "city_id", "int4", "", "true", "false")
                + "<xs:sequence><xs:element name=\"UniqueKey\" value=\"city_id\" refername=\"city\" referattr=\"id\" ondelete=\"CASCADE\" onupdate=\"CASCADE\"/></xs:sequence></Table>";
            // The rows hold only the non-serial columns: "O'Hare" for city.name, with a quote that
            // must survive escaping, and "1" for person.city_id, which matches the city row's
            // serial id of 1.
            var rows = new Hashtable
            {
                { "city", new List<List<string>> { new List<string> { "O'Hare" } } },
                { "person", new List<List<string>> { new List<string> { "1" } } },
            };
            string folder = Package("1", tables, "", rows);
            string kept = Directory.CreateDirectory(Path.Combine(folder, "kept")).FullName;

            Assert.Equal("00000", new DbChecker().CheckDatabase(list, Server.Database(list), Server.User, folder).Code);

            Assert.Equal("O'Hare", Server.Scalar(list, "SELECT name FROM city"));
            Assert.Equal(1, Server.Scalar(list, "SELECT city_id FROM person"));
            // "fu" means exactly one foreign key and one unique constraint exist in public;
            // primary keys ('p') are filtered out.
            Assert.Equal("fu", Server.Scalar(list, "SELECT string_agg(contype::text, '' ORDER BY contype) FROM pg_constraint WHERE contype IN ('f', 'u') AND connamespace = 'public'::regnamespace"));
            Assert.Equal(new[] { kept }, Directory.GetDirectories(folder));

            // The tables now exist: each is checked against its description.
            string city = "<Table name=\"city\">" + string.Format(Column, "id", "int4", "", "false", "true") + string.Format(Column, "name", "varchar", "{0}", "true", "false") + "</Table>";
            // With the tables now present, a description of int4 id and varchar(50) matches what
            // was created, since serial is stored as int4, and the call answers 00000. A maxLen of
            // 60 does not match, and the call answers "1".
            Assert.Equal("00000", new DbChecker().CheckDatabase(list, Server.Database(list), Server.User, Package("1", string.Format(city, 50), "", new Hashtable())).Code);
            Assert.Equal("1", new DbChecker().CheckDatabase(list, Server.Database(list), Server.User, Package("1", string.Format(city, 60), "", new Hashtable())).Code);
        }

        [Fact]
        public void CheckDatabaseWithANewerPackageRunsItsQueriesAndSetsTheVersion()
        {
            // The named database is not the connection list's own.
            string target = Server.NewDatabase(Server.Database(Server.List));
            // The copy starts at db_version '1' and "Tables" version 1, so both packages of
            // version 2 count as newer.
            Server.Scalar(target, "INSERT INTO db_version VALUES ('1'); INSERT INTO \"Tables\" VALUES ('t', 1)");
            string failing = Package("2", "", "INSERT INTO missing VALUES (1)", new Hashtable());
            string folder = Package("2", "", "CREATE TABLE added (a text);\nINSERT INTO added VALUES ('x')", new Hashtable());

            Assert.Equal("42P01", new DbChecker().CheckDatabase(Server.List, Server.Database(target), Server.User, failing).Code);
            Assert.Equal(1, Server.Scalar(target, "SELECT \"Version\" FROM \"Tables\""));
            Assert.Equal("00000", new DbChecker().CheckDatabase(Server.List, Server.Database(target), Server.User, folder).Code);

            Assert.Equal("x", Server.Scalar(target, "SELECT a FROM added"));
            Assert.Equal(2, Server.Scalar(target, "SELECT \"Version\" FROM \"Tables\""));
        }

        [Fact]
        public void UpdateDbStructureRunsTheQueriesAndStopsAtTheFirstFailure()
        {
            string list = Server.NewDatabase();
            string file = Path.Combine(Server.NewFolder(), "update.sql");
            // The three statements are on separate lines; the second one refers to a table that
            // does not exist.
            File.WriteAllText(file, "CREATE TABLE u (a text);\nINSERT INTO missing VALUES (1);\nINSERT INTO u VALUES ('x')");

            Assert.Equal("42P01", new DbChecker().UpdateDbStructure(list, file).Code);
            // count(*) succeeds, so the CREATE TABLE before the failure was kept; the zero count
            // shows that the INSERT after the failure never ran.
            Assert.Equal(0L, Server.Scalar(list, "SELECT count(*) FROM u"));
        }

        [Fact]
        public void CheckDatabaseOnAMissingFolderAnswers3()
        {
            // A package folder that does not exist answers the plain code "3" instead of a
            // SQLSTATE.
            Assert.Equal("3", new DbChecker().CheckDatabase(Server.List, "x", Server.User, Path.Combine(Server.NewFolder(), "missing")).Code);
        }
    }
}
