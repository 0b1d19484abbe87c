/*
 * Runs the REST API client against a LoopbackApi server and checks what it sends: the paths, the
 * verbs, the bearer header and the multipart bodies. It also checks how replies become results and
 * stored login state. NewConsumer builds the client as the app does, with an auth handler that
 * already holds an unexpired token and with a fixed node id that the per-node paths end in. Each
 * test starts its own server before making calls and reads the recorded requests afterwards. The
 * last two tests check device info and the license-status rules without any server.
 */
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Helpers;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Core.HttpClientHelper.Main;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Bradaza.Tests.Core
{
    public class BradazaRestApiConsumerTests
    {
        /// <summary>
        /// One token with an hour left, shared by every consumer here. The Single() checks below
        /// show that no refresh call is made before the real request.
        /// </summary>
        private readonly string _token = LoopbackApi.Jwt(3600);

        private BradazaRestApiConsumer NewConsumer()
        {
            var handler = new OAuthentHandler(new OAuthentConsumer(ConfigHelper.GetByKey("API_HOST"), "v1")) { AccessToken = _token };
            // Node_UUID is static session state. The upload paths end in it even though no node id
            // is passed to those calls, so it is set before each consumer is built.
            UserSessionInfo.Node_UUID = "node-1";
            return new BradazaRestApiConsumer(ConfigHelper.GetByKey("API_HOST"), handler, ConfigHelper.GetByKey("API_VERSION"));
        }

        [Theory]
        [InlineData(200, "Active")]
        [InlineData(204, "None")]
        [InlineData(500, null)]
        public async Task GetLicense_SendsTheTokenAndStoresTheStatus(int status, string expected)
        {
            // Seeds a stored status so the last assertion proves the call replaced it. A 200
            // returns and stores "Active". A 204 returns a license whose status is "None". A 500
            // returns null. Both of the last two store "None".
            ConfigHelper.SaveLoginInfo(new LoginTokenStore { LicenseStatus = "before" });
            using var api = new LoopbackApi();
            // LoopbackApi writes no body for a 204, so only the 200 and 500 rows ever see the text
            // built here.
            api.Reply = _ => (status, status == 200 ? "{\"status\":\"Active\",\"plan\":\"Team\"}" : "{\"message\":\"failed\"}");

            var license = await NewConsumer().GetLicense();

            // Single() also fails if the client sent a second request, so this checks both the
            // path and that exactly one call was made.
            Assert.Equal(("/license/v1", "Bearer " + _token), (api.Requests.Single().Path, api.Requests[0].Authorization));
            Assert.Equal(expected, license?.Status);
            Assert.Equal(expected ?? "None", ConfigHelper.GetStoreLoginInfo().LicenseStatus);
        }

        [Fact]
        public async Task Lists_AndStats_AreReadFromTheirPaths()
        {
            using var api = new LoopbackApi();
            // Each reply echoes the requested path into version, so the asserts can tell which URL
            // each bypass-list call picked. App replies carry allow as an array of entries, while
            // domain replies carry it as an object with a domain list.
            api.Reply = path => (200, path switch
            {
                "/insight/v1/traffic_stat/last7days" => "{\"processed_traffic\":12,\"scanned_sessions\":3}",
                "/endpoint/v1/inspect_summary/node-1" => "{\"total_hits\":7}",
                _ when path.Contains("/app/") => "{\"version\":\"" + path + "\",\"original\":{\"allow\":[{\"app_name\":\"a.exe\"}]}}",
                _ => "{\"version\":\"" + path + "\",\"original\":{\"allow\":{\"domain\":[\"example.test\"]}}}",
            });
            var consumer = NewConsumer();

            Assert.Equal(3, (await consumer.GetTrafficStat7Days()).ScannedSessions);
            Assert.Equal(7, (await consumer.GetInspectSummary("node-1")).TotalHits);
            var global = await consumer.GetBypassListDomain(true, "node-1");
            var personal = await consumer.GetBypassListDomain(false, "node-1");
            // true picks the global path and false the personal one. Both end with the node id
            // passed in.
            Assert.Equal(("/balist/v1/domain/global/node-1", "example.test"), (global.Version, global.Original.Allow.Domain.Single()));
            Assert.Equal("/balist/v1/domain/personal/node-1", personal.Version);
            Assert.Equal("a.exe", (await consumer.GetBypassListAppGlobal("node-1")).Original.Allow.Single().AppName);
            Assert.Equal("/balist/v1/app/personal/node-1", (await consumer.GetBypassListAppPersonal("node-1")).Version);
            // Every call above, the stats and the lists alike, went out as a GET carrying the same
            // bearer token.
            Assert.All(api.Requests, r => Assert.Equal(("GET", "Bearer " + _token), (r.Method, r.Authorization)));
        }

        [Fact]
        public async Task Uploads_PostMultipartFiles()
        {
            using var api = new LoopbackApi();
            var consumer = NewConsumer();

            // The last argument picks both the path segment and the file prefix. For "session" the
            // file is session_log_, then 8 digits, an underscore and 6 digits, ending in .zip.
            await consumer.UploadDataCollection(Encoding.ASCII.GetBytes("ZIPDATA"), "session");
            await consumer.FeedbackData(Encoding.ASCII.GetBytes("{\"a\":1}"), Encoding.ASCII.GetBytes("DUMP"), "error");
            // With a null dump and the sys_event_logs type, the only part is a
            // system_events_log_..._dump.txt file whose content includes "no data".
            await consumer.FeedbackData(Encoding.ASCII.GetBytes("{\"b\":2}"), null, "sys_event_logs");

            Assert.Equal(new[] { "/data_collect/v1/win/session/node-1", "/endpoint/v1/feedback/node-1", "/endpoint/v1/feedback/node-1" },
                api.Requests.Select(r => r.Path));
            // The body was read as Latin-1, so part headers and payload bytes can be matched as
            // one text. [\s\S]* spans the line breaks between a part header and its content.
            Assert.Matches("name=upload; filename=session_log_\\d{8}_\\d{6}\\.zip[\\s\\S]*ZIPDATA", api.Requests[0].Body);
            Assert.Matches("name=json; filename=error_log_[\\d_]+\\.json[\\s\\S]*name=binary; filename=error_log_[\\d_]+\\.dump\\.zip[\\s\\S]*DUMP", api.Requests[1].Body);
            Assert.Matches("filename=system_events_log_[\\d_]+_dump\\.txt[\\s\\S]*no data", api.Requests[2].Body);
        }

        [Fact]
        public void DeviceInfo_FillsTheDeviceWithoutWindowsServices()
        {
            // This runs on a host without Windows services. The firewall and antivirus fields come
            // back empty instead of failing, while the name and platform are filled.
            var device = ConfigHelper.GetWinDeviceInfo();

            Assert.Equal((System.Environment.MachineName, "Windows"), (device.DeviceName, device.Platform));
            Assert.StartsWith("Bradaza_", device.AgentVer);
            Assert.Equal((string.Empty, string.Empty, string.Empty), (device.FirewallStatus, device.AntiVirusStatus, device.AntiVirusName));
        }

        [Theory]
        [InlineData("Active", true)]
        [InlineData("Grace Period", true)]
        [InlineData("Expired", false)]
        [InlineData("Deactivated", false)]
        [InlineData("None", false)]
        [InlineData(null, false)]
        public void LicenseStatus_DecidesWhetherProtectionRuns(string status, bool active)
        {
            // Only "Active" and "Grace Period" count as active, and of those only "Grace Period"
            // is in the orange set after NormalizeText. The null row also calls NormalizeText on
            // null, so the test relies on that extension accepting null.
            Assert.Equal(active, LicenseConst.IsLicenseActive(status));
            Assert.Equal(status == "Grace Period", LicenseConst.GetLicenseStatusOrange.Contains(status.NormalizeText()));
        }
    }
}
