/*
 * Checks that CreateBackup and RestoreBackup write the script file backup_dbname_mode.cmd in the
 * current directory from the connection list's user, password, host, port and database plus the
 * backup path. The test switches to a fresh temporary folder, so reading the file sees only this
 * run's output, and switches back afterwards.
 */
using System.IO;
using Xunit;

namespace DatabaseWorker.Tests
{
    public class BackupTests
    {
        [Fact]
        public void BackupAndRestoreWriteTheirScriptWithTheCallsValues()
        {
            string before = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Server.NewFolder());
            try
            {
                // Linux has no command interpreter for the .cmd: the start is refused and the script stays.
                Assert.Equal("Operation failed. Error:", DbBackupWorker.CreateBackup("usr;pw;dbhost;5999;shop", "/tmp/shop.backup").Code);
                // The backup script has to be read before RestoreBackup runs, because the restore
                // writes to the same file name and replaces it.
                string backup = File.ReadAllText("backup_dbname_mode.cmd");
                DbBackupWorker.RestoreBackup("usr;pw;dbhost;5999;shop", "/tmp/shop.backup");
                string restore = File.ReadAllText("backup_dbname_mode.cmd");

                Assert.Contains("set PGPASSWORD=pw", backup);
                Assert.Contains("pg_dump -h dbhost -p 5999 -U usr -F c -f \"/tmp/shop.backup\" shop", backup);
                Assert.Contains("pg_restore -h dbhost -p 5999 -U usr -d shop -c \"/tmp/shop.backup\"", restore);
            }
            finally
            {
                // This runs in finally so a failed assertion still restores the process-wide
                // current directory for the tests that follow.
                Directory.SetCurrentDirectory(before);
            }
        }
    }
}
