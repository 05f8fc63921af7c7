/*
 * Backs up both databases into the backup folder that the timecard.database.save setting names.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;

namespace CommonDBMgr
{
    public static class DatabaseBackup
    {
        private const int BackupsKept = 10;

        /// <summary>
        /// Writes one backup of each database through the folder's temp folder (where SQL Server
        /// is granted access), keeps the newest BackupsKept of each database and returns the
        /// TIMECARD backup's file name, or null when nothing was written.
        /// </summary>
        public static string BackupTCandAUDatabases(string connection, string eauConnection)
        {
            string folder;
            using (var context = new ContextTIMECARD(connection, true))
            {
                folder = context.tblSETTINGS.Where(s => s.Key == "timecard.database.save").Select(s => s.StringValue).FirstOrDefault() ?? new ApplicationProperties().Get(Settings.BackupPath);
            }
            folder = folder.Replace("<ProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            var temp = Path.Combine(folder, "temp");
            Directory.CreateDirectory(temp);

            string fileName = null;
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            foreach (var databaseConnection in new[] { connection, eauConnection })
            {
                using (var sqlConnection = new SqlConnection(databaseConnection))
                using (var command = new SqlCommand("BACKUP DATABASE @database TO DISK = @file WITH INIT", sqlConnection))
                {
                    var database = sqlConnection.Database;
                    var file = $"{database}_{stamp}.bak";
                    command.Parameters.AddWithValue("@database", database);
                    command.Parameters.AddWithValue("@file", Path.Combine(temp, file));
                    sqlConnection.Open();
                    command.ExecuteNonQuery();
                    File.Move(Path.Combine(temp, file), Path.Combine(folder, file));
                    fileName ??= Path.Combine(folder, file);

                    foreach (var old in Directory.GetFiles(folder, database + "_*.bak").OrderByDescending(f => f).Skip(BackupsKept))
                        File.Delete(old);
                }
            }
            return fileName;
        }
    }
}
