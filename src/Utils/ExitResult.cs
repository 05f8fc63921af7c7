/*
 * The installer's result code for its caller; the first failure that sets it wins over the
 * generic InternalError that the catch blocks offer afterwards.
 */
using Brabenia.TimeCard.InstallerLib;

namespace InstallerLib.Utils
{
    public class ExitResult
    {
        public EInstallerErrorCode ExitCode { get; private set; } = EInstallerErrorCode.Success;

        public void SetExitCode(EInstallerErrorCode code) => ExitCode = code;

        public void SetExitCodeIfSuccess(EInstallerErrorCode code)
        {
            if (ExitCode == EInstallerErrorCode.Success)
                ExitCode = code;
        }
    }
}
