/*
 * Windows services through sc.exe, the product's processes and the IIS worker processes, and
 * programs or PowerShell scripts run by path.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Brabenia.TimeCard.InstallerLib.Sys
{
    public static class ServiceUtils
    {
        public static void StartService(string name)
        {
            if (!Sc(out string output, "start", name))
                throw new InvalidOperationException($"Dienst {name} konnte nicht gestartet werden: {output}");
        }

        internal static bool Sc(out string output, string command, string name, string arguments = "")
            => ProcessAndServices.PerformApplicationFromPath(out output, "sc.exe", $"{command} \"{name}\" {arguments}");
    }

    public static class ProcessAndServices
    {
        private static readonly string[] Services = { "timeCard 10 Agent", "timeCard eAU Agent" };
        private static readonly string[] Processes = { "Agent", "eAU_Agent", "w3wp" };

        /// <summary>
        /// Stops the product's services and kills its processes and the IIS worker processes;
        /// true when none of them runs any more.
        /// </summary>
        public static Task<bool> KillAllTimeCardProcessesAndIISHosts() => Task.Run(() =>
        {
            foreach (var service in Services.Where(CheckIFServiceIsInstalled))
                ServiceUtils.Sc(out _, "stop", service);

            foreach (var process in Processes.SelectMany(Process.GetProcessesByName))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
                catch (Exception exc)
                {
                    InstallerNew.Instance?.NLog.Warn(exc, $"Prozess {process.ProcessName} konnte nicht beendet werden.");
                }
            }
            return !Processes.SelectMany(Process.GetProcessesByName).Any();
        });

        public static void InstallService(string name, string exePath)
        {
            if (!ServiceUtils.Sc(out string output, "create", name, $"binPath= \"{exePath}\" start= auto"))
                InstallerNew.Instance?.NLog.Fatal($"Dienst {name} konnte nicht installiert werden: {output}");
        }

        /// <summary>
        /// Stops and deletes the service; a service that is not installed is left alone.
        /// </summary>
        public static void UnInstallService(string name)
        {
            if (!CheckIFServiceIsInstalled(name))
                return;
            ServiceUtils.Sc(out _, "stop", name);
            if (!ServiceUtils.Sc(out string output, "delete", name))
                InstallerNew.Instance?.NLog.Fatal($"Dienst {name} konnte nicht entfernt werden: {output}");
        }

        public static bool CheckIFServiceIsInstalled(string name) => ServiceUtils.Sc(out _, "query", name);

        public static void SetServiceToAutomatic()
        {
            foreach (var service in Services)
                ServiceUtils.Sc(out _, "config", service, "start= auto");
        }

        public static void StartAllTimeCardProcessesAndIISHosts()
        {
            foreach (var service in Services.Append("W3SVC"))
                ServiceUtils.Sc(out _, "start", service);
        }

        /// <summary>
        /// Runs the program and waits for it; output gets what it wrote to both streams, and the
        /// result tells whether it exited with 0.
        /// </summary>
        public static bool PerformApplicationFromPath(out string output, string path, string arguments)
        {
            var startInfo = new ProcessStartInfo(path, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }

        public static bool PerformPowerShellFromPath(out string output, string path, string arguments)
            => PerformApplicationFromPath(out output, "powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{path}\" {arguments}");
    }
}
