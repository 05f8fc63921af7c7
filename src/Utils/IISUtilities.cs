/*
 * Checks that each web site answers over HTTPS on loopback, at the port IISInstaller binds it to.
 */
using System.Net;
using System.Threading.Tasks;

namespace Brabenia.TimeCard.InstallerLib.Utils
{
    public static class IISUtilities
    {
        public static Task<bool> StartWebterminal() => Answers(443);
        public static Task<bool> StarteAUtimeCard() => Answers(4447);
        public static Task<bool> StartWebTerminalLoginWinAuth() => Answers(4448);
        public static Task<bool> StartTerminalServer() => Answers(8001);
        public static Task<bool> StartWebTerminalEntraLogin() => Answers(4449);

        /// <summary>
        /// True when the site answered at all, an error status included; the certificate is
        /// self-signed, so it is not validated.
        /// </summary>
        private static Task<bool> Answers(int port) => Task.Run(() =>
        {
            var request = WebRequest.CreateHttp($"https://localhost:{port}/");
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            request.Timeout = 30000;
            try
            {
                using (request.GetResponse())
                    return true;
            }
            catch (WebException exc)
            {
                return exc.Response != null;
            }
        });
    }
}
