/*
 * Runs two WinDivert capture handles: one watches inbound DNS responses from port 53 and records
 * the address each one resolves into the client's DnsLookup, and the other captures outbound
 * non-loopback TCP and passes each parsed IP packet to the client's PacketReceived handler. The
 * main handle's filter is built at each start and excludes traffic to the addresses of the zstp
 * server, the hosts in WNS_HOSTS and the optional endpoint, and to ports 3389 and 53. Packets
 * handed back by the client are injected through SendPacketToInbound or SendPacketToOutbound,
 * which reuse the header of the last captured packet. The constructor sets the DLL search path,
 * StartCapture opens both handles, StopCapture closes them and Dispose also detaches the handlers.
 */
using BRADAZA.Monitor.Common;
using BRADAZA.Monitor.Dns;
using DnsClient.Protocol;
using NLog;
using PacketDotNet;
using SharpPcap;
using SharpPcap.WinDivert;
using System;
using System.Linq;
using System.Threading;

namespace BRADAZA.Monitor.Proxy
{
    internal class WinDivertCapturePacket : IDisposable
    {
        /// <summary>
        /// True only while both handles run, so StartCapture returns early only when both are
        /// started, and StopCapture does nothing unless both are.
        /// </summary>
        public bool Started { get { return _device.Started && _dnsCaptureDevice.Started; } }

        /// <summary>
        /// Reflects only the main TCP handle, whatever the state of the DNS handle.
        /// </summary>
        public bool MainCaptureStatus
        {
            get { return _device.Started; }
        }


        private readonly WinDivertDevice _device;
        private readonly WinDivertDevice _dnsCaptureDevice;
        private bool _disposed;
        /// <summary>
        /// Set by every main-capture packet and reused by SendPacket as the header template for
        /// injection; it stays null until the first packet arrives.
        /// </summary>
        private WinDivertHeader _lastCaptureHeader;
        private readonly BradazaProxy Client;

        private string _zstpServerAddress;
        private string _bradazaEndpoint;

        /// <summary>
        /// Recorded only after both handles have started; a failed start leaves it unchanged.
        /// </summary>
        internal DateTime StartedTime;

        private readonly string[] WNS_HOSTS = new string[]
        {
            "login.live.com", "client.wns.windows.com"
        };

        Logger _logger = LogManager.GetCurrentClassLogger();

        public WinDivertCapturePacket(BradazaProxy client,
            string zstpHost,
            string bradazaEndpoint)
        {
            this.Client = client;
            this._zstpServerAddress = zstpHost;
            this._bradazaEndpoint = bradazaEndpoint;
            // Set the DLL directory before any WinDivert API call
            SetWinDivertDllFolder();
            // The two handles get different Flags values; DNS-handle packets only feed the lookup
            // table, while main-handle packets go to the client and may come back through
            // SendPacket.
            _device = new WinDivertDevice { Flags = 0 };
            _device.OnPacketArrival += Device_OnPacketArrival;

            _dnsCaptureDevice = new WinDivertDevice { Flags = 0x1 };
            _dnsCaptureDevice.OnPacketArrival += OnDnsPacketArrival;
        }


        public void StartCapture()
        {
            // Both preconditions are checked before any handle opens, so a missing handler or zstp
            // host throws without touching the driver.
            if (Started) return;
            if (Client.PacketReceived == null) throw new InvalidOperationException("Bradaza proxy packets handle not defined");

            if (string.IsNullOrEmpty(_zstpServerAddress)) { throw new InvalidOperationException("zstp host not define to ignore capture by IpAddress!"); }

            try
            {
                // The DNS handle opens first; GetMainFilter resolves host names and can throw, and
                // then the catch below stops and closes the already running DNS handle as well.
                _dnsCaptureDevice.Filter =
                   "inbound and (ip or ipv6) and (tcp.SrcPort = 53 or udp.SrcPort = 53)";

                _dnsCaptureDevice.Open(new DeviceConfiguration());
                _dnsCaptureDevice.StartCapture();

                // The filter is computed here, so an address that an excluded host starts
                // resolving to later is not excluded until capture is started again.
                _device.Filter = GetMainFilter();

                _device.Open(new DeviceConfiguration());
                _device.StartCapture();
                _logger.Info("[Trace] 110 Packets capture engine started.");
                StartedTime = Core.Dtos.FastDateTime.Now;
            }
            catch (Exception ex)
            {
                _logger.Info("[Trace] 104 start packet capture engine error");
                _logger.Error(ex, "Start packet capture engine error");
                // A handle opened or started before the failure is stopped and closed, and every
                // failure is rethrown, access denied with its own message, so the caller knows
                // capture did not start.
                _dnsCaptureDevice.StopCapture();
                _dnsCaptureDevice.Close();
                _device.StopCapture();
                _device.Close();
                // Only an exception whose message contains the phrase, ignoring case, is wrapped
                // in a new exception; all others are rethrown unchanged.
                if (ex.Message.IndexOf("access is denied", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new Exception("Access denied! Could not open WinDivert driver! Make sure the app is running with admin privilege.", ex);
                }
                throw;
            }
        }

        private string GetMainFilter()
        {
            int[] excludedPorts = new int[] { 3389, 53 };
            string mainFilter = "outbound and tcp and !loopback";

            // GetHostEntry throws when a name cannot be resolved, which aborts StartCapture
            // through its catch.
            var entryDstAddress = System.Net.Dns.GetHostEntry(_zstpServerAddress);
            if (entryDstAddress != null && entryDstAddress.AddressList != null && entryDstAddress.AddressList.Any())
            {
                var lstIp = entryDstAddress.AddressList.Select(ipAddress =>
                {
                    return ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? $"and ip.DstAddr != {ipAddress}" : $"and ipv6.DstAddr != {ipAddress}";
                });
                mainFilter += $" {string.Join(" ", lstIp)}";
            }

            foreach (var host in WNS_HOSTS)
            {
                entryDstAddress = System.Net.Dns.GetHostEntry(host);
                if (entryDstAddress != null && entryDstAddress.AddressList != null && entryDstAddress.AddressList.Any())
                {
                    var lstIp = entryDstAddress.AddressList.Select(ipAddress =>
                    {
                        return ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? $"and ip.DstAddr != {ipAddress}" : $"and ipv6.DstAddr != {ipAddress}";
                    });
                    mainFilter += $" {string.Join(" ", lstIp)}";
                }
            }

            // The endpoint is optional and an empty one adds no clause, unlike the zstp host,
            // which StartCapture requires.
            if (!string.IsNullOrEmpty(_bradazaEndpoint))
            {
                entryDstAddress = System.Net.Dns.GetHostEntry(_bradazaEndpoint);
                if (entryDstAddress != null && entryDstAddress.AddressList != null && entryDstAddress.AddressList.Any())
                {
                    var lstIp = entryDstAddress.AddressList.Select(ipAddress =>
                    {
                        return ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? $"and ip.DstAddr != {ipAddress}" : $"and ipv6.DstAddr != {ipAddress}";
                    });
                    mainFilter += $" {string.Join(" ", lstIp)}";
                }
            }


            // Port clauses come last, one per excluded port, so outbound TCP to 3389 or 53 is
            // never captured by this handle.
            var lstPort = excludedPorts.Select(port =>
            {
                return $"and tcp.DstPort != {port}";
            });

            return $"{mainFilter} {string.Join(" ", lstPort)}";
        }

        private void Device_OnPacketArrival(object sender, PacketCapture e)
        {
            var rawPacket = e.GetPacket();
            // The IP layer is extracted and handed on synchronously; the header is stored before
            // the handler runs, so a send made from inside the handler reuses this packet's
            // header.
            var packet = Packet.ParsePacket(rawPacket.LinkLayerType, rawPacket.Data).Extract<IPPacket>();
            _lastCaptureHeader = (WinDivertHeader)e.Header;
            Client.PacketReceived.Invoke(packet);
        }

        public void StopCapture()
        {
            // When only one handle is running, Started is false and nothing is stopped.
            if (!Started) { _logger.Info($"[Trace] 252 Started: {Started}"); return; }
            // Handlers stay attached, so a later StartCapture on this instance raises packet
            // events again; Dispose detaches them.
            _device.StopCapture();
            _dnsCaptureDevice.StopCapture();
            _device.Close();
            _dnsCaptureDevice.Close();
        }

        public void Dispose()
        {
            // Repeat calls return at once; the first one stops capture, then detaches both
            // handlers, then disposes both devices.
            if (_disposed) return;
            {
                _logger.Info("[Trace] TCP capture disposed");

                _disposed = true;
                StopCapture();
                _device.OnPacketArrival -= Device_OnPacketArrival;
                _dnsCaptureDevice.OnPacketArrival -= OnDnsPacketArrival;
                _device.Dispose();
                _dnsCaptureDevice.Dispose();

            }
        }


        public void SendPacketToInbound(IPPacket ipPacket) => SendPacket(ipPacket, false);

        public void SendPacketToOutbound(IPPacket ipPacket) => SendPacket(ipPacket, true);

        private void SendPacket(IPPacket ipPacket, bool outbound)
        {
            try
            {
                // The header comes only from Device_OnPacketArrival; if no packet has arrived yet,
                // this exception is caught and logged below, so callers never see it.
                if (_lastCaptureHeader == null)
                    throw new InvalidOperationException("Could not send any data without receiving a packet!");
                // Only the direction flag on the shared header is overwritten: Outbound for
                // SendPacketToOutbound and 0 for SendPacketToInbound.
                _lastCaptureHeader.Flags =
                    outbound ? WinDivertPacketFlags.Outbound : 0;

                _device.SendPacket(ipPacket.Bytes, _lastCaptureHeader);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[Trace] Send TCP packet to outbound failed");
            }
        }


        /// <summary>
        /// fix error: WinDivert.dll is not found or not valid
        /// </summary>
        private void SetWinDivertDllFolder()
        {
            // The folder sits under a fixed subfolder of the temp directory and depends on process
            // bitness (x64 or x86); it is prepended to this process's PATH so the native library
            // is found when the devices load it.
            string baseDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Ixtanix_Bradaza", "2.2.2");
            string arch = Environment.Is64BitProcess ? "x64" : "x86";
            string dllDir = System.IO.Path.Combine(baseDir, arch);
            // Add to PATH if not already present
            string oldPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The check looks for the folder followed by a semicolon, the form this method
            // inserts, so repeated construction does not keep growing PATH.
            if (!oldPath.Contains(dllDir + ";"))
            {
                Environment.SetEnvironmentVariable("PATH", dllDir + ";" + oldPath);
            }
        }

        private void OnDnsPacketArrival(object sender, PacketCapture e)
        {
            try
            {
                var rawPacket = e.GetPacket();
                var packet = Packet.ParsePacket(rawPacket.LinkLayerType, rawPacket.Data).Extract<IPPacket>();
                // DNS queries can be over UDP (port 53) or TCP (port 53)
                if (packet.Protocol == ProtocolType.Udp)
                {
                    // Empty payloads, such as bare TCP acknowledgements, carry no DNS message and
                    // are skipped.
                    var udpPacket = packet.ExtractUdp();
                    if (udpPacket.PayloadData.Length == 0)
                    {
                        return;
                    }
                    HandleDnsPackets(udpPacket.PayloadData);
                }
                else
                {
                    var tcpPacket = packet.ExtractTcp();
                    if (tcpPacket.PayloadData.Length == 0)
                    {
                        return;
                    }
                    // DNS over TCP puts a two-byte length before each message, and those two bytes
                    // are dropped before parsing.
                    var payload = tcpPacket.PayloadData.Skip(2).ToArray();
                    HandleDnsPackets(payload);
                }
            }
            catch (Exception ex)
            {
                // Errors go to DebugLog, whose body is empty, so a response that fails to parse is
                // dropped without a trace.
                DebugLog("[DNS handler] error: " + ex.Message);
            }
        }

        private void HandleDnsPackets(byte[] packetPayloadData)
        {
            var dnsResposneMessage = DnsMessageHandler.GetResponseMessage(new ArraySegment<byte>(packetPayloadData));
            // save to cache
            if (dnsResposneMessage.Questions != null && dnsResposneMessage.Questions.Any())
            {
                // An A question takes precedence: when one exists, only the first A answer is
                // used, and if that answer is missing the AAAA branch is not tried; AAAA is
                // examined only when the response has no A question.
                var qType1 = dnsResposneMessage.Questions.FirstOrDefault(x => x.QuestionType == DnsClient.QueryType.A);
                if (qType1 != null)
                {
                    var domain = PacketUtil.CorrectDomainName(qType1.QueryName);
                    if (dnsResposneMessage.Answers != null && dnsResposneMessage.Answers.Any())
                    {
                        var resA = dnsResposneMessage.Answers.FirstOrDefault(x => x.RecordType == ResourceRecordType.A);
                        if (resA != null)
                        {
                            var address = (resA as ARecord).Address; // get ip address
                            if (address != null && !string.IsNullOrEmpty(domain))
                            {
                                TryAddDnsLookup(address, domain);
                                // Returning here means each response yields at most one mapping,
                                // and any further A answers are ignored.
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // no ipv4
                    var qType28 = dnsResposneMessage.Questions.FirstOrDefault(x => x.QuestionType == DnsClient.QueryType.AAAA);
                    if (qType28 != null)
                    {
                        var domain = PacketUtil.CorrectDomainName(qType28.QueryName);
                        if (dnsResposneMessage.Answers != null && dnsResposneMessage.Answers.Any())
                        {
                            var resAAAA = dnsResposneMessage.Answers.FirstOrDefault(x => x.RecordType == ResourceRecordType.AAAA);
                            if (resAAAA != null)
                            {
                                var address = (resAAAA as AaaaRecord).Address; // get ip address
                                if (address != null && !string.IsNullOrEmpty(domain))
                                {
                                    TryAddDnsLookup(address, domain);
                                }
                            }
                        }
                    }
                }

            }
        }

        private void TryAddDnsLookup(System.Net.IPAddress ip, string domain)
        {
            if (string.IsNullOrEmpty(domain)) return;
            // The address maps to the corrected query name, not to any other name found in the
            // answers; whether an existing address keeps its old name depends on DnsLookup's
            // TryAdd.
            Client.DnsLookup.TryAdd(ip, domain);
        }

        private void DebugLog(string message)
        {
        }
    }
}
