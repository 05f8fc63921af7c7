/*
 * Options that a UI or a silent run hands to InstallerNew, and the arguments of its events. A
 * flag left null is asked through MessageBoxHandler; a preset flag answers the question silently.
 */
using System;

namespace Brabenia.TimeCard.InstallerLib.Model
{
    public class InstallOptions
    {
        public bool IsUpdate { get; set; }
        public bool IsTypicalInstall { get; set; }
        public string TCPNumber { get; set; }
        public bool? IgnoreNotEnoughCoresError { get; set; }
        public bool? Ignore2MonthError { get; set; }
        public bool? OverrideExistingDB { get; set; }
        public bool? ContinueWithoutAutomaticBackup { get; set; }
    }

    public class UninstallOptions
    {
        public bool IsTypicalInstall { get; set; }
        public bool? KillProcesses { get; set; }
        public bool? RemoveDB { get; set; }
    }

    public class InstallProgressEventArgs : EventArgs
    {
        public int Progress { get; set; }
    }

    public class MessageAddedEventArgs : EventArgs
    {
        public string Message { get; set; }
        public bool OnlyLastCharacters { get; set; }
    }
}
