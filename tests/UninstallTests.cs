/*
 * Runs the installer's uninstall against a prepared machine state and checks what it removes and
 * what it keeps. Each test first calls StandIns.Reset for a fresh install path and deploys the
 * databases, then builds an InstallerNew and uses StandIns.AnswerRequests to record every question
 * the installer raises. It then waits for Uninstall to finish before asserting. The first test
 * also registers a service, IIS sites and registry entries, so it can check that all of them are
 * removed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.InstallerLib.Installation.IIS;
using Brabenia.TimeCard.InstallerLib.Installation.SQL_Server;
using Brabenia.TimeCard.InstallerLib.Model;
using Brabenia.TimeCard.InstallerLib.Sys;
using InstallerLib.Utils;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Xunit;

namespace InstallerLib.Tests
{
    /// <summary>
    /// xUnit does not run tests in the same named collection in parallel, which matters here
    /// because the tests share the registry, IIS, services and SQL Server.
    /// </summary>
    [Collection("stand-ins")]
    public class UninstallTests
    {
        private static readonly string[] Sites = { "WebTerminal", "TerminalServer", "eAUtimeCard", "WebTerminalLoginWinAuth", "WebTerminalEntraLogin" };

        [Fact]
        public void Uninstall_RemovesServicesSitesDatabasesAndRegistryEntries()
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);
            // The uninstall registry key and the product key's InstallPath value are created here
            // so that the asserts at the end can see them removed.
            RegistryInstall.GenerateIfNotExisting("10.01.00.00", installPath);
            RegistryInstall.GenerateUninstallEntry();
            ProcessAndServices.InstallService("timeCard 10 Agent", installPath + @"\Agent\Agent.exe");
            using (var serverManager = new ServerManager())
            {
                foreach (var site in Sites)
                    serverManager.Sites.Add(site, "*:443:*", installPath, new byte[] { 1 }, CertificateUtil.StoreName, SslFlags.None);
                serverManager.CommitChanges();
            }
            var installer = new InstallerNew();
            var requests = StandIns.AnswerRequests(installer, true);
            var exitResult = new ExitResult();

            // Wait blocks until the uninstall task finishes, so the asserts below see its final
            // state.
            installer.Uninstall(new UninstallOptions { IsTypicalInstall = true }, exitResult).Wait();

            Assert.Equal(EInstallerErrorCode.Success, exitResult.ExitCode);
            // Exactly one request is expected; the tests pass true, null or false as the reply.
            Assert.Single(requests);
            Assert.False(ProcessAndServices.CheckIFServiceIsInstalled("timeCard 10 Agent"));
            Assert.DoesNotContain(Sites, IISInstaller.ApplicationExists);
            Assert.False(SQLServerInstaller.CheckIfDatabaseIsRegistred("TIMECARD"));
            Assert.False(SQLServerInstaller.CheckIfDatabaseIsRegistred("eAU_TIMECARD"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(RegistryInstall.UninstallKey));
            // The product key itself must still exist, since GetValue is called on it; only its
            // InstallPath value should be gone.
            Assert.Null(Registry.LocalMachine.OpenSubKey(ApplicationProperties.ProductKey).GetValue("InstallPath"));
            Assert.NotEqual(installPath, InstallerNew.Config.Get(Settings.InstallPath));
            Assert.Equal(StandIns.SaPassword, InstallerNew.Config.Get(SecretSettings.AppId));
        }

        [Fact]
        public void Uninstall_KeepsTheDatabasesWhenTheQuestionIsClosed()
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);
            var installer = new InstallerNew();
            var requests = StandIns.AnswerRequests(installer, null);

            installer.Uninstall(new UninstallOptions { IsTypicalInstall = true }).Wait();

            Assert.Single(requests);
            Assert.True(SQLServerInstaller.CheckIfDatabaseIsRegistred("TIMECARD"));
        }

        [Fact]
        public void Uninstall_WithRemoveDBPresetAsksNothing()
        {
            var installPath = StandIns.Reset();
            StandIns.DeployDatabases(installPath);
            var installer = new InstallerNew();
            var requests = StandIns.AnswerRequests(installer, false);
            var changed = new List<string>();
            installer.OnFileChanged += (sender, e) => changed.Add(e.Name);

            // With RemoveDB preset, no request may be raised, so the false reply is never used.
            installer.Uninstall(new UninstallOptions { IsTypicalInstall = true, RemoveDB = true }).Wait();
            File.WriteAllText(Path.Combine(StandIns.Root, "after-uninstall.txt"), "");
            // The pause gives a file watcher time to raise an event for the new file, so the
            // assert below only passes if uninstall stopped raising OnFileChanged.
            Thread.Sleep(1000);

            Assert.Empty(requests);
            Assert.False(SQLServerInstaller.CheckIfDatabaseIsRegistred("TIMECARD"));
            Assert.DoesNotContain("after-uninstall.txt", changed);
        }
    }
}
