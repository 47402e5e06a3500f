/*
 * Checks that DbConnectionStringBuilder.GetConnectionString opens the database named in the list's
 * fifth field, and that a wrong password reaches the caller as SQLSTATE 28P01 through
 * DbRoleCreator.CreateRole.
 */
using Npgsql;
using Xunit;

namespace DatabaseWorker.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectionListOpensAConnectionAndAWrongPasswordAnswers28P01()
        {
            using (var connection = new NpgsqlConnection(DbConnectionStringBuilder.GetConnectionString(Server.List)))
            {
                connection.Open();
                Assert.Equal(Server.Database(Server.List), connection.Database);
            }

            Assert.Equal("28P01", DbRoleCreator.CreateRole(Server.With(password: "wrong"), "nobody", "x").Code);
        }
    }
}
