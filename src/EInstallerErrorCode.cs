/*
 * Lists the installer's numeric result codes, where zero means success and each nonzero value
 * marks one failure kind.
 */
namespace Brabenia.TimeCard.InstallerLib
{
    public enum EInstallerErrorCode
    {
        /// <summary>
        /// Every member has an explicit value, so reordering members leaves each reported number
        /// unchanged.
        /// </summary>
        Success = 0,
        InvalidArguments = 1,
        InternalError = 2,
        RequiresAdminPrivileges = 3,
        UserCancelled = 4,
        DotNetVersionMismatch = 5,
        NetworkDriveNotSupported = 6,
        NotEnoughCores = 7,
        NotEnoughDiskSpace = 8,
        WindowsVersionNotSupported = 9,
        TwoMonthError = 10,
        TCProcessesNotKilled = 11,
        InvalidInstallPath = 12,
        TCPNumberError = 13
    }
}
