/*
 * Checks DbTable and DbAttribute parsing, DbTableWorker.GetTablesFromDb and DbQueryBuilder by
 * running the SQL they generate on fresh databases and reading pg_constraint or the stored rows
 * back. Run executes a table's create command first and only then adds each of its constraints
 * with ALTER TABLE, so foreign keys need their referenced table to exist already. ConstraintTypes
 * sums up the created constraints as a sorted string of contype letters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DatabaseWorker.Tests
{
    public class TableTests
    {
        private static void Run(string list, DbTable table)
        {
            Server.Scalar(list, table.CreateCommand());
            table.Constraints.ForEach(constraint => Server.Scalar(list, string.Format("ALTER TABLE {0} ADD {1}", table.Name, constraint)));
        }

        private static string ConstraintTypes(string list, string table)
        {
            return Server.Scalar(list, string.Format("SELECT string_agg(contype::text, '' ORDER BY contype) FROM pg_constraint WHERE conrelid = '{0}'::regclass", table)) as string;
        }

        [Fact]
        public void TableFromTextCreatesItsKeys()
        {
            string list = Server.NewDatabase();
            // The header line holds the table name and a keyword, and each column line is
            // name|type|maxLen|nullable|primaryKey. The keyword line then opens the constraint
            // lines, here "key|name".
            var city = new DbTable("City CONSTRAINT\nid|varchar|10|false|true\nname|varchar|50|true|false\nCONSTRAINT\nkey|name");
            var person = new DbTable("person FOREIGN KEY\nid|varchar|10|false|true\ncity_id|varchar|10|true|false\nFOREIGN KEY\nuniquekey|city|city_id|id|cascade|cascade");

            Run(list, city);
            Run(list, person);

            // "City" is stored as "city", and maxLen 50 makes the full type varchar(50).
            Assert.Equal("city", city.Name);
            Assert.Equal("varchar(50)", city.GetAttribute("name").FullDataType);
            // "pu" is city's primary key on id plus the unique key on name; "fp" is person's
            // primary key plus its foreign key to city.
            Assert.Equal("pu", ConstraintTypes(list, "city"));
            Assert.Equal("fp", ConstraintTypes(list, "person"));
        }

        [Fact]
        public void TableWithoutPrimaryKeyIsCreated()
        {
            string list = Server.NewDatabase();

            Run(list, new DbTable("notes CONSTRAINT\ntext|varchar|20|true|false\nn|int4||true|false"));

            Assert.Null(ConstraintTypes(list, "notes"));
        }

        [Fact]
        public void AttributeFieldThatIsNotABooleanThrows()
        {
            // "yes" stands where the nullable boolean is expected and is rejected with
            // FormatException.
            Assert.Throws<FormatException>(() => DbAttribute.CreateFromString("id|varchar|10|yes|false"));
        }

        [Fact]
        public void GetTablesFromDbReadsTheModelArchiveAndRemovesTheExtractedFolder()
        {
            string folder = Server.NewFolder();
            string model = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Модель xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><Структура_данных><Логическая_структура>"
                + "<Таблица name=\"city\"><xs:complexType name=\"id\" type=\"serial\" maxLen=\"\" length=\"\" nullable=\"false\" primaryKey=\"true\"/>"
                + "<xs:complexType name=\"name\" type=\"varchar\" maxLen=\"\" length=\"50\" nullable=\"true\" primaryKey=\"false\"/>"
                + "<xs:sequence><xs:element name=\"Key\" value=\"name\"/></xs:sequence></Таблица>"
                + "<Таблица name=\"person\"><xs:complexType name=\"city_id\" type=\"int4\" maxLen=\"\" length=\"\" nullable=\"true\" primaryKey=\"false\"/>"
                + "<xs:sequence><xs:element name=\"UniqueKey\" value=\"city_id\" refername=\"city\" referattr=\"id\" ondelete=\"CASCADE\" onupdate=\"NO ACTION\"/></xs:sequence></Таблица>"
                + "</Логическая_структура></Структура_данных></Модель>";
            // The model is packed as model.ldm inside model.arh, the archive GetTablesFromDb
            // extracts from the folder.
            Server.WriteZip(Path.Combine(folder, "model.arh"), ("model.ldm", Encoding.UTF8.GetBytes(model)));
            string kept = Directory.CreateDirectory(Path.Combine(folder, "kept")).FullName;

            List<DbTable> tables = DbTableWorker.GetTablesFromDb(folder);

            Assert.Equal(new[] { "city", "person" }, tables.Select(table => table.Name));
            // An empty maxLen with length 50 still yields varchar(50); nullable="false" adds "not
            // null", and the primary key flag does not appear in the column text.
            Assert.Equal(new[] { "id serial not null", "name varchar(50)" }, tables[0].Attributes.Select(attribute => attribute.ToString()));
            // The Key element becomes a unique constraint named key0, with tab indentation in the
            // constraint text.
            Assert.Equal("\t\t\tCONSTRAINT key0 UNIQUE(name)", tables[0].Constraints.Single());
            Assert.Equal("\t\t\tFOREIGN KEY(city_id) REFERENCES city(id) ON DELETE CASCADE ON UPDATE NO ACTION", tables[1].Constraints.Single());
            Assert.Equal(new[] { kept }, Directory.GetDirectories(folder));
        }

        [Fact]
        public void QueryBuilderTextsRunOnTheServer()
        {
            string list = Server.NewDatabase();
            var table = new DbTable("items CONSTRAINT\ncode|varchar|10|false|true\nnote|varchar|20|true|false");
            Server.Scalar(list, table.CreateCommand() + "ALTER TABLE items ALTER note SET DEFAULT 'none';");
            var fields = new List<string> { "code", "note" };

            // Inserting "a'b" checks quote escaping, and the empty note ends up as 'none', which
            // means an empty value is left to the column default.
            Server.Scalar(list, DbQueryBuilder.InsertQuery(table, fields, new Hashtable { { "code", "a'b" }, { "note", "" } }));
            Server.Scalar(list, DbQueryBuilder.InsertQuery(table, fields, new List<List<string>> { new List<string> { "c", "x" }, new List<string> { "d", "y" } }));
            // The values are passed already quoted, with " =" as the comparison, so this sets note
            // to 'z' on the row whose code is 'c'.
            Server.Scalar(list, DbQueryBuilder.UpdateQuery("items", new List<string> { "note" }, new Hashtable { { "note", "'z'" } },
                new List<string> { "code" }, new Hashtable { { "code", " =" } }, new Hashtable { { "code", "'c'" } }, new Hashtable { { "code", "" } }));
            Server.Scalar(list, DbQueryBuilder.DeleteQuery("items", new List<string> { "code" },
                new Hashtable { { "code", " =" } }, new Hashtable { { "code", "'d'" } }, new Hashtable { { "code", "" } }));

            // Expected rows: a'b with the default note, c updated to z, and d gone after the
            // delete.
            Assert.Equal("a'b=none;c=z", Server.Scalar(list, "SELECT string_agg(code || '=' || note, ';' ORDER BY code) FROM items"));
        }
    }
}
