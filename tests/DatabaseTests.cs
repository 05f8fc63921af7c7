using System.IO;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.InstallerLib.Installation.SQL_Server;
using Xunit;

namespace InstallerLib.Tests
{
    [Collection("stand-ins")]
    public class DatabaseTests
    {
        [Fact]
        public void CreateAndUpdateTcDatabase_DeploysOnceAndStoresTheVersion()
        {
            var installPath = StandIns.Reset();
            InstallPaths(installPath);
            SQLServerInstaller.DeleteDatabase();

            Assert.True(SQLServerInstaller.CreateAndUpdateTcDatabase(InstallerNew.Connection));
            Assert.Equal(TcCore.utils.Versioning.Version, SQLServerInstaller.GetDatabaseVersion());
            Assert.Equal(TcCore.utils.Versioning.Version, InstallerNew.Config.Get(Settings.Version));
        }

        private static void InstallPaths(string installPath)
        {
            Directory.CreateDirectory(installPath + "/Database");
            foreach (var file in Directory.GetFiles("Content/Database"))
                File.Copy(file, Path.Combine(installPath, "Database", Path.GetFileName(file)));
        }
    }
}
