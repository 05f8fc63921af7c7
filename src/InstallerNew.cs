/*
 * Drives a full install, an in-place update or an uninstall of the server product, reporting
 * progress and messages to a UI through events while also writing to a local text log and to an
 * NLog file. Install runs InstallProcess: it checks the prerequisites, backs up both databases,
 * then takes either the fresh-install path or the update path, and finishes with a shared repair,
 * verification and licence-check stage. Uninstall runs UninstallProcess, which stops the
 * processes, removes files, services, IIS applications, optionally the databases, and registry
 * entries. Questions to the user go through MessageBoxHandler, and most aborts set an exit code
 * before throwing.
 */
using InstallerLib.Utils.FlagRequester;
using IWshRuntimeLibrary;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.Core.Licence;
using Brabenia.TimeCard.DatabaseUpdate;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.EntityFramework;
using Brabenia.TimeCard.Installation.Reporting;
using Brabenia.TimeCard.InstallerLib.Installation.IIS;
using Brabenia.TimeCard.InstallerLib.Installation.SQL_Server;
using Brabenia.TimeCard.InstallerLib.Model;
using Brabenia.TimeCard.InstallerLib.Sys;
using Brabenia.TimeCard.InstallerLib.Utils;
using System;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using TcCore.utils;

namespace Brabenia.TimeCard.InstallerLib
{
    /// <summary>
    /// Holds per-run state such as the progress value, the error count and the file watcher, and
    /// publishes itself through the static Instance property so static helpers can log through it.
    /// Configuration and connection strings are static and are rebuilt on each read.
    /// </summary>
    public class InstallerNew
    {
        /// <summary>
        /// Builds a SQL login connection string from the configured host, instance name, user and
        /// the value stored under SecretSettings.AppId. Initial Catalog is fixed to master rather
        /// than the product database. The empty setter means assignments are silently ignored.
        /// </summary>
        public static string PlainConnection
        {
            get => $"Data Source={Config.Get(Settings.SQLHost)}\\{Config.Get(Settings.SQLServer)}; Initial Catalog=master;Integrated Security=false;Password={Config.Get(SecretSettings.AppId)};User Id={Config.Get(Settings.SQLDbUser)}";
            private set { }
        }

        /// <summary>
        /// Connection string for the main product database, built by
        /// ContextTIMECARD.CreateConnection from the same host, instance, user and secret as
        /// PlainConnection plus Settings.SQLDatabase. It is recomputed on every read, so a changed
        /// setting takes effect on the next access.
        /// </summary>
        public static string Connection
        {
            get => ContextTIMECARD.CreateConnection(Config.Get(Settings.SQLDbUser), Config.Get(SecretSettings.AppId), Config.Get(Settings.SQLHost), Config.Get(Settings.SQLServer), Config.Get(Settings.SQLDatabase));
            private set { }
        }

        /// <summary>
        /// Connection string for the eAU database, built the same way as Connection but from
        /// Settings.EAUDatabase and with the extra true argument passed to
        /// ContextEAU.CreateConnection.
        /// </summary>
        public static string EAUconnection
        {
            get => eAU_DbMgr.ContextEAU.CreateConnection(Config.Get(Settings.SQLDbUser), Config.Get(SecretSettings.AppId), true, Config.Get(Settings.SQLHost), Config.Get(Settings.SQLServer), Config.Get(Settings.EAUDatabase));
            private set { }
        }

        /// <summary>
        /// Returns a new ApplicationProperties on every access, so no settings object is cached
        /// here. A value written with Config.Add is only visible through later Config.Get calls to
        /// the extent that ApplicationProperties persists it.
        /// </summary>
        public static ApplicationProperties Config
        {
            get => new ApplicationProperties();
            private set { }
        }

        /// <summary>
        /// Minimum free space in bytes on the install drive: 12 × 1024 × 1024 × 1024 = 12884901888,
        /// matching the 12 GB stated in the disk-space error message.
        /// </summary>
        private static readonly long MIN_SPACE_REQUIRED = 12884901888;
        /// <summary>
        /// Minimum total physical core count accepted by IsEnoughCores before the user is asked
        /// whether to continue anyway.
        /// </summary>
        private static readonly long CORES_REQUIRED = 4;
        /// <summary>
        /// Relative file name, so the plain-text log that Log writes lands in the process's current
        /// working directory.
        /// </summary>
        public static readonly string LogPath = "inst_log.txt";

        /// <summary>
        /// Raised once on the fresh-install path, after old database files have been handled and
        /// before SQL Server setup starts; it is never raised on the update path.
        /// </summary>
        public event EventHandler OnCopyingFinished;

        /// <summary>
        /// Assigned in LazyInitLogManager, which the constructor calls, so Log and the other
        /// methods can use it on any constructed instance.
        /// </summary>
        public Logger NLog { get; private set; } = null;

        public event EventHandler<InstallProgressEventArgs> OnProgressChanged;

        /// <summary>
        /// Stores the percentage and notifies listeners with an empty string as sender. Values are
        /// not checked or clamped, and later stages may report a lower value than an earlier one.
        /// </summary>
        private void SetProgress(int value)
        {
            _progress = value;

            OnProgressChanged?.Invoke(string.Empty, new InstallProgressEventArgs() { Progress = value });
        }

        public event EventHandler<MessageAddedEventArgs> OnMessageAdded;

        /// <summary>
        /// Matches the name case-insensitively against Debug, Info, Warn, Fatal and Trace. Any
        /// other name, including Error, leaves _logLevel unchanged, so LazyInitLogManager falls
        /// back to Info when _logLevel is still null. A null argument is treated like an unknown name.
        /// </summary>
        public void SetLogLevel(string logLevelName)
        {
            logLevelName = logLevelName?.ToLower();

            if (logLevelName == LogLevel.Debug.ToString().ToLower())
                _logLevel = LogLevel.Debug;
            else if (logLevelName == LogLevel.Info.ToString().ToLower())
                _logLevel = LogLevel.Info;
            else if (logLevelName == LogLevel.Warn.ToString().ToLower())
                _logLevel = LogLevel.Warn;
            else if (logLevelName == LogLevel.Fatal.ToString().ToLower())
                _logLevel = LogLevel.Fatal;
            else if (logLevelName == LogLevel.Trace.ToString().ToLower())
                _logLevel = LogLevel.Trace;
        }

        public event EventHandler<FileSystemEventArgs> OnFileChanged;

        /// <summary>
        /// Watches the parent of the install folder, including subfolders, and forwards Created,
        /// Changed and Deleted events through OnFileChanged. A second call while a watcher exists
        /// does nothing.
        /// </summary>
        private void EnableFileWatcher(string installPath)
        {
            if (_fileWatcher is not null)
                return;

            try
            {
                // Creates the folder first, because FileSystemWatcher throws when its Path does
                // not exist. Any failure in this block is swallowed, so the install runs on
                // without file events.
                Directory.CreateDirectory(installPath);

                _fileWatcher = new FileSystemWatcher()
                {
                    Path = installPath,
                    IncludeSubdirectories = true,
                    Filter = "*.*"
                };

                // All three handlers pass an empty string as sender, the same convention
                // SetProgress and Log use, so subscribers must rely on the event arguments alone.
                _fileWatcher.Created += (_, e) =>
                {
                    OnFileChanged?.Invoke(string.Empty, e);
                };
                _fileWatcher.Changed += (_, e) =>
                {
                    OnFileChanged?.Invoke(string.Empty, e);
                };
                _fileWatcher.Deleted += (_, e) =>
                {
                    OnFileChanged?.Invoke(string.Empty, e);
                };

                _fileWatcher.EnableRaisingEvents = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops raising events before disposing and clears the field, so a later EnableFileWatcher
        /// call can create a new watcher.
        /// </summary>
        private void DisableFileWatcher()
        {
            if (_fileWatcher is null)
                return;

            _fileWatcher.EnableRaisingEvents = false;
            _fileWatcher.Dispose();
            _fileWatcher = null;
        }

        /// <summary>
        /// This handler lets the installer hang the task execution until a requests is answered.
        /// It should be used when the UI is ready to display errors.
        /// Do not use this before the UI is ready since the installation will stop hanging until a UI is available.
        /// It is also used to control the install flow.
        /// </summary>
        public readonly MessageBoxHandler MessageBoxHandler = new();

        /// <summary>
        /// Counts non-fatal problems found during install and verification. It is never reset, so
        /// repeated Install calls on the same instance add up. A value above zero makes the final
        /// stage log a summary error line.
        /// </summary>
        public int ErrorCounter { get; private set; } = 0;
        private int _progress = 0;
        private LogLevel _logLevel = null;
        private FileSystemWatcher _fileWatcher = null;

        /// <summary>
        /// Is false until LazyInitLogManager has run once.
        /// </summary>
        private bool _isLogManagerInitialised = false;

        /// <summary>
        /// Set by the constructor to the latest instance created; DeleteDesktopShortcut, which is
        /// static, logs through it.
        /// </summary>
        public static InstallerNew Instance { get; private set; } = null;

        /// <summary>
        /// Registers the instance globally before initialising logging, so NLog is ready for every
        /// public method.
        /// </summary>
        public InstallerNew()
        {
            Instance = this;

            LazyInitLogManager();
        }

        /// <summary>
        /// Calls SetUpLogManager once in the lifetime of the instance
        /// </summary>
        private void LazyInitLogManager()
        {
            if (_isLogManagerInitialised)
                return;

            // The flag is set before the work, so even a failed configuration attempt is never
            // retried; the logger is still fetched below with whatever configuration is active.
            _isLogManagerInitialised = true;
            string logFileName = "Installer";

            try
            {
                // Reads the level from the settings only when SetLogLevel has not already chosen
                // one. An unsupported name leaves it null, and the next line then falls back to
                // Info.
                if (_logLevel is null)
                    SetLogLevel(Config.Get(Settings.LogLevel));

                _logLevel ??= LogLevel.Info;

                // "Installer.${shortdate}.txt": the doubled braces escape the interpolation,
                // leaving the NLog ${shortdate} token that creates one log file per day in the
                // working directory.
                var newLogFileName = $"{logFileName}.${{shortdate}}.txt";

                var config = new LoggingConfiguration();
                var fileTarget = new FileTarget()
                {
                    FileName = newLogFileName,
                    Layout = new NLog.Layouts.SimpleLayout(@"${longdate}|${uppercase:${level}}|${logger}|${message} ${exception:format=tostring}")
                };
                config.AddTarget("FileTarget", fileTarget);
                var rule = new LoggingRule("*", _logLevel, fileTarget);
                config.LoggingRules.Add(rule);

                // Apply config           
                LogManager.ThrowExceptions = true;
                // ThrowExceptions makes NLog rethrow its own errors instead of hiding them, so a
                // failing file target can surface as an exception from logging calls.
                LogManager.Configuration = config;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }

            // Logger named after the runtime type, which appears in the ${logger} column of the
            // layout above.
            this.NLog = LogManager.GetLogger(GetType().Name);

            this.NLog.Info("Start-------------------------------------------------------");

            // Log the actual log level, because it could change to 'Info' in case of the given log level (for example from version 9.x) was not supported in this version.
            this.NLog.Info("LogLevel: {0}", _logLevel);
        }

        /// <summary>
        /// Delegates to SQLServerHelper.TrySetCustomSQLServer and returns its success flag
        /// unchanged.
        /// </summary>
        public bool SetCustomSQLServer(CustomSQLServerData serverData)
        {
            Console.WriteLine("Tries to install custom sql server");

            return SQLServerHelper.TrySetCustomSQLServer(serverData);
        }

        /// <summary>
        /// Sends two Ok messages, one Yes/No question and then the answer back through
        /// MessageBoxHandler, so a UI can check that it displays and answers each request type.
        /// </summary>
        public void TestMessageBox()
        {
            MessageBoxHandler.DisplayMessage(new()
            {
                Message = "Test",
                MessageRequestStyle = EMessageRequestStyle.Warn,
                MessageRequestType = EMessageRequestType.Ok,
                Title = "Test"
            });
            MessageBoxHandler.DisplayMessage(new()
            {
                Message = "Test",
                MessageRequestStyle = EMessageRequestStyle.Warn,
                MessageRequestType = EMessageRequestType.Ok,
                Title = "Test"
            });

            bool response = MessageBoxHandler.RequestFlag(true, new()
            {
                Message = "Test?",
                MessageRequestStyle = EMessageRequestStyle.Warn,
                MessageRequestType = EMessageRequestType.YesNo,
                Title = "Test?"
            }, false);

            MessageBoxHandler.DisplayMessage(new()
            {
                Message = $"{response}",
                MessageRequestStyle = EMessageRequestStyle.Normal,
                MessageRequestType = EMessageRequestType.Ok,
                Title = "Answer"
            });
        }

        public static bool IsUpdate()
        {
            try
            {
                var installer_version = Config.Get(Settings.Version);
                if (string.IsNullOrEmpty(installer_version))
                    return false;

                Version version = Versioning.GetVersion(installer_version);
                if (version <= new Version(10, 0, 0, 0))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public entry point for install and update. It makes sure logging is ready, watches the
        /// parent of the target folder, runs InstallProcess, and turns any escaping exception into
        /// an InternalError exit code request, an ErrorCounter increment and a final log line. It
        /// never rethrows, so callers learn of failure only through exitResult, ErrorCounter and
        /// the messages.
        /// </summary>
        public async Task Install(string installPath, InstallOptions installOptions, tblREGISTRATIONDATA intermediaryData = null, global::InstallerLib.Utils.ExitResult exitResult = null)
        {
            LazyInitLogManager();

            // Directory.GetParent needs a rooted or relative path with a parent; for a drive root
            // it returns null and the ToString call throws before the try block.
            EnableFileWatcher(Directory.GetParent(installPath).ToString());
            Console.WriteLine("Start Install");

            try
            {
                await InstallProcess(installPath, installOptions, intermediaryData, exitResult);
            }
            catch (Exception e)
            {
                // Each prerequisite check calls SetExitCode with its own code before throwing;
                // InternalError is offered here through SetExitCodeIfSuccess for every exception
                // that reaches this catch.
                exitResult?.SetExitCodeIfSuccess(EInstallerErrorCode.InternalError);
                ErrorCounter++;
                Log("\nAbbruch: " + JsonConvert.SerializeObject(e) + "\n\n\n\n\n\n Installation kann geschlossen werden.");
            }

            DisableFileWatcher();
        }

        /// <summary>
        /// Public entry point for uninstall, with the same logging and error handling as Install.
        /// Errors in setting up the watcher are ignored, since the configured install path may
        /// already be missing.
        /// </summary>
        public async Task Uninstall(UninstallOptions uninstallOptions, global::InstallerLib.Utils.ExitResult exitResult = null)
        {
            LazyInitLogManager();

            try
            {
                string installPath = Config.Get(Settings.InstallPath);
                EnableFileWatcher(Directory.GetParent(installPath).ToString());
            }
            catch
            { }

            try
            {
                await UninstallProcess(uninstallOptions, exitResult);
            }
            catch (Exception e)
            {
                exitResult?.SetExitCodeIfSuccess(EInstallerErrorCode.InternalError);
                Log("\nAbbruch: " + JsonConvert.SerializeObject(e) + "\n\n\n\n\n\n Installation kann geschlossen werden.");
            }

            DisableFileWatcher();
        }

        /// <summary>
        /// Sends every message to the UI first, then appends it to the local text log and writes it
        /// to NLog at Fatal level. The first message written to a new file gets no trailing
        /// newline, while later ones are written with WriteLine. onlyLastCharacters is only passed
        /// on to subscribers.
        /// </summary>
        public void Log(string message, bool onlyLastCharacters = true)
        {
            OnMessageAdded?.Invoke(string.Empty, new MessageAddedEventArgs { Message = message, OnlyLastCharacters = onlyLastCharacters });
            // The exists check and the create or append are separate steps, so the first call
            // creates the file and every later call appends to it.
            if (!File.Exists(LogPath))
            {
                using (var sw = File.CreateText(LogPath))
                {
                    sw.Write(message);
                    sw.Close();
                }
            }
            else
            {
                using (var sw = File.AppendText(LogPath))
                {
                    sw.WriteLine(message);
                    sw.Close();
                }
            }

            // Fatal is used for every message so that all progress lines pass any configured
            // minimum level.
            NLog?.Fatal(message);
        }

        private static bool IsDriveCompressed(string driveName) => SmarterDriveInfo.GetDrives().Any(d => d.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase) && d.DriveCompressed);

        /// <summary>
        /// Returns the root of the path, for example "D:\" for "D:\App\Server". A relative path has
        /// an empty root and falls back to "C:\", which matches the DriveInfo.Name format.
        /// </summary>
        private static string GetDriveNameFromPath(string installPath)
        {
            string drive_name = Path.GetPathRoot(installPath);
            // Path.GetPathRoot returns an empty string for a relative path, which is why the "C:\"
            // default is needed for the drive lookups that compare against DriveInfo.Name.
            drive_name = string.IsNullOrEmpty(drive_name) ? @"C:\" : drive_name;

            return drive_name;
        }

        /// <summary>
        /// Looks up the drive holding installPath and compares its free space for the current user
        /// with MIN_SPACE_REQUIRED. Drive names match in any letter case; if none matches, drive is
        /// null and the property access throws.
        /// </summary>
        private static bool IsEnoughSpaceOnDrive(string installPath)
        {
            string drive_name = GetDriveNameFromPath(installPath);

            var drives = DriveInfo.GetDrives();
            DriveInfo drive = drives.FirstOrDefault(drive => drive.Name.Equals(drive_name, StringComparison.OrdinalIgnoreCase));

            // For example, 10 GB free gives 10737418240 bytes, below 12884901888, so this returns
            // false and InstallProcess aborts with NotEnoughDiskSpace.
            return drive.AvailableFreeSpace >= MIN_SPACE_REQUIRED;
        }

        /// <summary>
        /// Writes an Internet Shortcut (.url) file to the all-users desktop that opens linkUrl,
        /// using the icon file in the configured install folder. An existing file with the same
        /// name is overwritten.
        /// </summary>
        private static void ShortcutToDesktop(string linkName, string linkUrl)
        {
            string deskDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            using (StreamWriter writer = new StreamWriter(deskDir + "\\" + linkName + ".url"))
            {
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=" + linkUrl);
                writer.WriteLine("IconIndex=0");
                writer.WriteLine("IconFile=" + Config.Get(Settings.InstallPath) + "\\timeCard_ICON.ico");
                writer.Flush();
            }
        }

        /// <summary>
        /// Creates a .lnk shortcut on the all-users desktop through the Windows Script Host COM
        /// object, with the configured working folder and icon.
        /// </summary>
        private static void AppShortcutToDesktop(string linkName, string exe)
        {
            string deskDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            WshShell wsh = new WshShell();
            IWshShortcut shortcut = wsh.CreateShortcut(deskDir + "\\" + linkName + ".lnk") as IWshShortcut;
            shortcut.Arguments = "";
            shortcut.TargetPath = exe;
            // Window style 1 opens the target in a normal window.
            shortcut.WindowStyle = 1;
            shortcut.Description = "timeCard";
            shortcut.WorkingDirectory = Config.Get(Settings.WorkingPath);
            shortcut.IconLocation = Config.Get(Settings.InstallPath) + "\\timeCard_ICON.ico";
            shortcut.Save();
        }

        /// <summary>
        /// Removes both the .lnk and the .url variant of the named shortcut when they exist. Errors
        /// are logged through Instance and not rethrown.
        /// </summary>
        private static void DeleteDesktopShortcut(string linkName)
        {
            try
            {
                string deskDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                if (File.Exists(deskDir + "\\" + linkName + ".lnk"))
                {
                    File.Delete(deskDir + "\\" + linkName + ".lnk");
                }
                if (File.Exists(deskDir + "\\" + linkName + ".url"))
                {
                    File.Delete(deskDir + "\\" + linkName + ".url");
                }
            }
            catch (Exception e)
            {
                // Logging is wrapped again so that a failure while reporting the error, such as a
                // null Instance, cannot escape either.
                try
                {
                    Instance.Log(JsonConvert.SerializeObject(e));
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Checks whether the process's current directory lies on a mapped network drive, which
        /// InstallProcess treats as a hard abort.
        /// </summary>
        private static bool IsCurrentDirectoryOnNetworkDrive()
        {
            string drive_name = GetDriveNameFromPath(Directory.GetCurrentDirectory());

            var drives = DriveInfo.GetDrives();
            DriveInfo drive = drives.FirstOrDefault(drive => drive.Name.Equals(drive_name, StringComparison.OrdinalIgnoreCase));

            return drive.DriveType == DriveType.Network;
        }

        /// <summary>
        /// Returns true only when the platform is not Win32NT and the major version is at most 10.
        /// </summary>
        private static bool IsCurrentWindowsVersionNotSupported()
        {
            return Environment.OSVersion.Platform != PlatformID.Win32NT && Environment.OSVersion.Version.Major <= 10;
        }

        /// <summary>
        /// Queries WMI for all processor instances and adds their core counts, so a machine with
        /// two sockets of two cores each reaches 4 and passes.
        /// </summary>
        private bool IsEnoughCores()
        {
            int cores = 0;

            foreach (var item in new ManagementObjectSearcher("Select * from Win32_Processor").Get())
            {
                // NumberOfCores comes back as an object and goes through its string form to
                // int.Parse before being added.
                cores += int.Parse(item["NumberOfCores"].ToString());
            }
            NLog.Debug("Number Of Cores: {0}", cores);
            return cores >= CORES_REQUIRED;
        }

        /// <summary>
        /// Checks whether the current Windows token is in the built-in Administrators role;
        /// InstallProcess aborts when it is not.
        /// </summary>
        public static bool IsRunningAsAdministrator()
        {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            WindowsPrincipal p = new WindowsPrincipal(id);

            return p.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Reads the Release value under the .NET Framework 4 Full key from the 32-bit registry
        /// view and compares it with the given release number.
        /// </summary>
        private static bool IsDotNETVersionInstalled(int version)
        {
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                // Convert.ToInt32 turns a missing value (null) into 0, so an absent Release value
                // yields false for any positive version.
                var release = Convert.ToInt32(ndpKey.GetValue("Release"));
                return release >= version;
            }
        }

        /// <summary>
        /// Runs the checks that may abort, then the shared steps (registry, stopping processes,
        /// backup), then either the fresh-install path or the update path chosen by
        /// installOptions.IsUpdate. Afterwards it writes registration and partner data, then runs
        /// the shared repair, verification and licence-check stage. A thrown exception ends the
        /// whole run through Install's catch, while a failure that only increments ErrorCounter
        /// lets the run go on.
        /// </summary>
        private async Task InstallProcess(string installPath, InstallOptions installOptions, tblREGISTRATIONDATA intermediaryData = null, global::InstallerLib.Utils.ExitResult exitResult = null)
        {
            //Check if Admin permissions are present
            if (!IsRunningAsAdministrator())
            {
                string message = "Das Installationsprogramm verfügt nicht über Administratorrechte.\nDie Installation wird abgebrochen!";
                MessageBoxHandler.DisplayMessage(new()
                {
                    Message = message,
                    MessageRequestStyle = EMessageRequestStyle.Error,
                    MessageRequestType = EMessageRequestType.Ok,
                    Title = "Fehler"
                });
                exitResult?.SetExitCode(EInstallerErrorCode.RequiresAdminPrivileges);
                throw new Exception(message);
            }

            //Check if timeCardDir is on Network Drive
            if (IsCurrentDirectoryOnNetworkDrive())
            {
                string message = "timeCard kann nicht vom Netzlaufwerk installiert werden\nDie Installation wird abgebrochen!";

                MessageBoxHandler.DisplayMessage(new()
                {
                    Message = message,
                    MessageRequestStyle = EMessageRequestStyle.Error,
                    MessageRequestType = EMessageRequestType.Ok,
                    Title = "Fehler"
                });
                exitResult?.SetExitCode(EInstallerErrorCode.NetworkDriveNotSupported);
                throw new Exception(message);
            }

            //Check if #Cores > = 4 -> silent add ignore to installOptions
            if (!IsEnoughCores())
            {
                // The cores warning is the only prerequisite the user can override. RequestFlag
                // receives the option value together with the question, and a false result aborts
                // with NotEnoughCores.
                bool ignoreNotEnoughCoresError = MessageBoxHandler.RequestFlag(installOptions.IgnoreNotEnoughCoresError, new()
                {
                    Message = $"Nicht genügend Kerne. Mindestens {CORES_REQUIRED} erforderlich. Möchten Sie trotzdem fortfahren?",
                    MessageRequestStyle = EMessageRequestStyle.Warn,
                    MessageRequestType = EMessageRequestType.YesNo,
                    Title = "Fehler"
                }, false);

                if (!ignoreNotEnoughCoresError)
                {
                    exitResult?.SetExitCode(EInstallerErrorCode.NotEnoughCores);
                    throw new Exception($"Nicht genug Kerne. Mindestens {CORES_REQUIRED}\nDie Installation wird abgebrochen!");
                }
            }

            //Check if #WindowsVersion >= 2016 R2 Server or Win 10 
            if (IsCurrentWindowsVersionNotSupported())
            {
                string message = "Die aktuelle Windows-Version wird nicht unterstützt. Verwenden Sie Windows Server 2016 R2 oder neuer.\nDie Installation wird abgebrochen!";

                MessageBoxHandler.DisplayMessage(new()
                {
                    Message = message,
                    MessageRequestStyle = EMessageRequestStyle.Error,
                    MessageRequestType = EMessageRequestType.Ok,
                    Title = "Fehler"
                });
                exitResult?.SetExitCode(EInstallerErrorCode.WindowsVersionNotSupported);
                throw new Exception(message);
            }

            //Check if #Drive has at least 12 GB space
            if (!IsEnoughSpaceOnDrive(installPath))
            {
                string message = "Nicht genügend Speicherplatz auf dem Laufwerk, mindestens 12 GB erforderlich.\nDie Installation wird abgebrochen!";

                MessageBoxHandler.DisplayMessage(new()
                {
                    Message = message,
                    MessageRequestStyle = EMessageRequestStyle.Error,
                    MessageRequestType = EMessageRequestType.Ok,
                    Title = "Fehler"
                });
                exitResult?.SetExitCode(EInstallerErrorCode.NotEnoughDiskSpace);
                throw new Exception(message);
            }

            // This block runs only for an update with a TCP number given. A token already stored
            // in the database must match it ignoring case, for example "TCP0001" and "tcp0001"
            // match. An empty stored token lets the update continue.
            if (installOptions.IsUpdate && !string.IsNullOrWhiteSpace(installOptions.TCPNumber))
            {
                var tcpNumberFromDB = GetTCPNumberFromDB();
                if (string.IsNullOrWhiteSpace(tcpNumberFromDB) && string.IsNullOrWhiteSpace(installOptions.TCPNumber))
                {
                    exitResult?.SetExitCode(EInstallerErrorCode.TCPNumberError);
                    throw new Exception("tCP-Nummer ungültig");
                }
                if (!string.IsNullOrWhiteSpace(tcpNumberFromDB) && !string.IsNullOrWhiteSpace(installOptions.TCPNumber))
                {
                    if(tcpNumberFromDB.ToLower().Equals(installOptions.TCPNumber.ToLower()) == false)
                    {
                        exitResult?.SetExitCode(EInstallerErrorCode.TCPNumberError);
                        throw new Exception("tCP-Nummer ungültig");
                    }
                }
            }

            //check closed months older than 2 months
            if (installOptions.IsUpdate)
            {
                // Reads the month-closing date from the settings table. The key name is looked up
                // first through viewSettingsKeyname; a query failure or a null result falls back
                // to the fixed key below.
                using (ContextTIMECARD timecardDB = new(Connection, true))
                {       
                    string keyCloseDate = null;

                    try
                    {   
                        var view = timecardDB.viewSettingsKeyname.Select(t => t.KeyCloseDate).FirstOrDefault();
                        if (view != null)
                        {
                            keyCloseDate = view;
                        }
                    }
                    catch
                    {
                    }

                    if (keyCloseDate is null)
                    {
                        keyCloseDate = "timecard.trec.close.date";
                    }
                    // DateValue is nullable; with no matching row, FirstOrDefault gives null and
                    // the warning below is skipped.
                    var closeDay = timecardDB.tblSETTINGS.Where(t => t.Key == keyCloseDate).Select(t => t.DateValue).FirstOrDefault();
                    if (closeDay.HasValue)
                    {
                        // let closeday be the end of the future quarter
                        int year = closeDay.Value.Year;
                        // Moves the close date to the last day of the second month after it: a
                        // close day in the fifth month becomes the first of the fifth month, plus
                        // three months gives the first of the eighth, minus one day gives the last
                        // day of the seventh month.
                        DateTime month = new DateTime(year, closeDay.Value.Month, 1).AddMonths(3);
                        closeDay = month.AddDays(-1);
                    }
                    //check if the current date is behind the end of the quarter which was next to the closing day for timecard
                    if (closeDay.HasValue && closeDay <= DateTime.Now)
                    {
                        // Shown when today is on or after that computed day. The message is also
                        // logged before the question, and a false answer aborts with
                        // TwoMonthError.
                        string message = $"Der letzte abgeschlossene Monat liegt länger als 2 Monate zurück! Wir empfehlen Ihnen, verbleibende, nicht abgeschlossene Monate abzuschließen(Monatsabschluss), bevor Sie das Update durchführen.\nMöchten Sie das Update nun trotzdem ausführen?\nHinweis:\nWenn Sie diese Meldung mit \"Nein\" bestätigen, können Sie das Update zu einem späteren Zeitpunkt wiederholen.";

                        Log(message);

                        bool ignore2MonthError = MessageBoxHandler.RequestFlag(installOptions.Ignore2MonthError, new()
                        {
                            Message = message,
                            Title = "Warnung",
                            MessageRequestStyle = EMessageRequestStyle.Warn,
                            MessageRequestType = EMessageRequestType.YesNo
                        }, false);

                        if (!ignore2MonthError)
                        {
                            exitResult?.SetExitCode(EInstallerErrorCode.TwoMonthError);
                            throw new Exception("Benutzerabbruch");
                        }
                    }
                }
            }

            // Rejects a configured install path that starts with the current directory. The
            // comparison is a plain prefix test on strings.
            if (Config.Get(Settings.InstallPath).StartsWith(Directory.GetCurrentDirectory()))
            {
                string message = "Die Installation kann nicht aus dem Installationsverzeichnis gestartet werden.";
                Log(message);
                MessageBoxHandler.DisplayMessage(new()
                {
                    Message = message,
                    MessageRequestStyle = EMessageRequestStyle.Error,
                    MessageRequestType = EMessageRequestType.Ok,
                    Title = "Fehler",
                });
                exitResult?.SetExitCode(EInstallerErrorCode.InvalidInstallPath);
                throw new Exception("Abbruch");
            }

            // Counter written to the registry after each major step as a record of install
            // progress; each post-increment stores the current value and then advances it,
            // starting with 0.
            int installState = 0;

            Log("\nInstalliere timeCard, Version: " + Versioning.FullVersion + "\n");

            //write registry entries
            Log("\nRegistry wird angelegt.\n");
            // Registry entries and the uninstall entry are written before any files or services
            // change, so the product shows up as installed even if a later step fails.
            RegistryInstall.GenerateIfNotExisting(Versioning.Version, installPath);
            //save current progress in registry
            RegistryInstall.SetInstallState(installState++);

            //write uninstall entry
            RegistryInstall.GenerateUninstallEntry();

            Log("Laufende Prozesse werden angehalten.\n");
            // Stops running product processes and IIS hosts so their files can be replaced. On
            // failure the user is only told to stop them by hand; the install continues after Ok.
            bool killed = await ProcessAndServices.KillAllTimeCardProcessesAndIISHosts();
            if (!killed)
            {
                string message = @"Der Agent und IIS-Applikationen konnten nicht beendet werden. Bitte beenden Sie den timeCard Agent und timeCard eAU Agent(Dienste) und alle timeCard-IIS-Applikationen. Klicken Sie OK um fortzufahren.";

                MessageBoxHandler.DisplayMessage(new()
                {
                    Message = message,
                    Title = "Fehler",
                    MessageRequestType = EMessageRequestType.Ok,
                    MessageRequestStyle = EMessageRequestStyle.Error
                });
            }

            // Both update-script generators renew their SA password here, before the backup and
            // the database steps that follow.
            TCGenerateUpdateSkripts.Instance().RenewSAPassword();
            eAU_DatabaseUpdate.EAUGenerateUpdateSkripts.Instance().RenewSAPassword();

            //Backup each Sql Database and delete the oldest ones
            bool backupfailed = false;
            // The backup runs on a worker thread. Any exception inside it becomes a null file
            // name, which sets backupfailed; the update path later asks whether to continue
            // without a backup, while a fresh install ignores it.
            try
            {
                string filename = await Task.Run(() =>
                {
                    try
                    {
                        // Failures while granting backup access are ignored; the backup attempt
                        // below still runs and reports its own failure.
                        InstallPaths.GrantAccessForBackup(Connection);
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Returns the backup file name, or null when nothing was written.
                        return CommonDBMgr.DatabaseBackup.BackupTCandAUDatabases(Connection,EAUconnection);
                    }
                    catch (Exception e)
                    {
                        string msg = string.Format("Fehler beim Erstellen der Datensicherung: {0}\n", JsonConvert.SerializeObject(e));
                        NLog.Fatal(msg);
                        return null;
                    }
                });

                try
                {
                    if (filename != null)
                    {
                        backupfailed = false;
                        Log(string.Format("Neue Datensicherung wurde erfolgreich erstellt: {0}\n", filename));
                    }
                    else
                    {
                        backupfailed = true;
                        Log("Datensicherung konnte nicht erstellt werden.\n");
                    }
                }
                catch (Exception)
                {
                    Log("Error Datensicherung.");
                }
            }
            catch (Exception e)
            {
                string msg = $"Fehler beim Erstellen der Datensicherung:\n{JsonConvert.SerializeObject(e)}";
                NLog.Fatal(msg);
            }

            // Fresh install: record the install path and the base version, clear and unpack the
            // program files, register both agent services, handle old databases, install SQL
            // Server for a typical install, create both databases and install IIS.
            if (!installOptions.IsUpdate)
            {         
                Config.Add(Settings.InstallPath, installPath);
                Config.Add(Settings.Version, "10.00.00.00");

                //unpack timecard program files
                Log("Dateien werden entpackt.\n");
                // Both the install and the working folders are emptied before unpacking, so no
                // files from a previous installation remain.
                InstallPaths.DeleteFolderContent(Config.Get(Settings.InstallPath), subfolders: true, folder: false);
                InstallPaths.DeleteFolderContent(Config.Get(Settings.WorkingPath), subfolders: true, folder: false);
                InstallPaths.Install(installPath);
                Log("Dateien sind entpackt.\n");

                RegistryInstall.SetInstallState(installState++);

                SetProgress(5);
                //install timeCard as windows service
                Log("Agent Dienst wird installiert.\n");
                // Each service is uninstalled first, so a re-run does not fail on a service that
                // is already registered; an uninstall error only reaches the debug log.
                try
                {
                    // Deinstallieren des Services, wenn dieser bereits installiert ist.
                    ProcessAndServices.UnInstallService("timeCard 10 Agent");
                }
                catch (Exception es)
                {
                    NLog.Debug("Uninstall timeCard-Agent: " + es.Message + " .\n");
                }

                ProcessAndServices.InstallService("timeCard 10 Agent", Config.Get(Settings.InstallPath) + "\\Agent\\Agent.exe");
                RegistryInstall.SetInstallState(installState++);

                SetProgress(10);
                NLog.Debug("Timecard-Agent installed.");

                SetProgress(15);
                //install eAU_Agent
                Log("eAU Agent Dienst wird installiert.\n");
                try
                {
                    // Deinstallieren des Services, wenn dieser bereits installiert ist.
                    ProcessAndServices.UnInstallService("timeCard eAU Agent");
                }

                catch (Exception es)
                {
                    NLog.Debug("Uninstall timeCard-eAU-Agent: " + es.Message + " .\n");
                }

                ProcessAndServices.InstallService("timeCard eAU Agent", Config.Get(Settings.InstallPath) + "\\eAU_Agent\\eAU_Agent.exe");
                RegistryInstall.SetInstallState(installState++);

                SetProgress(20);
                NLog.Debug("Timecard-eAU-Agent installed.");

                /**
                 * SQL Setup:
                 * First check for old Databases
                 */

                if (installOptions.IsTypicalInstall && (SQLServerInstaller.CheckOldMDFFiles() || SQLServerInstaller.CheckOldEAUMDFFiles() || SQLServerInstaller.CheckIfDatabaseIsRegistred("TIMECARD") || SQLServerInstaller.CheckIfDatabaseIsRegistred("eAU_TIMECARD")))
                {
                    NLog.Debug("Alte Datenbank gefunden.");

                    // Only a typical install checks for leftover database files or registered
                    // databases. The user must agree to overwrite them; otherwise the run aborts
                    // with UserCancelled.
                    string message = "Es wurde eine andere timeCard Installation gefunden. Soll die Datei jetzt überschrieben werden? Falls Sie noch keine Datensicherung durchgeführt haben, empfehlen wir ihnen die Installation abzubrechen und die Datensicherung durchzuführen.";

                    bool overrideExistingDB = MessageBoxHandler.RequestFlag(installOptions.OverrideExistingDB, new()
                    {
                        Message = message,
                        Title = "Achtung",
                        MessageRequestType = EMessageRequestType.OkCancel,
                        MessageRequestStyle = EMessageRequestStyle.Warn
                    }, false);

                    if (!overrideExistingDB)
                    {
                        Log("\nAbbruch: Benutzerabbruch.\n");
                        Console.WriteLine("4");

                        exitResult?.SetExitCode(EInstallerErrorCode.UserCancelled);
                        throw new Exception("Benutzerabbruch");
                    }

                    // The old files are deleted before the log line that announces it is written.
                    SQLServerInstaller.DeleteOldMDFFiles();
                    Log("\nAlte timeCard *.mdf Dateien werden gelöscht.\n");
                    SQLServerInstaller.DeleteOldEAUMDFFiles();
                    Log("\nAlte eAU *.mdf Dateien werden gelöscht.\n");
                }

                OnCopyingFinished?.Invoke(string.Empty, EventArgs.Empty);

                SetProgress(25);

                //install sql server
                try
                {
                    // ret stays false unless a typical install runs the SQL Server setup, so a
                    // custom install always takes the "skipped" branch below.
                    string txt = "";
                    bool ret = false;

                    Log("Teste ob das Installationsverzeichnis komprimiert ist.\n");
                    try
                    {
                        // installPath.Substring(0, 3) throws for a path shorter than three
                        // characters; the catch logs it and setup continues.
                        Log("Die Festplatte ist " + (IsDriveCompressed(installPath.Substring(0, 3)) ? "komprimiert" : "nicht komprimiert.\n"));
                    }
                    catch (Exception e)
                    {
                        Log("Error" + e.Message);
                    }

                    if (installOptions.IsTypicalInstall)
                    {
                        Log("Microsoft SQL Server Express 2017 wird installiert.\n");
                    }

                    if (installOptions.IsTypicalInstall)
                    {
                        ret = SQLServerInstaller.InstallSQL(out txt);
                    }

                    RegistryInstall.SetInstallState(installState++);
                    // Outcome is logged in three ways: skipped for a custom install, failed for a
                    // typical install that returned false, or the setup output on success. None of
                    // them stops the install.
                    if (!ret && !installOptions.IsTypicalInstall)
                    {
                        Log("Sql Server Express Installation wurde übersprungen.\n");
                        Log(txt + "\n");
                    }
                    else if (!ret)
                    {
                        Log("Sql Server Express 2017 konnte nicht installiert werden.\n");
                        Log(txt + "\n");
                    }
                    else
                    {
                        Log(txt + "\n");
                    }
                }
                catch (Exception e)
                {
                    Log("\n" + e.Message + " .\n");
                }

                SetProgress(30);

                //install databases and setup role

                try
                {
                    Log("Datenbank wird angelegt.\n");
                    // A false result or an exception when creating or updating the main database
                    // is rethrown with the serialized exception, which ends the whole install
                    // through Install's catch.
                    if (!await SQLServerInstaller.CreateAndUpdateTcDatabaseAsync(Connection))
                    {
                        throw new Exception("Error Creating oder updating TcDatabase");
                    }
                }
                catch (Exception exc)
                {
                    Log("TC Datenbankupdate ist fehlgeschlagen\n");
                    NLog.Fatal(exc, "Error performing databaseupdate. Exception: " + JsonConvert.SerializeObject(exc));
                    Log("\n" + exc.Message + " .\n");
                    throw new Exception("TC-Datenbankupdate ist fehlgeschlagen" + JsonConvert.SerializeObject(exc));
                }
                SetProgress(35);

                Log("Installiere eAU timeCard, Version: " + eAU_Manager.core.Versioning.FullVersion + "\n");

                try
                {
                    // eAU database failure is also fatal on the fresh-install path; the rethrown
                    // message includes the inner exception text.
                    if (!await SQLServerInstaller.CreateAndUpdateeAUDatabaseAsync(EAUconnection))
                    {
                        throw new Exception("See Logs for Error");
                    }

                }
                catch (Exception exc)
                {
                    Log("eAU Datenbankupdate ist fehlgeschlagen \n");
                   throw new Exception("eAU Datenbankupdate ist fehlgeschlagen" + exc.ToString());
                }
                Log("eAU Datenbankupdate erfolgreich \n");

                SetProgress(40);
                Log("Internetinformationsdienste werden installiert. Dies kann je nach System einige Zeit in Anspruch nehmen da hier gegebenenfalls Dateien von Microsoft nachgeladen werden müssen.\n");
                // Blocks with Wait on the IIS setup task inside this async method; the message
                // above warns that Windows may download files during this step.
                IISInstaller.Start(installPath).Wait();

                SetProgress(45);
            }
            else
            {
                //Update
                if (backupfailed)
                {
                    // Update path: when the backup failed, the user must agree to go on; otherwise
                    // it aborts with UserCancelled.
                    string message = "Die Datenbanken konnten nur teilweise oder gar nicht gesichert werden. Zur Sicherheit der Daten sollte eine manuelle Datensicherung durchführen? Wollen Sie ohne automatische Datensicherung fortfahren?";

                    bool continueWithoutAutomaticBackup = MessageBoxHandler.RequestFlag(installOptions.ContinueWithoutAutomaticBackup, new()
                    {
                        Message = message,
                        Title = "Fehler",
                        MessageRequestType = EMessageRequestType.OkCancel,
                        MessageRequestStyle = EMessageRequestStyle.Error
                    }, false);

                    if (!continueWithoutAutomaticBackup)
                    {
                        exitResult?.SetExitCode(EInstallerErrorCode.UserCancelled);
                        throw new Exception("Benutzerabbruch");
                    }
                }

                // Update order: eAU database, eAU agent if missing, reports, main database, then
                // delete and unpack the program files. The databases are updated before the old
                // files are removed.
                SetProgress(5);

                //runing database upgrade scripts

                try
                {
                    try
                    {
                        //Update eAU Datenbank 
                        Log("eAU-Update wird durchgeführt \n");
                        // A failed eAU update resets the progress to 0 and rethrows. The outer
                        // catch logs it and counts it as an error, and the update carries on with
                        // the main database.
                        if (!await SQLServerInstaller.CreateAndUpdateeAUDatabaseAsync(EAUconnection))
                        {
                            throw new Exception("See Logs for Error");
                        }
                    }

                    catch (Exception exc)
                    {
                        SetProgress(0);
                        Log("eAU Datenbankupdate fehlgeschlagen \n");
                        throw new Exception("eAU-Datenbankupdate ist fehlgeschlagen:" + JsonConvert.SerializeObject(exc));
                    }

                    SetProgress(10);

                    Log("timeCard eAU Agent Aktualisierung \n");

                    // Only a missing eAU agent service is installed here; an existing one stays
                    // registered.
                    if (!ProcessAndServices.CheckIFServiceIsInstalled("timeCard eAU Agent"))
                    {
                        Log("installiere timeCard eAU Agent \n");
                        ProcessAndServices.InstallService("timeCard eAU Agent", Config.Get(Settings.InstallPath) + "\\eAU_Agent\\eAU_Agent.exe");
                        RegistryInstall.SetInstallState(installState++);
                        NLog.Debug("Timecard eAU Agent installed.");
                    }
                }
                catch (Exception exc)
                {
                    string msg = $"Error updating eAU Database: \n{JsonConvert.SerializeObject(exc)}";
                    NLog.Fatal(msg);
                    ErrorCounter++;
                }
                SetProgress(15);

                //unpack timecard program files
                try
                {
                    try
                    {
                        Log("Reports werden installiert.\n");
                        // Report unpacking runs on a worker thread; its failures are logged to
                        // NLog only and do not stop the update.
                        await Task.Run(() => { InstallPaths.UnpackReports(installPath); });
                    }
                    catch (Exception exc)
                    {
                        NLog.Fatal(JsonConvert.SerializeObject(exc));
                    }

                    SetProgress(20);

                    try
                    {
                        Log("Datenbankupdate wird ausgeführt.\n");
                        // A failure of the main database update is wrapped with the original as
                        // inner exception. The catch below logs it and increments ErrorCounter,
                        // which skips the file replacement that follows.
                        if (!await SQLServerInstaller.CreateAndUpdateTcDatabaseAsync(Connection))
                        {
                            throw new Exception("See Logs for Error");
                        }
                        Log("Datenbankupdate erfolgreich durchgeführt.\n");
                    }
                    catch (Exception exc)
                    {
                        throw new Exception("Datenbankupdate ist fehlgeschlagen", exc);
                    }

                    SetProgress(25);

                    Log("Dateien werden bereinigt.\n");
                    // Deleting and unpacking the files happen only after a successful database
                    // update.
                    await InstallPaths.DeleteTimeCardFolder();

                    Log("Dateien werden entpackt.\n");
                    await Task.Run(() => { InstallPaths.Install(installPath); });

                    Log("Dateien sind entpackt.\n");
                    RegistryInstall.SetInstallState(installState++);

                    SetProgress(45);
                }
                catch (Exception exc)
                {
                    // Errors here do not end the run; the shared stage below still starts.
                    Log(JsonConvert.SerializeObject(exc) + "\n\n\n\n\n\n Installation kann geschlossen werden.");
                    ErrorCounter++;
                }
            }

            // Runs on both paths. Registration data is saved only when intermediaryData is given,
            // as a new row copied field by field and marked OnInstall, so the object passed in is
            // not added to the context.
            using (ContextTIMECARD ctx = new(Connection, true))
            {
                if (intermediaryData != null)
                {
                    var regData = new tblREGISTRATIONDATA()
                    {
                        CompanyName = intermediaryData.CompanyName,
                        Firstname = intermediaryData.Firstname,
                        Surname = intermediaryData.Surname,
                        Street = intermediaryData.Street,
                        PostCode = intermediaryData.PostCode,
                        City = intermediaryData.City,
                        Country = intermediaryData.Country,
                        Email = intermediaryData.Email,
                        eRegistrationDataType = (int)RegistrationDataType.OnInstall
                    };

                    ctx.tblREGISTRATIONDATA.Add(regData);

                    await ctx.SaveChangesAsyncWithoutNotify();
                }
               
                // A partner record is created from the TCP number only when none exists yet; an
                // existing partner keeps its token.
                if (!string.IsNullOrWhiteSpace(installOptions.TCPNumber))
                {
                    var partner = ctx.GetPartner();
                    if (partner == null)

                    {
                        partner = new tblPARTNER();
                        partner.PartnerToken = installOptions.TCPNumber;
                        ctx.SetPartner(partner, new tblREGISTRATIONDATA());
                        await ctx.SaveChangesAsyncWithoutNotify();
                    }
                }
                
            }

            // Shared post-install stage, run on a worker thread: switch the SQL user, set up the
            // IIS applications, run the wrap-up scripts, create the RMM user and install its
            // agent, import reports, restart the services, then check the service, the database
            // and the web setup.
            await Task.Run(() =>
            {
                Log("Reparatur.\n");

                SQLServerHelper.ChangeSaUserToCustomUser(true);
                SetProgress(50);
                IISInstaller.SetupApplications();
                SetProgress(60);

                // The main wrap-up receives null, while the eAU wrap-up receives a ContextTIMECARD
                // opened on the eAU connection string.
                TCGenerateUpdateSkripts.Instance().ExecuteWrapUp(null);
                using (ContextTIMECARD ctxEAU = new(EAUconnection, true))
                {
                    eAU_DatabaseUpdate.EAUGenerateUpdateSkripts.Instance().ExecuteWrapUp(ctxEAU);
                }
                SetProgress(55);


                Log("Lege timeCard Benutzer für Remote Mangement Agent an.\n");

                string username = string.Empty;
                using (var ctx = new ContextTIMECARD(Connection, true))
                {
                    // The stored procedure returns the user name for the remote management agent;
                    // an empty result leaves username null, and the argument then gets an empty
                    // name.
                    username = ctx.uspAddRmmUser().FirstOrDefault();
                }

                Log("Installation Remote Mangement Agent.\n");

                SetProgress(65);

                //install remote management agent
                string processOutput = string.Empty;
                string status = string.Empty;
                try
                {
                    var agentpath = Path.Combine(Config.Get(Settings.InstallPath) + @"\RMM\",@"remote-management-agent-timecard-setup.exe");
                    // Double quotes are stripped from the user name so that it cannot close the
                    // quoted argument early.
                    string arguments = @"/verysilent /username-timecard """ + username?.Replace("\"", string.Empty) + @""" /password-timecard ""<rmm-agent-password>"" /url-timecard https://localhost";
                    ProcessAndServices.PerformApplicationFromPath(out processOutput, agentpath, arguments);
                    status+= processOutput;
                }
                catch (Exception e)
                {
                    status += "Error Status: " + status + "\n Exception: " + JsonConvert.SerializeObject(e);
                    Log(status);
                    ErrorCounter++;
                }

                SetProgress(70);

                Log("Remote Mangement Agent wurde installiert.\n");
                // Reports are imported from the install folder on both paths, after the file
                // unpacking on either path has finished.
                Reporting.ImportReportsFromInstallPath(Connection, Config.Get(Settings.InstallPath));
                RegistryInstall.SetInstallState(installState++);

                SetProgress(75);

                Log("Prozesse werden neu gestartet.\n");
                // Services are set to start automatically before everything is started, so they
                // also come back after a reboot.
                ProcessAndServices.SetServiceToAutomatic();
                ProcessAndServices.StartAllTimeCardProcessesAndIISHosts();
                RegistryInstall.SetInstallState(installState++);

                SetProgress(80);

                Log("Installation wird überprüft.\n");

                //service check
                Log("Dienste werden überprüft.\n");
                // Each check increments ErrorCounter on failure but sets the same progress value
                // either way, so progress always advances.
                if (ProcessAndServices.CheckIFServiceIsInstalled("timeCard 10 Agent"))
                {
                    SetProgress(85);
                    Log("Dienst timeCard 10 Agent wurde erfolgreich installiert.\n");
                }
                else
                {
                    ErrorCounter++;
                    SetProgress(85);
                    Log("Dienst timeCard 10 Agent konnte nicht gefunden werden.\n");
                }

                //db check
                Log("Datenbank wird überprüft.\n");
                if (SQLServerInstaller.CheckIFDatabaseIsPopulated())
                {
                    SetProgress(90);
                    Log("Die Kommunikation mit der timeCard Datenbank war erfolgreich.\n");
                }
                else
                {
                    ErrorCounter++;

                    SetProgress(90);
                    Log("Es konnte keine Verbindung zur timeCard Datenbank aufgebaut werden.\n");
                }

                //WEbservice check
                Log("Webdienste werden überprüft.\n");
                // An empty or null message from CheckInstallation means the web setup passed; any
                // text counts as one error.
                var webserviceMessage = IISInstaller.CheckInstallation();

                if (string.IsNullOrEmpty(webserviceMessage))
                {
                    SetProgress(95);
                    Log("Das Aufsetzen der Webdienste war erfolgreich.\n");
                }
                else
                {
                    ErrorCounter++;

                    SetProgress(95);
                    Log("Beim Aufsetzen der Webdienste ist mindestens ein Fehler aufgetreten. Für die Ursache können die Protokolldateien untersucht werden. Diesen Fehler können Sie ignorieren, wenn der IIS installiert ist und die drei Webapplikationen WebTerminal, TerminalServer und eAUtimecard funktionsfähig sind.\n", false);
                }
            });

            Log("Prüfe Zugriff auf IIS.\n");

            // Each web application is checked on its own, and each failure adds one to
            // ErrorCounter without stopping the run.
            var wtSuccess = await IISUtilities.StartWebterminal();
            if (!wtSuccess)
            {
                ErrorCounter++;
                Log("Beim Prüfen des Webdienstes \"Webterminal\" ist ein Fehler aufgetreten. Möglicherweise ist das Zertifikat in der Bindung nicht hinterlegt.");
            }


            var eAuSuccess = await IISUtilities.StarteAUtimeCard();
            if (!eAuSuccess)
            {
                ErrorCounter++;
                Log("Beim Prüfen des Webdienstes \"eAUtimeCard\" ist ein Fehler aufgetreten. Möglicherweise ist das Zertifikat in der Bindung nicht hinterlegt.");
            }

            var wtLoginWinAuthSuccess = await IISUtilities.StartWebTerminalLoginWinAuth();
            if (!wtLoginWinAuthSuccess)
            {
                ErrorCounter++;
                Log("Beim Prüfen des Webdienstes \"WebTerminalLoginWinAuth\" ist ein Fehler aufgetreten. Möglicherweise ist das Zertifikat in der Bindung nicht hinterlegt.");
            }

            var termSuccess = await IISUtilities.StartTerminalServer();
            if (!termSuccess)
            {
                ErrorCounter++;
                Log("Beim Prüfen des Webdienstes \"TerminalServer\" ist ein Fehler aufgetreten. Möglicherweise ist das Zertifikat in der Bindung nicht hinterlegt.");
            }
            var wtEntraSuccess = await IISUtilities.StartWebTerminalEntraLogin();
            if (!wtEntraSuccess)
            {
                ErrorCounter++;
                Log("Beim Prüfen des Webdienstes \"WebTerminalEntraLogin\" ist ein Fehler aufgetreten. Möglicherweise ist das Zertifikat in der Bindung nicht hinterlegt.");
            }
            Log("Prüfe Zugriff auf Lizenzserver.\n");
            // Adds TLS 1.2 and 1.3 to the process-wide enabled protocols with a bitwise OR,
            // keeping any that were already enabled.
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            try
            {

                // Progress reaches 100 whether or not the licence server answers. An exception is
                // logged without changing the progress, and a failure to serialize it falls back
                // to logging the exception object.
                var licSuccess = await Brabenia.TimeCard.Core.Licence.Licence.CheckLicenceServer();
                if (licSuccess)
                {
                    SetProgress(100);
                    Log("Der Zugriff auf den Lizenzserver war erfolgreich.\n");
                }
                else
                {
                    SetProgress(100);
                    Log("Der Zugriff auf den Lizenzserver konnte nicht erfolgreich geprüft werden.\n");
                }
            }
            catch (Exception exc)
            {
                Log("Der Zugriff auf den Lizenzserver konnte nicht erfolgreich geprüft werden. Weitere Informationen befinden sich in den Installationsprotokollen.\n");
                try
                {
                    NLog.Fatal(JsonConvert.SerializeObject(exc));
                }
                catch (Exception e1)
                {
                    NLog.Fatal(e1, "Error serializing exception");
                    NLog.Fatal(exc);
                }
            }

            // Final steps on a worker thread: create the browser shortcut, remove the old launcher
            // shortcut, report the error summary and write the web configuration. Configuration
            // errors only reach NLog.
            await Task.Run(() =>
            {
                ShortcutToDesktop("timeCard 10", "https://localhost");
                DeleteDesktopShortcut("timeCard 10 Launcher");

                //hightlight errors
                if (ErrorCounter > 0)
                {
                    Log("Bei der Installation sind einer oder mehrere Fehler aufgetreten.\n");
                }
                try
                {
                    IISInstaller.ConfigADConnectionStringToWebConfig();
                }
                catch (Exception e)
                {
                    NLog.Fatal(JsonConvert.SerializeObject(e));
                }

                try
                {
                    // A false result means no web server URL is set in the product settings; the
                    // user is told to add one, and the message is sent with onlyLastCharacters
                    // false.
                    if (!IISInstaller.ConfigServerUrl())
                    {
                        SetProgress(100);
                        Log("In den erweiterten Einstellungen von timeCard ist keine Webserver URL eingetragen. Bitte fügen Sie diese ein, diese wird für den korrekten Betrieb von timeCard benötigt.\n", false);
                    }
                }
                catch (Exception exc)
                {
                    NLog.Fatal(JsonConvert.SerializeObject(exc));
                }
            });
        }

        /// <summary>
        /// Uninstall order: stop processes, remove shortcuts and files, uninstall both services,
        /// delete the IIS applications, optionally drop the databases, then clean the registry. SQL
        /// Server and the backups are never removed.
        /// </summary>
        private async Task UninstallProcess(UninstallOptions uninstallOptions, global::InstallerLib.Utils.ExitResult exitResult = null)
        {
            Log("Deinstalliere timeCard.\n");

            SetProgress(5);
            Log("Laufende Prozesse werden angehalten.\n");

            // If stopping fails, the user must agree before files are deleted; otherwise it aborts
            // with TCProcessesNotKilled.
            bool killed = await ProcessAndServices.KillAllTimeCardProcessesAndIISHosts();
            if (!killed)
            {
                string message = "Der Agent und IIS-Applikationen konnten nicht beendet werden. Bitte beenden Sie den timeCard Agent und timeCard eAU Agent(Dienste) und alle timeCard-IIS-Applikationen";

                bool killProcesses = MessageBoxHandler.RequestFlag(uninstallOptions.KillProcesses, new()
                {
                    Message = message,
                    Title = "Fehler",
                    MessageRequestStyle = EMessageRequestStyle.Error,
                    MessageRequestType = EMessageRequestType.OkCancel
                }, false);

                if (!killProcesses)
                {
                    exitResult?.SetExitCode(EInstallerErrorCode.TCProcessesNotKilled);
                    throw new Exception("Benutzerabbruch");
                }
            }

            SetProgress(20);
            Log("Dateien werden entfernt.\n");
            DeleteDesktopShortcut("timeCard 10");
            DeleteDesktopShortcut("timeCard 10 Launcher");

            // Unlike a fresh install, which only empties them, this deletes the install and the
            // working folders themselves.
            InstallPaths.DeleteFolderContent(Config.Get(Settings.InstallPath), subfolders: true, folder: true);
            InstallPaths.DeleteFolderContent(Config.Get(Settings.WorkingPath), subfolders: true, folder: true);

            SetProgress(40);
            Log("Agent Dienst wird deinstalliert\n");

            ProcessAndServices.UnInstallService("timeCard 10 Agent");
            ProcessAndServices.UnInstallService("timeCard eAU Agent");

            SetProgress(60);
            Log("WebServices werden deinstalliert.\n");

            //remove iis websites
            IISInstaller.DeleteApplications();
            SetProgress(70);

            //remove databases

            bool removeDb = false;
            // Dropping the databases is offered only for a typical install; for a custom install
            // the databases always stay.
            if (uninstallOptions.IsTypicalInstall)
            {
                string message = "Möchten Sie die timeCard-Datenbanken entfernen? Der SQL-Server wird dabei nicht deinstalliert. Möchten Sie diesen auch entfernen, so müssen Sie dies manuell durchführen.";

                removeDb = MessageBoxHandler.RequestFlag(uninstallOptions.RemoveDB, new()
                {
                    Message = message,
                    MessageRequestStyle = EMessageRequestStyle.None,
                    MessageRequestType = EMessageRequestType.YesNo,
                    Title = "Datenbank",
                }, false);

                if (removeDb)
                {
                    Log("Datenbank wird entfernt.\n");
                    SQLServerInstaller.DeleteDatabase();
                    //Delete EAU Database
                    Log("eAU Datenbank wird entfernt.\n");
                    SQLServerInstaller.DeleteEAUDatabase();
                }
            }

            SetProgress(80);
            //remove registry entries
            Log("Registry wird aufgeräumt.\n");

            // The secret is read before the registry cleanup and written back afterwards, so it is
            // still available through Config after the other entries are deleted.
            string password = Config.Get(SecretSettings.AppId);

            RegistryInstall.DeleteTimeCardRegistryEntries();

            Config.Add(SecretSettings.AppId, password);

            SetProgress(100);
            Log("timeCard wurde erfolgreich deinstalliert");
            Log("Ihre Datensicherungen wurden nicht gelöscht und der SQL-Server wurde nicht deinstalliert. Möchten Sie diesen auch entfernen so müssen Sie dies manuell durchführen. Bitte vergessen Sie nicht die Datensicherungen zu sichern. Möglicherweise besteht für diese Daten eine Aufbewahrungspflicht.");
        }

        /// <summary>
        /// Checks only the form: the value must start with "tcp" in any case and be exactly 7
        /// characters long. "TCP1234" passes, while "tcp12" fails on length.
        /// </summary>
        public static bool TCPNumberHasValidFormat(string tcpNumber)
        {
            if (String.IsNullOrWhiteSpace(tcpNumber))
            {
                return false;
            }
            else
            {
                if (tcpNumber.ToLower().StartsWith("tcp") && tcpNumber.Length == 7)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the partner token of the row with the lowest Id, or an empty string when there
        /// is no row, the token is null or the query throws; errors are logged.
        /// </summary>
        public string GetTCPNumberFromDB()
        {
            try
            {
                using (var ctx = new ContextTIMECARD(Connection, true))
                {
                    var partnerToken = ctx.tblPARTNER.OrderBy(partner => partner.Id).Select(partner => partner.PartnerToken).FirstOrDefault();
                    if (partnerToken != null)
                    {
                        return partnerToken;
                    }
                    return string.Empty;
                }
            }
            catch (Exception exc)
            {
                Log(JsonConvert.SerializeObject(exc));
            }
            return string.Empty;
        }
    }
}
