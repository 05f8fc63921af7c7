/*
 * Checks SQL Server connection details entered during setup, then gives the application its own
 * read/write login in place of the administrative login. TrySetCustomSQLServer connects with the
 * entered host, instance and credentials, checks the sysadmin role and the server version, and
 * only then stores the four values in InstallerNew.Config. ChangeSaUserToCustomUser reads host,
 * instance, user and password from ApplicationProperties under the same keys, creates the
 * read/write login in both databases, and then logs in as that user to check it. Failures are
 * logged as serialized exceptions and are not rethrown; callers learn of them only through the
 * bool result or the early return.
 */
using Newtonsoft.Json;
using NLog;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr.Direct;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.TcCore.utils;
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.InstallerLib
{
    /// <summary>
    /// Connection details for a custom server; on success Password is stored under
    /// SecretSettings.AppId, not under a password-named setting.
    /// </summary>
    public class CustomSQLServerData
    {
        public string HostName { get; set; }
        public string InstanceName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
    public class SQLServerHelper
    {
        /// <summary>
        /// Returns true only when the connection opens, the user has the sysadmin role and the
        /// version check passes. Settings are written only in that case, so a failed check leaves
        /// the configuration unchanged.
        /// </summary>
        public static bool TrySetCustomSQLServer(CustomSQLServerData serverData)
        {
            try
            {
                // The database name is always DefaultValues.SQLDatabase; only host, instance and
                // credentials come from the input. The outer catch covers failures while building
                // the manager or writing the settings.
                using var tcManager = new TcDbRequestManager(serverData.HostName, serverData.InstanceName, DefaultValues.SQLDatabase, serverData.UserName, serverData.Password);
                try
                {
                    tcManager.CheckConnection(true);    //das löst bereits exceptions aus
                    if (!tcManager.CheckServerRoleIsSysAdmin(serverData.UserName))
                    {
                        InstallerNew.Instance.Log("Dem Benutzer ist die Serverrolle \"SysAdmin\" nicht zugewiesen. Weisen Sie dem Benutzer die Serverrolle \"SysAdmin\" zu und testen Sie die Verbindung erneut.", true);
                        return false;
                    }
                    // The log message asks for 2017 (major version 14) or newer, which matches a
                    // major version greater than 13.
                    if (!tcManager.CheckServerVersionGreaterThan13())
                    {
                        InstallerNew.Instance.Log("Die Version des angebenen SQL-Server ist zu niedrig. Diese Version wird nicht unterstützt. Geben Sie einen SQL-Server mit der Version 2017(14.0.1000.169) oder höher an.", true);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    InstallerNew.Instance.Log(JsonConvert.SerializeObject(ex), true);
                    return false;
                }
                // Reached only after every check has passed.
                InstallerNew.Config.Add(Settings.SQLHost, serverData.HostName);
                InstallerNew.Config.Add(Settings.SQLServer, serverData.InstanceName);
                InstallerNew.Config.Add(Settings.SQLDbUser, serverData.UserName);
                InstallerNew.Config.Add(SecretSettings.AppId, serverData.Password);

                return true;
            }
            catch (Exception ex)
            {
                InstallerNew.Instance.Log(JsonConvert.SerializeObject(ex), true);
                return false;
            }
        }
        /// <summary>
        /// A null ChangePW counts as false through GetValueOrDefault. The stored read/write
        /// password is reused unless none is stored or ChangePW is true, in which case a new
        /// 32-character one is generated.
        /// </summary>
        public static void ChangeSaUserToCustomUser(bool? ChangePW = false)
        {
            try
            {
                var prop = new ApplicationProperties();
                String rwUserPassword = prop.Get(SecretSettings.SQLDbUserRWPwd, null);
                if (rwUserPassword == null || ChangePW.GetValueOrDefault())
                {
                    rwUserPassword = RandomDomainsavePasswordGenerator.GetSavePassword(32);
                }
                var sqlHost = prop.Get(Settings.SQLHost);
                var sqlInstance = prop.Get(Settings.SQLServer);
                var sqlUser = prop.Get(Settings.SQLDbUser);
                var sqlPassword = prop.Get(SecretSettings.AppId, null);

                // Connects with the administrative credentials and creates or updates the
                // read/write login in the time card database.
                using (var dbManager = new TcDbRequestManager(sqlHost, sqlInstance, DefaultValues.SQLDatabase, sqlUser, sqlPassword))
                {
                    try
                    {
                        dbManager.CheckConnection(false);
                        dbManager.CreateUserRW(prop.Get(Settings.SQLDbUserRW), rwUserPassword);
                        // The login's password is changed now, so it is kept even if a later step fails.
                        prop.Add(SecretSettings.SQLDbUserRWPwd, rwUserPassword);
                    }
                    catch (Exception ex)
                    {
                        InstallerNew.Instance.Log(JsonConvert.SerializeObject(ex), true);
                        return;
                    }
                }
                // Sets the same login name and password in the EAU database. If this step fails,
                // the method returns with the new password already saved for the time card
                // database.
                using (var dbManager = new eAU_DbMgr.Direct.EAUDbRequestManager(sqlHost, sqlInstance, DefaultValues.EAUDatabase, sqlUser, sqlPassword))
                {
                    try
                    {
                        dbManager.CheckConnection(false);
                        dbManager.CreateUserRW(prop.Get(Settings.SQLDbUserRW), rwUserPassword);
                    }
                    catch (Exception ex)
                    {
                        InstallerNew.Instance.Log(JsonConvert.SerializeObject(ex), true);
                        return;
                    }
                }
                // Logs in as the read/write user to both databases to prove the new login works.
                // Any failure here falls through to the outer catch, and the saved password stays
                // in place.
                using (var dbManagerRWTime = new TcDbRequestManager(sqlHost, sqlInstance, DefaultValues.SQLDatabase, prop.Get(Settings.SQLDbUserRW), rwUserPassword))
                {
                    dbManagerRWTime.CheckConnection(false);
                }
                using (var dbManagerRWAU = new eAU_DbMgr.Direct.EAUDbRequestManager(sqlHost, sqlInstance, DefaultValues.EAUDatabase, prop.Get(Settings.SQLDbUserRW), rwUserPassword))
                {
                    dbManagerRWAU.CheckConnection(false);
                }
            }
            catch (Exception ex)
            {
                InstallerNew.Instance.Log(JsonConvert.SerializeObject(ex), true);
            }
        }

    }
}
