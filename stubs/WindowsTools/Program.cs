/*
 * Entry of the Windows tool stand-ins: the file name it runs under picks sc.exe, dism.exe or
 * SQL Server Express setup.exe.
 */
using System;
using System.IO;

namespace WindowsTools
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]).ToLowerInvariant())
            {
                case "dism": return Dism.Run(args);
                case "setup": return Setup.Run(args);
                default: return Sc.Run(args);
            }
        }
    }
}
