using BRADAZA.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Helpers;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.Proxy;
using BRADAZA.Monitor.SysLogHelper;
using NLog;
using NLog.Config;
using NLog.Targets;
using PacketDotNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Bradaza.Tests.Monitor.Capture
{
    public class SessionTests
    {
        /// <summary>
        /// This lies under the app-data folder, which AssemblyInfo points at a fresh temporary
        /// folder for each run.
        /// </summary>
        private static readonly string LogsTemp = Path.Combine(GlobalUtilities.GetAppDataPath(), "logs_temp");
        private static readonly string SessionLog = Path.Combine(LogsTemp, "sessions_logs", "session.log");

        public SessionTests()
        {
            // What the installer creates.
            foreach (var folder in new[] { "sessions_logs", "logs", "troubleshot_tmps" })
            {
                Directory.CreateDirectory(Path.Combine(LogsTemp, folder));
            }
            // Emptied for each test, so reads of session.log see only what that test wrote.
            File.WriteAllText(SessionLog, string.Empty);
            SqlProvider.Init();
        }

        // What the failed start had set going is stopped again: no block page host, no session counting.
        [Fact]
        public async Task StartCapturePacket_FailsAtDriverAndLogsIt()
        {
            // Messages are logged together with the exception type, so the DllNotFoundException
            // from the missing driver library can be matched as text.
            var log = new MemoryTarget { Layout = "${message} ${exception:format=type}" };
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().WriteTo(log));
            var proxy = NewProxy(Api());
            var counted = 0;
            proxy.OnSessionIncrease += (_, _) => counted++;
            try
            {
                // On a host without the driver library, the failure is logged and the call still
                // returns normally.
                proxy.StartCapturePacket();

                Assert.False(proxy.IsRunning);
                Assert.Contains(log.Logs, x => x.Contains("Failed to install windivert driver"));
                Assert.Contains(log.Logs, x => x.Contains("Occur an error when start proxy") && x.Contains("DllNotFoundException"));
                using var probe = new TcpClient();
                Assert.Throws<SocketException>(() => probe.Connect(IPAddress.Loopback, BlockRequestHost.V4HttpsProxyPort));
                // A SYN sent after the failed start reaches MonitorTrafic but raises no session
                // event within 300 ms.
                await Send(proxy, "10.3.0.1", syn: true, ack: false);
                await Task.Delay(300);
                Assert.Equal(0, counted);
            }
            finally
            {
                // Stops the monitor and the static block host even when an assertion failed.
                StopLeftovers(proxy);
                LogManager.Configuration = null;
            }
        }

        // Only an opening SYN counts, on top of the stored 7-day count; a session idle 2.5 s is closed
        // by its next packet or else by the 10 s job, which writes it.
        [Fact]
        public async Task TrafficMonitor_CountsNewConnectionsAndSavesClosedSessions()
        {
            // Two counted SYNs below raise this 5 to 7, which the polling loop waits for.
            SqlProvider.UpdateScanSession(5); // today's stored count
            // The 7-day total already includes today's 5, so the callback sees week + 1 and then
            // week + 2.
            var week = SqlProvider.GetSessionScanLocal7Day();
            var proxy = NewProxy(Api());
            var counts = new List<int>();
            proxy.TrafficMonitor.SetSessionCountCallback(counts.Add);
            proxy.TrafficMonitor.Start();
            try
            {
                await Send(proxy, "10.1.0.1", syn: true, ack: false);
                await Send(proxy, "10.1.0.2", syn: true, ack: false);
                // The ACK-only packet here and the SYN+ACK next still become logged sessions, but
                // neither adds to the count.
                await Send(proxy, "10.1.0.3", syn: false, ack: true);
                await Send(proxy, "10.1.0.4", syn: true, ack: true);
                // 3.6 s covers the 2.5 s idle limit plus up to one whole tick of the second-based
                // clock.
                await Task.Delay(3600); // FastDateTime ticks by the second
                await Send(proxy, "10.1.0.1", syn: false, ack: true);

                // Polls at most 60 times 250 ms (15 s), which is past the 10 s job, until the log
                // has lines and today's count reads 7.
                for (var i = 0; i < 60 && (File.ReadAllText(SessionLog).Length == 0 || SqlProvider.GetScanSessionCurrentDay() != 7); i++)
                {
                    await Task.Delay(250);
                }
                Assert.Equal(new[] { week + 1, week + 2 }, counts);
                Assert.Equal(7, SqlProvider.GetScanSessionCurrentDay());
                var sessions = File.ReadAllLines(SessionLog).Select(JsonArray).ToList();
                Assert.Equal(new object[] { "10.0.0.9", "10.1.0.1", 443L, "host1.test", "" }, sessions[0].Take(5));
                // Order() makes the check independent of the order in which the job wrote the
                // other sessions.
                Assert.Equal(new[] { "10.1.0.1", "10.1.0.1", "10.1.0.2", "10.1.0.3", "10.1.0.4" }, sessions.Select(x => (string)x[1]).Order());
            }
            finally
            {
                StopLeftovers(proxy);
            }
        }

        // A restart leaves one consumer: while it is busy, a producer past 100 queued packets waits, and
        // goes on as soon as the consumer has drained the queue.
        [Fact]
        public async Task TrafficMonitor_RestartedHasOneConsumerThatReleasesWaitingProducers()
        {
            var proxy = NewProxy(Api());
            // Left unset so the first count callback blocks the consumer thread.
            var busy = new ManualResetEventSlim();
            proxy.TrafficMonitor.SetSessionCountCallback(_ => busy.Wait());
            proxy.TrafficMonitor.Start();
            proxy.TrafficMonitor.Stop();
            // Start, Stop, Start: the blocked-producer check below only holds if the restart
            // leaves exactly one consumer.
            proxy.TrafficMonitor.Start();
            try
            {
                await Send(proxy, "10.2.0.1", syn: true, ack: false); // the consumer is held in the count callback
                await Task.Delay(200);
                // With the consumer blocked, these 101 packets push the queue past its 100 limit.
                // A second consumer would have taken the first packet and left room, and then the
                // next Send would finish.
                for (var i = 0; i <= 100; i++)
                {
                    await Send(proxy, "10.2.1." + i, syn: false, ack: true);
                    await Task.Delay(i == 0 ? 200 : 0); // time for a second consumer to take the first
                }
                var waiting = Send(proxy, "10.2.0.2", syn: false, ack: true);
                await Task.Delay(300);
                // Still pending after 300 ms, so the producer is waiting for room.
                Assert.False(waiting.IsCompleted);

                busy.Set();
                // Once the callback is released, the consumer drains the queue and the waiting
                // Send must finish within 500 ms.
                Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(500)));
            }
            finally
            {
                // Set again so that a failed assertion cannot leave the consumer blocked forever.
                busy.Set();
                proxy.TrafficMonitor.Stop();
            }
        }

        [Fact]
        public async Task SessionPushLog_WritesSessionLogAndUploadsIt()
        {
            using var apiHost = new LoopbackApi();
            var pushLog = new SessionPushLog(Api());
            // A fixed start time makes the duration field known: AccessTime is 1500 ms after it.
            var start = new DateTime(2024, 5, 1, 10, 0, 0);
            pushLog.WritePacketLogToFile(new List<SessionItem>
            {
                new SessionItem { ClientIp = "10.0.0.9", TargetIp = "10.1.0.1", TargetPort = 443, Domain = "host1.test", Path = "", Type = "TCP",
                    ResponseCode = 204, StartTimeObj = start, AccessTime = start.AddMilliseconds(1500), AppName = "Editor" },
            });
            var written = File.ReadAllText(SessionLog);
            var fields = JsonArray(written.Trim());
            // The sixth field is AccessTime minus StartTimeObj: 1500 ms, read back as a long.
            Assert.Equal(new object[] { "10.0.0.9", "10.1.0.1", 443L, "host1.test", "", 1500L }, fields.Take(6));
            Assert.Equal(11, fields.Length); // code 204 writes the short form, without the app fields

            // The upload zips session.log under a session_log_ file name, posts it to the node's
            // session path and then empties the file.
            await pushLog.StartUploadSessionToBradazaCloude();

            var (path, files) = (apiHost.Requests.Single().Path, apiHost.Requests[0].Files);
            Assert.Equal("/data_collect/v1/win/session/node-1", path);
            var zip = new ZipArchive(new MemoryStream(files.Single(x => x.Key.StartsWith("session_log_")).Value));
            // The zip entry must hold exactly the text that was written before the upload.
            Assert.Equal(written, new StreamReader(zip.GetEntry("session.log").Open()).ReadToEnd());
            Assert.Empty(File.ReadAllText(SessionLog));
        }

        [Fact]
        public async Task SystemLogMonitor_UploadsErrorLogsOnce()
        {
            using var apiHost = new LoopbackApi();
            // One file in each folder the scan reads, and both are expected to be sent and then
            // deleted.
            File.WriteAllText(Path.Combine(LogsTemp, "logs", "system.evt"), "disk event");
            File.WriteAllText(Path.Combine(LogsTemp, "troubleshot_tmps", "trace.txt"), "trace");
            var appLog = Path.Combine(Path.GetTempPath(), "bradaza-test-app.log");
            File.Delete(appLog);
            // The "Test" logger writes only the message to its own file, so the uploaded error log
            // can be compared with the exact text.
            LogManager.Setup().LoadConfiguration(c => c.ForLogger("Test").WriteTo(new FileTarget { FileName = appLog, Layout = "${message}" }));
            try
            {
                LogManager.GetLogger("Test").Error("capture failed");
                var monitor = new SystemLogMonitor(Api());

                await monitor.ScanSystemErrorLog();
                await monitor.ScanSystemErrorLog(); // nothing new: nothing sent

                // All three requests come from the first scan: two feedback posts and one
                // error-log upload. The second scan sends nothing.
                Assert.Equal(3, apiHost.Requests.Count);
                var feedback = apiHost.Requests.Where(x => x.Path == "/endpoint/v1/feedback/node-1").SelectMany(x => x.Files).ToList();
                // Each feedback file is a JSON object that maps a file name to that file's
                // content.
                Assert.Contains(feedback, x => x.Key.StartsWith("system_events_log_") && Encoding.UTF8.GetString(x.Value) == "{\"system.evt\":\"disk event\"}");
                Assert.Contains(feedback, x => x.Key.StartsWith("sys_troubleshots_log_") && Encoding.UTF8.GetString(x.Value) == "{\"trace.txt\":\"trace\"}");
                var errorZip = apiHost.Requests.Single(x => x.Path.StartsWith("/data_collect/")).Files.Single(x => x.Key.StartsWith("error_log_")).Value;
                var entry = new ZipArchive(new MemoryStream(errorZip)).Entries.Single();
                Assert.Equal("capture failed", new StreamReader(entry.Open()).ReadToEnd().Trim());
                // The scanned files are deleted once they are sent, which is why the second scan
                // finds nothing to send.
                Assert.Empty(Directory.GetFiles(Path.Combine(LogsTemp, "logs")).Concat(Directory.GetFiles(Path.Combine(LogsTemp, "troubleshot_tmps"))));
            }
            finally
            {
                // Clears the NLog configuration so the file target does not carry into later
                // tests.
                LogManager.Configuration = null;
            }
        }

        /// <summary>
        /// The API client as the app builds it, signed in with an unexpired token.
        /// </summary>
        private static BradazaRestApiConsumer Api()
        {
            // Per-node upload paths end in this static node id.
            UserSessionInfo.Node_UUID = "node-1";
            // The handler has a null consumer. It is given an unexpired token, which the handler
            // tests show makes no refresh call.
            return new BradazaRestApiConsumer(ConfigHelper.GetByKey("API_HOST"), new OAuthentHandler(null) { AccessToken = LoopbackApi.Jwt(3600) }, ConfigHelper.GetByKey("API_VERSION"));
        }

        private static BradazaProxy NewProxy(IBradazaApiConsumer api)
        {
            return new BradazaProxy(api, null, new SessionPushLog(api), new AppConfigDto { ApiHostName = ConfigHelper.GetByKey("API_HOST") });
        }

        private static void StopLeftovers(BradazaProxy proxy)
        {
            proxy.TrafficMonitor.Stop();
            BlockRequestHost.Stop();
        }

        private static Task Send(BradazaProxy proxy, string destination, bool syn, bool ack)
        {
            // Every packet uses source port 50000, so connections differ only by destination
            // address.
            var tcp = new TcpPacket(50000, 443) { Synchronize = syn, Acknowledgment = ack };
            var ip = new IPv4Packet(IPAddress.Parse("10.0.0.9"), IPAddress.Parse(destination)) { PayloadPacket = tcp };
            return proxy.TrafficMonitor.MonitorTrafic(ip, tcp, 204, "host" + destination[^1] + ".test");
        }

        private static object[] JsonArray(string line)
        {
            // Each session log line is a JSON array. Whole numbers come back as long, which is why
            // the expected arrays use 443L and 1500L.
            return line.DeSerializeObject<object[]>();
        }
    }
}
