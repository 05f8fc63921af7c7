/*
 * Stand-in for sc.exe, the Windows service control program. It keeps its service table in the
 * file that SC_SERVICES_FILE names (by default sc-services.txt in the temp folder): one line a
 * service with its name, binary path, start type and state. It answers create, delete, query,
 * config, start and stop as sc.exe does, with 1060 for a service that does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WindowsTools
{
    public static class Sc
    {
        private const int ServiceDoesNotExist = 1060;
        private const int ServiceExists = 1073;
        private static readonly string TableFile = Environment.GetEnvironmentVariable("SC_SERVICES_FILE") ?? Path.Combine(Path.GetTempPath(), "sc-services.txt");

        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the Service Control Manager and services.");
                return 1;
            }
            var table = File.Exists(TableFile) ? File.ReadAllLines(TableFile).Select(l => l.Split('\t')).ToDictionary(f => f[0], StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string command = args[0].ToLowerInvariant(), name = args[1];
            string Option(string key, string fallback) => Array.FindIndex(args, a => a.Equals(key, StringComparison.OrdinalIgnoreCase)) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

            if (command == "create")
            {
                if (table.ContainsKey(name))
                    return Fail(ServiceExists, "CreateService", "The specified service already exists.");
                table[name] = new[] { name, Option("binPath=", ""), Option("start=", "demand"), "STOPPED" };
            }
            else if (!table.TryGetValue(name, out var service))
                return Fail(ServiceDoesNotExist, "OpenService", "The specified service does not exist as an installed service.");
            else if (command == "delete")
                table.Remove(name);
            else if (command == "config")
                service[2] = Option("start=", service[2]);
            else if (command == "start" || command == "stop")
                service[3] = command == "start" ? "RUNNING" : "STOPPED";
            else if (command != "query")
                return Fail(1, command, "Unknown command.");

            File.WriteAllLines(TableFile, table.Values.Select(f => string.Join("\t", f)));
            if (command == "query" || command == "start" || command == "stop")
                Console.WriteLine($"SERVICE_NAME: {name}\n        STATE              : {table[name][3]}\n        START_TYPE         : {table[name][2]}");
            else
                Console.WriteLine($"[SC] {char.ToUpper(command[0]) + command.Substring(1)}Service SUCCESS");
            return 0;
        }

        private static int Fail(int code, string call, string message)
        {
            Console.WriteLine($"[SC] {call} FAILED {code}:\n\n{message}");
            return code;
        }
    }
}
