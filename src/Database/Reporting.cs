/*
 * Imports the report templates of the install folder into the database.
 */
using System.Data.SqlClient;
using System.IO;

namespace Brabenia.TimeCard.Installation.Reporting
{
    public static class Reporting
    {
        /// <summary>
        /// Stores each file of <installPath>\Reporttemplates under its file name, replacing a
        /// template of the same name.
        /// </summary>
        public static void ImportReportsFromInstallPath(string connection, string installPath)
        {
            var folder = installPath + @"\Reporttemplates";
            if (!Directory.Exists(folder))
                return;
            using (var sqlConnection = new SqlConnection(connection))
            {
                sqlConnection.Open();
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    using (var transaction = sqlConnection.BeginTransaction())
                    using (var command = new SqlCommand("DELETE FROM [dbo].[tblREPORTTEMPLATE] WHERE [Name] = @name; INSERT INTO [dbo].[tblREPORTTEMPLATE] ([Name], [Data]) VALUES (@name, @data);", sqlConnection, transaction))
                    {
                        command.Parameters.AddWithValue("@name", Path.GetFileName(file));
                        command.Parameters.AddWithValue("@data", File.ReadAllBytes(file));
                        command.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
            }
        }
    }
}
