/*
 * Exercises the installer steps that write content. Settings rows in the TIMECARD database drive
 * edits to the WebTerminal web.config, and other steps back up databases with rotation of old
 * files, import report templates, and unpack the bundled zips into an install folder. Each test
 * starts from Setup or StandIns.Reset, so every test gets a new install folder and newly written
 * settings. Results are read back through XPath on web.config, through StandIns.Scalar on the
 * database, or from the file system.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.InstallerLib.Installation.IIS;
using Brabenia.TimeCard.InstallerLib.Sys;
using Brabenia.TimeCard.Installation.Reporting;
using Xunit;

namespace InstallerLib.Tests
{
    [Collection("stand-ins")]
    public class ContentTests
    {
        /// <summary>
        /// Resets the shared settings, deploys both databases into a new install folder, copies the
        /// bundled web.config under WebTerminal and writes each key/value pair as a tblSETTINGS
        /// row. Deleting before inserting keeps one row per key, even when a key repeats or already
        /// exists. Returns the install folder.
        /// </summary>
        private static string Setup(params (string Key, string Value)[] settings)
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);
            Directory.CreateDirectory(Path.Combine(installPath, "WebTerminal"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "WebTerminal", "web.config"), Path.Combine(installPath, "WebTerminal", "web.config"));
            foreach (var (key, value) in settings)
                StandIns.Scalar(InstallerNew.Connection, $"DELETE FROM [dbo].[tblSETTINGS] WHERE [Key] = N'{key}'; INSERT INTO [dbo].[tblSETTINGS] ([Key], [StringValue]) VALUES (N'{key}', N'{value}')");
            return installPath;
        }

        /// <summary>
        /// The XPath must match a node, because the Value of the result is read directly; for an
        /// attribute path this is the attribute's text.
        /// </summary>
        private static string WebConfigValue(string installPath, string xpath)
        {
            var document = new XmlDocument();
            document.Load(Path.Combine(installPath, "WebTerminal", "web.config"));
            return document.SelectSingleNode(xpath).Value;
        }

        [Fact]
        public void ConfigADConnectionStringToWebConfig_WritesTheLdapPath()
        {
            // The LDAP path is stored under timecard.ldap.path and must come back unchanged as the
            // ADConnectionString connection string.
            var installPath = Setup(("timecard.ldap.path", "LDAP://dc.example.local/DC=example,DC=local"));

            IISInstaller.ConfigADConnectionStringToWebConfig();

            Assert.Equal("LDAP://dc.example.local/DC=example,DC=local", WebConfigValue(installPath, "/configuration/connectionStrings/add[@name='ADConnectionString']/@connectionString"));
        }

        [Fact]
        public void ConfigServerUrl_WritesTheServerAddressWithoutItsPort()
        {
            const string policy = "/configuration/system.webServer/httpProtocol/customHeaders/add[@name='Content-Security-Policy']/@value";
            // The stored address carries port 8443, but the policy must hold the host with a
            // wildcard port, so the given port is dropped.
            var installPath = Setup(("timecard.domain.name", "https://timecard.example.local:8443"));
            StandIns.Scalar(InstallerNew.Connection, "INSERT INTO [dbo].[tblPERSON] ([Username]) VALUES (N'a'); INSERT INTO [dbo].[tblPERSON] ([Username]) VALUES (N'b')");

            Assert.True(IISInstaller.ConfigServerUrl());
            Assert.StartsWith("default-src 'self' https://timecard.example.local:*;", WebConfigValue(installPath, policy));

            // A fresh Setup without timecard.domain.name makes the policy fall back to localhost.
            installPath = Setup();
            Assert.True(IISInstaller.ConfigServerUrl());
            Assert.StartsWith("default-src 'self' https://localhost:*;", WebConfigValue(installPath, policy));
        }

        [Fact]
        public void BackupTCandAUDatabases_WritesBothAndKeepsTheNewest()
        {
            // The folder name is unique, so backups left by earlier runs cannot change the file
            // counts below.
            var folder = Path.Combine(StandIns.Root, "backup" + Guid.NewGuid().ToString("N"));
            Setup(("timecard.database.save", folder));
            Directory.CreateDirectory(folder);
            // Ten empty backups indexed 0 to 9. After the call, ten TIMECARD_ backups remain, the
            // one indexed 0 is gone and the returned file exists, so the name that sorts first
            // makes room for the new backup.
            for (int i = 0; i < 10; i++)
                File.WriteAllText(Path.Combine(folder, $"TIMECARD_2000010{i}_000000_000.bak"), "");

            var fileName = CommonDBMgr.DatabaseBackup.BackupTCandAUDatabases(InstallerNew.Connection, InstallerNew.EAUconnection);

            Assert.True(File.Exists(fileName));
            Assert.Equal(10, Directory.GetFiles(folder, "TIMECARD_*.bak").Length);
            Assert.False(File.Exists(Path.Combine(folder, "TIMECARD_20000100_000000_000.bak")));
            // The eAU backup starts with eAU_, which keeps it out of the TIMECARD_* count above;
            // exactly one is written.
            Assert.Single(Directory.GetFiles(folder, "eAU_TIMECARD_*.bak"));
        }

        [Fact]
        public void ImportReportsFromInstallPath_StoresEachTemplateOnce()
        {
            var installPath = Setup();
            Directory.CreateDirectory(Path.Combine(installPath, "Reporttemplates"));
            // Monat.repx is imported, rewritten with new text and imported again.
            File.WriteAllText(Path.Combine(installPath, "Reporttemplates", "Monat.repx"), "alt");
            File.WriteAllText(Path.Combine(installPath, "Reporttemplates", "Jahr.repx"), "jahr");

            Reporting.ImportReportsFromInstallPath(InstallerNew.Connection, installPath);
            File.WriteAllText(Path.Combine(installPath, "Reporttemplates", "Monat.repx"), "neu");
            Reporting.ImportReportsFromInstallPath(InstallerNew.Connection, installPath);

            // Two rows after two imports, with the second text stored, show that a second import
            // replaces a template of the same name instead of adding a row.
            Assert.Equal(2, Convert.ToInt32(StandIns.Scalar(InstallerNew.Connection, "SELECT COUNT(*) FROM [dbo].[tblREPORTTEMPLATE]")));
            Assert.Equal("neu", System.Text.Encoding.UTF8.GetString((byte[])StandIns.Scalar(InstallerNew.Connection, "SELECT [Data] FROM [dbo].[tblREPORTTEMPLATE] WHERE [Name] = N'Monat.repx'")));
        }

        [Fact]
        public void CopyFilesAndDeleteTimeCardFolder_UnpackTheContentAndRemoveTheInstallFolder()
        {
            var installPath = StandIns.Reset();
            var content = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content");
            var zips = new[] { Path.Combine(content, "WebTerminal", "bin.zip"), Path.Combine(content, "Database", "TIMECARD_Muster.zip") };
            // Each bundled zip path gets an archive with one entry named after the zip, so bin.zip
            // holds bin.txt. Create mode needs the file to be absent, which is why the finally
            // block deletes both zips.
            foreach (var zip in zips)
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry(Path.GetFileNameWithoutExtension(zip) + ".txt").Open()))
                    writer.Write("x");
            // The program's own domain: its base directory ends with a separator, as the test
            // host's domain under Mono does not.
            var domain = AppDomain.CreateDomain("installer", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/" });
            try
            {
                // The callback runs inside the other domain, so the path goes across through
                // SetData and is read there with GetData instead of being captured by the lambda.
                domain.SetData("installPath", installPath);
                domain.DoCallBack(() => InstallPaths.CopyFiles((string)AppDomain.CurrentDomain.GetData("installPath")));
            }
            finally
            {
                // The domain is unloaded before the generated zips are deleted.
                AppDomain.Unload(domain);
                Array.ForEach(zips, File.Delete);
            }

            // CopyFiles unpacked bin.zip into bin.txt and removed the archive, while
            // TIMECARD_Muster.zip stays in place beside the copied SQL scripts.
            Assert.True(File.Exists(Path.Combine(installPath, "Database", "TIMECARD_Create.sql")));
            Assert.True(File.Exists(Path.Combine(installPath, "WebTerminal", "bin.txt")));
            Assert.False(File.Exists(Path.Combine(installPath, "WebTerminal", "bin.zip")));
            Assert.True(File.Exists(Path.Combine(installPath, "Database", "TIMECARD_Muster.zip")));

            // DeleteTimeCardFolder returns a task; waiting on it makes sure the folder is gone
            // before the check.
            InstallPaths.DeleteTimeCardFolder().Wait();
            Assert.False(Directory.Exists(installPath));
        }
    }
}
