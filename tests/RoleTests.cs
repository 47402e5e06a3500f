/*
 * Runs each DbRoleCreator call against the server and reads its effect back from PostgreSQL
 * itself: logging in as the new role, calling has_table_privilege and has_sequence_privilege, or
 * querying pg_roles. Tests that need tables make their own database; the others use the shared
 * connection-list database and its userfacl and databasename tables.
 */
using System.Collections.Generic;
using Xunit;

namespace DatabaseWorker.Tests
{
    public class RoleTests
    {
        /// <summary>
        /// The check runs on the test's own connection, so it reports the privileges actually
        /// stored for the role and not what the code under test believes.
        /// </summary>
        private static bool CanSelect(string list, string role, string table)
        {
            return (bool)Server.Scalar(list, string.Format("SELECT has_table_privilege('{0}', '{1}', 'SELECT')", role, table));
        }

        [Fact]
        public void CreateRoleLogsInAndChangePasswordTakesTheNewPassword()
        {
            string role = Server.UniqueName("Role");

            Assert.Equal("00000", DbRoleCreator.CreateRole(Server.List, role, "first'pw").Code);
            // current_user comes back with the mixed-case name, so the role was created under its
            // exact name; the quote in "first'pw" checks that the password is escaped.
            Assert.Equal(role, Server.Scalar(Server.With(user: role, password: "first'pw"), "SELECT current_user"));

            Assert.Equal("00000", DbRoleCreator.ChangePassword(Server.List, role, "second").Code);
            Assert.Equal(role, Server.Scalar(Server.With(user: role, password: "second"), "SELECT current_user"));
        }

        [Fact]
        public void CreateGroupGrantsOnASchemaOrOnTables()
        {
            string list = Server.NewDatabase();
            Server.Scalar(list, "CREATE TABLE t (a text)");
            string schemaGroup = Server.UniqueName("Group");
            string tableGroup = Server.UniqueName("Group");

            // The schema form takes a schema name and no table list; the table form on the next
            // line takes an empty schema and names the tables.
            Assert.Equal("00000", DbRoleCreator.CreateGroup(list, schemaGroup, "public", null).Code);
            Assert.Equal("00000", DbRoleCreator.CreateGroup(list, tableGroup, "", new List<string> { "t" }).Code);

            Assert.True(CanSelect(list, schemaGroup, "t"));
            Assert.True(CanSelect(list, tableGroup, "t"));
        }

        [Fact]
        public void GrantAndRevokeInEachForm()
        {
            string list = Server.NewDatabase();
            Server.Scalar(list, "CREATE TABLE t (id serial, a text)");
            string role = Server.UniqueName("Role");
            // The role is made directly here, so the grants below are tested apart from
            // CreateRole.
            Server.Scalar(list, "CREATE ROLE \"" + role + "\"");
            var tables = new List<string> { "t" };
            var select = new List<string> { "SELECT" };

            Assert.Equal("00000", DbRoleCreator.GrantPermissions(list, role, "public").Code);
            Assert.True(CanSelect(list, role, "t"));
            Assert.Equal("00000", DbRoleCreator.RevokePermissions(list, role, "public").Code);
            Assert.False(CanSelect(list, role, "t"));

            Assert.Equal("00000", DbRoleCreator.GrantPermissions(list, role, "TABLE", tables, select).Code);
            Assert.True(CanSelect(list, role, "t"));
            Assert.Equal("00000", DbRoleCreator.RevokePermissions(list, role, tables).Code);
            Assert.False(CanSelect(list, role, "t"));

            Assert.Equal("00000", DbRoleCreator.GrantPermissions(list, role, tables).Code);
            Assert.True(CanSelect(list, role, "t"));
            // The tables-only grant also gives USAGE on t_id_seq, the sequence behind the serial
            // id column.
            Assert.True((bool)Server.Scalar(list, string.Format("SELECT has_sequence_privilege('{0}', 't_id_seq', 'USAGE')", role)));
            Assert.Equal("00000", DbRoleCreator.RevokePermissions(list, role, "TABLE", tables, select).Code);
            Assert.False(CanSelect(list, role, "t"));
        }

        [Fact]
        public void DropRoleLeavesTheGroupsThatUserfaclListsAndDrops()
        {
            string group = Server.UniqueName("Group");
            string role = Server.UniqueName("Role");
            // The role is a member of the group, and userfacl names the group.
            Server.Scalar(Server.List, string.Format("CREATE ROLE \"{0}\"; CREATE ROLE \"{1}\" IN ROLE \"{0}\"; INSERT INTO userfacl VALUES ('{0}')", group, role));

            Assert.Equal("00000", DbRoleCreator.DropRole(Server.List, role).Code);
            Assert.Equal(0L, Server.Scalar(Server.List, string.Format("SELECT count(*) FROM pg_roles WHERE rolname = '{0}'", role)));

            // userfacl lives in the shared database, so the row is removed to keep it from
            // reaching later tests.
            Server.Scalar(Server.List, "DELETE FROM userfacl");
        }

        [Fact]
        public void GetUserListAnswersTheNamesInDatabasename()
        {
            string user = Server.UniqueName("user");
            // databasename is in the shared database, so the list may hold other names; the test
            // checks only that its own name is included.
            Server.Scalar(Server.List, string.Format("INSERT INTO databasename VALUES ('{0}')", user));

            List<string> users;
            Assert.Equal("00000", DbRoleCreator.GetUserList(Server.List, out users).Code);
            Assert.Contains(user, users);
            Assert.Equal("28P01", DbRoleCreator.GetUserList(Server.With(password: "wrong"), out users).Code);
        }

        [Fact]
        public void AnExistingRoleOrAMissingOneAnswersItsSqlState()
        {
            // The connecting user already exists (42710, duplicate_object), and a role that was
            // never created cannot be dropped (42704, undefined_object).
            Assert.Equal("42710", DbRoleCreator.CreateRole(Server.List, Server.User, "x").Code);
            Assert.Equal("42704", DbRoleCreator.DropRole(Server.List, Server.UniqueName("missing")).Code);
        }
    }
}
