/*
 * Intercepts TCP packets from a capture device, gets a verdict code for each destination host from
 * a local cache or from a remote ZSTP service, and then forwards, resets or reroutes the packet to
 * a local block-page host. The host name comes from the TLS SNI of a port 443 packet, then from an
 * address-to-name table filled by earlier SNI hits, and otherwise the IP string is used. Start and
 * Stop run under one lock and share a cancellation token source that queued packet work and
 * in-flight lookups check. Concurrent lookups for the same wildcard domain share one pending task,
 * kept in a dictionary guarded by a one-slot semaphore. The block-page host builds HTML from the
 * cached verdict and counts threats in per-hour buckets that are saved through SqlProvider.
 */
using BRADAZA.Consts;
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Dtos.ZstpDtos;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Core.Helpers;
using BRADAZA.Monitor.Common;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.PacketCache;
using BRADAZA.Monitor.SysLogHelper;
using BRADAZA.Monitor.WinAPI;
using NLog;
using PacketDotNet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRADAZA.Monitor.Proxy
{
    /// <summary>
    /// Owns the capture device, the traffic monitor and the block-page host, and decides for each
    /// captured packet what happens to it.
    /// </summary>
    public class BradazaProxy
    {
        private IBradazaApiConsumer _mainApi;
        private IOAuthentHandler _authHandler;
        private SessionPushLog _sessionPushLog;
        /// <summary>
        /// A new source is created on each start because one cancelled by Stop stays cancelled;
        /// queued packet work and ZSTP lookups check its token.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Receives every packet that is not a block-page proxy reply, together with its verdict
        /// code and host name.
        /// </summary>
        internal TrafficMonitor TrafficMonitor;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Any verdict code in this list counts as a block verdict, both in the packet path and
        /// when serving the block page.
        /// </summary>
        private List<int> _blockPageStatusCode;
        /// <summary>
        /// Maps each block code to a template file in the BlockPageTemplates folder under the
        /// application root.
        /// </summary>
        private Dictionary<int, string> _templateMaps;
        /// <summary>
        /// Threat counts keyed by the current time formatted with DATE_TIME_FORMAT_HOURS. Every
        /// access locks the dictionary itself.
        /// </summary>
        private Dictionary<string, int> _threatDayDictionary = new Dictionary<string, int>();
        /// <summary>
        /// Loaded once from the embedded resource and used to encrypt every ZSTP request.
        /// </summary>
        private Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey _publicKey;
        private string _zstpAddress;
        private int _port;
        /// <summary>
        /// Volatile so IsRunning sees the latest value; it is written only while _startStopLock is
        /// held.
        /// </summary>
        private volatile bool _running;
        private bool _isRunInStartUp;
        /// <summary>
        /// Created on start when absent and set to null by Stop, so each restart builds a new
        /// device.
        /// </summary>
        private WinDivertCapturePacket _captureDevice;
        public event EventHandler<Tuple<string, bool>> OnBlockPageEvent;
        public event EventHandler<int> OnSessionIncrease;
        public OnPacketsReceived PacketReceived;

        /// <summary>
        /// Guards _blockPageCheck and serializes the threat counting and event raising done for
        /// block-page requests.
        /// </summary>
        private object _blockPageLock = new object();
        private string _apiHostName;
        /// <summary>
        /// Verdict cache shared by the ZSTP lookup and the block-page host.
        /// </summary>
        private BradazaCacheRequest _cacheRequest;
        /// <summary>
        /// ReturnPorts:  The element in index HTTPs Teleport Port is the original Port
        /// </summary>
        readonly ushort[] _v4ReturnPorts = new ushort[ushort.MaxValue + 1];
        /// <summary>
        /// IPv6 counterpart of _v4ReturnPorts. Both arrays have one slot for every possible port,
        /// so any ushort index is in range.
        /// </summary>
        readonly ushort[] _v6ReturnPorts = new ushort[ushort.MaxValue + 1];
        /// <summary>
        /// Per local source port flags set by HandleNewTcpConnection: 0 when the connection belongs
        /// to this process, 1 otherwise.
        /// </summary>
        readonly byte[] _v4ShouldFilter = new byte[ushort.MaxValue + 1];
        readonly byte[] _v6ShouldFilter = new byte[ushort.MaxValue + 1];
        /// <summary>
        /// Stored as ulong so it can be compared directly with ITcpConnectionInfo.OwnerPid.
        /// </summary>
        readonly ulong _thisPid = (ulong)Process.GetCurrentProcess().Id;
        /// <summary>
        /// Version prefix written at the start of every request frame, made from the value 2 by
        /// Utilities.GetByte.
        /// </summary>
        byte[] ZSTPP_VERSION = Utilities.GetByte((ushort)2);
        /// <summary>
        /// Filled from TLS SNI. TryAdd keeps the first name seen for an address and never
        /// overwrites it.
        /// </summary>
        internal ConcurrentDictionary<IPAddress, string> DnsLookup = new ConcurrentDictionary<IPAddress, string>();

        private readonly object _startStopLock = new object();
        /// <summary>
        /// Used as an async lock, because a C# lock cannot be held across an await.
        /// </summary>
        private readonly SemaphoreSlim _tunnelZstpLockTask = new SemaphoreSlim(1);
        /// <summary>
        /// Lookups in flight, keyed by wildcard domain, so packets to the same domain that arrive
        /// together share one request.
        /// </summary>
        private readonly Dictionary<string, Task<ZstpResponseDto>> _pendingZstpTunnelCheckTasks = new Dictionary<string, Task<ZstpResponseDto>>();
        /// <summary>
        /// Last time a block-page hit was counted for each wildcard domain, used to throttle
        /// counting to one hit every 3 seconds.
        /// </summary>
        private Dictionary<string, DateTime> _blockPageCheck = new Dictionary<string, DateTime>();

        /// <summary>
        /// int.Parse throws when ZSTP_PORT is missing or not numeric, and new Uri throws unless
        /// ApiHostName is an absolute URI, so the proxy cannot be built with bad configuration.
        /// </summary>
        public BradazaProxy(IBradazaApiConsumer mainApi, IOAuthentHandler authHandler, SessionPushLog sessionPushLog, AppConfigDto appConfig)
        {
            _mainApi = mainApi;
            _authHandler = authHandler;
            _sessionPushLog = sessionPushLog;
            _zstpAddress = ConfigHelper.GetByKey("ZSTP_SERVER");
            _port = int.Parse(ConfigHelper.GetByKey("ZSTP_PORT"));
            TrafficMonitor = new TrafficMonitor(_sessionPushLog);
            _templateMaps = new Dictionary<int, string>()
            {
                { 301, "CF_block_1.html" },
                { 412, "CF_block_2.html" },
                { 451, "CF_block.html" }
            };
            // Gives 301, 412 and 451, the keys of the template map.
            _blockPageStatusCode = _templateMaps.Keys.ToList();

            // Exposes the private OnPacketsReceived handler to other code through the public
            // PacketReceived field.
            PacketReceived = new OnPacketsReceived(OnPacketsReceived);
            _apiHostName = new Uri(appConfig.ApiHostName).Host;
            _cacheRequest = new BradazaCacheRequest(mainApi);
        }

        /// <summary>
        /// Start Capture packet
        /// </summary>
        public async void StartCapturePacket(bool isRunInStartUp)
        {
            // The whole start sequence runs under _startStopLock and cannot interleave with Stop,
            // and a call made while the proxy is running returns at once. The method's only await
            // is on an already completed task, so it runs synchronously and its errors are handled
            // by the catch below.
            lock (_startStopLock)
            {
                if (_running) return;
                try
                {
                    // Replaces the token source that the previous Stop cancelled; otherwise every
                    // new lookup would be cancelled at once.
                    _cancellationTokenSource = new CancellationTokenSource();
                    ImportPublicKey();
                    // Serializes an empty request and parses a fixed sample response before any
                    // traffic arrives; neither result is kept.
                    CacheJsonParser();
                    _cacheRequest.InitData();
                    // The session-count callback is set before the monitor starts.
                    TrafficMonitor.SetSessionCountCallback(OnSessionIncreaseHandler);
                    TrafficMonitor.Start();
                    // The block-page host starts before capture, so it is already listening when
                    // the first packet is redirected to it.
                    StartBlockPageHost();
                    if (_captureDevice == null)
                    {
                        _captureDevice = new WinDivertCapturePacket(this,_zstpAddress,_apiHostName);
                    }

                    if (_captureDevice != null && !_captureDevice.Started)
                    {
                        _captureDevice.StartCapture();
                    }

                    // Set only after every part has started; the catch below handles a partial
                    // start.
                    _running = true;
                    _isRunInStartUp = isRunInStartUp;
                    _logger.Info("[Trace] Bradaza proxy started.");
                }
                catch (Exception ex)
                {
                    // Stop releases only a running proxy, so this attempt is marked running for
                    // Stop to release the parts it has already started.
                    _running = true;
                    // Monitor locks are reentrant, so Stop can take _startStopLock again on this
                    // thread while the lock is still held here.
                    Stop();
                    _logger.Info("[Trace] Bradaza proxy start error, Bradaza proxy not started");
                    _logger.Error(ex, "[Trace] 236 Occur an error when start proxy");
                }
            }

            await Task.CompletedTask;
        }



        private void StartBlockPageHost()
        {
            // The handler is registered before Start, so the first request already reaches
            // OnNewMessage.
            BlockRequestHost.SetNewMessageHandler(new HttpNewMessageHandler(OnNewMessage));
            BlockRequestHost.Start();
        }

        /// <summary>
        /// Handler new request come to RedirectBlockPage Address
        /// </summary>
        /// <param name="messageInfo"></param>
        /// <returns></returns>
        private string OnNewMessage(BlockHostHttpMessageInfo messageInfo)
        {
            // Looks up the cached verdict by the wildcard form of the request Host, then by the
            // remote address, and throws if neither is cached. For a block code the template is
            // loaded and {{blockMessage}} is replaced. For a cached verdict that is not a block
            // code the content stays empty, but the hit is still counted.
            string content = string.Empty;
            ZstpResponseDto zstpResponse;
            string wildcardDomainName = PacketUtil.GetWildCardDomainName(messageInfo.Host);
            if (_cacheRequest.GetBlockPageCache(wildcardDomainName, out zstpResponse)
                || _cacheRequest.GetBlockPageCache(messageInfo.RemoteAddress.ToString(), out zstpResponse))
            {
                if (_blockPageStatusCode.Contains(zstpResponse.Code))
                {
                    content = File.ReadAllText(Path.Combine(Utilities.GetRootPath(), "BlockPageTemplates", _templateMaps[zstpResponse.Code]), Encoding.UTF8);
                    string hostName = zstpResponse.CFBlockTarget ?? string.Empty;
                    // Only code 412 shows CFBlockTarget, with an empty string when it is null.
                    // Codes 301 and 451 show the requested Host instead.
                    if (zstpResponse.Code != 412)
                    {
                        hostName = messageInfo.Host;
                    }
                    content = content.Replace("{{blockMessage}}", hostName);
                }

                lock (_blockPageLock)
                {
                    DateTime dateTime;
                    // Each wildcard domain is counted at most once per 3 seconds. With requests at
                    // 0 s, 2 s and 5 s, the one at 2 s returns the page without counting, and the
                    // one at 5 s counts and moves the timestamp to 5 s. An empty domain is never
                    // recorded, so it counts every time.
                    if (_blockPageCheck.TryGetValue(wildcardDomainName, out dateTime))
                    {
                        if (DateTime.Now.Subtract(dateTime).TotalSeconds > 3)
                        {
                            _blockPageCheck[wildcardDomainName] = DateTime.Now;
                        }
                        else
                        {
                            return content;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(wildcardDomainName))
                        {
                            _blockPageCheck.Add(wildcardDomainName, DateTime.Now);
                        }
                    }

                    // Increments and saves the current hour's threat count, then raises
                    // OnBlockPageEvent with an empty string and true.
                    InspectThreatByDay();
                    OnBlockPageEvent?.Invoke(this, new Tuple<string, bool>(string.Empty, true));
                }
            }
            else
            {
                throw new Exception("Request to page host not find in cache block host");
            }

            return content;
        }

        private void ImportPublicKey()
        {
            // The key is read only on the first start; later starts reuse it.
            if (_publicKey != null) return;
            var secretFile = Resource.pgp_key_prod;
            using (var secretMemory = new MemoryStream(secretFile))
            {
                _publicKey = BradazaPgpUtilities.ReadPublicKey(secretMemory);
            }
        }


        //***** main process *****

        private void OnPacketsReceived(IPPacket ipPacket)
        {
            // Each packet is handed to the thread pool, so the caller is not held up by the
            // lookup. If scheduling throws, the packet is forwarded unchanged.
            try
            {
                Task.Run(async () =>
                {
                    await TunnelZstpPacket(ipPacket);
                }, _cancellationTokenSource.Token);
            }
            catch (Exception)
            {
                SendPacketDirectly(ipPacket);
            }
        }

        /// <summary>
        /// Resolves a host name, gets a verdict, reports the packet to TrafficMonitor, and then
        /// acts on the code. 204, 403 and codes that are not block codes forward the packet, and
        /// block codes reroute it to the block-page host. Any exception also forwards it.
        /// </summary>
        private async Task TunnelZstpPacket(IPPacket ipPacket)
        {
            // isDomainName starts true, meaning a lookup is still needed. A found SNI sets it to
            // false, and GetDomainNameLookup sets it to true only when no name is known for the
            // address.
            bool isDomainName = true;
            string hostNameOrIp = string.Empty;
            ZstpResponseDto zstpResponse = new ZstpResponseDto();
            var tcpPacket = PacketUtil.ExtractTcp(ipPacket);
            // Any family other than IPv4 is treated as IPv6. The enum value is sent to the service
            // as an int.
            IPVersion ipVersion = ipPacket.DestinationAddress.AddressFamily == AddressFamily.InterNetwork ? IPVersion.IPv4 : IPVersion.IPv6;
            try
            {
                // Lets work queued before a Stop skip straight to the catch, which forwards the
                // packet.
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                if (tcpPacket.DestinationPort == 443 && tcpPacket.HasPayloadData)
                {
                    string sni = DetectSNIByClientHello(tcpPacket.PayloadData, tcpPacket.PayloadData.Length);
                    if (!string.IsNullOrEmpty(sni))
                    {
                        isDomainName = false;
                        DnsLookup.TryAdd(ipPacket.DestinationAddress, sni);
                        hostNameOrIp = sni;
                    }
                }

                if (isDomainName)
                {
                    hostNameOrIp = GetDomainNameLookup(ipPacket.DestinationAddress, out isDomainName);
                }

                var wildcardDomain = isDomainName ? hostNameOrIp : PacketUtil.GetWildCardDomainName(hostNameOrIp);
                zstpResponse = await ProcessZstpRequest(ipPacket.DestinationAddress, tcpPacket.DestinationPort, (int)ipVersion, hostNameOrIp, wildcardDomain);
                // Packets whose source is a block-page proxy port are replies from the local
                // host, and they are kept out of the traffic statistics.
                if (tcpPacket.SourcePort != BlockRequestHost.V4HttpsProxyPort
                    && tcpPacket.SourcePort != BlockRequestHost.V6HttpsProxyPort)
                {
                    TrafficMonitor.MonitorTrafic(ipPacket, tcpPacket, zstpResponse.Code, zstpResponse.HostnameOrIP);
                }


                //204
                if (zstpResponse.Code == 204)
                {
                    // 204 means the host is allowed, so the packet goes out unchanged.
                    SendPacketDirectly(ipPacket);
                    return;
                }

                //403
                if (zstpResponse.Code == 403)
                {
                    // The packet is forwarded before the token check is awaited, so traffic is not
                    // held up while the token is renewed.
                    _logger.Info("[Trace] Token status 403");
                    SendPacketDirectly(ipPacket);
                    await _authHandler.CheckOAuthToken(UserSessionInfo.Mode, true, true);
                    return;
                }

                //block
                if (_blockPageStatusCode.Contains(zstpResponse.Code))
                {
                    // A fresh verdict injects a TCP reset built from the packet inbound. A cached
                    // verdict skips the reset. Both cases then reroute the packet to the
                    // block-page host.
                    if (!zstpResponse.IsCached)
                    {
                        IPPacket replyPacket = PacketUtil.CreateTcpResetReply(ipPacket);
                        _captureDevice.SendPacketToInbound(replyPacket);
                    }

                    RedirectPacketToBlockPageHost(ipPacket, tcpPacket);
                    return;
                }

                //other refused handle it on windows native
                SendPacketDirectly(ipPacket);
            }
            catch (Exception ex)
            {
                // Only the exact OperationCanceledException type gets the cancel log. Every
                // failure forwards the packet.
                if (ex.GetType() == typeof(OperationCanceledException))
                {
                    _logger.Info(ex, $"#####**** Tunnel ZSTP cancel dstAddress: {ipPacket.DestinationAddress} , dstPort: {tcpPacket.DestinationPort}");
                }
                SendPacketDirectly(ipPacket);
                _logger.Info(ex, $"[Trace][Tunnel] Tunnel TCP packet failed");
            }
        }

        private void SendPacketDirectly(IPPacket ipPacket)
        {
            // Does nothing when the device is missing or stopped, so packets that arrive during
            // shutdown are dropped.
            if (_captureDevice == null || !_captureDevice.Started) return;
            _captureDevice.SendPacketToOutbound(ipPacket);
        }

        /// <summary>
        /// Rewrites the packet and injects it inbound to the local block-page host. Example for
        /// IPv4: a client packet from port 50000 to a server on port 443 has its addresses swapped,
        /// stores 443 in _v4ReturnPorts[50000], and gets V4HttpsProxyPort as its destination port.
        /// A reply from the proxy port to port 50000 gets source port 443 back from the table, and
        /// its addresses are swapped back. Only the last write for a client port is kept.
        /// </summary>
        private void RedirectPacketToBlockPageHost(IPPacket ipPacket, TcpPacket tcpPacket)
        {
            if (ipPacket.DestinationAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                if (tcpPacket.SourcePort == BlockRequestHost.V4HttpsProxyPort)
                {
                    tcpPacket.SourcePort = Volatile.Read(ref _v4ReturnPorts[tcpPacket.DestinationPort]);
                    IPAddress temp = ipPacket.DestinationAddress;
                    ipPacket.DestinationAddress = ipPacket.SourceAddress;
                    ipPacket.SourceAddress = temp;
                }
                else
                {
                    IPAddress temp = ipPacket.DestinationAddress;
                    ipPacket.DestinationAddress = ipPacket.SourceAddress;
                    ipPacket.SourceAddress = temp;
                    Volatile.Write(ref _v4ReturnPorts[tcpPacket.SourcePort], tcpPacket.DestinationPort);
                    tcpPacket.DestinationPort = BlockRequestHost.V4HttpsProxyPort;
                }
            }
            else
            {
                if (tcpPacket.SourcePort == BlockRequestHost.V6HttpsProxyPort)
                {
                    tcpPacket.SourcePort = Volatile.Read(ref _v6ReturnPorts[tcpPacket.DestinationPort]);
                    IPAddress temp = ipPacket.DestinationAddress;
                    ipPacket.DestinationAddress = ipPacket.SourceAddress;
                    ipPacket.SourceAddress = temp;
                }
                else
                {
                    IPAddress temp = ipPacket.DestinationAddress;
                    ipPacket.DestinationAddress = ipPacket.SourceAddress;
                    ipPacket.SourceAddress = temp;
                    Volatile.Write(ref _v6ReturnPorts[tcpPacket.SourcePort], tcpPacket.DestinationPort);
                    tcpPacket.DestinationPort = BlockRequestHost.V6HttpsProxyPort;
                }
            }

            // The rewritten ports and addresses are applied through PacketUtil before the packet
            // is injected.
            PacketUtil.UpdateIpPacket(ipPacket, true);
            _captureDevice.SendPacketToInbound(ipPacket);
        }


        //***** tcp packet tunnel zstp *****
        public async Task<ZstpResponseDto> ProcessZstpRequest(IPAddress dstAddress, int dstPort, int ipVersion, string hostNameOrIp, string wildcardDomainName)
        {
            // Checks the cache without the lock first. The check is repeated under the lock,
            // because another caller may have stored a verdict between the two.
            var resCache = _cacheRequest.CheckZstpCache(wildcardDomainName);
            if (resCache.IsCached)
            {
                resCache.HostnameOrIP = hostNameOrIp;
                return resCache;
            }
            bool createdTask = false;

            await _tunnelZstpLockTask.WaitAsync();
            Task<ZstpResponseDto> task;
            try
            {
                resCache = _cacheRequest.CheckZstpCache(wildcardDomainName);
                if (resCache.IsCached)
                {
                    resCache.HostnameOrIP = hostNameOrIp;
                    return resCache;
                }

                // Reuses a lookup already in flight for this domain. Only the caller that created
                // the task removes it later.
                if (!_pendingZstpTunnelCheckTasks.TryGetValue(wildcardDomainName, out task))
                {
                    task = Task.Run(async () =>
                    {
                        ZstpResponseDto zstpResponse = new ZstpResponseDto();
                        try
                        {
                            // A new session key is made for each request. The Base64 form is sent,
                            // and the original is kept to decrypt the reply.
                            string sessionKey = Utilities.GenSessionKey();
                            int id = Utilities.GetZstpRequestId();
                            zstpResponse.Id = id.ToString();

                            var requestDto = new ZstpRequestDataDto()
                            {
                                DID = UserSessionInfo.Node_UUID,
                                Id = id,
                                Host = hostNameOrIp,
                                IPVersion = ipVersion,
                                IPAddress = dstAddress.ToString(),
                                Port = dstPort,
                                Token = _authHandler.GetAccessTokenValue(),
                                SessionKey = Utilities.Base64Encode(sessionKey),
                                Timestamp = Utilities.GetCurrentTimeStamp(),
                                SessionKeyOrigin = sessionKey
                            };

                            // Checked before encrypting and connecting, so a Stop cancels lookups
                            // that have not reached the network yet.
                            _cancellationTokenSource.Token.ThrowIfCancellationRequested();
                            byte[] data = BradazaPgpUtilities.Encrypt(requestDto, _publicKey);
                            // The request frame is the version bytes, then the encrypted length as
                            // a ushort, then the encrypted data.
                            byte[] buffer = GlobalUtilities.CombineBytes(new byte[][]
                            {
                                ZSTPP_VERSION,
                                Utilities.GetByte((ushort) data.Length),
                                data
                            });

                            using (var client = new TcpClient())
                            {
                                // Both timeouts are 1000 ms, and connecting is given the same
                                // limit, so a slow service turns into an exception, which the
                                // catch below reports as code 400.
                                client.SendTimeout = 1000;
                                client.ReceiveTimeout = 1000;
                                await client.ConnectAsync(_zstpAddress, _port)
                                    .WaitAsync(TimeSpan.FromMilliseconds(client.SendTimeout));
                                // The stream belongs to the client and is closed when the using
                                // block disposes the client.
                                var stream = client.GetStream();
                                stream.Write(buffer, 0, buffer.Length);
                                // The 4-byte header is read first, then exactly as many bytes as
                                // its length field gives, however they are split.
                                byte[] responseBuffer = new byte[4];
                                stream.ReadExactly(responseBuffer, 0, 4);
                                // Grows the buffer to 4 plus the body length from bytes 2 and 3. A
                                // length field of 2 gives 6 bytes in total and selects the
                                // error-code branch below.
                                responseBuffer = GlobalUtilities.CombineBytes(responseBuffer,
                                    new byte[Utilities.GetNumberFromBigByteOrder(GlobalUtilities.CopyByteArray(responseBuffer, 2, 2))]);
                                stream.ReadExactly(responseBuffer, 4, responseBuffer.Length - 4);
                                int totalBytesRead = responseBuffer.Length;

                                // This only happens when the length field is 0 or 1. A length of 0
                                // leaves 4 bytes and gives code 400.
                                if (totalBytesRead < 6)
                                {
                                    zstpResponse.Code = 400;
                                }
                                //for error
                                else if (totalBytesRead == 6)
                                {
                                    // A 2-byte body holds only a status code, read big-endian from
                                    // bytes 4 and 5.
                                    int code = Utilities.GetNumberFromBigByteOrder(GlobalUtilities.CopyByteArray(responseBuffer, 4, 2));
                                    zstpResponse.Code = code;
                                }
                                else
                                {
                                    // For a full reply, bytes 2 and 3 hold the body length, and
                                    // the read must equal length + 4. A read of 104 bytes gives a
                                    // length of 100 and a 100-byte body to decrypt.
                                    int length = Utilities.GetNumberFromBigByteOrder(GlobalUtilities.CopyByteArray(responseBuffer, 2, 2));
                                    var decryptLength = totalBytesRead - 4;
                                    if (totalBytesRead != length + 4)
                                    {
                                        zstpResponse.Code = 400;
                                    }
                                    else
                                    {
                                        // The decrypted response replaces the DTO, including the
                                        // Id set earlier.
                                        zstpResponse = BradazaPgpUtilities.Decrypt(
                                            GlobalUtilities.CopyByteArray(responseBuffer, 4, decryptLength),
                                            requestDto.SessionKeyOrigin.ToCharArray());
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException e)
                        {
                            // Marks the result as cancelled so it is not cached, which keeps a
                            // Stop from leaving a stored 400 for the domain.
                            _logger.Info(e, $"##### Tunnel ZSTP cancel dstAddress: {dstAddress} , dstPort: {dstPort}");
                            zstpResponse.Code = 400;
                            zstpResponse.IsTaskCanceled = true;
                        }
                        catch (Exception)
                        {
                            // Any other failure, such as a timeout or a bad reply, gives 400,
                            // which SaveCacheBaList caches with the short value of 60.
                            zstpResponse.Code = 400;
                        }

                        if (!zstpResponse.IsTaskCanceled)
                        {
                            SaveCacheBaList(zstpResponse, dstAddress, wildcardDomainName);
                        }

                        zstpResponse.HostnameOrIP = hostNameOrIp;
                        return await Task.FromResult(zstpResponse);
                    });

                    // Registered while the semaphore is held, so a concurrent caller for the same
                    // domain finds this task instead of starting a second one.
                    _pendingZstpTunnelCheckTasks[wildcardDomainName] = task;
                    createdTask = true;
                }
            }
            finally
            {
                _tunnelZstpLockTask.Release();
            }

            // Awaited outside the semaphore, so lookups for other domains are not blocked while
            // this one runs.
            resCache = await task;
            // Only the creator removes the entry once the task has finished. Callers that joined
            // an existing task just use its result.
            if (createdTask)
            {
                await _tunnelZstpLockTask.WaitAsync();
                try
                {
                    _pendingZstpTunnelCheckTasks.Remove(wildcardDomainName);
                }
                finally
                {
                    _tunnelZstpLockTask.Release();
                }
            }

            return resCache;
        }

        internal string GetDomainNameLookup(IPAddress ipAddress, out bool isNotFoundDNS)
        {
            // The out flag is true when no name is known, and then the address's string form is
            // returned.
            if (DnsLookup.TryGetValue(ipAddress, out string domainName))
            {
                isNotFoundDNS = false;
                return domainName;
            }

            isNotFoundDNS = true;
            return ipAddress.ToString();
        }




        private void CacheJsonParser()
        {
            var req = new ZstpRequestDataDto();
            string requestJsonMap = req.ToJson();

            var parsedRequest = ZstpResponseDto.ToObject("{\"id\":508877,\"code\":400,\"RWH\":[],\"CF_block_target\":\"\"}");
        }

        private string DetectSNIByClientHello(byte[] payload, int payloadLength)
        {
            string domainName = string.Empty;
            // A negative parser result or an empty name both give an empty string, so the caller
            // falls back to the address table.
            int result = TlsParser.ParseTlsHeader(payload, payloadLength, ref domainName);
            if (result >= 0 && !string.IsNullOrEmpty(domainName))
            {
                return domainName;
            }

            return string.Empty;
        }


        /// <summary>
        /// Method invoke to check and set first threat data from local 
        /// </summary>
        public void SetThreatLocalInit(int threatCount = 0)
        {
            // Seeds the current hour's count with a stored total, without saving it to the
            // database.
            InspectThreatByDay(threatCount, true);
        }
        /// <summary>
        /// A missing hour key starts at localData. A normal call then adds 1 and saves the result,
        /// and an init call overwrites the count with localData. Example: the first block in a new
        /// hour adds the key at 0, raises it to 1 and saves 1. Keys for earlier hours are never
        /// removed.
        /// </summary>
        private void InspectThreatByDay(int localData = 0, bool isInit = false)
        {
            lock (_threatDayDictionary)
            {
                string key = DateTime.Now.ToString(AppConsts.DATE_TIME_FORMAT_HOURS);
                if (!_threatDayDictionary.ContainsKey(key))
                {
                    _threatDayDictionary.Add(key, localData);
                }

                if (!isInit)
                {
                    _threatDayDictionary[key] += 1;
                    SqlProvider.SaveThreatCurrentDay(_threatDayDictionary[key]);
                    return;
                }

                _threatDayDictionary[key] = localData;
            }
        }

        private void SaveCacheBaList(ZstpResponseDto zstpResponse, IPAddress dstAddress, string wildCardDomain)
        {
            // 204 is stored with the value 7200, block codes go to the block-page cache that
            // OnNewMessage reads, 403 is not stored, and every other code, including 400, is
            // stored with 60.
            if (zstpResponse.Code == 204)
            {
                _cacheRequest.AddWhiteListRealtimeCache(wildCardDomain, 7200, zstpResponse.Code);
                return;
            }
            if (_blockPageStatusCode.Contains(zstpResponse.Code))
            {
                _cacheRequest.AddBlockPageCache(wildCardDomain, zstpResponse);
                return;
            }
            // A token failure is not kept, so the domain is asked again once the token is renewed.
            if (zstpResponse.Code == 403) return;

            _cacheRequest.AddWhiteListRealtimeCache(wildCardDomain, 60, zstpResponse.Code);
        }

        public void RefreshBaList()
        {
            // Empties every cached verdict, so the next packet to each host is checked with the
            // service again.
            _cacheRequest.ClearAllCache();
        }
        /// <summary>
        /// Bradaza dispose for garbage clean
        /// </summary>
        public void Dispose()
        {
            // Both Dispose and the finalizer call Stop, which returns at once when the proxy is
            // not running.
            _logger.Info("[Trace] Stop bradaza service from: 1341");
            Stop();
        }

        ~BradazaProxy()
        {
            _logger.Info("[Trace] Stop bradaza service from: 1361");
            Stop();
        }

        /// <summary>
        /// Cancels the token first, so queued packets and pending lookups stop before the device
        /// and host go down. Errors are logged and never rethrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (_startStopLock)
                {
                    if (!_running) return;
                    _running = false;
                    _cancellationTokenSource.Cancel();
                    // After a failed start the device may not exist yet.
                    _captureDevice?.StopCapture();
                    BlockRequestHost.Stop();
                    TrafficMonitor.Stop();
                    // Cleared so the next start builds a new capture device.
                    _captureDevice = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[Bradaza proxy] exception occur when stop bradaza services");
            }
        }

        private static void DebugLog(string message)
        {
        }

        public int GetScanSessionCount()
        {
            // Reads the session count for the last seven days from the database, stores it in the
            // monitor, and returns it.
            if (TrafficMonitor != null)
            {
                int count = SqlProvider.GetSessionScanLocal7Day();
                TrafficMonitor._sessionCountDatabase = count;
                return count;
            }
            return 0;
        }

        private void OnSessionIncreaseHandler(int lastSessionCount)
        {
            // Forwards the monitor's session count to the OnSessionIncrease subscribers.
            OnSessionIncrease?.Invoke(this, lastSessionCount);
        }

        public bool IsRunning => _running;

        public string GetProxyStatus()
        {
            if (_captureDevice != null)
            {
                // Reports the device's capture status together with the running flag.
                return $"*** Windivert status: {_captureDevice.MainCaptureStatus}; Proxy status: {IsRunning}";
            }
            return "_captureDevice == null";
        }

        public bool IsRunInStartUp
        {
            get => _isRunInStartUp;
            set => _isRunInStartUp = value;
        }

        private void HandleNewTcpConnection(ITcpConnectionInfo connInfo, TcpPacket tcpPacket, bool isIpv6)
        {
            // Flags the source port 0 when its connection belongs to this process and 1 otherwise.
            // A null connInfo also gives 1.
            if (connInfo != null && connInfo.OwnerPid == _thisPid)
            {
                if (isIpv6)
                {
                    Volatile.Write(ref _v6ShouldFilter[tcpPacket.SourcePort], (byte)0);
                }
                else
                {
                    Volatile.Write(ref _v4ShouldFilter[tcpPacket.SourcePort], (byte)0);
                }
            }
            else
            {
                if (isIpv6)
                {
                    Volatile.Write(ref _v6ShouldFilter[tcpPacket.SourcePort], (byte)1);
                }
                else
                {
                    Volatile.Write(ref _v4ShouldFilter[tcpPacket.SourcePort], (byte)1);
                }
            }
        }


        private ITcpConnectionInfo GetLocalPacketInfo(ushort localPort, IPAddress localAddress)
        {
            // Returns the first TCP table row with the local port that is bound to this address or
            // to the wildcard any-address of its family. Any other address family gives null.
            switch (localAddress.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    return NetworkTables.GetTcp4Table()
                        .Where(x => x.LocalPort == localPort && (x.LocalAddress.Equals(localAddress) || x.LocalAddress.Equals(IPAddress.Any)))
                        .FirstOrDefault();
                case AddressFamily.InterNetworkV6:
                    return NetworkTables.GetTcp6Table()
                        .Where(x => x.LocalPort == localPort && (x.LocalAddress.Equals(localAddress) || x.LocalAddress.Equals(IPAddress.IPv6Any)))
                        .FirstOrDefault();
            }

            return null;
        }
    }
}
