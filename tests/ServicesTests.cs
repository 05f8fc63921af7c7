/*
 * Runs SQLServerInstaller.InstallSQL with setup.exe copied into the install folder's Database
 * folder and sc.exe taken from PATH. The SQL Server registry key is removed first, so the SQLSETUP
 * instance starts out unregistered.
 */
using System.IO;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.InstallerLib.Installation.SQL_Server;
using Brabenia.TimeCard.InstallerLib.Sys;
using Microsoft.Win32;
using Xunit;

namespace InstallerLib.Tests
{
    [Collection("stand-ins")]
    public class ServicesTests
    {
        [Fact]
        public void InstallSQL_RunsSetupOnlyForAnUnregisteredInstance()
        {
            var installPath = StandIns.Reset();
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Microsoft SQL Server", false);
            Directory.CreateDirectory(Path.Combine(installPath, "Database"));
            File.Copy(Path.Combine(StandIns.Tools, "setup.exe"), Path.Combine(installPath, "Database", "setup.exe"));
            InstallerNew.Config.Add(Settings.SQLServer, "SQLSETUP");

            // The first call runs setup, and afterwards sc.exe reports the MSSQL$SQLSETUP service
            // as RUNNING.
            Assert.True(SQLServerInstaller.InstallSQL(out var text));
            Assert.Contains("Setup completed successfully", text);
            ProcessAndServices.PerformApplicationFromPath(out var service, "sc.exe", "query \"MSSQL$SQLSETUP\"");
            Assert.Contains("RUNNING", service);

            // The second call succeeds without any setup output, because the instance is now
            // registered.
            Assert.True(SQLServerInstaller.InstallSQL(out text));
            Assert.DoesNotContain("Setup", text);

            // A new instance name with AppId set to "weak" makes the call fail, with the text
            // asking for a strong password.
            InstallerNew.Config.Add(Settings.SQLServer, "SQLWEAK");
            InstallerNew.Config.Add(SecretSettings.AppId, "weak");
            Assert.False(SQLServerInstaller.InstallSQL(out text));
            Assert.Contains("strong password", text);
        }
    }
}
