/*
 * Diverts outbound TCP through a WinDivert driver that it installs from an embedded archive, and
 * sniffs inbound DNS replies on a second handle. Names from DNS answers and from TLS ClientHello
 * SNI go into the client's address-to-hostname map, and the owning process of each source port is
 * recorded. Diverted packets bound for addresses in the ignore list are reinjected at once. All
 * other packets pass through a bounded queue, and a background task drains it into the client's
 * tunnel, reinjecting a packet if tunnelling throws. Reinjection reuses the header of the latest
 * diverted packet, so nothing can be sent before the first capture; StartCapture must run first,
 * and StopCapture or Dispose ends both handles and the sender loop.
 */
using BRADAZA.Monitor.Common;
using BRADAZA.Monitor.Dns;
using BRADAZA.Monitor.SNI;
using NLog;
using PacketDotNet;
using SharpPcap;
using SharpPcap.WinDivert;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BRADAZA.Monitor.Proxy
{
    internal class WinDivertCapturePacket : IDisposable
    {
        private readonly WinDivertDevice _device;
        private readonly WinDivertDevice _dnsCaptureDevice;
        private bool _disposed;
        /// <summary>
        /// Header of the most recent diverted packet. SendPacket overwrites its direction flag and
        /// reuses it for every injection, so it stays null until the first packet arrives.
        /// </summary>
        private WinDivertHeader _lastCaptureHeader;
        /// <summary>
        /// Per-source-port reassembly state for ClientHello segments, fed only by
        /// ProcessDetectSNIInfo.
        /// </summary>
        private readonly ClientHelloReassembled _clientHelloPackets = new ClientHelloReassembled();
        private readonly BradazaProxy Client;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        private string _zstpServerAddress;
        private string _bradazaEndpoint;
        /// <summary>
        /// Shared by the capture callback, which produces, and SendPacketTask, which consumes;
        /// enqueue and drain both lock on the queue itself.
        /// </summary>
        private Queue<IPPacket> _packetQueue = new Queue<IPPacket>();
        /// <summary>
        /// Above this many queued packets the capture callback waits for the sender before it
        /// enqueues, which throttles diversion.
        /// </summary>
        private const int MAX_QUEUE_SIZE = 200;
        /// <summary>
        /// Released by the sender after each drain to wake producers stalled in the back-pressure
        /// loop of SendPackets.
        /// </summary>
        private readonly SemaphoreSlim _packetSentEvent = new SemaphoreSlim(0);
        /// <summary>
        /// Wake-up signal for the sender. Producers top it up to a count of 1, so many enqueues do
        /// not pile up permits.
        /// </summary>
        private readonly SemaphoreSlim _packetSenderSemaphore = new SemaphoreSlim(0);
        private readonly string[] WNS_HOSTS = ["login.live.com", "client.wns.windows.com"];
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Resolved addresses whose traffic is reinjected without tunnelling; rebuilt on every
        /// StartCapture.
        /// </summary>
        private List<IPAddress> _ipAddressIgnore = [];
        public WinDivertCapturePacket(BradazaProxy client, string zstpHost, string bradazaEndpoint)
        {
            Client = client;
            _zstpServerAddress = zstpHost;
            _bradazaEndpoint = bradazaEndpoint;
            // Must run before the devices are created, so that the driver service exists and
            // WinDivert.dll is already loaded.
            SetWinDivertDllFolder();
            // With no flags, matching packets are removed from the network stack and are lost
            // unless they are reinjected.
            _device = new WinDivertDevice
            {
                Flags = 0
            };
            _device.OnPacketArrival += new PacketArrivalEventHandler(Device_OnPacketArrival);
            // The Sniff flag receives copies only, so DNS replies keep reaching applications while
            // they are parsed here.
            _dnsCaptureDevice = new WinDivertDevice()
            {
                Flags = 0x1,
            };
            _dnsCaptureDevice.OnPacketArrival += new PacketArrivalEventHandler(OnDnsPacketArrival);
        }
        /// <summary>
        /// Started needs both handles running; MainCaptureStatus reflects only the diverting one.
        /// </summary>
        public bool Started => _device.Started && _dnsCaptureDevice.Started;
        public bool MainCaptureStatus => _device.Started;
        public void StartCapture()
        {
            if (Started)
            {
                return;
            }
            // Without the tunnel host its address cannot be ignored, so the tunnel's own packets
            // would be queued for the tunnel.
            if (string.IsNullOrEmpty(_zstpServerAddress))
            {
                throw new InvalidOperationException("zstp host not define to ignore capture by IpAddress!");
            }
            try
            {
                // A new source is made on each start because a cancelled one cannot be reset.
                _cancellationTokenSource = new CancellationTokenSource();
                //wns special case:
                //windows own notification service send message to client server
                //if we sniff and inject lead to WNS error.
                GetIPAddressIgnore();
                //dns sniff
                //use pf on 53 that lead windows user don't end dns query,
                //it's may cause slow network.
                _dnsCaptureDevice.Filter = "inbound and (ip or ipv6) and (tcp.SrcPort = 53 or udp.SrcPort = 53)";
                _dnsCaptureDevice.Open(new DeviceConfiguration());
                _dnsCaptureDevice.StartCapture();
                // Port 53 is excluded so TCP DNS queries pass untouched, and loopback traffic is
                // never diverted.
                _device.Filter = $"outbound and !loopback and tcp and tcp.DstPort != 53";
                _device.Open(new DeviceConfiguration());

                _device.StartCapture();
                // The sender loop runs for the life of the capture and checks this start's token
                // between batches and while it sleeps.
                var token = _cancellationTokenSource.Token;
                _ = Task.Run(async () =>
                {
                    await SendPacketTask(token);
                });
                _logger.Info($"[Trace] 110 Packets capture engine started.");
            }
            catch (Exception ex)
            {
                // Cancelling stops a sender loop that may already be running, and a handle opened
                // or started before the failure is stopped and closed. Every failure is rethrown,
                // access denied with its own message, so the caller knows capture did not start.
                _cancellationTokenSource.Cancel();
                _dnsCaptureDevice.StopCapture();
                _dnsCaptureDevice.Close();
                _device.StopCapture();
                _device.Close();
                _logger.Info($"[Trace] 104 start packet capture engine error: {ex.Message}");
                _logger.Error(ex, "Start packet capture engine error");
                if (ex.Message.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new Exception("Access denied! Could not open WinDivert driver! Make sure the app is running with admin privilege.", ex);
                }
                throw;
            }
        }

        private void GetIPAddressIgnore()
        {
            try
            {
                _ipAddressIgnore.Clear();
                // Resolved in order: tunnel host, endpoint, then the notification hosts. A failing
                // lookup is logged and the hosts after it are still resolved.
                var list = new List<string> { _zstpServerAddress, _bradazaEndpoint };
                list.AddRange(WNS_HOSTS);
                foreach (var item in list)
                {
                    // Every address returned, IPv4 and IPv6 alike, is added; the lookup blocks
                    // until DNS answers.
                    IPHostEntry dns;
                    try
                    {
                        dns = System.Net.Dns.GetHostEntry(item);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"[Trace] Failed to resolve {item} to ignore capture");
                        continue;
                    }
                    if (dns != null && dns.AddressList.Any())
                    {
                        foreach (var ip in dns.AddressList)
                        {
                            _ipAddressIgnore.Add(ip);
                        }
                    }
                }
            }
            catch { }
        }
        private void Device_OnPacketArrival(object sender, PacketCapture e)
        {
            RawCapture rawPacket = e.GetPacket();
            var ipPacket = Packet.ParsePacket(rawPacket.LinkLayerType, rawPacket.Data).Extract<IPPacket>();
            // Saved first so that any later reinjection carries the data of the most recent
            // diverted packet.
            _lastCaptureHeader = (WinDivertHeader)e.Header;
            // The main filter admits only TCP, so a TCP layer is expected here.
            var tcp = ipPacket.ExtractTcp();
            // Keyed by address family and source port. A port is looked up only for unseen keys,
            // and a zero process id is not cached, so the lookup is retried on the next packet.
            if (!Client.packetProcessIdMaps.TryGetValue((ipPacket.SourceAddress.AddressFamily, (uint)tcp.SourcePort), out var _))
            {
                var processId = ipPacket.SourceAddress.AddressFamily.GetProcessIdByPort(tcp.SourcePort);
                if (processId != 0)
                {
                    Client.packetProcessIdMaps.TryAdd((ipPacket.SourceAddress.AddressFamily, (uint)tcp.SourcePort), (processId, Core.Dtos.FastDateTime.Now));
                }
            }
            // Runs before the ignore check, so names are learned for ignored hosts as well.
            ProcessDetectSNIInfo(ipPacket, tcp);
            if (_ipAddressIgnore.Contains(ipPacket.DestinationAddress))
            {
                SendPacketToOutbound(ipPacket);
                return;
            }
            // Blocks the capture callback until the packet is queued, so a full queue slows
            // diversion instead of growing without bound.
            SendPackets(ipPacket).Wait(_cancellationTokenSource.Token);
        }

        private async Task SendPackets(IPPacket ipPacket)
        {
            // Back-pressure: while more than 200 packets wait, the sender is woken and this loop
            // waits up to 50 ms for a drain signal, then checks again; once disposed, the packet
            // is dropped.
            while(_packetQueue.Count > MAX_QUEUE_SIZE)
            {
                // Tops the semaphore up to exactly 1. A count of 0 gives surplus 1 and one
                // release; a count of 1 gives surplus 0 and no release.
                var surplus = 1 - _packetSenderSemaphore.CurrentCount;
                if(surplus > 0)
                {
                    _packetSenderSemaphore.Release(surplus);
                }
                await _packetSentEvent.WaitAsync(50);
                if (_disposed)
                {
                    return;
                }
            }
            lock (_packetQueue)
            {
                _packetQueue.Enqueue(ipPacket);
                var surplus = 1 - _packetSenderSemaphore.CurrentCount;
                if (surplus > 0)
                {
                    _packetSenderSemaphore.Release(surplus);
                }
            }
        }

        private async Task SendPacketTask(CancellationToken token)
        {
            // Reused for every batch to avoid allocating a list per drain.
            List<IPPacket> packets = new List<IPPacket>();
            while (!token.IsCancellationRequested)
            {
                lock (_packetQueue)
                {
                    packets.Clear();
                    // The whole queue is drained under the lock, so producers are held only for
                    // the copy.
                    while (_packetQueue.Count > 0)
                    {
                        packets.Add(_packetQueue.Dequeue());
                    }
                }
                if (packets.Count > 0)
                {
                    // The extra permit makes the next WaitAsync return at once, so packets queued
                    // while this batch is tunnelled are not left waiting. The second release wakes
                    // producers held in SendPackets.
                    _packetSenderSemaphore.Release();
                    _packetSentEvent.Release();
                    foreach (var item in packets)
                    {
                        try
                        {
                            // If tunnelling throws, the packet is sent straight out rather than
                            // dropped.
                            Client.TunnelZstpPacket(item);
                        }
                        catch
                        {
                            SendPacketToOutbound(item);
                        }
                    }
                }
                else
                {
                    // Sleeps until a producer tops up the semaphore; cancelling ends the loop here.
                    await _packetSenderSemaphore.WaitAsync(token);
                }
            }
        }

        private void ProcessDetectSNIInfo(IPPacket ipPacket, TcpPacket tcpPacket)
        {
            // Any parse error is swallowed, so a malformed segment never disturbs the capture
            // callback.
            try
            {
                if (tcpPacket.DestinationPort == 443)
                {
                    // Once an address has a name from DNS or an earlier hello, its packets are not
                    // parsed again.
                    if (Client.DnsLookup.ContainsKey(ipPacket.DestinationAddress))
                    {
                        return;
                    }
                    // A SYN without ACK opens a connection, and its sequence plus one is where the
                    // first data byte, the ClientHello, begins; for example, SYN seq 1000 gives
                    // 1001.
                    if (tcpPacket.Synchronize && !tcpPacket.Acknowledgment)
                    {
                        _clientHelloPackets.AddSynAckPacket(tcpPacket.SourcePort, tcpPacket.SequenceNumber + 1);
                    }
                    if (!tcpPacket.Synchronize && tcpPacket.Acknowledgment)
                    {
                        if (tcpPacket.PayloadData.Length == 0)
                        {
                            // The empty ACK that ends the handshake registers the stream under its
                            // port and acknowledgement number, together with its sequence number.
                            _clientHelloPackets.AddNew(tcpPacket.SourcePort, tcpPacket.AcknowledgmentNumber, tcpPacket.SequenceNumber);
                        }
                        else
                        {
                            // Segments of one ClientHello share the source port and the
                            // acknowledgement number, because the server has sent no data yet, so
                            // that pair is the key that collects them.
                            _clientHelloPackets.Add(tcpPacket.SourcePort, tcpPacket.AcknowledgmentNumber, tcpPacket.PayloadData);
                            // Tried on every data segment; it stays null until the whole hello
                            // has arrived.
                            var reassembledTcp = _clientHelloPackets.ReassembledTCP(tcpPacket.SourcePort, tcpPacket.AcknowledgmentNumber);
                            if (reassembledTcp != null)
                            {
                                var sni = DetectSNIByClientHello(reassembledTcp.ToArray(), reassembledTcp.Length);
                                if (!string.IsNullOrEmpty(sni))
                                {
                                    // TryAdd keeps an existing mapping, and names learned from
                                    // SNI share the map with names learned from DNS.
                                    Client.DnsLookup.TryAdd(ipPacket.DestinationAddress, sni);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }
        private string DetectSNIByClientHello(byte[] payload, int payloadLength)
        {
            var sniHost = string.Empty;
            var headerResult = TlsParser.ParseTlsHeader(payload, payloadLength, ref sniHost);
            // A negative parser result means no usable hello and yields an empty name.
            if (headerResult >= 0)
            {
                return sniHost;
            }
            return string.Empty;
        }

        private void OnDnsPacketArrival(object sender, PacketCapture e)
        {
            // Malformed replies are swallowed so they never stop the sniffing handle.
            try
            {
                RawCapture rawPacket = e.GetPacket();
                var ipPacket = Packet.ParsePacket(rawPacket.LinkLayerType, rawPacket.Data).Extract<IPPacket>();
                // Anything that is not UDP is treated as TCP, which the DNS filter makes the only
                // other case.
                if (ipPacket.Protocol == ProtocolType.Udp)
                {
                    var udp = ipPacket.ExtractUdp();
                    if (udp.PayloadData.Length != 0)
                    {
                        HandleDnsPackets(udp.PayloadData);
                    }
                }
                else
                {
                    var tcp = ipPacket.ExtractTcp();
                    if (tcp.PayloadData.Length != 0)
                    {
                        // DNS over TCP prefixes each message with a two-byte length; dropping it
                        // gives the parser the same layout as a UDP payload.
                        var tcpBytesArr = tcp.PayloadData.Skip(2).ToArray();
                        HandleDnsPackets(tcpBytesArr);
                    }
                }
            }
            catch { }
        }
        private void HandleDnsPackets(byte[] packetPayloadData)
        {
            var dnsResponse = DnsMessageHandler.GetResponseMessage(new ArraySegment<byte>(packetPayloadData));
            if (dnsResponse.Questions != null && dnsResponse.Questions.Any())
            {
                //DNS case - one record return
                var questionTypeA = dnsResponse.Questions
                    .FirstOrDefault(x => x.QuestionType == DnsClient.QueryType.A);
                if (questionTypeA != null)
                {
                    var queryName = PacketUtil.CorrectDomainName(questionTypeA.QueryName);
                    if (dnsResponse.Answers != null && dnsResponse.Answers.Any())
                    {
                        var answerRecordA = dnsResponse.Answers
                            .FirstOrDefault(x => x.RecordType == DnsClient.Protocol.ResourceRecordType.A);
                        if (answerRecordA != null)
                        {
                            var address = ((DnsClient.Protocol.ARecord)answerRecordA).Address;
                            if (address != null && !string.IsNullOrEmpty(queryName))
                            {
                                TryAddDnsLookup(address, queryName);
                            }
                        }
                    }
                }
                else
                {
                    //DNS case - one record return
                    var questionTypeAAAA = dnsResponse.Questions
                        .FirstOrDefault(x => x.QuestionType == DnsClient.QueryType.AAAA);
                    if (questionTypeAAAA != null)
                    {
                        var queryName = PacketUtil.CorrectDomainName(questionTypeAAAA.QueryName);
                        if (dnsResponse.Answers != null && dnsResponse.Answers.Any())
                        {
                            // As with A records, only the first AAAA answer is mapped to the name.
                            var answerRecordAAAA = dnsResponse.Answers
                                .FirstOrDefault(x => x.RecordType == DnsClient.Protocol.ResourceRecordType.AAAA);
                            if (answerRecordAAAA != null)
                            {
                                var address = ((DnsClient.Protocol.AaaaRecord)answerRecordAAAA).Address;
                                if (address != null && !string.IsNullOrEmpty(queryName))
                                {
                                    TryAddDnsLookup(address, queryName);
                                }
                            }
                        }
                    }
                }
            }
        }
        private void TryAddDnsLookup(IPAddress ip, string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                return;
            }
            // TryAdd means the first name seen for an address wins; a later reply naming another
            // host on the same address does not replace it.
            Client.DnsLookup.TryAdd(ip, domain);
        }
        public void SendPacketToInbound(IPPacket ipPacket)
        {
            // A flag of None marks the packet for injection inbound.
            SendPacket(ipPacket, false);
        }
        public void SendPacketToInbound(IEnumerable<IPPacket> ipPackets)
        {
            foreach (var ipPacket in ipPackets)
            {
                SendPacket(ipPacket, false);
            }
        }
        public void SendPacketToOutbound(IPPacket ipPacket)
        {
            SendPacket(ipPacket, true);
        }
        public void SendPacketToOutbound(IEnumerable<IPPacket> ipPackets)
        {
            foreach (var ipPacket in ipPackets)
            {
                SendPacket(ipPacket, true);
            }
        }
        private void SendPacket(IPPacket ipPacket, bool outbound)
        {
            try
            {
                // Reinjection needs a header from a real capture, which Device_OnPacketArrival
                // provides.
                if (_lastCaptureHeader == null)
                {
                    throw new InvalidOperationException("Could not send any data without receiving a packet!");
                }
                // The shared header is reused with only its direction overwritten, and every
                // injection goes through the diverting handle.
                _lastCaptureHeader.Flags = outbound ? WinDivertPacketFlags.Outbound : 0;
                _device.SendPacket(ipPacket.Bytes, _lastCaptureHeader);
            }
            catch (Exception ex)
            {
                // Failures are logged and never rethrown, so a caller never sees an injection
                // failure.
                _logger.Error(ex, $"[Trace] Send TCP packet to outbound failed");
            }
        }
        private void SetWinDivertDllFolder()
        {
            var tempLibFolder = Path.Combine(Path.GetTempPath(), "Ixtanix_Bradaza", "2.2.2");
            try
            {
                using var zipStream = new MemoryStream(Resource.WinDivertLib);
                using var archive = new ZipArchive(zipStream);
                // Extraction happens when any of the three files is missing or any archive entry
                // differs byte for byte from what is on disk.
                if (new[] { "WinDivert.dll", "WinDivert32.sys", "WinDivert64.sys" }.Select(f => Path.Combine(tempLibFolder, f)).Any(x => !File.Exists(x))
                    || !MatchesArchive(archive, tempLibFolder))
                {
                    // unzip resource to tempLibFolder if dll is not exist or differs from the bundled copy
                    if (Directory.Exists(tempLibFolder))
                    {
                        try
                        {
                            // The old folder is removed first because ExtractToDirectory throws on
                            // files that already exist; a failed delete is logged and extraction
                            // is still attempted.
                            Directory.Delete(tempLibFolder, true);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, $"[Trace] Failed to delete temp folder windivert");
                        }
                    }
                    //unzip binary to temp lib
                    archive.ExtractToDirectory(tempLibFolder);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[Trace] Failed to install windivert");
            }
            // Runs even if extraction failed, using whatever files the folder holds.
            var driverPath = string.Empty;
            // The driver is picked by operating system bitness, not by process bitness.
            if (Environment.Is64BitOperatingSystem)
            {
                driverPath = Path.Combine(tempLibFolder, "WinDivert64.sys");
            }
            else
            {
                driverPath = Path.Combine(tempLibFolder, "WinDivert32.sys");
            }
            // After the service is set up, WinDivert.dll is loaded by full path, so later lookups
            // of the same name resolve to this loaded module.
            InstallDriverWindivert(driverPath);
            // load WinDivert.dll from temp lib
            LoadLibrary(Path.Combine(tempLibFolder, "WinDivert.dll"));
        }
        private static bool MatchesArchive(ZipArchive archive, string folder)
        {
            foreach (var entry in archive.Entries)
            {
                // Entries with an empty Name are folders and are skipped.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    continue;
                }
                var filePath = Path.Combine(folder, entry.FullName);
                if (!File.Exists(filePath))
                {
                    return false;
                }
                using var entryStream = entry.Open();
                using var expected = new MemoryStream();
                entryStream.CopyTo(expected);
                // Whole contents are compared, with both the entry and the file read into memory.
                if (!File.ReadAllBytes(filePath).SequenceEqual(expected.ToArray()))
                {
                    return false;
                }
            }
            return true;
        }
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern nint LoadLibrary(string lpFileName);
        private void InstallDriverWindivert(string driverPath)
        {
            const string queryCommand = @"query WinDivert";
            const string stopCommand = @"stop WinDivert";
            const string deleteCommand = @"delete WinDivert";
            const string serviceCommand = @"create WinDivert binPath= ""{0}"" type= kernel start= demand error= ignore";
            const string startCommand = @"start WinDivert";
            try
            {
                // An exit code of 0 from the query means the service exists. It is stopped and
                // deleted so it can be recreated at the current driver path, and the pause gives
                // the service manager time to remove it.
                if (RunCmd(queryCommand, out var _) == 0)
                {
                    //query is success stop and delete exist windivert driver
                    RunCmd(stopCommand);
                    RunCmd(deleteCommand);
                    Thread.Sleep(1000);
                }
                // The service is created as a demand-start kernel driver and then started;
                // failures are logged by RunCmd, not thrown.
                RunCmd(string.Format(serviceCommand, driverPath));
                RunCmd(startCommand);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[Trace] Failed to install windivert driver");
            }
        }
        private int RunCmd(string arguments, out string output)
        {
            // Start the process with the info we specified.
            // Call WaitForExit and then the using statement will close.
#pragma warning disable S4036 // Executables should be called with a verified absolute path
            ProcessStartInfo psi = new ProcessStartInfo("sc", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process p = Process.Start(psi)!;
            // Standard output is read fully before standard error, and both are read before
            // waiting for exit.
            output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd(); // Read errors
            p.WaitForExit();

            // Combine output and error for diagnostics
            if (p.ExitCode != 0)
            {
                // Error text is appended only on a non-zero exit, so on success output holds
                // standard output alone.
                output += error;
            }

            return p.ExitCode; // Return error code (0 = success)
#pragma warning restore S4036 // Executables should be called with a verified absolute path
        }
        private void RunCmd(string arguments)
        {
            int errorCode = RunCmd(arguments, out string errorMessage);
            // A missing service counts as success, so a stop or delete on an absent driver is not
            // logged.
            switch (errorCode)
            {
                case 0: // Success
                case 1060: // ERROR_SERVICE_DOES_NOT_EXIST
                    break;
                default:
                    _logger.Info($"Command failed with exit code {errorCode}: {errorMessage}");
                    break;
            }
        }
        public void StopCapture()
        {
            if (!Started)
            {
                _logger.Info($"[Trace] 252 Started: {Started}");
                return;
            }
            // Cancelling first ends the sender loop at its next check; each handle is stopped
            // before it is closed. The handlers stay attached, so a later StartCapture on this
            // instance receives packets again.
            _cancellationTokenSource.Cancel();
            _device.StopCapture();
            _dnsCaptureDevice.StopCapture();

            _device.Close();
            _dnsCaptureDevice.Close();
        }
        public void Dispose()
        {
            if (!_disposed)
            {
                _logger.Info($"[Trace] TCP capture disposed");
                // Set before StopCapture, so producers waiting in SendPackets return instead of
                // waiting again.
                _disposed = true;
                StopCapture();
                _device.OnPacketArrival -= new PacketArrivalEventHandler(Device_OnPacketArrival);
                _dnsCaptureDevice.OnPacketArrival -= new PacketArrivalEventHandler(OnDnsPacketArrival);
                _device.Dispose();
                _dnsCaptureDevice.Dispose();
            }
        }
    }
}
