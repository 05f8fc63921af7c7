/*
 * The installer's settings, kept in the registry under HKLM\SOFTWARE\ExampleVendor\timeCard 10:
 * plain settings in the Settings subkey, secret ones apart in the SecretSettings subkey.
 * RegistryInstall.DeleteTimeCardRegistryEntries removes both with the product key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// Each member's ToString() is the registry value name. Renaming a member makes Get read a
    /// different value, and the old value stays in the registry unread.
    /// </summary>
    public enum Settings
    {
        InstallPath,
        WorkingPath,
        SQLHost,
        SQLServer,
        SQLDbUser,
        SQLDbUserRW,
        SQLDatabase,
        EAUDatabase,
        LogLevel,
        Version,
        Version_eAU,
        BackupPath
    }

    /// <summary>
    /// Kept under their own subkey and given no defaults, so Get returns null for them until they
    /// are written.
    /// </summary>
    public enum SecretSettings
    {
        AppId,
        SQLDbUserRWPwd
    }

    public static class DefaultValues
    {
        public const string SQLDatabase = "TIMECARD";
        public const string EAUDatabase = "eAU_TIMECARD";
    }

    public class ApplicationProperties
    {
        public const string ProductKey = @"SOFTWARE\ExampleVendor\timeCard 10";

        /// <summary>
        /// Version, Version_eAU and SecretSettings have no entry, so they read as null until
        /// written. BackupPath holds a "&lt;ProgramData&gt;" placeholder that DatabaseBackup
        /// replaces. The folder paths are computed once, when the type is first used.
        /// </summary>
        private static readonly Dictionary<Settings, string> Defaults = new Dictionary<Settings, string>
        {
            [Settings.InstallPath] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\ExampleVendor\timeCard 10",
            [Settings.WorkingPath] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\ExampleVendor\timeCard 10",
            [Settings.SQLHost] = "localhost",
            [Settings.SQLServer] = "SQLTIMECARD",
            [Settings.SQLDbUser] = "sa",
            [Settings.SQLDbUserRW] = "timecard_rw",
            [Settings.SQLDatabase] = DefaultValues.SQLDatabase,
            [Settings.EAUDatabase] = DefaultValues.EAUDatabase,
            [Settings.LogLevel] = "Info",
            [Settings.BackupPath] = @"<ProgramData>\ExampleVendor\timeCard 10\Backup"
        };

        /// <summary>
        /// TryGetValue leaves defaultValue null when the setting has no entry. A stored value
        /// always wins over the default. For example, SQLHost unset gives "localhost", and SQLHost
        /// written as "db01" gives "db01".
        /// </summary>
        public string Get(Settings setting)
        {
            Defaults.TryGetValue(setting, out var defaultValue);
            return Read("Settings", setting.ToString(), defaultValue);
        }

        /// <summary>
        /// The same as passing a null default, so an unset secret reads as null.
        /// </summary>
        public string Get(SecretSettings setting) => Get(setting, null);

        public string Get(SecretSettings setting, string defaultValue) => Read("SecretSettings", setting.ToString(), defaultValue);

        public void Add(Settings setting, string value) => Write("Settings", setting.ToString(), value);

        public void Add(SecretSettings setting, string value) => Write("SecretSettings", setting.ToString(), value);

        private static string Read(string subKey, string name, string defaultValue)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ProductKey + @"\" + subKey))
            {
                // A missing subkey gives a null key, and a value that is not a string gives null
                // through "as". Both fall back to the default. An empty string that is stored is
                // returned as it is, not replaced by the default.
                return key?.GetValue(name) as string ?? defaultValue;
            }
        }

        /// <summary>
        /// A null value removes the setting, so its default applies again.
        /// </summary>
        private static void Write(string subKey, string name, string value)
        {
            // CreateSubKey opens the subkey, or creates it together with the product key on the
            // first write.
            using (var key = Registry.LocalMachine.CreateSubKey(ProductKey + @"\" + subKey))
            {
                // DeleteValue with false does not throw when the value is absent, so removing an
                // unset setting is harmless.
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value);
            }
        }
    }
}
