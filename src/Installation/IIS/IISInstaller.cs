/*
 * Provisions the local IIS web server for the application's web sites. Start enables the Windows
 * web server features through dism.exe, and CheckInstallation later confirms that IIS, its service
 * and all five expected sites exist. SetupApplications first loads or creates the certificates
 * through InstallCertificates, then creates the shared application pool and each HTTPS site.
 * RepairCertOnIISCerts re-points HTTPS bindings at those same certificates and depends on
 * InstallCertificates having filled the static certificate fields earlier in the process. The two
 * Config methods read settings from the database and rewrite the WebTerminal web.config in place.
 */
using NLog;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using Pluralsight.Crypto;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.InstallerLib.Sys;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Win32;

namespace Brabenia.TimeCard.InstallerLib.Installation.IIS
{
    /// <summary>
    /// All members are static, so the certificate fields are shared by every caller in the process
    /// and are only filled once InstallCertificates has run.
    /// </summary>
    public class IISInstaller
    {
        /// <summary>
        /// Weill byte[] cert in IIS and KeyStore are different, save the byte[] to configure Webiste IIS
        /// </summary>
        public static byte[] cerhashWebTerminal = null;
        /// <summary>
        /// Filled by InstallCertificates from the second PFX file; RepairCertOnIISCerts treats a
        /// binding already carrying this hash as correct and leaves it alone.
        /// </summary>
        public static byte[] cerhashTerminalserver = null;

        /// <summary>
        /// Store certificates found or created by InstallCertificates; WebterminalCert is bound to
        /// every site except TerminalServer, which gets TerminalServerCert.
        /// </summary>
        private static X509Certificate WebterminalCert = null;
        private static X509Certificate TerminalServerCert = null;

        /// <summary>
        /// Assigned by Start from its argument; the other methods resolve the install folder
        /// through the installer configuration instead.
        /// </summary>
        private static string InstallPath;

        private static ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Start the installation
        /// </summary>
        /// <returns>CommandLine result</returns>
        public static async Task<string> Start(string installPath)
        {
            InstallPath = installPath;
            // Prefix shared by every per-feature dism call below; each entry of the feature list
            // is appended to it to form one complete argument string.
            var cmd = "/NoRestart /Online /Enable-Feature ";

            // Each entry becomes its own dism run, so a feature the OS does not know fails on its
            // own and the rest still get enabled; "/all" also enables that feature's parent
            // features.
            var features = new string[]
            {
                "/Featurename:IIS-WebServerRole /all",
                "/Featurename:IIS-WebServer /all",
                "/Featurename:IIS-CommonHttpFeatures",
                "/Featurename:IIS-HttpErrors",
                "/Featurename:IIS-HttpRedirect",
                "/Featurename:IIS-ApplicationDevelopment /all",
                "/Featurename:IIS-NetFxExtensibility /all",
                "/Featurename:IIS-NetFxExtensibility45 /all",
                "/Featurename:IIS-HealthAndDiagnostics",
                "/Featurename:IIS-HttpLogging",
                "/Featurename:IIS-LoggingLibraries",
                "/Featurename:IIS-RequestMonitor",
                "/Featurename:IIS-HttpTracing",
                "/Featurename:IIS-Security",
                "/Featurename:IIS-URLAuthorization",
                "/Featurename:IIS-RequestFiltering",
                "/Featurename:IIS-IPSecurity",
                "/Featurename:IIS-Performance",
                "/Featurename:IIS-HttpCompressionDynamic",
                "/Featurename:IIS-WebServerManagementTools",
                "/Featurename:IIS-ManagementScriptingTools",
                "/Featurename:IIS-IIS6ManagementCompatibility",
                "/Featurename:IIS-Metabase",
                "/Featurename:IIS-HostableWebCore",
                "/Featurename:IIS-CertProvider",
                "/Featurename:IIS-WindowsAuthentication",
                "/Featurename:IIS-DigestAuthentication /all",
                "/Featurename:IIS-ClientCertificateMappingAuthentication",
                "/Featurename:IIS-IISCertificateMappingAuthentication",
                "/Featurename:IIS-ODBCLogging",
                "/Featurename:IIS-StaticContent",
                "/Featurename:IIS-DefaultDocument",
                "/Featurename:IIS-DirectoryBrowsing",
                "/Featurename:IIS-WebDAV",
                "/Featurename:IIS-WebSockets /all",
                "/Featurename:IIS-ApplicationInit",
                "/Featurename:IIS-ASPNET /all",
                "/Featurename:IIS-ASPNET45 /all",
                "/Featurename:IIS-ASP /all",
                "/Featurename:IIS-CGI",
                "/Featurename:IIS-ISAPIExtensions",
                "/Featurename:IIS-ISAPIFilter",
                "/Featurename:IIS-ServerSideIncludes",
                "/Featurename:IIS-CustomLogging",
                "/Featurename:IIS-BasicAuthentication",
                "/Featurename:IIS-HttpCompressionStatic",
                "/Featurename:IIS-ManagementConsole",
                "/Featurename:IIS-ManagementService",
                "/Featurename:IIS-WMICompatibility",
                "/Featurename:IIS-LegacyScripts",
                "/Featurename:IIS-LegacySnapIn",
                "/Featurename:IIS-FTPServer",
                "/Featurename:IIS-FTPSvc",
                "/Featurename:IIS-FTPExtensibility",
            };
            // The outer catch only handles failures of the two batch calls; per-feature failures
            // are caught inside the loop and do not abort it.
            try
            {
                // The management service is enabled on its own first, then a batch of core web
                // server features in one call, before the long per-feature list runs.
                string managementServiceCommand = "/NoRestart /online /enable-feature /featurename:IIS-ManagementService /all";

                string coreFeaturesCommand =
                    "/NoRestart /Online /Enable-Feature /FeatureName:IIS-ApplicationDevelopment /all /FeatureName:IIS-CommonHttpFeatures /FeatureName:IIS-DefaultDocument /FeatureName:IIS-ISAPIExtensions /FeatureName:IIS-ISAPIFilter /FeatureName:IIS-ManagementConsole /FeatureName:IIS-NetFxExtensibility /FeatureName:IIS-RequestFiltering /FeatureName:IIS-Security /all /FeatureName:IIS-StaticContent /FeatureName:IIS-WebServer /FeatureName:IIS-WebServerRole /FeatureName:IIS-Web-Mgmt-Console /FeatureName:IIS-HttpRedirect";

                // Output of these two batch runs is not redirected, so their results are neither
                // read nor logged; only the process exit is awaited.
                System.Diagnostics.ProcessStartInfo managementServiceStartInfo = new System.Diagnostics.ProcessStartInfo("dism.exe");
                managementServiceStartInfo.Arguments = managementServiceCommand;
                managementServiceStartInfo.CreateNoWindow = true;
                managementServiceStartInfo.RedirectStandardOutput = false;
                managementServiceStartInfo.UseShellExecute = false;
                managementServiceStartInfo.Verb = "runas";
                using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                {
                    proc.StartInfo = managementServiceStartInfo;
                    proc.Start();
                    proc.WaitForExit();
                }

                System.Diagnostics.ProcessStartInfo coreFeaturesStartInfo = new System.Diagnostics.ProcessStartInfo("dism.exe");
                coreFeaturesStartInfo.Arguments = coreFeaturesCommand;
                coreFeaturesStartInfo.CreateNoWindow = true;
                coreFeaturesStartInfo.RedirectStandardOutput = false;
                coreFeaturesStartInfo.UseShellExecute = false;
                coreFeaturesStartInfo.Verb = "runas";
                using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                {
                    proc.StartInfo = coreFeaturesStartInfo;
                    proc.Start();
                    proc.WaitForExit();
                }

                // Runs strictly one feature at a time, because WaitForExit blocks before the next
                // dism process starts.
                foreach (var param in features)
                {
                    try
                    {
                        System.Diagnostics.ProcessStartInfo featureStartInfo = new System.Diagnostics.ProcessStartInfo("dism.exe");
                        featureStartInfo.Arguments = cmd + param;
                        featureStartInfo.CreateNoWindow = true;
                        // Both streams are redirected and read asynchronously, so dism cannot
                        // stall on a full pipe while WaitForExit waits for it.
                        featureStartInfo.RedirectStandardOutput = true;
                        featureStartInfo.RedirectStandardError = true;
                        featureStartInfo.UseShellExecute = false;
                        featureStartInfo.Verb = "runas";
                        using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                        {
                            proc.StartInfo = featureStartInfo;
                            // Every line dism prints, including the null sent when a stream
                            // closes, goes to the installer's debug log.
                            proc.OutputDataReceived += async (sender, ev) => { InstallerNew.Instance.NLog.Debug($"{ev.Data}\n"); };
                            proc.ErrorDataReceived += async (sender, ev) => { InstallerNew.Instance.NLog.Debug($"{ev.Data}\n"); };
                            proc.Start();
                            proc.BeginOutputReadLine();
                            proc.BeginErrorReadLine();
                            proc.WaitForExit();
                        }
                    }
                    catch (Exception exc)
                    {
                        InstallerNew.Instance.Log($"Error installing iis with dism.exe: {JsonConvert.SerializeObject(exc)}", true);
                    }
                }
            }
            catch (Exception exc)
            {
                InstallerNew.Instance.Log(exc.ToString(), true);
            }
            // Always returns an empty string, whether or not any dism call failed; callers learn
            // the outcome only through CheckInstallation.
            return "";
        }

        /// <summary>
        /// Install iis with powershell
        /// </summary>
        /// <returns></returns>
        private static bool PerformInstallWindowsFeature()
        {
            // Builds <install path>\InstallScripts\InstallWindowsWebserver.ps1; the script's text
            // output is discarded and only the success flag is returned.
            string fullPath = Path.Combine($"{InstallerNew.Config.Get(Settings.InstallPath)}\\InstallScripts\\", "InstallWindowsWebserver.ps1");
            return ProcessAndServices.PerformPowerShellFromPath(out _, fullPath, string.Empty);
        }
        /// <summary>
        /// Same pattern as above for the IISWebAppDev.ps1 script in the same InstallScripts folder.
        /// </summary>
        private static bool PerformInstallIISWebAppDev()
        {
            string fullPath = Path.Combine($"{InstallerNew.Config.Get(Settings.InstallPath)}\\InstallScripts\\", "IISWebAppDev.ps1");
            return ProcessAndServices.PerformPowerShellFromPath(out _, fullPath, string.Empty);
        }
        /// <summary>
        /// Returns null when everything is present, a user-facing German message naming the first
        /// missing piece, or "Error" if the check itself throws.
        /// </summary>
        public static string CheckInstallation()
        {
            try
            {
                // The InetStp registry key only carries VersionString once IIS is installed, so a
                // null here means IIS itself is missing.
                var version = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString", null);
                if (version != null)
                {
                    // The w3svc service must also be registered; a registry entry without the
                    // service is reported with the same "not installed" message.
                    if (ServiceController.GetServices().ToList().Exists(s => s.ServiceName.Equals("w3svc", StringComparison.InvariantCultureIgnoreCase)))
                    {
                    }
                    else return "Internet informations Dienste (IIS) konnten nicht installiert werden, bitte installieren sie diese manuell";
                }
                else return "Internet informations Dienste (IIS) konnten nicht installiert werden, bitte installieren sie diese manuell";

                bool webterminal = false;
                bool terminalserver = false;
                bool eAUtimeCard = false;
                bool WebterminalLoginWinAuth = false;
                bool WebterminalEntraLogin = false;
                // Enumerates sites through the IIS ADSI provider, which relies on the metabase
                // compatibility feature that Start enables; a failure here ends up in the catch
                // and returns "Error".
                using DirectoryEntry w3svc = new DirectoryEntry(String.Format("IIS://{0}/w3svc", "localhost"));
                foreach (DirectoryEntry child in w3svc.Children)
                {
                    if (child.Properties["ServerComment"] != null)
                    {
                        if (child.Properties["ServerComment"].Value != null)
                        {
                            // Matches each site's ServerComment (its display name)
                            // case-sensitively, so a site renamed to "webterminal" would count as
                            // missing.
                            if (string.Compare(child.Properties["ServerComment"].Value.ToString(), "WebTerminal", false) == 0)
                                webterminal = true;
                            if (string.Compare(child.Properties["ServerComment"].Value.ToString(), "TerminalServer", false) == 0)
                                terminalserver = true;
                            if (string.Compare(child.Properties["ServerComment"].Value.ToString(), "eAUtimeCard", false) == 0)
                                eAUtimeCard = true;
                            if (string.Compare(child.Properties["ServerComment"].Value.ToString(), "WebTerminalLoginWinAuth", false) == 0)
                                WebterminalLoginWinAuth = true;
                            if (string.Compare(child.Properties["ServerComment"].Value.ToString(), "WebTerminalEntraLogin", false) == 0)
                                WebterminalEntraLogin = true;
                        }
                    }
                    child.Dispose();
                }
                // Checked in a fixed order, so when several sites are missing only the first one
                // in this sequence is reported.
                if (!webterminal)
                    return $"Das WebTerminal konnte nicht Installiert werden bitte wenden Sie sich an unseren Support";

                if (!terminalserver)
                    return $"Der Terminal Server konnte nicht installiert werden, bitte wenden Sie sich an unseren Support.";

                if (!eAUtimeCard)
                    return $"Die Webanwendung eAUTimeCard konnte nicht installiert werden, bitte wenden Sie sich an unseren Support.";

                if (!WebterminalLoginWinAuth)
                    return $"Die Webanwendung WebTerminalLoginWinAuth konnte nicht installiert werden, bitte wenden Sie sich an unseren Support.";

                if (!WebterminalEntraLogin)
                    return $"Die Webanwendung WebTerminalEntraLogin konnte nicht installiert werden, bitte wenden Sie sich an unseren Support.";

                return null;
            }
            catch (Exception exc)
            {
                InstallerNew.Instance.Log($"Error checking IIS-installation:\n" + JsonConvert.SerializeObject(exc), true);
                return "Error";
            }
        }
        private static async void cmd_DataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            InstallerNew.Instance.Log(e.Data, true);
        }

        /// <summary>
        /// Rebinds the HTTPS bindings of the five known sites to the current certificates, starts
        /// each site and recycles the shared pool; requires InstallCertificates to have run first
        /// so the static certificate fields are set.
        /// </summary>
        public static void RepairCertOnIISCerts()
        {
            try
            {
                using (var serverManager = new Microsoft.Web.Administration.ServerManager())
                {
                    // Only these five site names are touched; any other site on the server is left
                    // as it is.
                    IEnumerable<Site> webapps = serverManager.Sites.Where(s => s.Name == "WebTerminal" || s.Name == "TerminalServer" || s.Name == "eAUtimeCard" || s.Name == "WebTerminalLoginWinAuth" || s.Name == "WebTerminalEntraLogin");
                    foreach (Microsoft.Web.Administration.Site site in webapps)
                    {
                        // Evaluated per site, and the bindings are rewritten only when both store
                        // certificates yield a hash.
                        if (WebterminalCert.GetCertHash() != null && TerminalServerCert.GetCertHash() != null)
                        {
                            // Iterates over a ToList copy because bindings are removed from and
                            // added to the live collection inside the loop.
                            foreach (Microsoft.Web.Administration.Binding binding in site.Bindings.ToList())
                            {
                                // Since && binds tighter than ||, a binding is replaced when it
                                // has no hash, when its hash matches none of the two PFX hashes
                                // nor the WebTerminal store certificate, or when it equals the
                                // TerminalServer store certificate. Example: an https binding with
                                // an unknown hash is rebuilt; one carrying the PFX WebTerminal
                                // hash is kept.
                                if (binding.Protocol == "https" && (binding.CertificateHash == null || binding.CertificateHash != null && (!cerhashWebTerminal.SequenceEqual(binding.CertificateHash) && !cerhashTerminalserver.SequenceEqual(binding.CertificateHash) && !WebterminalCert.GetCertHash().SequenceEqual(binding.CertificateHash) || TerminalServerCert.GetCertHash().SequenceEqual(binding.CertificateHash))))
                                {
                                    // A new binding copies protocol and IP:port:host information,
                                    // because the certificate is set on a new element that
                                    // replaces the old one.
                                    var newBinding = site.Bindings.CreateElement();
                                    newBinding.Protocol = binding.Protocol;
                                    newBinding.BindingInformation = binding.BindingInformation;
                                    // TerminalServer gets its own certificate; every other site in
                                    // the list shares the WebTerminal certificate.
                                    if (site.Name != "TerminalServer")
                                    {
                                        newBinding.CertificateHash = WebterminalCert.GetCertHash();
                                    }
                                    else
                                    {
                                        newBinding.CertificateHash = TerminalServerCert.GetCertHash();
                                    }
                                    newBinding.CertificateStoreName = CertificateUtil.StoreName;

                                    site.Bindings.Remove(binding);
                                    site.Bindings.Add(newBinding);
                                }
                            }
                        }
                        // A site that fails to start is logged and the loop continues, so one
                        // broken site does not keep the others stopped.
                        try
                        {
                            site.Start();
                        }
                        catch (Exception exc)
                        {
                            Log.Fatal("Error starting application: " + JsonConvert.SerializeObject(exc));
                        }
                    }
                    try
                    {
                        // The indexer returns null when the pool does not exist, which is checked
                        // so a missing pool only skips the recycle.
                        var appPool = serverManager.ApplicationPools["timeCard10appPool"];
                        if (appPool != null)
                        {
                            appPool.Recycle();
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.Fatal("Error recycling: " + JsonConvert.SerializeObject(exc));
                    }
                    // Binding changes are written only here, after all sites are processed; an
                    // exception before this point loses every binding change made in this call.
                    serverManager.CommitChanges();
                }
            }
            catch (Exception exc)
            {
                // Any failure outside the inner try blocks, including the null static
                // certificates, is logged at debug level only and not rethrown.
                Log.Debug("Exception setting up: " + JsonConvert.SerializeObject(exc));
            }
        }

        /// <summary>
        /// Loads the two bundled PFX files for their hashes and makes sure a named certificate
        /// exists in the store for each role, creating it when the lookup finds none.
        /// </summary>
        public static void InstallCertificates()
        {
            // The keys are stored machine-wide, exportable and persisted, so IIS worker processes
            // can use them; a missing file or wrong password throws to the caller, since there is
            // no catch here.
            var webTerminalPfx = new X509Certificate2($"{InstallerNew.Config.Get(Settings.InstallPath)}\\timeCard7.pfx", "PFX_PASSWORD_WEBTERMINAL", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            var terminalServerPfx = new X509Certificate2($"{InstallerNew.Config.Get(Settings.InstallPath)}\\timeCard6.pfx", "PFX_PASSWORD_TERMINALSERVER", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            // These PFX hashes are kept separately because RepairCertOnIISCerts accepts them as
            // valid binding hashes alongside the store certificates.
            cerhashTerminalserver = terminalServerPfx.GetCertHash();
            cerhashWebTerminal = webTerminalPfx.GetCertHash();

            // Reuses a store certificate found under this name so repeated installs do not create
            // duplicates; only a null result leads to MakeCert.
            WebterminalCert = CertificateUtil.GetExistingCert(CertificateUtil.NameOfWebterminalCert);

            if (WebterminalCert == null)
            {
                WebterminalCert = CertificateUtil.MakeCert(CertificateUtil.NameOfWebterminalCert);
            }

            TerminalServerCert = CertificateUtil.GetExistingCert(CertificateUtil.NameOfTerminalCert);

            if (TerminalServerCert == null)
            {
                TerminalServerCert = CertificateUtil.MakeCert(CertificateUtil.NameOfTerminalCert);
            }
        }

        /// <summary>
        /// Installs / creates a certificate for website
        /// </summary>
        /// <param name="subjectName"></param>
        /// <returns></returns>
        public static X509Certificate2 CreateSelfSignedCertificate(string subjectName)
        {
            // The context opens a key container that is disposed when the using block ends, after
            // the certificate has been created.
            using (var context = new CryptContext())
            {
                context.Open();

                // Produces a 2048-bit certificate with an exportable key, valid from the day
                // before today until twenty years after today, so a clock slightly behind still
                // treats it as valid. The subject is a fixed name and does not depend on the
                // parameter.
                var certificate = context.CreateSelfSignedCertificate(
                        new SelfSignedCertProperties
                        {
                            IsPrivateKeyExportable = true,
                            KeyBitLength = 2048,
                            Name = new X500DistinguishedName("cn=timeCard 7"),
                            ValidFrom = DateTime.Today.AddDays(-1),
                            ValidTo = DateTime.Today.AddYears(20)
                        });

                return certificate;
            }
        }

        /// <summary>
        /// Check application is exist
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool ApplicationExists(string name)
        {
            // Any exception, for example when IIS configuration cannot be read, is reported as
            // "does not exist", so callers then try to create the site.
            try
            {
                using (var serverman = new Microsoft.Web.Administration.ServerManager())
                {
                    if (serverman.Sites[name] != null)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Setup IIS applications and certificates
        /// </summary>
        public static void SetupApplications()
        {
            // Must run before the sites are added because every Sites.Add below reads the hash of
            // the static certificates.
            InstallCertificates();
            try
            {
                using (var serverman = new Microsoft.Web.Administration.ServerManager())
                {
                    // The pool is created only when no pool with exactly this name
                    // (case-sensitive) exists, so reruns keep an existing pool and its settings.
                    bool create = true;
                    foreach (var item in serverman.ApplicationPools)
                    {
                        if (item.Name.Equals("timeCard10appPool"))
                        {
                            create = false;
                        }
                    }
                    if (create)
                    {
                        // .NET 4 integrated pipeline and AlwaysRunning, so the worker process
                        // starts with IIS instead of on the first request.
                        var appPool = serverman.ApplicationPools.Add("timeCard10appPool");
                        appPool.ManagedRuntimeVersion = "v4.0";
                        appPool.ManagedPipelineMode = Microsoft.Web.Administration.ManagedPipelineMode.Integrated;
                        appPool.StartMode = StartMode.AlwaysRunning;
                        serverman.CommitChanges();
                    }
                }

                // A fresh ServerManager reads the configuration just committed; if the pool is
                // still missing, ap is null and the exception is caught and logged below.
                using (var serverman = new Microsoft.Web.Administration.ServerManager())
                {
                    var ap = serverman.ApplicationPools.Where(p => p.Name == "timeCard10appPool").FirstOrDefault();
                    if (ap.ProcessModel != null)
                    {
                        // The pool identity is set to LocalSystem on every run, also for a pool
                        // that existed already.
                        ap.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                        serverman.CommitChanges();
                    }
                }
            }
            catch (Exception exc)
            {
                InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(exc));
            }

            try
            {
                // Each site has its own try block, so a failure on one site is logged and the
                // following sites are still created.
                if (!ApplicationExists("WebTerminal"))
                {
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        // Creates an HTTPS binding on all addresses, port 443, any host name, with
                        // the WebTerminal certificate from the store named by CertificateUtil.
                        var siteNew = serverman.Sites.Add("WebTerminal", "*:443:*", $"{InstallerNew.Config.Get(Settings.InstallPath)}\\WebTerminal", WebterminalCert.GetCertHash(), CertificateUtil.StoreName, SslFlags.None);
                        siteNew.ApplicationDefaults.ApplicationPoolName = "timeCard10appPool";
                        serverman.CommitChanges();
                    }
                }
                else
                {
                    // For an existing site only the application pool of its applications is reset;
                    // bindings, paths and certificates stay as they are.
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        var existingApp = serverman.Sites["WebTerminal"];

                        foreach (var application in existingApp.Applications)
                        {
                            application.ApplicationPoolName = "timeCard10appPool";
                        }

                        serverman.CommitChanges();
                    }
                }
            }
            catch (Exception exc)
            {
                InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(exc));
            }
            try
            {
                if (!ApplicationExists("TerminalServer"))
                {
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        // TerminalServer listens on port 8001 and is the only site bound to the
                        // TerminalServer certificate.
                        var siteNew = serverman.Sites.Add("TerminalServer", "*:8001:*", $"{InstallerNew.Config.Get(Settings.InstallPath)}\\TerminalServer", TerminalServerCert.GetCertHash(), CertificateUtil.StoreName, SslFlags.None);
                        siteNew.ApplicationDefaults.ApplicationPoolName = "timeCard10appPool";
                        serverman.CommitChanges();
                    }
                }
                else
                {
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        var existingApp = serverman.Sites["TerminalServer"];

                        foreach (var application in existingApp.Applications)
                        {
                            application.ApplicationPoolName = "timeCard10appPool";
                        }

                        serverman.CommitChanges();
                    }
                }
            }
            catch (Exception exc)
            {
                InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(exc));
            }
            try
            {
                if (!ApplicationExists("eAUtimeCard"))
                {
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        // Served from the eAU_timeCard folder on port 4447 with the WebTerminal
                        // certificate.
                        var siteNew = serverman.Sites.Add("eAUtimeCard", "*:4447:*", $"{InstallerNew.Config.Get(Settings.InstallPath)}\\eAU_timeCard", WebterminalCert.GetCertHash(), CertificateUtil.StoreName, SslFlags.None);
                        siteNew.ApplicationDefaults.ApplicationPoolName = "timeCard10appPool";
                        serverman.CommitChanges();
                    }
                }
                else
                {
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        var existingApp = serverman.Sites["eAUtimeCard"];

                        foreach (var application in existingApp.Applications)
                        {
                            application.ApplicationPoolName = "timeCard10appPool";
                        }

                        serverman.CommitChanges();
                    }
                }
            }
            catch (Exception exc)
            {
                InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(exc));
            }
            try
            {
                if (!ApplicationExists("WebTerminalLoginWinAuth"))
                {
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        // Port 4448; this site additionally gets Windows authentication in the
                        // next block.
                        var siteNew = serverman.Sites.Add("WebTerminalLoginWinAuth", "*:4448:*", $"{InstallerNew.Config.Get(Settings.InstallPath)}\\WebTerminalLoginWinAuth", WebterminalCert.GetCertHash(), CertificateUtil.StoreName, SslFlags.None);
                        siteNew.ApplicationDefaults.ApplicationPoolName = "timeCard10appPool";
                        serverman.CommitChanges();
                    }
                    // The authentication sections are changed in applicationHost.config under a
                    // location path equal to the site name, disabling anonymous access and
                    // enabling Windows authentication; this runs only when the site is newly
                    // created.
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        Microsoft.Web.Administration.Configuration config = serverman.GetApplicationHostConfiguration();
                        ConfigurationSection anonymousAuthenticationSection = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", locationPath: "WebTerminalLoginWinAuth");
                        anonymousAuthenticationSection["enabled"] = false;

                        ConfigurationSection windowsAuthenticationSection = config.GetSection("system.webServer/security/authentication/windowsAuthentication", locationPath: "WebTerminalLoginWinAuth");
                        windowsAuthenticationSection["enabled"] = true;
                        serverman.CommitChanges();                       
                    }
                }
                else
                {
                    // For an existing site only the default pool for applications added later is
                    // set; its existing applications and authentication settings are not changed
                    // here.
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        var existingApp = serverman.Sites["WebTerminalLoginWinAuth"];
                        existingApp.ApplicationDefaults.ApplicationPoolName = "timeCard10appPool";
                        serverman.CommitChanges();
                    }
                }
            }
            catch (Exception exc)
            {
                InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(exc));
            }
            try
            {
                if (!ApplicationExists("WebTerminalEntraLogin"))
                {
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        // Port 4449 with the WebTerminal certificate, same pattern as the other
                        // sites.
                        var siteNew = serverman.Sites.Add("WebTerminalEntraLogin", "*:4449:*", $"{InstallerNew.Config.Get(Settings.InstallPath)}\\WebTerminalEntraLogin", WebterminalCert.GetCertHash(), CertificateUtil.StoreName, SslFlags.None);
                        siteNew.ApplicationDefaults.ApplicationPoolName = "timeCard10appPool";
                        serverman.CommitChanges();
                    }
                }
                else
                {
                    using (var serverman = new Microsoft.Web.Administration.ServerManager())
                    {
                        var existingApp = serverman.Sites["WebTerminalEntraLogin"];

                        foreach (var application in existingApp.Applications)
                        {
                            application.ApplicationPoolName = "timeCard10appPool";
                        }

                        serverman.CommitChanges();
                    }
                }
            }
            catch (Exception exc)
            {
                InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(exc));
            }
        }

        /// <summary>
        /// Removes the five sites one by one, each in its own ServerManager and try block, so a
        /// site that is missing or fails to be removed is logged as a warning and the rest are
        /// still removed.
        /// </summary>
        public static void DeleteApplications()
        {
            try
            {
                using (var serverman = new ServerManager())
                {
                    var site = serverman.Sites["TerminalServer"];
                    serverman.Sites.Remove(site);
                    serverman.CommitChanges();
                }
            }
            catch (Exception exc)
            {
                // The warning assumes the site was not found, though any exception from lookup,
                // removal or commit lands here.
                Log.Warn(exc, "TerminalServer Dienst konnte nicht gefunden werden. Exception: " + JsonConvert.SerializeObject(exc));
            }

            try
            {
                using (var serverman = new ServerManager())
                {
                    var site = serverman.Sites["WebTerminal"];
                    serverman.Sites.Remove(site);
                    serverman.CommitChanges();
                }
            }
            catch (Exception exc)
            {
                Log.Warn(exc, "WebTerminal Dienst konnte nicht gefunden werden. Exception: " + JsonConvert.SerializeObject(exc));
            }

            try
            {
                using (var serverman = new ServerManager())
                {
                    var site = serverman.Sites["eAUtimeCard"];
                    serverman.Sites.Remove(site);
                    serverman.CommitChanges();
                }
            }
            catch (Exception exc)
            {
                Log.Warn(exc, "eAUtimeCard konnte nicht gefunden werden. Exception: " + JsonConvert.SerializeObject(exc));
            }

            try
            {
                using (var serverman = new ServerManager())
                {
                    var site = serverman.Sites["WebTerminalLoginWinAuth"];
                    serverman.Sites.Remove(site);
                    serverman.CommitChanges();
                }
            }
            catch (Exception exc)
            {
                Log.Warn(exc, "WebTerminalLoginWinAuth konnte nicht gefunden werden. Exception: " + JsonConvert.SerializeObject(exc));
            }

            try
            {
                using (var serverman = new ServerManager())
                {
                    var site = serverman.Sites["WebTerminalEntraLogin"];
                    serverman.Sites.Remove(site);
                    serverman.CommitChanges();
                }
            }
            catch (Exception exc)
            {
                Log.Warn(exc, "WebTerminalEntraLogin konnte nicht gefunden werden. Exception: " + JsonConvert.SerializeObject(exc));
            }
        }

        /// <summary>
        /// Adds an application pool through the ADSI metabase, which is accepted only when the path
        /// ends with "/W3SVC/AppPools"; results and errors go to the console, not to the installer
        /// log.
        /// </summary>
        private static void CreateAppPool(string metabasePath, string appPoolName)
        {
            Console.WriteLine("\nCreating application pool named {0}/{1}:", metabasePath, appPoolName);

            try
            {
                if (metabasePath.EndsWith("/W3SVC/AppPools"))
                {
                    using (DirectoryEntry newAppPool = new DirectoryEntry(metabasePath))
                    {
                        DirectoryEntry appPool = newAppPool.Children.Add(appPoolName, "IIsApplicationPool");
                        appPool.CommitChanges();
                        Console.WriteLine(" Done.");
                    }
                }
                else
                    Console.WriteLine(" Failed in CreateAppPool; application pools can only be created in the */W3SVC/AppPools node.");
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed in CreateAppPool with the following exception: \n{0}", e.Message);
            }
        }

        /// <summary>
        /// Creates a metabase virtual directory under a site or virtual directory node and marks it
        /// as an application root; errors are written to the console and swallowed.
        /// </summary>
        private static void CreateVDir(string metabasePath, string vDirName, string physicalPath)
        {
            Console.WriteLine("\nCreating virtual directory {0}/{1}, mapping the Root application to {2}:", metabasePath, vDirName, physicalPath);

            try
            {
                using (DirectoryEntry newVDir = new DirectoryEntry(metabasePath))
                {
                    string schemaClassName = newVDir.SchemaClassName;
                    // A parent whose schema class ends with neither "Server" nor "VirtualDir" is
                    // rejected without any change.
                    if (schemaClassName.EndsWith("Server") || schemaClassName.EndsWith("VirtualDir"))
                    {
                        DirectoryEntries newVDirs = newVDir.Children;
                        // The child's class comes from the parent's class with "Server" replaced
                        // by "VirtualDir", so IIsWebServer gives IIsWebVirtualDir; for a parent of
                        // class IIsWebVirtualDir the name stays IIsWebVirtualDir.
                        DirectoryEntry newVDirNode = newVDirs.Add(vDirName, schemaClassName.Replace("Server", "VirtualDir"));

                        newVDirNode.Properties["Path"][0] = physicalPath;
                        newVDirNode.Properties["AccessScript"][0] = true;
                        newVDirNode.Properties["AppFriendlyName"][0] = vDirName;
                        newVDirNode.Properties["AppIsolated"][0] = "1";
                        newVDirNode.Properties["AppRoot"][0] = "/LM" + metabasePath.Substring(metabasePath.IndexOf("/", "IIS://".Length));

                        newVDirNode.CommitChanges();
                        Console.WriteLine(" Done.");
                    }
                    else
                    {
                        Console.WriteLine(" Failed. A virtual directory can only be created in a site or virtual directory node.");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed in CreateVDir with the following exception: \n{0}", e.Message);
            }
        }

        /// <summary>
        /// Assigns an existing metabase virtual directory to a named pool by calling AppCreate3 on
        /// it; any other node type is refused with a console message.
        /// </summary>
        private static void AssignVDirToAppPool(string metabasePath, string appPoolName)
        {
            Console.WriteLine("\nAssigning application {0} to the application pool named {1}:", metabasePath, appPoolName);
            try
            {
                using (DirectoryEntry newVDir = new DirectoryEntry(metabasePath))
                {
                    string schemaClassName = newVDir.SchemaClassName;
                    if (schemaClassName.EndsWith("VirtualDir"))
                    {
                        object[] arguments = new object[3] { 0, appPoolName, true };
                        // The pool name goes as the second argument of AppCreate3, which creates
                        // the application on this node.
                        newVDir.Invoke("AppCreate3", arguments);
                        newVDir.Properties["AppIsolated"][0] = "2";
                        newVDir.CommitChanges();
                        Console.WriteLine(" Done.");
                    }
                    else
                    {
                        Console.WriteLine(" Failed in AssignVDirToAppPool; only virtual directories can be assigned to application pools");
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed in AssignVDirToAppPool with the following exception: \n{0}", e.Message);
            }
        }
        /// <summary>
        /// Copies the directory path stored in the database settings into the ADConnectionString
        /// entry of the WebTerminal web.config; database and file errors propagate to the caller
        /// because nothing is caught here.
        /// </summary>
        public static void ConfigADConnectionStringToWebConfig()
        {
            using (var context = new ContextTIMECARD(InstallerNew.Connection, true))
            {
                string targetDirectory = Path.Combine(InstallerNew.Config.Get(Settings.InstallPath), "WebTerminal");
                // The settings view supplies the key name under which the directory path is
                // stored; an empty view makes FirstOrDefault return null and this line throws.
                var keyLDAPPath = context.viewSettingsKeyname.FirstOrDefault().KeyLDAPPath;
                // A missing settings row yields an empty string, not null, so the file is then
                // written with an empty connection string.
                var LDAPPath = context.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPPath)) != null ? context.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyLDAPPath)).StringValue : "";
                // Only a row whose stored value is null skips the write.
                if (LDAPPath != null)
                {
                    // Setting connectionString in web.config
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(Path.Combine(targetDirectory, "web.config"));
                    // NodeList[0] assumes the web.config already contains an entry named
                    // ADConnectionString; without one the next line throws.
                    XmlNodeList NodeList = xDoc.DocumentElement.SelectNodes("/configuration/connectionStrings/add[@name='ADConnectionString']");
                    NodeList[0].Attributes["connectionString"].Value = LDAPPath;
                    xDoc.Save(Path.Combine(targetDirectory, "web.config"));
                }
            }
        }
        /// <summary>
        /// Writes the Content-Security-Policy header of the WebTerminal web.config with the
        /// configured server address, and returns whether a login should be shown.
        /// </summary>
        public static bool ConfigServerUrl()
        {
            bool showLogin = false;
            string url = "https://localhost";
            using (var context = new ContextTIMECARD(InstallerNew.Connection, true))
            {
                // The login starts as needed when the person table holds at most one row, i.e. on
                // a fresh or nearly empty database.
                showLogin = context.tblPERSON.Count() <= 1;
                var keyDomainName = context.viewSettingsKeyname.FirstOrDefault().KeyDomainName;
                var domainName = context.tblSETTINGS.FirstOrDefault(s => s.Key.Equals(keyDomainName));
                if (domainName != null)
                {
                    url = domainName.StringValue;
                    var indexOfPortColon = url.LastIndexOf(':');
                    if (indexOfPortColon > 7)
                    {
                        url = url.Substring(0, indexOfPortColon);
                        // A configured port also forces the login on, whatever the person count
                        // gave.
                        showLogin = true;
                    }
                }

                // Template policy with a placeholder for the server address; all other sources are
                // fixed and written unchanged.
                var defaultSrc = "default-src 'self' #SERVER_URL#; script-src 'self' 'unsafe-inline' 'unsafe-eval' cdnjs.cloudflare.com 127.0.0.1:8800 push-server.example:8801; connect-src 'self' license01.vendor.example *.datev.de support.vendor.example; img-src 'self' *.openstreetmap.de data:; style-src 'self' 'unsafe-inline';base-uri 'self';form-action 'self'";
                defaultSrc = defaultSrc.Replace("#SERVER_URL#", url.TrimEnd(new char[] { '/' }) + ":*");

                string targetDirectory = Path.Combine(InstallerNew.Config.Get(Settings.InstallPath), "WebTerminal");
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(Path.Combine(targetDirectory, "web.config"));
                // Requires an existing Content-Security-Policy entry under customHeaders; only its
                // value is replaced, and the file is saved back to the same path.
                XmlNodeList NodeList = xDoc.DocumentElement.SelectNodes("/configuration/system.webServer/httpProtocol/customHeaders/add[@name='Content-Security-Policy']");
                NodeList[0].Attributes["value"].Value = defaultSrc;
                xDoc.Save(Path.Combine(targetDirectory, "web.config"));
            }
            // Returned after the web.config was written, so a caller only gets a value when the
            // file update succeeded.
            return showLogin;
        }
    }
}
