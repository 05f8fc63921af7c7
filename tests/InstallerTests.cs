/*
 * Covers InstallerNew's own behaviour: partner number format, logging to file with the
 * OnMessageAdded event, message box requests through MessageBoxHandler, keeping an exit code set
 * before Install, the update check on the stored version, and the log level taken from Config at
 * construction. It also checks the version string formatting and the password generator. The tests
 * that depend on stored settings call StandIns.Reset first.
 */
using System.IO;
using System.Linq;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.InstallerLib;
using Brabenia.TimeCard.InstallerLib.Model;
using Brabenia.TimeCard.TcCore.utils;
using InstallerLib.Utils;
using TcCore.utils;
using Xunit;

namespace InstallerLib.Tests
{
    [Collection("stand-ins")]
    public class InstallerTests
    {
        /// <summary>
        /// Only a TCP prefix in capitals with four digits passes; a lower-case prefix with two
        /// digits, another prefix and a blank all fail.
        /// </summary>
        [Theory]
        [InlineData("TCP1234", true)]
        [InlineData("tcp12", false)]
        [InlineData("ABC1234", false)]
        [InlineData(" ", false)]
        public void TCPNumberHasValidFormat_ChecksPrefixAndLength(string number, bool valid)
        {
            Assert.Equal(valid, InstallerNew.TCPNumberHasValidFormat(number));
        }

        [Fact]
        public void Log_WritesTheTextLogAndRaisesOnMessageAdded()
        {
            var installer = new InstallerNew();
            MessageAddedEventArgs added = null;
            installer.OnMessageAdded += (sender, e) => added = e;

            installer.Log("Testnachricht 4711", false);

            Assert.Equal("Testnachricht 4711", added.Message);
            Assert.False(added.OnlyLastCharacters);
            // The same text appears in the event and in the file at InstallerNew.LogPath.
            Assert.Contains("Testnachricht 4711", File.ReadAllText(InstallerNew.LogPath));
        }

        [Fact]
        public void TestMessageBox_ReachesTheUiAndItsLastMessageCarriesTheFlag()
        {
            var installer = new InstallerNew();
            // Every request is recorded and answered with true.
            var requests = StandIns.AnswerRequests(installer, true);

            installer.TestMessageBox();

            // Three requests reach the UI, and the last one carries "True" as its message.
            Assert.Equal(3, requests.Count);
            Assert.Equal("True", requests.Last().Message);
        }

        [Fact]
        public void Install_KeepsTheExitCodeOfAFailedCheck()
        {
            var installPath = StandIns.Reset();
            var installer = new InstallerNew();
            StandIns.AnswerRequests(installer, false);
            // fresh starts without an error code, and failedCheck already carries NotEnoughCores.
            var fresh = new ExitResult();
            var failedCheck = new ExitResult();
            failedCheck.SetExitCode(EInstallerErrorCode.NotEnoughCores);

            installer.Install(installPath, new InstallOptions(), null, fresh).Wait();
            installer.Install(installPath, new InstallOptions(), null, failedCheck).Wait();

            // Here the install stops at the WMI cores check, which Mono lacks.
            Assert.Equal(EInstallerErrorCode.InternalError, fresh.ExitCode);
            // Both runs stop at the same point; only the fresh result receives InternalError, and
            // the preset code is not overwritten.
            Assert.Equal(EInstallerErrorCode.NotEnoughCores, failedCheck.ExitCode);
        }

        [Fact]
        public void IsUpdate_IsTrueOnlyForAStoredVersionAbove10()
        {
            StandIns.Reset();
            Assert.False(InstallerNew.IsUpdate());

            InstallerNew.Config.Add(Settings.Version, "10.00.00.00");
            Assert.False(InstallerNew.IsUpdate());

            InstallerNew.Config.Add(Settings.Version, Versioning.Version);
            Assert.True(InstallerNew.IsUpdate());
        }

        [Fact]
        public void Constructor_StartsWithTheStoredLogLevel()
        {
            StandIns.Reset();
            // Lower-case debug still enables debug output.
            InstallerNew.Config.Add(Settings.LogLevel, "debug");
            Assert.True(new InstallerNew().NLog.IsDebugEnabled);

            InstallerNew.Config.Add(Settings.LogLevel, "Error");
            var installer = new InstallerNew();
            // At Error level, debug output is off but info output is still enabled.
            Assert.False(installer.NLog.IsDebugEnabled);
            Assert.True(installer.NLog.IsInfoEnabled);
            installer.SetLogLevel(null);
        }

        [Fact]
        public void VersionsAndPasswords_FollowTheirForms()
        {
            Assert.Equal("10.01.00.00", Versioning.GetVersionAsString(Versioning.GetVersion("10.1.0.0")));

            // A 32-character password with upper case, lower case, digits and at least one other
            // character, and none of ' ; " = { }.
            var password = RandomDomainsavePasswordGenerator.GetSavePassword(32);
            Assert.Equal(32, password.Length);
            Assert.Contains(password, char.IsUpper);
            Assert.Contains(password, char.IsLower);
            Assert.Contains(password, char.IsDigit);
            Assert.Contains(password, c => !char.IsLetterOrDigit(c));
            Assert.DoesNotContain(password, c => "';\"={}".IndexOf(c) >= 0);
        }
    }
}
