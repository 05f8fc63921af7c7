using NLog;
using Pluralsight.Crypto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
namespace Brabenia.TimeCard.InstallerLib.Installation.IIS
{
    public class CertificateUtil
    {
        private static ILogger Log = LogManager.GetLogger("CertificateUtil");
        /// <summary>
        /// Password used for certificate
        /// </summary>
        private static string pwd = "<CERT_PASSWORD>";
        public static readonly string NameOfWebterminalCert = "TCWebterminalCert";
        public static readonly string NameOfTerminalCert = "TCTerminalServerCert";

        /// <summary>
        /// Certificate Store name used
        /// </summary>
        public static readonly string StoreName = "Webhosting";

       


        /// <summary>
        /// Gets the existong certificate by friendly name
        /// </summary>
        /// <param name="name">Name of certificate to find</param>
        /// <returns></returns>
        public static X509Certificate GetExistingCert(string name)
        {
            // The store is closed in finally whether the lookup succeeds or throws. Any error is
            // logged and gives null, the same result as no match.
            X509Store store = new X509Store(StoreName,StoreLocation.LocalMachine);

            try
            {
                store.Open(OpenFlags.ReadOnly);

                // The friendly-name match is exact and case-sensitive. MakeCert never removes
                // older certificates, so several can share a name after repeated runs; the first
                // one in the store's enumeration order wins.
                return store.Certificates.OfType<X509Certificate2>().FirstOrDefault(x => x.FriendlyName == name);
            }
            catch (Exception ex)
            {
                Log.Fatal("Error checking if cert exists: "+ Newtonsoft.Json.JsonConvert.SerializeObject(ex));
            }
            finally
            {
                store.Close();
            }
            return null;
        }

        /// <summary>
        /// Creates a self-signed certificate and places it in the certificate store
        /// </summary>
        /// <param name="name">Name of certificate to create</param>
        /// <returns></returns>
        public static X509Certificate MakeCert(string name)
        {
            // Each call names its key container with a fresh GUID, so a new certificate never
            // reuses or overwrites the key of an earlier one. The AES provider type is needed for
            // SHA-256 signatures with a CSP key.
            using (RSA rsa = new RSACryptoServiceProvider(2048, new CspParameters(
    24,  // PROV_RSA_AES
    "Microsoft Enhanced RSA and AES Cryptographic Provider",
    Guid.NewGuid().ToString())))
            {
                SubjectAlternativeNameBuilder sanBuilder = new SubjectAlternativeNameBuilder();
                sanBuilder.AddIpAddress(IPAddress.Parse("127.0.0.1"));
                sanBuilder.AddDnsName("localhost");


                // If the host name cannot be resolved, only that SAN entry is lost. The
                // certificate is still created for the loopback address and localhost.
                try
                {
                    string hostName = System.Environment.MachineName;
                    string domainName = Dns.GetHostEntry(hostName).HostName;
                    sanBuilder.AddDnsName(domainName);
                }
                catch (Exception ex)
                {
                    Log.Warn("Error querying fqdn"+Newtonsoft.Json.JsonConvert.SerializeObject(ex));
                }



                // The subject holds only the short machine name, while the fully qualified name
                // appears only among the alternative names.
                CertificateRequest request = new CertificateRequest("cn=" + System.Environment.MachineName, rsa, HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);

                request.CertificateExtensions.Add(
                           new X509KeyUsageExtension(
                               X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false
                           )
                       );

                request.CertificateExtensions.Add(
                            new X509EnhancedKeyUsageExtension(
                                new OidCollection {
                        new Oid("1.3.6.1.5.5.7.3.1") // server authentication
                                }, true
                            )
                        );

                request.CertificateExtensions.Add(sanBuilder.Build(false));

                // NOTE WE SET THE CERT FRIENDLY NAME HERE AND THEN RETRIEVE IT BELOW
                X509Certificate2 cert = request.CreateSelfSigned(new DateTimeOffset(DateTime.UtcNow.AddDays(-1)), new DateTimeOffset(DateTime.UtcNow.AddDays(3650)));
                // The validity window set above starts one day in the past, so clients whose clock
                // runs slightly behind still accept the certificate, and it ends 3650 days from
                // now.
                cert.FriendlyName = name;


                // The certificate from CreateSelfSigned is bound to the key in the using block.
                // Exporting it to PFX and importing it again with MachineKeySet and PersistKeySet
                // puts the key in the machine key store, where it outlives this method. The same
                // pwd must be used for both export and import.
                var machineCert = new X509Certificate2(cert.Export(X509ContentType.Pfx, pwd), pwd, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet); // you have to do this to set the key to be exportable
                PlaceInStore(machineCert,StoreName);

                return machineCert;
            }
        }

        /// <summary>
        /// Places certificate in certificate store.
        /// </summary>
        /// <param name="cert">Certificate to use</param>
        /// <param name="StoreName">Name of store to place certificate</param>
        public static void PlaceInStore(X509Certificate2 cert, string StoreName)
        {
            // Opening with ReadWrite creates the named store when it does not yet exist, so the
            // first MakeCert call also creates Webhosting.
            X509Store store = new X509Store(StoreName, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);



                // Contains matches by issuer and serial number, so adding the same certificate
                // twice leaves a single copy.
                if (!store.Certificates.Contains(cert))
                    store.Add(cert);

                int idx = store.Certificates.IndexOf(cert);
                cert = store.Certificates[idx];
                
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Removes certificate from store
        /// </summary>
        /// <param name="cert"></param>
        /// <param name="pStore"></param>
        public static void RemoveCertFromStore(X509Certificate2 cert, StoreName pStore)
        {
            // The StoreName enum only covers the built-in system stores, unlike PlaceInStore,
            // which accepts any store name as a string.
            X509Store store = new X509Store(pStore, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite); // Set up access level for the cert store.
           
                if (store.Certificates.Contains(cert))
                    store.Remove(cert); // Remove the cert from the store.

            }
            finally
            {
                store.Close();
            }
        }


        /// <summary>
        /// Adds access to the certificates private key
        /// </summary>
        /// <param name="cert">Certificate to grant access</param>
        /// <param name="user">Username</param>
        private static void AddAccessToCertificate(X509Certificate2 cert, string user)
        {
            // Grants the user full control on the file that holds the certificate's CSP private
            // key, so that account can use the key. A certificate without a private key yields
            // null and nothing changes; a key that is not an RSACryptoServiceProvider makes the
            // cast throw.
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)cert.PrivateKey;
            if (rsa != null)
            {
                // The key file carries the container's unique name and lives in whichever folder
                // FindKeyLocation reports.
                string filename = FindKeyLocation(rsa.CspKeyContainerInfo.UniqueKeyContainerName) + @"\" + rsa.CspKeyContainerInfo.UniqueKeyContainerName;

                FileInfo file = new FileInfo(filename);

                // Get current file ACL
                FileSecurity fs = file.GetAccessControl();

                // Add new permission
                NTAccount svcAcct = new NTAccount(user);
                fs.AddAccessRule(new FileSystemAccessRule(svcAcct, FileSystemRights.FullControl, AccessControlType.Allow));

                // Commit changes
                file.SetAccessControl(fs);
            }
        }

        /// <summary>
        /// Looks first in the machine-wide MachineKeys folder, where keys imported with
        /// MachineKeySet, as MakeCert's are, are stored. It then tries each per-user subfolder
        /// under the current user's roaming RSA folder and returns the first folder that contains
        /// the file.
        /// </summary>
        static string FindKeyLocation(string keyFileName)
        {
            var machineWidePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var machineWideTarget = machineWidePath + @"\Microsoft\Crypto\RSA\MachineKeys";
            var filePaths = Directory.GetFiles(machineWideTarget, keyFileName);
            if (filePaths.Length != 0)
                return machineWideTarget;

            var userSpecificAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var userSpecificPath = userSpecificAppDataPath + @"\Microsoft\Crypto\RSA\";
            filePaths = Directory.GetDirectories(userSpecificPath);
            if (filePaths.Length != 0)
            {
                foreach (var dir in filePaths)
                {
                    filePaths = Directory.GetFiles(dir, keyFileName);
                    if (filePaths.Length != 0)
                        return dir;
                }
            }

            // When no folder contains the key file, the method returns this message text instead
            // of a folder path.
            return "Private key exists but is not accessible";
        }
    }
}
