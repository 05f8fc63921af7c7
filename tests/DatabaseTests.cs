using System;
using System.IO;
using System.Linq;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.DbMgr.Direct;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.InstallerLib.Installation.SQL_Server;
using Xunit;

namespace InstallerLib.Tests
{
    [Collection("stand-ins")]
    public class DatabaseTests
    {
        [Fact]
        public void SetCustomSQLServer_StoresAGoodSysadminLoginAndRejectsAWrongPassword()
        {
            StandIns.Reset();
            var installer = new InstallerNew();
            string message = null;
            // Keeps only the last message the installer raises, which is where the login error
            // text ends up.
            installer.OnMessageAdded += (sender, e) => message = e.Message;

            // With a wrong password the call returns false, the server's login failure reaches
            // OnMessageAdded, and the sa user stored by Reset stays in place.
            Assert.False(installer.SetCustomSQLServer(new CustomSQLServerData { HostName = "localhost", InstanceName = "SQLTIMECARD", UserName = "admin", Password = "wrong" }));
            Assert.Contains("Login failed", message);
            Assert.Equal("sa", InstallerNew.Config.Get(Settings.SQLDbUser));

            Assert.True(installer.SetCustomSQLServer(new CustomSQLServerData { HostName = "127.0.0.1", InstanceName = "SQLTIMECARD", UserName = "sa", Password = StandIns.SaPassword }));
            Assert.Equal("127.0.0.1", InstallerNew.Config.Get(Settings.SQLHost));
            Assert.Equal("SQLTIMECARD", InstallerNew.Config.Get(Settings.SQLServer));
        }

        [Fact]
        public void CreateAndUpdateTcDatabase_DeploysOnceThenRunsTheUpdatesInRange()
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);
            // After the TIMECARD database is dropped, its version reads 00.00.00.00.
            SQLServerInstaller.DeleteDatabase();
            Assert.Equal("00.00.00.00", SQLServerInstaller.GetDatabaseVersion());

            // Called without a range, it creates the database and stores the current version both
            // in the database and in Config.
            Assert.True(SQLServerInstaller.CreateAndUpdateTcDatabase(InstallerNew.Connection));
            Assert.Equal(TcCore.utils.Versioning.Version, SQLServerInstaller.GetDatabaseVersion());
            Assert.Equal(TcCore.utils.Versioning.Version, InstallerNew.Config.Get(Settings.Version));

            foreach (var version in new[] { "10.00.00.00", "10.00.05.00", "10.02.00.00" })
                File.WriteAllText(Path.Combine(installPath, "Database", $"TIMECARD_Update_{version}.sql"), $"INSERT INTO [dbo].[tblSETTINGS] ([Key], [StringValue]) VALUES (N'update', N'{version}');");
            Assert.True(SQLServerInstaller.CreateAndUpdateTcDatabase(InstallerNew.Connection, new Version(10, 0, 0, 0), new Version(10, 1, 0, 0)));

            Assert.Equal("10.00.05.00", StandIns.Scalar(InstallerNew.Connection, "SELECT [StringValue] FROM [dbo].[tblSETTINGS] WHERE [Key] = N'update'"));
            Assert.Equal("10.01.00.00", SQLServerInstaller.GetDatabaseVersion());

            // Writes the given version string directly, and it reads back unchanged.
            Assert.True(SQLServerInstaller.UpdateTcDatabaseVersion("10.02.00.00"));
            Assert.Equal("10.02.00.00", SQLServerInstaller.GetDatabaseVersion());
        }

        [Fact]
        public void CreateAndUpdateeAUDatabase_DeploysOnceAndStoresTheVersion()
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);
            SQLServerInstaller.DeleteEAUDatabase();
            Assert.Equal("00.00.00.00", SQLServerInstaller.GeteAUDatabaseVersion());

            Assert.True(SQLServerInstaller.CreateAndUpdateeAUDatabase(InstallerNew.EAUconnection));
            // A marker row written between the two calls survives the second call, so running the
            // step on an existing eAU database does not deploy it again.
            StandIns.Scalar(InstallerNew.EAUconnection, "INSERT INTO [dbo].[tblCONFIGURATION] ([Key], [StringValue]) VALUES (N'marker', N'kept')");
            Assert.True(SQLServerInstaller.CreateAndUpdateeAUDatabase(InstallerNew.EAUconnection));

            Assert.Equal(eAU_Manager.core.Versioning.Version, SQLServerInstaller.GeteAUDatabaseVersion());
            Assert.Equal(eAU_Manager.core.Versioning.Version, InstallerNew.Config.Get(Settings.Version_eAU));
            Assert.Equal("kept", StandIns.Scalar(InstallerNew.EAUconnection, "SELECT [StringValue] FROM [dbo].[tblCONFIGURATION] WHERE [Key] = N'marker'"));

            // Stores the given string as the eAU version directly.
            Assert.True(SQLServerInstaller.UpdateEAUDatabaseVersion("22.09.00.00"));
            Assert.Equal("22.09.00.00", SQLServerInstaller.GeteAUDatabaseVersion());
        }

        [Fact]
        public void DatabaseChecks_FollowTheDeployedDatabases()
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);
            // A freshly deployed TIMECARD database is registered but does not count as populated.
            Assert.True(SQLServerInstaller.CheckIfDatabaseIsRegistred("TIMECARD"));
            Assert.False(SQLServerInstaller.CheckIfDatabaseIsRegistred("NOTHERE"));
            Assert.False(SQLServerInstaller.CheckIFDatabaseIsPopulated());

            // Adding the rmm-agent user through uspAddRmmUser is what makes the populated check
            // true here.
            using (var context = new ContextTIMECARD(InstallerNew.Connection, true))
                Assert.Equal("rmm-agent", context.uspAddRmmUser().FirstOrDefault());
            Assert.True(SQLServerInstaller.CheckIFDatabaseIsPopulated());

            SQLServerInstaller.DeleteDatabase();
            SQLServerInstaller.DeleteEAUDatabase();
            // Once both databases are dropped, neither name counts as registered.
            Assert.False(SQLServerInstaller.CheckIfDatabaseIsRegistred("TIMECARD"));
            Assert.False(SQLServerInstaller.CheckIfDatabaseIsRegistred("eAU_TIMECARD"));
        }

        [Fact]
        public void ChangeSaUserToCustomUser_CreatesAReadWriteLoginThatConnects()
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);

            // Two calls in a row each generate a password for the read/write login, so the stored
            // secret differs after the second call.
            SQLServerHelper.ChangeSaUserToCustomUser(true);
            var password = InstallerNew.Config.Get(SecretSettings.SQLDbUserRWPwd);
            SQLServerHelper.ChangeSaUserToCustomUser(true);

            Assert.NotEqual(password, InstallerNew.Config.Get(SecretSettings.SQLDbUserRWPwd));
            // The generated login connects to TIMECARD with the stored credentials and is not in
            // the sysadmin role.
            using (var manager = new TcDbRequestManager("localhost", "SQLTIMECARD", "TIMECARD", InstallerNew.Config.Get(Settings.SQLDbUserRW), InstallerNew.Config.Get(SecretSettings.SQLDbUserRWPwd)))
            {
                Assert.True(manager.CheckConnection(false));
                Assert.False(manager.CheckServerRoleIsSysAdmin(InstallerNew.Config.Get(Settings.SQLDbUserRW)));
            }

            // The login's new password is kept when its user cannot be set up in the eAU database.
            SQLServerInstaller.DeleteEAUDatabase();
            SQLServerHelper.ChangeSaUserToCustomUser(true);
            // Clears pooled connections so the check opens a new connection with the current
            // password and does not reuse one opened earlier.
            System.Data.SqlClient.SqlConnection.ClearAllPools();
            using (var manager = new TcDbRequestManager("localhost", "SQLTIMECARD", "TIMECARD", InstallerNew.Config.Get(Settings.SQLDbUserRW), InstallerNew.Config.Get(SecretSettings.SQLDbUserRWPwd)))
                Assert.True(manager.CheckConnection(false));
        }

        [Fact]
        public void GetTCPNumberFromDB_GivesTheLowestPartnersToken()
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);
            var installer = new InstallerNew();
            // With no partner rows, the token is an empty string.
            Assert.Equal(string.Empty, installer.GetTCPNumberFromDB());

            using (var context = new ContextTIMECARD(InstallerNew.Connection, true))
            {
                // Two partners are saved one after the other, and only the first has a company
                // name, so the read-back below shows which partner's registration data GetPartner
                // returns.
                context.SetPartner(new tblPARTNER { PartnerToken = "TCP0001" }, new tblREGISTRATIONDATA { CompanyName = "Erster" });
                context.SaveChangesWithoutNotify();
                context.SetPartner(new tblPARTNER { PartnerToken = "TCP0002" }, new tblREGISTRATIONDATA());
                context.SaveChangesWithoutNotify();
            }

            // TCP0001, the lower of the two tokens, is returned, and GetPartner gives its
            // registration data.
            Assert.Equal("TCP0001", installer.GetTCPNumberFromDB());
            using (var context = new ContextTIMECARD(InstallerNew.Connection, true))
                Assert.Equal("Erster", context.GetPartner().tblREGISTRATIONDATA.CompanyName);
        }
    }
}
