/*
 * The product's registry entries: its version, install path and install-state counter under the
 * product key, and the Windows uninstall entry.
 */
using System.Reflection;
using Brabenia.TimeCard.Core;
using Microsoft.Win32;
using TcCore.utils;

namespace Brabenia.TimeCard.InstallerLib.Sys
{
    /// <summary>
    /// CreateSubKey creates a missing key and opens it for writing under HKEY_LOCAL_MACHINE, which
    /// needs administrator rights.
    /// </summary>
    public static class RegistryInstall
    {
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\timeCard 10";

        /// <summary>
        /// Fills only the values that are missing, so a later run keeps what an earlier run wrote:
        /// with Version already 1.0, a call with 2.0 leaves 1.0 in place.
        /// </summary>
        public static void GenerateIfNotExisting(string version, string installPath)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ApplicationProperties.ProductKey))
            {
                if (key.GetValue("Version") == null)
                    key.SetValue("Version", version);
                if (key.GetValue("InstallPath") == null)
                    key.SetValue("InstallPath", installPath);
            }
        }

        public static void SetInstallState(int state)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ApplicationProperties.ProductKey))
            {
                key.SetValue("InstallState", state, RegistryValueKind.DWord);
            }
        }

        public static void GenerateUninstallEntry()
        {
            string installPath;
            using (var product = Registry.LocalMachine.CreateSubKey(ApplicationProperties.ProductKey))
            {
                // Reads the path that GenerateIfNotExisting stored; if none was stored, this is
                // null and InstallLocation is written as empty.
                installPath = product.GetValue("InstallPath") as string;
            }
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "timeCard 10");
                // Taken from Versioning.Version, not from the product key's Version value, which
                // GenerateIfNotExisting may have left at an older value.
                key.SetValue("DisplayVersion", Versioning.Version);
                key.SetValue("InstallLocation", installPath ?? "");
                key.SetValue("Publisher", "ExampleVendor");
                // Runs the entry assembly with the argument uninstall; when there is no entry
                // assembly, the quotes enclose nothing.
                key.SetValue("UninstallString", $"\"{Assembly.GetEntryAssembly()?.Location}\" uninstall");
            }
        }

        /// <summary>
        /// Removes the product key with the settings under it, and the uninstall entry.
        /// </summary>
        public static void DeleteTimeCardRegistryEntries()
        {
            // False makes a missing key no error, so this also runs on a machine where the product
            // was never registered.
            Registry.LocalMachine.DeleteSubKeyTree(ApplicationProperties.ProductKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        }
    }
}
