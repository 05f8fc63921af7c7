/*
 * Checks whether the licence server answers; the installer only reports the result.
 */
using System.Net;
using System.Threading.Tasks;

namespace Brabenia.TimeCard.Core.Licence
{
    public static class Licence
    {
        private const string LicenceServerUrl = "https://license01.vendor.example/";

        /// <summary>
        /// Task.Run moves the blocking GetResponse off the caller's thread.
        /// </summary>
        public static Task<bool> CheckLicenceServer() => Task.Run(() =>
        {
            var request = WebRequest.CreateHttp(LicenceServerUrl);
            // The timeout is 10000 ms, which is ten seconds.
            request.Timeout = 10000;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                // GetResponse throws WebException for error statuses, failed name lookups and
                // timeouts. A 404, a 503 or an unreachable host therefore all give false.
                return false;
            }
        });
    }
}
