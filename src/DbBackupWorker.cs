using System;
using System.Collections.Generic;
using System.IO;
using DatabaseWorker.Properties;

namespace DatabaseWorker
{
    /// <summary>
    /// Handles creation and restore of database backup using pg_dump and pg_restore
    /// </summary>
    public static class DbBackupWorker
    {
        /// <summary>
        /// Replaces place holders in script with actual values
        /// </summary>
        /// <param name="script"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private static string Inject(string script, Dictionary<string, string> parameters)
        {
            var result = script;
            foreach (var param in parameters)
            {
                // Placeholders take the form "{key}", e.g. "{port}" becomes "5432"; placeholders
                // with no matching key stay in the text.
                result = result.Replace(string.Format("{{{0}}}", param.Key), param.Value);
            }
            return result;
        }

        /// <summary>
        /// Executes command line file(.cmd or .bat).
        /// These files do not have code. They execute pg_dump or pg_restore.
        /// The content of the file is created on the fly and stored temporarily.
        /// It will be later deleted after execution.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="dbName"></param>
        /// <param name="path"></param>
        /// <param name="cmdScript"></param>
        /// <returns></returns>
        private static DbQueryResult ExecCmdScript(string username, string password, string host, string port, string dbName, string path, string cmdScript)
        {
            DbQueryResult resp = new DbQueryResult();
            try
            {
                var modeMap = new Dictionary<string, string>
                {
                    {"port", port},
                    {"dbName", dbName},
                    {"path", path},
                    {"username", username},
                    {"host", host},
                    {"password", password},
                };

                // Backup and restore both use this one fixed name in the current directory.
                var scriptFile = Directory.GetCurrentDirectory() + "\\backup_dbname_mode.cmd";

                {
                    var scriptText = Inject(cmdScript, modeMap);
                    var sw = File.CreateText(scriptFile);
                    sw.WriteLine("@echo off");
                    sw.WriteLine(scriptText);
                    // The file must be closed before the process starts so cmd reads the full
                    // script.
                    sw.Close();

                    using (var process = new System.Diagnostics.Process())
                    {
                        var args = process.StartInfo;
                        args.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        args.FileName = scriptFile;
                        args.UseShellExecute = false;
                        args.CreateNoWindow = false;
                        process.Start();
                        process.WaitForExit();
                        // A non-zero exit code is the only failure signal taken from the script.
                        if (process.ExitCode != 0)
                            resp.SetFields("Operation failed. Error:", string.Format("exit code {0}", process.ExitCode), "", "", "");
                        process.Close();
                    }

                    // Only reached when nothing above throws; after an exception the script file
                    // stays on disk.
                    File.Delete(scriptFile);   // Delete cmd file
                }

            }
            catch (Exception e)
            {
                // Exceptions are returned as a failed result instead of being rethrown.
                resp.SetFields("Operation failed. Error:", e.Message, "", "", "");
            }

            return resp;
        }

        /// <summary>
        /// Create a database backup using pg_dump command.
        /// Creates backup files(s) in the path provided.
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static DbQueryResult CreateBackup(string connStr, string path)
        {
            // Convert the connection string into parts
            var parts = connStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // The connection string is read by position, not by key: username, password, host,
            // port, then database name, e.g. "postgres;secret;localhost;5432;mydb". Empty segments
            // are dropped, so an empty field shifts the later ones, and fewer than five segments
            // throws outside ExecCmdScript's catch.
            var resp = ExecCmdScript(parts[0], parts[1], parts[2], parts[3], parts[4], path, Resources.backup_script);
            if (resp.Code == CodeType.COMMON.SUCCESS)
                resp.UiMessage = "Backup process completed";

            return resp;
        }

        /// <summary>
        /// Restore a database using pg_restore command
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static DbQueryResult RestoreBackup(string connStr, string path)
        {
            var parts = connStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Same positional connection-string layout as CreateBackup.
            var resp = ExecCmdScript(parts[0], parts[1], parts[2], parts[3], parts[4], path, Resources.restore_script);
            if (resp.Code == CodeType.COMMON.SUCCESS)
                resp.UiMessage = "Restore operation completed";

            return resp;
        }
    }
}
