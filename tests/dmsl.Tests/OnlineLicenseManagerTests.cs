/*
 * Runs a local HTTP listener that records the form fields of each request and answers 404. The
 * library is pointed at it through an environment variable, so the tests can check what a download
 * sends and how the library reacts to a refusal or to a stopped server. xUnit creates a new
 * instance for each test, so each test gets its own listener and port.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using Xunit;
using static dmsl.LicenseLibrary;

namespace dmsl.Tests
{
    // a licence server on this machine that refuses every request, as the stand-in does
    public class OnlineLicenseManagerTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<NameValueCollection> forms = new List<NameValueCollection>();

        public OnlineLicenseManagerTests()
        {
            // Port 0 lets the system pick an unused port, and the TCP listener is stopped at once
            // so HttpListener can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The variable is process-wide and stays set after Dispose; only through it do the
            // library's requests reach this listener.
            Environment.SetEnvironmentVariable("DMSL_LICENSE_FILES_URL", $"http://127.0.0.1:{port}/api/license-files-v2/");
            // The answering loop runs in the background without being awaited, until the listener
            // stops listening.
            _ = AnswerNotFound();
        }

        private async Task AnswerNotFound()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // The form is recorded before the 404 goes out, so by the time the library sees
                // the refusal its request is already in forms.
                forms.Add(HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd()));
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing makes the pending GetContextAsync fail, which ends the background loop.
        /// </summary>
        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public async Task DownloadIsRefusedAfterSendingTheRequest()
        {
            Assert.False(DownloadLicenseFile("LIC-1001", "HW-TEST", "rig-7", "2.1", out string licenseFileContent, out Statuses status));
            Assert.Equal(Statuses.DownloadLicenseFileError, status);
            Assert.Null(await DownloadLicenseFileAsync("LIC-1001", "HW-TEST", "2.1"));

            // There is one request per call. The sync call sends the device name it was given, and
            // the async call, which takes none, sends the machine name.
            Assert.Equal(2, forms.Count);
            Assert.All(forms, form =>
            {
                Assert.Equal("LIC-1001", form["license_id"]);
                Assert.Equal("HW-TEST", form["hardware_code"]);
                Assert.Equal("2.1", form["version_number"]);
            });
            Assert.Equal("rig-7", forms[0]["device_name"]);
            Assert.Equal(Environment.MachineName, forms[1]["device_name"]);
        }

        [Fact]
        public async Task OnlineLicenseManagerAnswersOnlyWhileItListens()
        {
            // Even a 404 answer counts as available; the check reports false only after Stop.
            Assert.True(await CheckIfOLMAvailableAsync());
            listener.Stop();
            Assert.False(await CheckIfOLMAvailableAsync());
        }
    }
}
