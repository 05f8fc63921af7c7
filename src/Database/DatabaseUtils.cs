/*
 * Deploys the TIMECARD database from its create script, runs scripts of GO-separated batches and
 * writes the database version row.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.DbMgr.utils
{
    public static class DatabaseUtils
    {
        /// <summary>
        /// The row is updated when the key exists and added when it does not, so a first deploy and
        /// a later update both end with one version row.
        /// </summary>
        public static void UpdateDatabaseVersion(string version, string connection)
        {
            using (var context = new ContextTIMECARD(connection, true))
            {
                var row = context.tblSETTINGS.SingleOrDefault(s => s.Key == "timecard.database.version");
                if (row == null)
                    context.tblSETTINGS.Add(row = new tblSETTINGS { Key = "timecard.database.version" });
                row.StringValue = version;
                context.SaveChangesWithoutNotify();
            }
        }

        /// <summary>
        /// Always returns true. A missing file or a failing batch surfaces as an exception instead.
        /// </summary>
        public static bool DeployTcDatabase(string plainConnection, string sqlFile)
        {
            ExecuteScript(plainConnection, File.ReadAllText(sqlFile));
            return true;
        }

        /// <summary>
        /// Multiline lets ^ and $ match at each line, so only a line holding just GO, in any case
        /// and with surrounding whitespace, splits the script. Whitespace-only pieces are dropped.
        /// For example, "A\nGO\nB\ngo\n" gives the batches "A" and "B".
        /// </summary>
        public static IEnumerable<string> SplitBatches(string script)
            => Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(batch => !string.IsNullOrWhiteSpace(batch));

        public static void ExecuteScript(string connection, string script)
        {
            using (var sqlConnection = new SqlConnection(connection))
            {
                sqlConnection.Open();
                // The batches run in order on one connection without a transaction. A failing
                // batch throws, and the batches before it stay applied.
                foreach (var batch in SplitBatches(script))
                {
                    using (var command = new SqlCommand(batch, sqlConnection))
                        command.ExecuteNonQuery();
                }
            }
        }
    }
}
