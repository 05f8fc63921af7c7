/*
 * Stand-in for the SQL Server Express setup.exe. For /ACTION=Install it checks that the licence
 * terms are accepted, that /SAPWD meets SQL Server's password policy and that a given
 * /AGTSVCACCOUNT names an account as DOMAIN\name, then registers the
 * instance as setup does: its name in the InstalledInstances and Instance Names\SQL registry
 * values and its MSSQL$<instance> service through sc.exe. The engine itself is the SQL Server
 * stand-in (stubs/sqlserver).
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace WindowsTools
{
    public static class Setup
    {
        private const int Failed = unchecked((int)0x84B40000);

        public static int Run(string[] args)
        {
            string Option(string name) => args.Where(a => a.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(name.Length + 2)).FirstOrDefault();
            string instance = Option("INSTANCENAME"), password = Option("SAPWD") ?? "";

            if (!string.Equals(Option("ACTION"), "Install", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(instance))
                return Fail("The setup command line parameters are not valid: /ACTION=Install and /INSTANCENAME are required.");
            if (!args.Contains("/IACCEPTSQLSERVERLICENSETERMS", StringComparer.OrdinalIgnoreCase))
                return Fail("You must accept the SQL Server License Terms (/IACCEPTSQLSERVERLICENSETERMS).");
            var groups = new Func<char, bool>[] { char.IsUpper, char.IsLower, char.IsDigit, c => !char.IsLetterOrDigit(c) };
            if (password.Length < 8 || groups.Count(group => password.Any(group)) < 3)
                return Fail("The specified sa password does not meet strong password requirements.");
            if (Option("AGTSVCACCOUNT") is string agent && !agent.Contains("\\"))
                return Fail($"The credentials you provided for the SQL Server Agent service ({agent}) are invalid.");

            Console.WriteLine($"Installing SQL Server instance {instance} (features: {Option("FEATURES")})");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
            {
                var instances = key.GetValue("InstalledInstances") as string[] ?? new string[0];
                key.SetValue("InstalledInstances", instances.Union(new[] { instance }).ToArray(), RegistryValueKind.MultiString);
                using (var names = key.CreateSubKey(@"Instance Names\SQL"))
                    names.SetValue(instance, "MSSQL14." + instance);
            }
            using (var sc = Process.Start(new ProcessStartInfo("sc.exe", $"create \"MSSQL${instance}\" binPath= \"sqlservr.exe -s{instance}\" start= auto") { UseShellExecute = false }))
                sc.WaitForExit();
            Console.WriteLine("Setup result: 0\nSetup completed successfully.");
            return 0;
        }

        private static int Fail(string message)
        {
            Console.WriteLine($"Setup result: {Failed}\nThe following error occurred:\n{message}");
            return Failed;
        }
    }
}
