/*
 * Sends a licence request as a URL-encoded form to a URL the caller gives and hands the response
 * body back as the licence file content. The time-out given to the constructor is applied to a new
 * HttpClient made for each request. GetLicenseFile waits synchronously on the HTTP calls and
 * reports failures by logging and returning false.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace DMSHelper
{
    public class DMSLibrary
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The value is in milliseconds: -1 becomes HttpClient's infinite time-out, while zero or
        /// any other negative value makes the Timeout setter throw, which the catch below turns
        /// into false.
        /// </summary>
        private readonly int timeout;

        /// <param name="timeout">Time-out of a request in milliseconds</param>
        public DMSLibrary(int timeout)
        {
            this.timeout = timeout;
        }

        /// <summary>
        /// Posts the licence request to the online licence manager; true when it answers with a licence file
        /// </summary>
        public bool GetLicenseFile(string url, string licenseId, string hardwareCode, ref string licenseFileContent, string deviceName, string versionNumber, bool onlyOneLicense, bool withCloudLicense)
        {
            // bool.ToString sends "True" or "False", each with a capital first letter.
            var values = new Dictionary<string, string>
            {
                { "license_id", licenseId },
                { "hardware_code", hardwareCode },
                { "device_name", deviceName },
                { "version_number", versionNumber },
                { "only_one_license", onlyOneLicense.ToString() },
                { "with_cloud_license", withCloudLicense.ToString() }
            };
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
                using (HttpResponseMessage response = client.PostAsync(url, new FormUrlEncodedContent(values)).GetAwaiter().GetResult())
                {
                    string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A success status with an empty body still counts as a failure.
                    if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(content))
                    {
                        logger.Warn($"Download license file failed: {(int)response.StatusCode} {response.StatusCode}");
                        return false;
                    }
                    // licenseFileContent is only assigned here, so on any failure the caller's
                    // value is left as it was.
                    licenseFileContent = content;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A request that runs past the time-out surfaces as TaskCanceledException and also
                // ends here.
                logger.Error(ex, "Download license file error");
                return false;
            }
        }
    }
}
