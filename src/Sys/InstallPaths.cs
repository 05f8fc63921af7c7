/*
 * Builds the installation folder tree on disk. It creates or empties fixed subfolders, copies the
 * installer's Content folder over them, extracts bundled zip files and adds NTFS rights for the
 * built-in Users group. Install runs these steps in order: DeleteFolderContent, CopyFiles (which
 * ends in UnpackFiles), CreateAditionalFolders, then GrantAccess. Other entry points copy report
 * templates, prepare the backup temp folder and delete the install folder. Install, CopyFiles and
 * GrantAccessForBackup let exceptions propagate, while UnpackReports, UnpackFiles,
 * DeleteTimeCardFolder and DeleteFolderContent catch them and log or ignore them.
 */
using Newtonsoft.Json;
using Brabenia.TimeCard.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Linq;
using NLog;

namespace Brabenia.TimeCard.InstallerLib.Sys
{
    public class InstallPaths
    {
        /// <summary>
        /// Class logger; some methods log through InstallerNew.Instance.NLog instead.
        /// </summary>
        private static NLog.ILogger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Subfolders fall into three groups. Database, Agent, eAU_Agent, Terminal, WebTerminal,
        /// TerminalServer, eAU_timeCard and MusterDatenbank are emptied if present, so the fresh
        /// copy replaces the old files. Log, holidays with its AT/DE/CH subfolders and
        /// Reporttemplates are kept as they are. Launcher is emptied when present but not created.
        /// </summary>
        public static void Install(string workingDirectory = null)
        {
            // A new root gets Users read/execute rights at once; the same rights are added again
            // after copying.
            if (!Directory.Exists(workingDirectory))
            {
                System.IO.Directory.CreateDirectory(workingDirectory);
                GrantAccess(workingDirectory);
            }

            // DeleteFolderContent with subfolders true removes all files and subdirectories but
            // keeps the folder itself.
            bool targetExists = Directory.Exists(workingDirectory + @"\Database");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\Database");
            else
                DeleteFolderContent(workingDirectory + @"\Database", true);

            targetExists = Directory.Exists(workingDirectory + @"\Log");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\Log");

            targetExists = Directory.Exists(workingDirectory + @"\holidays");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\holidays");

            targetExists = Directory.Exists(workingDirectory + @"\holidays\AT");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\holidays\AT");

            targetExists = Directory.Exists(workingDirectory + @"\holidays\DE");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\holidays\DE");

            targetExists = Directory.Exists(workingDirectory + @"\holidays\CH");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\holidays\CH");

            targetExists = Directory.Exists(workingDirectory + @"\Reporttemplates");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\Reporttemplates");

            targetExists = Directory.Exists(workingDirectory + @"\Agent");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\Agent");
            else
                DeleteFolderContent(workingDirectory + @"\Agent", true);

            targetExists = Directory.Exists(workingDirectory + @"\eAU_Agent");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\eAU_Agent");
            else
                DeleteFolderContent(workingDirectory + @"\eAU_Agent", true);

            // Launcher is not created here; CopyFiles creates it again if the Content folder
            // contains it.
            targetExists = Directory.Exists(workingDirectory + @"\Launcher");

            if (targetExists)
                DeleteFolderContent(workingDirectory + @"\Launcher", true);

            targetExists = Directory.Exists(workingDirectory + @"\Terminal");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\Terminal");
            else
                DeleteFolderContent(workingDirectory + @"\Terminal", true);

            targetExists = Directory.Exists(workingDirectory + @"\WebTerminal");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\WebTerminal");
            else
                DeleteFolderContent(workingDirectory + @"\WebTerminal", true);

            targetExists = Directory.Exists(workingDirectory + @"\TerminalServer");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\TerminalServer");
            else
                DeleteFolderContent(workingDirectory + @"\TerminalServer", true);

            targetExists = Directory.Exists(workingDirectory + @"\eAU_timeCard");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\eAU_timeCard");
            else
                DeleteFolderContent(workingDirectory + @"\eAU_timeCard", true);

            targetExists = Directory.Exists(workingDirectory + @"\MusterDatenbank");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\MusterDatenbank");
            else
                DeleteFolderContent(workingDirectory + @"\MusterDatenbank", true);

            // Copying must follow the clearing above so that new files are not deleted. Extra
            // folders come after the copy, and permissions are set last so they cover everything
            // created.
            CopyFiles(workingDirectory);
            CreateAditionalFolders(workingDirectory);
            GrantAccess(workingDirectory);
            // The configured InstallPath can differ from workingDirectory, so its WebTerminal
            // folder gets read/execute separately. The data folder under ProgramData gets Modify
            // because it is written at run time.
            var program = new ApplicationProperties().Get(Settings.InstallPath);
            GrantAccess(program + @"\WebTerminal");
            GrantAccess(@"C:\ProgramData\ExampleVendor\timeCard 10", FileSystemRights.Modify);
        }

        // if there is need to create aditional folders wich werent there in other
        // installations, they need to be created in here
        private static void CreateAditionalFolders(string workingDirectory)
        {
            // Directory.CreateDirectory also creates App_Data if it is missing. UploadTemp gets
            // Modify so files can be written into it.
            bool targetExists = Directory.Exists(workingDirectory + @"\WebTerminal\App_Data\UploadTemp");

            if (!targetExists)
                Directory.CreateDirectory(workingDirectory + @"\WebTerminal\App_Data\UploadTemp");

            GrantAccess(workingDirectory + @"\WebTerminal\App_Data\UploadTemp", FileSystemRights.Modify);

            targetExists = Directory.Exists(@"C:\ProgramData\ExampleVendor\timeCard 10\Data\SD-CardImport");

            if (!targetExists)
                Directory.CreateDirectory(@"C:\ProgramData\ExampleVendor\timeCard 10\Data\SD-CardImport");


        }

        public static bool GrantAccessForBackup(string tcentityconnection)
        {
            // get Backup path
            using (var model = new Brabenia.TimeCard.EntityFramework.TIMECARDEntities(tcentityconnection, true))
            {
                var backupsetting = model.tblSETTINGS.Where(x => x.Key == "timecard.database.save").FirstOrDefault();
                if (backupsetting == null)
                {
                    Log.Fatal("Sicherungspfad Einstellungen nicht vorhanden.");
                    backupsetting = new EntityFramework.tblSETTINGS()
                    {
                        Key = "timecard.database.save",
                        StringValue = new ApplicationProperties().Get(Settings.BackupPath)
                    };
                }
                // Example: "<ProgramData>\Backup" becomes "C:\ProgramData\Backup" when
                // CommonApplicationData is C:\ProgramData.
                var backupPath = backupsetting.StringValue.Replace("<ProgramData>", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }
                var backupTempPath = Path.Combine(backupPath, "temp");
                if (!Directory.Exists(backupTempPath))
                {
                    Directory.CreateDirectory(backupTempPath);
                }
                return GrantAccess(backupTempPath, FileSystemRights.Modify);
            }
        }

        /// <summary>
        /// Grants the local users the given rights on the folder and what it holds: reading and
        /// running for program folders, changing files only where data is written.
        /// </summary>
        private static bool GrantAccess(string fullPath, FileSystemRights rights = FileSystemRights.ReadAndExecute)
        {
            // Adds an Allow entry for the Users group, found by its well-known SID so it works on
            // any system language. Object and container inheritance with NoPropagateInherit pass
            // the entry to the folder's direct files and subfolders only, not to deeper levels.
            // Always returns true; errors are thrown.
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), rights, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
            return true;
        }

        /// <summary>
        /// Mirrors the Content folder beside the installer executable into workingDirectory by
        /// replacing the source prefix in each path. Example: &lt;base&gt;Content\Terminal\a.dll
        /// becomes workingDirectory\Terminal\a.dll. Directories are created first so every copy
        /// target exists, and existing files are overwritten.
        /// </summary>
        public static void CopyFiles(string workingDirectory = null)
        {
            string InstallerPathSource = AppDomain.CurrentDomain.BaseDirectory + @"Content";
            List<String> zipFilesToUnpack = new List<string>();
            // create all directories in the target path
            foreach (string source in Directory.GetDirectories(InstallerPathSource, "*", System.IO.SearchOption.AllDirectories))
                Directory.CreateDirectory(source.Replace(InstallerPathSource, workingDirectory));

            foreach (string source in Directory.GetFiles(InstallerPathSource, "*.*", System.IO.SearchOption.AllDirectories))
                File.Copy(source, source.Replace(InstallerPathSource, workingDirectory), true);
            // copy all files in the directories - actual copy process
            foreach (string source in Directory.GetFiles(InstallerPathSource, "*.*", System.IO.SearchOption.AllDirectories))
            {
                File.Copy(source, source.Replace(InstallerPathSource, workingDirectory), true);
                // Zip files whose path does not contain TIMECARD_ are recorded by their target
                // path and extracted only after all copies finish.
                if ((source.EndsWith(".zip")) && !(source.Contains("TIMECARD_")))
                {
                    zipFilesToUnpack.Add(source.Replace(InstallerPathSource, workingDirectory));
                }

                string[] currFileNames = Directory.GetFiles(InstallerPathSource, "*.XML");

                foreach (string curr in currFileNames)
                {
                    File.Copy(source, source.Replace(InstallerPathSource, workingDirectory), true);
                }
            }
            UnpackFiles(zipFilesToUnpack);
        }

        /// <summary>
        /// Copies, rather than extracts, the Content\Reporttemplates folder into
        /// workingDirectory\Reporttemplates. Only top-level Content subfolders whose path contains
        /// that text are handled. The target folder is deleted first so templates dropped from the
        /// installer do not remain.
        /// </summary>
        public static void UnpackReports(string workingDirectory)
        {
            InstallerNew.Instance.NLog.Debug("Working: " + workingDirectory);
            string InstallerPathSource = AppDomain.CurrentDomain.BaseDirectory;
            Log.Debug("local: " + InstallerPathSource);
            foreach (string source in Directory.GetDirectories(InstallerPathSource + "Content", "*", System.IO.SearchOption.TopDirectoryOnly))
            {
                try
                {
                    Log.Debug("found: " + source);
                    if (source.Contains("Content\\Reporttemplates"))
                    {

                        // Example: base C:\Inst\ and working D:\TC turn
                        // C:\Inst\Content\Reporttemplates into D:\TC\Content\Reporttemplates, then
                        // into D:\TC\Reporttemplates.
                        var newReportPath = source.Replace(InstallerPathSource, workingDirectory + @"\").Replace("Content\\", "");
                        Log.Debug("Replaced: " + newReportPath);

                        try
                        {
                            //delete old version if exists
                            if (Directory.Exists(newReportPath))
                                Directory.Delete(newReportPath, true);
                            Directory.CreateDirectory(newReportPath);
                        }
                        catch
                        {
                            //ignored
                        }

                        //create directory if it does not exist
                        try
                        {
                            // Creates the folder again in case the delete-and-create step above
                            // failed before creating it.
                            Directory.CreateDirectory(newReportPath);
                        }
                        catch
                        {
                            //ignored
                        }

                        // Narrows the source root to the templates folder, so replacing it maps
                        // each file under workingDirectory\Reporttemplates with its relative path
                        // kept.
                        InstallerPathSource += "Content\\Reporttemplates";
                        Log.Debug("local1: " + InstallerPathSource);

                        //copy all files 
                        foreach (string reportFile in Directory.GetFiles(InstallerPathSource, "*.*", System.IO.SearchOption.AllDirectories))
                        {
                            Log.Debug("found: " + reportFile);
                            var newReportFile = reportFile.Replace(InstallerPathSource, workingDirectory + @"\Reporttemplates");
                            InstallerNew.Instance.NLog.Debug("ntp: " + newReportFile);
                            File.Copy(reportFile, newReportFile, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error on one folder is logged at Debug level and the loop moves on to the
                    // next folder.
                    InstallerNew.Instance.NLog.Debug(JsonConvert.SerializeObject(ex));
                }
            }
            // Runs even when copying failed, so the working directory always gets read/execute
            // rights.
            GrantAccess(workingDirectory);
        }

        /// <summary>
        /// Extracts each zip into the folder that holds it, then deletes the zip.
        /// ExtractToDirectory without an overwrite flag throws when a target file already exists;
        /// the zip then stays and the error is logged as fatal.
        /// </summary>
        public static void UnpackFiles(List<String> files)
        {
            foreach (string file in files)
            {
                // skip appx files, unpacking them with ZipFile will result in a currupt file
                if (file.EndsWith("appx.zip"))
                {
                    continue;
                }
                try
                {
                    ZipFile.ExtractToDirectory(file, Path.GetDirectoryName(file));
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log.Fatal("Error unpacking file:" + JsonConvert.SerializeObject(ex));
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool and deletes the configured InstallPath recursively. Errors are
        /// logged at Debug level, so the task still completes normally.
        /// </summary>
        public static async Task DeleteTimeCardFolder()
        {
            await Task.Run(() =>
            {
                try
                {
                    // get install dir of timecard
                    var app = new ApplicationProperties();
                    // delete install dir of timecard
                    string dir = app.Get(Settings.InstallPath);
                    // check if directory exists and delete
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }
                }
                catch (Exception ex)
                {
                    InstallerNew.Instance.NLog.Debug(JsonConvert.SerializeObject(ex));
                }
            });
        }
        /// <summary>
        /// Deletes the top-level files, then all subdirectories recursively when subfolders is
        /// true, then the folder itself when folder is true. That last delete is not recursive, so
        /// it works only when the folder is empty. The first exception, such as a locked file,
        /// silently stops all remaining deletions.
        /// </summary>
        public static void DeleteFolderContent(string path, bool subfolders, bool folder = false)
        {
            try
            {
                System.IO.DirectoryInfo di = new DirectoryInfo(path);

                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }

                if (subfolders)
                {
                    foreach (DirectoryInfo subDirectory in di.GetDirectories())
                    {
                        subDirectory.Delete(true);
                    }
                }

                if (folder)
                    di.Delete();
            }
            catch
            {
                //isgnored
            }
        }
    }
}
