/*
 * The installer UI's part, on the console: creates InstallerNew, prints its messages and
 * progress, shows each question and answers it from standard input, runs what the arguments
 * name and exits with the code that ExitResult holds.
 *
 *   Example install <path> [update] [custom] | uninstall [custom]
 *         | sqlserver <host> <instance> <user> <password> | testmessagebox
 */
using System;
using System.Linq;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.InstallerLib.Model;
using InstallerLib.Utils;
using InstallerLib.Utils.FlagRequester;

public static class Program
{
    /// <summary>
    /// Every handler is attached before any command runs, so messages, progress and questions
    /// raised during the run reach the console. The process then exits with the code that the
    /// chosen branch left in exitResult.
    /// </summary>
    public static int Main(string[] args)
    {
        var installer = new InstallerNew();
        var exitResult = new ExitResult();
        installer.OnMessageAdded += (sender, e) => Console.WriteLine(e.Message);
        installer.OnProgressChanged += (sender, e) => Console.WriteLine($"[{e.Progress} %]");
        installer.MessageBoxHandler.OnMessageRequested += (sender, request) =>
        {
            Console.WriteLine($"[{request.MessageRequestStyle}] {request.Title}: {request.Message}");
            // An Ok request has nothing to decide, so it is answered true at once without reading
            // input, and a silent or piped run does not block on it.
            if (request.MessageRequestType == EMessageRequestType.Ok)
            {
                request.Answer(true);
                return;
            }
            Console.Write(request.MessageRequestType == EMessageRequestType.YesNo ? "(yes/no) " : "(ok/cancel) ");
            // ReadLine gives null at the end of input, and the answer is then null rather than
            // false. Trim and ToLowerInvariant make "  YES " count as "yes".
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            // Only "yes", "y" and "ok" give true. Any other text, including "no", "cancel" or an
            // empty line, gives false.
            request.Answer(answer == null ? (bool?)null : answer == "yes" || answer == "y" || answer == "ok");
        };

        // "custom" may stand anywhere in the arguments. For example, "install C:\x custom" gives
        // IsTypicalInstall false, and "uninstall" alone gives true.
        bool typical = !args.Contains("custom");
        // With no arguments, FirstOrDefault gives null, which falls to the default branch and
        // prints the usage.
        switch (args.FirstOrDefault())
        {
            // The guard needs a path after "install", so "install" alone prints the usage. The
            // optional flags may follow the path in any order.
            case "install" when args.Length > 1:
                // Wait blocks until the task ends, so the exit code is read only after the install
                // has finished.
                installer.Install(args[1], new InstallOptions { IsUpdate = args.Contains("update"), IsTypicalInstall = typical }, null, exitResult).Wait();
                break;
            case "uninstall":
                installer.Uninstall(new UninstallOptions { IsTypicalInstall = typical }, exitResult).Wait();
                break;
            // Exactly five arguments are needed, so a password that contains spaces must be quoted
            // as one argument.
            case "sqlserver" when args.Length == 5:
                if (!installer.SetCustomSQLServer(new CustomSQLServerData { HostName = args[1], InstanceName = args[2], UserName = args[3], Password = args[4] }))
                    exitResult.SetExitCode(EInstallerErrorCode.InvalidArguments);
                break;
            case "testmessagebox":
                installer.TestMessageBox();
                break;
            default:
                Console.WriteLine("Example install <path> [update] [custom] | uninstall [custom] | sqlserver <host> <instance> <user> <password> | testmessagebox");
                exitResult.SetExitCode(EInstallerErrorCode.InvalidArguments);
                break;
        }
        Console.WriteLine($"Exit code: {(int)exitResult.ExitCode} ({exitResult.ExitCode})");
        // The enum is cast to int to become the process exit code.
        return (int)exitResult.ExitCode;
    }
}
