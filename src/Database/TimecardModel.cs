/*
 * The Entity Framework model of the TIMECARD database, with only the tables, the view and the
 * procedure that the installer reads or writes, and ContextTIMECARD built on it.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.EntityFramework
{
    public enum RegistrationDataType
    {
        OnInstall = 1
    }

    public class tblSETTINGS
    {
        public string Key { get; set; }
        public string StringValue { get; set; }
        public DateTime? DateValue { get; set; }
    }

    public class tblPERSON
    {
        public int Id { get; set; }
        public string Username { get; set; }
    }

    public class tblREGISTRATIONDATA
    {
        public int Id { get; set; }
        public string CompanyName { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public string Street { get; set; }
        public string PostCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
        public int eRegistrationDataType { get; set; }
    }

    public class tblPARTNER
    {
        public int Id { get; set; }
        public string PartnerToken { get; set; }
        public int? RegistrationDataId { get; set; }
        public virtual tblREGISTRATIONDATA tblREGISTRATIONDATA { get; set; }
    }

    public class viewSettingsKeyname
    {
        public string KeyCloseDate { get; set; }
        public string KeyLDAPPath { get; set; }
        public string KeyDomainName { get; set; }
    }

    /// <summary>
    /// Opens the database on a plain SqlClient connection string; the flag tells whether the
    /// context disposes the connection with itself. The schema comes from TIMECARD_Create.sql, so
    /// the context neither creates nor checks it.
    /// </summary>
    public class TIMECARDEntities : DbContext
    {
        static TIMECARDEntities()
        {
            Database.SetInitializer<TIMECARDEntities>(null);
            Database.SetInitializer<DbMgr.ContextTIMECARD>(null);
        }

        public TIMECARDEntities(string connection, bool contextOwnsConnection) : base(new SqlConnection(connection), contextOwnsConnection) { }

        public DbSet<tblSETTINGS> tblSETTINGS { get; set; }
        public DbSet<tblPERSON> tblPERSON { get; set; }
        public DbSet<tblPARTNER> tblPARTNER { get; set; }
        public DbSet<tblREGISTRATIONDATA> tblREGISTRATIONDATA { get; set; }
        public DbSet<viewSettingsKeyname> viewSettingsKeyname { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Entity<tblSETTINGS>().HasKey(s => s.Key);
            modelBuilder.Entity<viewSettingsKeyname>().HasKey(v => v.KeyCloseDate);
            modelBuilder.Entity<tblPARTNER>().HasOptional(p => p.tblREGISTRATIONDATA).WithMany().HasForeignKey(p => p.RegistrationDataId);
        }
    }
}

namespace Brabenia.TimeCard.DbMgr
{
    public class ContextTIMECARD : TIMECARDEntities
    {
        public ContextTIMECARD(string connection, bool contextOwnsConnection) : base(connection, contextOwnsConnection) { }

        /// <summary>
        /// SqlClient connection string in the login form of InstallerNew.PlainConnection.
        /// </summary>
        public static string CreateConnection(string user, string password, string host, string instance, string database)
            => new SqlConnectionStringBuilder { DataSource = $"{host}\\{instance}", InitialCatalog = database, IntegratedSecurity = false, UserID = user, Password = password }.ConnectionString;

        /// <summary>
        /// Adds the remote management agent's user when it is missing and returns its name.
        /// </summary>
        public DbRawSqlQuery<string> uspAddRmmUser() => Database.SqlQuery<string>("EXEC [dbo].[uspAddRmmUser]");

        public tblPARTNER GetPartner() => tblPARTNER.OrderBy(p => p.Id).FirstOrDefault();

        public void SetPartner(tblPARTNER partner, tblREGISTRATIONDATA registrationData)
        {
            partner.tblREGISTRATIONDATA = registrationData;
            if (Entry(partner).State == EntityState.Detached)
                tblPARTNER.Add(partner);
        }

        public int SaveChangesWithoutNotify() => SaveChanges();

        public Task<int> SaveChangesAsyncWithoutNotify() => SaveChangesAsync();
    }
}
