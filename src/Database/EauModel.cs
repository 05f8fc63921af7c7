/*
 * The Entity Framework model of the eAU database and its deploy and version helpers.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Brabenia.TimeCard.Core;

namespace eAU_DbMgr
{
    /// <summary>
    /// Its key is Key, as OnModelCreating sets. With pluralizing removed, its table is named
    /// tblCONFIGURATION.
    /// </summary>
    public class tblCONFIGURATION
    {
        public string Key { get; set; }
        public string StringValue { get; set; }
    }

    public class ContextEAU : DbContext
    {
        static ContextEAU()
        {
            // A null initializer keeps Entity Framework from creating or checking the schema,
            // which comes only from the create script.
            Database.SetInitializer<ContextEAU>(null);
        }

        /// <summary>
        /// With true, the context owns the connection and disposes it with itself.
        /// </summary>
        public ContextEAU(string connection) : base(new SqlConnection(connection), true) { }

        public DbSet<tblCONFIGURATION> tblCONFIGURATIONs { get; set; }

        /// <summary>
        /// Takes the login form from ContextTIMECARD.CreateConnection and changes only
        /// PersistSecurityInfo. When that is false, SqlClient leaves the password out of an opened
        /// connection's ConnectionString.
        /// </summary>
        public static string CreateConnection(string user, string password, bool persistSecurityInfo, string host, string instance, string database)
            => new SqlConnectionStringBuilder(Brabenia.TimeCard.DbMgr.ContextTIMECARD.CreateConnection(user, password, host, instance, database)) { PersistSecurityInfo = persistSecurityInfo }.ConnectionString;

        public int SaveChangesWithoutNotify() => SaveChanges();

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Entity<tblCONFIGURATION>().HasKey(c => c.Key);
        }
    }

    public static class DatabaseUtils
    {
        /// <summary>
        /// The same add-or-update as UpdateDatabaseVersion, on the eAU configuration table under
        /// its own key.
        /// </summary>
        public static void UpdateEAUDatabaseVersion(string version, string connection)
        {
            using (var context = new ContextEAU(connection))
            {
                var row = context.tblCONFIGURATIONs.SingleOrDefault(c => c.Key == "eau.database.version");
                if (row == null)
                    context.tblCONFIGURATIONs.Add(row = new tblCONFIGURATION { Key = "eau.database.version" });
                row.StringValue = version;
                context.SaveChangesWithoutNotify();
            }
        }

        /// <summary>
        /// Runs the eAU schema from the install folder's Database folder on the server.
        /// </summary>
        public static bool DeployEAUDatabase(string plainConnection)
        {
            // The script path follows the InstallPath setting, which falls back to the Program
            // Files default when unset. Its batches are split and run like the TIMECARD scripts,
            // and the method always returns true.
            string sqlFile = new ApplicationProperties().Get(Settings.InstallPath) + @"\Database\eAU_TIMECARD_Create.sql";
            Brabenia.TimeCard.DbMgr.utils.DatabaseUtils.ExecuteScript(plainConnection, File.ReadAllText(sqlFile));
            return true;
        }
    }
}
