using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Pluralsight.Crypto;
using TcCore.utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Brabenia.TimeCard.InstallerLib.Sys;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DatabaseUpdate;
using Brabenia.TimeCard.DbMgr.Direct;
using Brabenia.TimeCard.DbMgr.utils;
using eAU_DbMgr;
using eAU_DatabaseUpdate;
using System.Diagnostics;
using System.ServiceProcess;
using Brabenia.TimeCard.EntityFramework;
namespace Brabenia.TimeCard.InstallerLib.Installation.SQL_Server
{
    public class SQLServerInstaller
    {
        /// <summary>
        /// Shared static logger; several methods log through InstallerNew.Instance.NLog instead, so
        /// messages from this class end up under two logger names.
        /// </summary>
        private static ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true when the configured instance is already listed in the registry, or when
        /// setup and the service start both succeed. The text parameter collects the German status
        /// lines meant for the user.
        /// </summary>
        public static bool InstallSQL(out string text, bool ignore_warnings = false)
        {
            string instancename = InstallerNew.Config.Get(Settings.SQLServer);
            text = "";
            bool is_registry_exists = false;
            // OpenSubKey returns null when SQL Server has never been installed. The GetValue call
            // below then throws, the exception is only logged, and the null key sends the method
            // straight into installation.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\");
            try
            {
                string[] instances = (string[])key.GetValue("InstalledInstances");
                foreach (string ins in instances)
                {
                    // string.Equals is ordinal and case-sensitive, so the configured name must
                    // match the InstalledInstances entry exactly, letter case included.
                    if (ins.Equals(instancename))
                    {
                        is_registry_exists = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Error querying Registry for SQL Server: " + JsonConvert.SerializeObject(ex));
            }
            // Installation runs when there is no SQL Server key at all, or when the key exists but
            // the configured instance is not among its InstalledInstances.
            if (key == null || (key != null && !is_registry_exists))
            {
                try
                {
                    // A false result returns at once with setup's own status in text. An exception
                    // is instead appended to text and execution falls through to the service
                    // start, so the method ends true whenever the service can be started.
                    if (!InstallSQLViaProcess(out text))
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    text += "Die Datenbankinstallation endete mit dem Exitcode: \n";
                    text += JsonConvert.SerializeObject(ex);
                    try
                    {
                        Log.Fatal(JsonConvert.SerializeObject(ex));
                    }
                    catch { }
                }
                try
                {
                    // Windows names the service of a named instance MSSQL$ followed by the
                    // instance name, so this must be the same name that was passed to setup.
                    ServiceUtils.StartService("MSSQL$" + instancename);

                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Error starting service mssql:\n" + JsonConvert.SerializeObject(ex));
                    return false;
                }
                text += "Die Datenbankinstallation endete.\n";
                return true;
            }
            text += "Die Datenbank war bereits installiert\n";
            return true;
        }

        /// <summary>
        /// Runs setup.exe from the Database folder under the install path and returns the helper's
        /// result. The sa password comes from the AppId secret setting. Any exception becomes
        /// false, with the status collected so far and the serialized exception in text.
        /// </summary>
        public static bool InstallSQLViaProcess(out string text)
        {
            text = String.Empty;
            string status = String.Empty;
            try
            {
                string instancename = InstallerNew.Config.Get(Settings.SQLServer);
                string sapw = InstallerNew.Config.Get(SecretSettings.AppId);
                string setup_path = Path.Combine(InstallerNew.Config.Get(Settings.InstallPath) + @"\Database\", @"setup.exe");
                // These switches ask for a quiet install of the database engine feature only, with
                // SQL authentication mode, the local Administrators group as sysadmin, TCP enabled
                // and the licence terms accepted. The instance name, password and agent account are
                // wrapped in double quotes, so neither value may itself contain a double quote.
                string args = string.Format("/Q /ACTION=Install /SkipRules=VSShellInstalledRule RebootRequiredCheck /FEATURES=SQL /INSTANCENAME=\"{0}\" /SECURITYMODE=SQL /SAPWD=\"{1}\" /SQLSYSADMINACCOUNTS=BUILTIN\\Administrators " +
                    "/ENABLERANU=1 /AGTSVCACCOUNT=\"NT AUTHORITY\\System\" /TCPENABLED=1 /ERRORREPORTING=0 /X86=0 /HIDECONSOLE " +
                    "/IACCEPTSQLSERVERLICENSETERMS /INDICATEPROGRESS", instancename, sapw);
                bool ret = ProcessAndServices.PerformApplicationFromPath(out status, setup_path, args);
                text += status;
                return ret;
            }
            catch (Exception ex)
            {
                text += string.Concat("Error Status: ", status,"\n Exception: ", JsonConvert.SerializeObject(ex));
            }
            return false;
        }

        /// <summary>
        /// Drops TIMECARD over the server-level PlainConnection. SET SINGLE_USER WITH ROLLBACK
        /// IMMEDIATE first rolls back and disconnects every other session, because DROP DATABASE
        /// fails while any other connection uses the database. Errors are only logged, so callers
        /// cannot tell whether the drop happened.
        /// </summary>
        public static void DeleteDatabase()
        {
            try
            {
                using (SqlConnection con = new SqlConnection(InstallerNew.PlainConnection))
                {
                    con.Open();
                    try
                    {
                        using (SqlCommand cmd = new SqlCommand(
                            "IF EXISTS (SELECT name from sys.databases WHERE name = 'TIMECARD' )" +
                            "BEGIN " +
                                "ALTER DATABASE [TIMECARD] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; " +
                            "END " +
                            "DROP DATABASE IF EXISTS TIMECARD;", con))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(ex));
                    }
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(ex));
            }
        }
        /// <summary>
        /// Same drop sequence for eAU_TIMECARD. Change it together with DeleteDatabase so the two
        /// stay alike.
        /// </summary>
        public static void DeleteEAUDatabase()
        {
            try
            {
                using (SqlConnection con = new SqlConnection(InstallerNew.PlainConnection))
                {
                    con.Open();
                    try
                    {
                        using (SqlCommand cmd = new SqlCommand(
                            "IF EXISTS (SELECT name from sys.databases WHERE name = 'eAU_TIMECARD' )" +
                            "BEGIN " +
                                "ALTER DATABASE [eAU_TIMECARD] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; " +
                            "END " +
                            "DROP DATABASE IF EXISTS eAU_TIMECARD;", con))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(ex));
                    }
                    con.Close();
                }
            }
            catch (Exception ex)
            {
                InstallerNew.Instance.NLog.Fatal(JsonConvert.SerializeObject(ex));
            }
        }

        /// <summary>
        /// Returns true only when master's sysdatabases lists a database with exactly this name.
        /// The query always yields one int row, 1 or 0. Connection and query errors are logged at
        /// Debug level and return false, so an unreachable server looks the same as a missing
        /// database.
        /// </summary>
        public static bool CheckIfDatabaseIsRegistred(string databasename)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(InstallerNew.PlainConnection))
                {
                    con.Open();
                    using (SqlCommand cmd = new SqlCommand(@"IF EXISTS 
                        (
                        SELECT name FROM master.dbo.sysdatabases
                        WHERE name = @name                      
                        )
                        BEGIN
                        SELECT 1 as 'Result';
                        END
                        ELSE
                        BEGIN
                        SELECT 0 as 'Result';
                        END", con))
                    {
                        // A null name is sent as DBNull. In SQL, name = NULL is never true, so the
                        // query then yields 0 and the method returns false.
                        cmd.Parameters.AddWithValue("@name", (object)databasename ?? DBNull.Value);
                        // The direct cast works because the literals 1 and 0 come back as SQL
                        // int, which ExecuteScalar boxes as Int32.
                        int query = (int)cmd.ExecuteScalar();
                        if (query > 0)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                InstallerNew.Instance.NLog.Debug(JsonConvert.SerializeObject(ex));
                return false;
            }
        }

        /// <summary>
        /// Goes by the code, not the name: it inspects only the registry list of SQL Server
        /// instance names and returns true when dbName equals one of them. Databases are never
        /// queried. The registry view follows the OS bitness, so a 32-bit process on 64-bit Windows
        /// still reads the 64-bit hive.
        /// </summary>
        public static bool CheckIfDatabaseIsInstalled(string dbName) //returns if SQL Server is installed, and returns if database "dbName" is installed as an instance
        {
            RegistryView reg = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, reg))
            {
                var instances = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false);

                // A missing key, meaning no SQL Server is registered, falls through to false.
                if (instances != null)
                {
                    foreach (var instance in instances.GetValueNames())
                    {
                        if (instance == dbName)
                            return true; //instance with name: "dbName" exists!
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Look if a TIMECARD.mdf file already exists
        /// </summary>
        /// <returns></returns>
        public static bool CheckOldMDFFiles()
        {
            //Path of mdf file
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // The relative data path is fixed, so this finds TIMECARD.mdf only in that exact
            // instance folder under Program Files and never in a custom data directory.
            string mdf_additional_path = @"Microsoft SQL Server\MSSQL14.SQLTIMECARD\MSSQL\DATA\TIMECARD.mdf";

            string full_path = Path.Combine(path, mdf_additional_path);

            if (File.Exists(full_path))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Look if a eAU_TIMECARD.mdf file already exists
        /// </summary>
        /// <returns></returns>
        public static bool CheckOldEAUMDFFiles()
        {
            //Path of mdf file
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Same fixed-folder check as CheckOldMDFFiles, but for the eAU_TIMECARD data file.
            string mdf_additional_path = @"Microsoft SQL Server\MSSQL14.SQLTIMECARD\MSSQL\DATA\eAU_TIMECARD.mdf";

            string full_path = Path.Combine(path, mdf_additional_path);

            if (File.Exists(full_path))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Delete old mdf and ldf files
        /// </summary>
        public static void DeleteOldMDFFiles(string path = null)
        {
            // The database is dropped first because SQL Server keeps its data and log files open
            // while the database is attached, and File.Delete on them would then fail.
            DeleteDatabase(); //Delete database first if exists

            string mdf_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft SQL Server\MSSQL14.SQLTIMECARD\MSSQL\DATA\TIMECARD.mdf";
            string ldf_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft SQL Server\MSSQL14.SQLTIMECARD\MSSQL\DATA\TIMECARD_log.ldf";

            // A caller-supplied path replaces both targets, so only that single file is removed.
            // File.Delete does not throw for a file that is already gone, so the second delete on
            // the same path is harmless.
            if (path != null)
            {
                mdf_path = path;
                ldf_path = path;
            }

            // Each delete is attempted on its own and its errors are swallowed, so a locked or
            // missing .mdf does not prevent the .ldf deletion.
            try
            {
                File.Delete(mdf_path);
            }
            catch
            {

            }
            try
            {
                File.Delete(ldf_path);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Delete old mdf and ldf files eAU
        /// </summary>
        public static void DeleteOldEAUMDFFiles(string path = null)
        {
            // Dropped first for the same reason as in DeleteOldMDFFiles: attached database files
            // stay locked.
            DeleteEAUDatabase(); //Delete database first if exists

            string mdf_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft SQL Server\MSSQL14.SQLTIMECARD\MSSQL\DATA\eAU_TIMECARD.mdf";
            string ldf_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft SQL Server\MSSQL14.SQLTIMECARD\MSSQL\DATA\eAU_TIMECARD_log.ldf";

            if (path != null)
            {
                mdf_path = path;
                ldf_path = path;
            }

            try
            {
                File.Delete(mdf_path);
            }
            catch
            {

            }
            try
            {
                File.Delete(ldf_path);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Checks whether the database contains any persons
        /// </summary>
        /// <returns></returns>
        public static bool CheckIFDatabaseIsPopulated()
        {
            try 
            {
                bool res = false;
                // Opens the TIMECARD context on InstallerNew.Connection and returns true when
                // tblPERSON has at least one row. A failing query, for example a missing table, is
                // logged as a warning and reads as not populated; errors while creating the
                // context are logged too and also give false.
                using (ContextTIMECARD context = new ContextTIMECARD(InstallerNew.Connection,true))
                 {
                     try
                     {
                         if (context.tblPERSON.Count() > 0)
                         {
                             res = true;
                         }
                     }
                     catch (Exception e)
                     {
                         InstallerNew.Instance.NLog.Warn(JsonConvert.SerializeObject(e));
                         return false;
                     }
                     return res;
                 } 
            }
            catch (Exception e)
            {
                Log.Warn(JsonConvert.SerializeObject(e));
            }
            return false;
        }
        /// <summary>
        /// Update Database Version
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool UpdateTcDatabaseVersion(string version)
        {
            try
            {
                bool res = false;
                using (ContextTIMECARD context = new ContextTIMECARD(InstallerNew.Connection, true))
                {
                    try
                    {
                        // SingleOrDefault yields null when the setting row is absent and throws
                        // when the key occurs twice. In both cases the inner catch closes the
                        // connection and rethrows, and the outer catch logs it and returns false.
                        var db_version = context.tblSETTINGS.Where(x => x.Key == "timecard.database.version").SingleOrDefault();
                        db_version.StringValue = version;
                        context.SaveChangesWithoutNotify();
                        res = true;
                    }
                    catch (Exception e)
                    {
                        context.Database.Connection.Close();
                        throw e;
                    }
                    context.Database.Connection.Close();
                    return res;
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Versionsupdate fehlgeschlagen: \n" + JsonConvert.SerializeObject(e));
            }
            return false;
        }

        /// <summary>
        /// Update eAU Database Version
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool UpdateEAUDatabaseVersion(string version)
        {
            try
            {
                bool res = false;
                // Same pattern on the eAU database, through InstallerNew.EAUconnection and
                // tblCONFIGURATIONs.
                using (ContextEAU context = new ContextEAU(InstallerNew.EAUconnection))
                {
                    try
                    {
                        var db_version = context.tblCONFIGURATIONs.Where(x => x.Key == "eau.database.version").SingleOrDefault();
                        db_version.StringValue = version;
                        context.SaveChangesWithoutNotify();
                        res = true;
                    }
                    catch (Exception e)
                    {
                        context.Database.Connection.Close();
                        throw e;
                    }
                    context.Database.Connection.Close();
                    return res;
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Versionsupdate fehlgeschlagen: \n" + JsonConvert.SerializeObject(e));
            }
            return false;
        }

        /// <summary>
        /// Gets the database version.
        /// </summary>
        /// <returns>Returns database version.</returns>
        public static string GetDatabaseVersion()
        {
            string version = null;

            TcDbRequestManager dbManager;
            try
            {
                // Existence is checked over the server-level PlainConnection before the
                // database-level context is opened, so a missing database maps to the sentinel
                // rather than to an error. Errors here are logged and rethrown to the caller.
                dbManager = new TcDbRequestManager(InstallerNew.PlainConnection);

                if (dbManager.DbExists(InstallerNew.Config.Get(Settings.SQLDatabase)))
                {
                    using (ContextTIMECARD context = new ContextTIMECARD(InstallerNew.Connection, true))
                    {
                        try
                        {
                            // The stored key is lowered before comparing, so a row saved as
                            // "TimeCard.Database.Version" still matches.
                            version = context.tblSETTINGS.Where(x => x.Key.ToLower().Equals("timecard.database.version"))
                                .SingleOrDefault().StringValue;
                        }
                        catch (Exception ex)
                        {
                            Log.Fatal("Error getting version from tblSettings: " + JsonConvert.SerializeObject(ex));
                            context.Database.Connection.Close();
                            version = "10.00.00.00";
                        }
                        context.Database.Connection.Close();
                    }
                }
                else
                {
                    Log.Fatal("Version ist 00.00.00.00");
                    version = "00.00.00.00";
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Versionsupdate fehlgeschlagen: \n" + JsonConvert.SerializeObject(ex));
                throw ex;
            }
            return version;
        }
        #region update

        static void StopExplorer()
        {
            var processInfo = new ProcessStartInfo("cmd", $"/c taskkill /f /im explorer.exe");
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;
            processInfo.Verb = "runas";
            var process = new Process();
            process.StartInfo = processInfo;
            process.Start();
     
            process.WaitForExit();
        }
        static void StartExplorer()
        {
            var processInfo = new ProcessStartInfo("cmd", $"/c start explorer.exe");
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;
            processInfo.Verb = "runas";
            var process = new Process();
            process.StartInfo = processInfo;
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Each helper waits for its cmd process to exit, so the stop step finishes before the
        /// start step begins.
        /// </summary>
        static void RestartExplorer()
        {
            StopExplorer();
            StartExplorer();
        }

        /// <summary>
        /// Runs the synchronous create-or-update on a thread-pool thread so a UI caller is not
        /// blocked. from and to stay null here, so the stored version and Versioning.Version are
        /// used.
        /// </summary>
        public static async Task<bool> CreateAndUpdateTcDatabaseAsync(string connection) //Creates or updates a Database
        {

            return await Task.Run(() =>
            {
                return CreateAndUpdateTcDatabase(connection);
            });
        }
        /// <summary>
        /// from replaces the start version read from the server, and to replaces the
        /// Versioning.Version target. GetDatabaseVersion is still called first, outside any try, so
        /// an unreachable server throws out of this method instead of returning false.
        /// </summary>
        public static bool CreateAndUpdateTcDatabase(string connection,Version from = null,Version to = null) //Creates or updates a Database
        {
            string version = GetDatabaseVersion();

            if (from != null)
            {
                version = Versioning.GetVersionAsString(from);
            }

            string updateToVersion = Versioning.Version;

            if (to != null)
            {
                updateToVersion = Versioning.GetVersionAsString(to);
            }

            try
            {
                if (version == "00.00.00.00")
                {
                    if (!DeployTcDatabase())
                        return false;
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Error deploying tc database: " + JsonConvert.SerializeObject(ex));
                return false;
            }

            //Update Database if deployed
            try
            {

                // The scripts run from version to updateToVersion, and the version row is then
                // set to updateToVersion. The configuration records Versioning.Version
                // regardless, so when to is given, the two values can differ.
                DatabaseUpdate.TCGenerateUpdateSkripts.Instance().StartUpdate(version, updateToVersion);
                DbMgr.utils.DatabaseUtils.UpdateDatabaseVersion(updateToVersion, connection);
                InstallerNew.Config.Add(Settings.Version, Versioning.Version);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Error updating tc database: " + JsonConvert.SerializeObject(ex));
                return false;
            }
            return true;
        }

        public static async Task<bool> CreateAndUpdateeAUDatabaseAsync(string connection) //Creates or updates a Database
        {

            return await Task.Run(() =>
            {
                return CreateAndUpdateeAUDatabase(connection);
            });
        }
        /// <summary>
        /// Same flow for eAU_TIMECARD, with no from or to override: the target is always
        /// eAU_Manager.core.Versioning.Version. The version read also sits outside the try and can
        /// throw to the caller.
        /// </summary>
        public static bool CreateAndUpdateeAUDatabase(string connection) //Creates or updates a Database
        {
            string version = GeteAUDatabaseVersion();
            string updateToVersion = eAU_Manager.core.Versioning.Version;

            try
            {
                if (version == "00.00.00.00")
                {
                    if (!DeployeAUDatabase())
                        return false;
                    Thread.Sleep(5000);
                }
            }
            catch(Exception ex)
            {
                Log.Fatal(ex, "Error deploying eau database: " + JsonConvert.SerializeObject(ex));
                return false;
            }


            //Update Database if deployed
            try
            {
                // The update scripts get this context on the passed connection. It stays open
                // through the version write and is disposed once the configuration entry is
                // recorded.
                using (ContextEAU context = new ContextEAU(connection))
                {
                    EAUGenerateUpdateSkripts.Instance().StartUpdate(version, updateToVersion, context);
                    eAU_DbMgr.DatabaseUtils.UpdateEAUDatabaseVersion(eAU_Manager.core.Versioning.Version, connection);
                    InstallerNew.Config.Add(Settings.Version_eAU, eAU_Manager.core.Versioning.Version);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Error updating eau database: " + JsonConvert.SerializeObject(ex));
                return false;
            } 
            return true;
        }

        /// <summary>
        /// Requires TIMECARD_Create.sql in the Database folder under the install path. A missing
        /// file throws, which CreateAndUpdateTcDatabase logs and turns into false.
        /// </summary>
        private static bool DeployTcDatabase()
        {
            string sqlfile = System.IO.Path.Combine(InstallerNew.Config.Get(Settings.InstallPath) +
                @"\Database\", "TIMECARD_Create.sql");

            if (!File.Exists(sqlfile))
            {
                throw new Exception("sqlfile missing");
            }

            return DbMgr.utils.DatabaseUtils.DeployTcDatabase(InstallerNew.PlainConnection, sqlfile);
        }

        /// <summary>
        /// Only the server-level connection is passed; no script path is resolved here for the eAU
        /// database.
        /// </summary>
        private static bool DeployeAUDatabase()
        {
            return eAU_DbMgr.DatabaseUtils.DeployEAUDatabase(InstallerNew.PlainConnection);
        }

        /// <summary>
        /// Gets the database version.
        /// </summary>
        /// <returns>Returns database version.</returns>
        public static string GeteAUDatabaseVersion()
        {
            string version = null;

            string connection;
            eAU_DbMgr.Direct.EAUDbRequestManager dbManager;
            try
            {
                connection = InstallerNew.EAUconnection;
                dbManager = new eAU_DbMgr.Direct.EAUDbRequestManager(InstallerNew.PlainConnection);

                if (dbManager.DbExists("eAU_TIMECARD"))
                {
                    using (ContextEAU context = new ContextEAU(connection))
                    {
                        try
                        {
                            version = context.tblCONFIGURATIONs.Where(x => x.Key.ToLower().Equals("eau.database.version"))
                                .SingleOrDefault().StringValue;
                        }
                        catch (Exception ex)
                        {
                            Log.Fatal("Error getting version from tblconfiguration: " + JsonConvert.SerializeObject(ex));
                            context.Database.Connection.Close();
                            version = "22.00.00.00";
                        }
                        context.Database.Connection.Close();
                    }
                }
                else
                {
                    Log.Fatal("Version ist 00.00.00.00");
                    version = "00.00.00.00";
                }
            }
            catch (Exception ex)
            {
                Log.Fatal("Error reading eAU version\n"+ ex.ToString());
                throw ex;
            }
            return version;
        }
        #endregion


     
    }
}
