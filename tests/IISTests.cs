/*
 * Checks the IIS and certificate steps against the IIS configuration file named by
 * IIS_APPLICATIONHOST_CONFIG and the local machine certificate store. The tests cover finding and
 * removing sites, making a self-signed certificate, placing it in and removing it from a store,
 * and logging the dism calls that Start makes. AddSites rebuilds the configuration from nothing,
 * so the site tests do not depend on one another.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.InstallerLib.Installation.IIS;
using Microsoft.Web.Administration;
using Xunit;

namespace InstallerLib.Tests
{
    [Collection("stand-ins")]
    public class IISTests
    {
        /// <summary>
        /// Deletes the configuration file, then writes a new one holding only the given sites, each
        /// with an HTTPS binding on port 443 and StandIns.Root as its physical path.
        /// </summary>
        private static void AddSites(params string[] names)
        {
            File.Delete(Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG"));
            using (var serverManager = new ServerManager())
            {
                foreach (var name in names)
                    serverManager.Sites.Add(name, "*:443:*", StandIns.Root, new byte[] { 1, 2 }, CertificateUtil.StoreName, SslFlags.None);
                serverManager.CommitChanges();
            }
        }

        [Fact]
        public void ApplicationExists_FindsOnlyConfiguredSites()
        {
            AddSites("WebTerminal");

            Assert.True(IISInstaller.ApplicationExists("WebTerminal"));
            Assert.False(IISInstaller.ApplicationExists("TerminalServer"));
        }

        [Fact]
        public void DeleteApplications_RemovesEveryKnownSiteAndSkipsMissingOnes()
        {
            // Four of these names are the installer's own sites, and only Fremd remains
            // afterwards, so sites the installer does not know are left untouched.
            AddSites("TerminalServer", "WebTerminal", "WebTerminalLoginWinAuth", "WebTerminalEntraLogin", "Fremd");

            IISInstaller.DeleteApplications();

            using (var serverManager = new ServerManager())
                Assert.Equal(new[] { "Fremd" }, serverManager.Sites.Select(s => s.Name));
        }

        [Fact]
        public void CreateSelfSignedCertificate_MakesAnExportableTwentyYearCertificate()
        {
            // The argument does not reach the subject. The certificate has a 2048-bit key, is
            // valid from yesterday until twenty years from today, and keeps its private key
            // through a Pfx export and reimport.
            var certificate = IISInstaller.CreateSelfSignedCertificate("ignored");

            Assert.Equal("CN=timeCard 7", certificate.Subject);
            Assert.Equal(2048, certificate.PublicKey.Key.KeySize);
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal(DateTime.Today.AddDays(-1), certificate.NotBefore.Date);
            Assert.Equal(DateTime.Today.AddYears(20), certificate.NotAfter.Date);
            Assert.True(new X509Certificate2(certificate.Export(X509ContentType.Pfx, "p"), "p").HasPrivateKey);
        }

        [Fact]
        public void CertificateStore_PlacesFindsAndRemovesCertificates()
        {
            var certificate = IISInstaller.CreateSelfSignedCertificate("ignored");

            // Placing the same certificate twice still leaves a single entry with its thumbprint.
            CertificateUtil.PlaceInStore(certificate, "My");
            CertificateUtil.PlaceInStore(certificate, "My");
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            }
            // A name that matches no certificate gives null.
            Assert.Null(CertificateUtil.GetExistingCert("no certificate has this name"));

            CertificateUtil.RemoveCertFromStore(certificate, StoreName.My);
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                Assert.Empty(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            }
        }

        [Fact]
        public void Start_LogsTheOutputOfEachDismCall()
        {
            StandIns.Reset();
            // Debug level is needed so that the dism output reaches the log file.
            InstallerNew.Config.Add(Settings.LogLevel, "Debug");
            var installer = new InstallerNew();

            Assert.Equal("", IISInstaller.Start(StandIns.Root).Result);

            // Flushing writes all pending entries before the files are read, and the file whose
            // name sorts last is taken as the current log.
            NLog.LogManager.Flush();
            var log = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Installer.*.txt").OrderBy(f => f).Select(f => File.ReadAllText(f)).Last();
            Assert.Contains("Enabling feature(s) IIS-WebSockets", log);
            Assert.Contains("Enabling feature(s) IIS-FTPExtensibility", log);
        }
    }
}
