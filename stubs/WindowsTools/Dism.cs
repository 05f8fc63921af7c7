/*
 * Stand-in for dism.exe, the Windows feature servicing program: each /Enable-Feature call
 * reports every named feature as enabled.
 */
using System;
using System.Linq;

namespace WindowsTools
{
    public static class Dism
    {
        public static int Run(string[] args)
        {
            if (!args.Any(a => a.Equals("/Enable-Feature", StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine("Error: 87\n\nThe option is unknown.");
                return 87;
            }
            Console.WriteLine("Deployment Image Servicing and Management tool");
            // Nothing is enabled and names go unchecked; dism.exe rejects an unknown feature.
            foreach (var feature in args.Where(a => a.StartsWith("/FeatureName:", StringComparison.OrdinalIgnoreCase)))
                Console.WriteLine($"Enabling feature(s) {feature.Substring("/FeatureName:".Length)}\n[==========================100.0%==========================]");
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }
    }
}
