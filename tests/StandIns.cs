using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.DbMgr.utils;
using Brabenia.TimeCard.InstallerLib.Installation.SQL_Server;
using Brabenia.TimeCard.InstallerLib.Sys;
using InstallerLib.Utils.FlagRequester;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerLib.Tests
{
    /// <summary>
    /// Starts the stand-ins once for all tests: the SQL Server stand-in on its own data folder,
    /// sc.exe, dism.exe and setup.exe on PATH, and the IIS configuration file in a temp folder.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string SaPassword = "Sa_Passw0rd!";
        /// <summary>
        /// Including the process id gives each test process its own folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "installerlib-tests-" + Process.GetCurrentProcess().Id);
        private readonly Process _sqlServer;

        public static string Tools { get; private set; }

        public StandIns()
        {
            // Four levels above the output folder is taken as the repository, where the stubs are
            // built.
            var repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            Tools = Path.Combine(repository, "stubs", "WindowsTools", "bin", "Debug", "net48");
            Directory.CreateDirectory(Root);
            // Tools goes first on PATH, so its programs are found ahead of any other copy with the
            // same name.
            Environment.SetEnvironmentVariable("PATH", Tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("SC_SERVICES_FILE", Path.Combine(Root, "sc-services.txt"));
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", Path.Combine(Root, "applicationHost.config"));
            // Next excludes its upper bound, so the port lies between 20000 and 29999.
            int port = new Random().Next(20000, 30000);
            _sqlServer = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(repository, "stubs", "sqlserver", "sqlserver.py")}\" --data \"{Path.Combine(Root, "sql")}\" --sa-password {SaPassword} --port {port}") { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, which is about ten seconds; if the port is
            // still closed, the constructor carries on anyway.
            for (int i = 0; i < 100 && !Listening(port); i++)
                Thread.Sleep(100);
            _ = new InstallerNew();
        }

        /// <summary>
        /// True when a TCP connection to the port succeeds; a refused connection throws
        /// SocketException and gives false.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Settings of a server set up with the stand-in, and an empty install folder.
        /// </summary>
        public static string Reset()
        {
            // Registry entries are cleared first, so the values written below are the only
            // settings. The returned folder is not created here; callers create the subfolders
            // they need.
            RegistryInstall.DeleteTimeCardRegistryEntries();
            var config = new ApplicationProperties();
            var installPath = Path.Combine(Root, "install" + Guid.NewGuid().ToString("N"));
            config.Add(Settings.InstallPath, installPath);
            config.Add(Settings.WorkingPath, Path.Combine(Root, "work"));
            config.Add(Settings.SQLDbUser, "sa");
            config.Add(SecretSettings.AppId, SaPassword);
            return installPath;
        }

        /// <summary>
        /// Fresh TIMECARD and eAU_TIMECARD databases from the installer content, deployed as the
        /// installer does.
        /// </summary>
        public static void DeployDatabases(string installPath)
        {
            Directory.CreateDirectory(Path.Combine(installPath, "Database"));
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Database")))
                File.Copy(file, Path.Combine(installPath, "Database", Path.GetFileName(file)), true);
            SQLServerInstaller.DeleteDatabase();
            SQLServerInstaller.DeleteEAUDatabase();
            DatabaseUtils.DeployTcDatabase(InstallerNew.PlainConnection, Path.Combine(installPath, "Database", "TIMECARD_Create.sql"));
            eAU_DbMgr.DatabaseUtils.DeployEAUDatabase(InstallerNew.PlainConnection);
        }

        public static object Scalar(string connection, string sql)
        {
            using (var sqlConnection = new SqlConnection(connection))
            using (var command = new SqlCommand(sql, sqlConnection))
            {
                sqlConnection.Open();
                // A new connection is opened for each call; the result is the first column of the
                // first row, or null when there are no rows.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// A UI that records each request and answers it with the given answer.
        /// </summary>
        public static List<MessageRequest> AnswerRequests(InstallerNew installer, bool? answer)
        {
            var requests = new List<MessageRequest>();
            // The handler answers inside the request event, so each request is settled before the
            // installer continues; a null answer is passed on as it is.
            installer.MessageBoxHandler.OnMessageRequested += (sender, request) =>
            {
                requests.Add(request);
                request.Answer(answer);
            };
            return requests;
        }

        public void Dispose()
        {
            _sqlServer.Kill();
            RegistryInstall.DeleteTimeCardRegistryEntries();
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
