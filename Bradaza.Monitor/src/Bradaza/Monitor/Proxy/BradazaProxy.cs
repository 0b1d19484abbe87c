/*
 * Decides the fate of each captured outgoing TCP packet by asking a policy server about its
 * destination, keyed by a wildcard domain name or, when no host name is known, by the IP address
 * string. A cached verdict is applied at once. A cache miss starts one encrypted request per
 * domain: concurrent packets share that request, and its result is cached when it returns. Allowed
 * packets are sent on unchanged. Blocked packets get a TCP reset and are rewritten so that they
 * reach the local block page host, which calls back into this class to build the page and count
 * blocks per day. StartCapturePacket must run before any packets are processed, and Stop cancels
 * the work still in flight.
 */
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Dtos.ZstpDtos;
using BRADAZA.Core.HttpClientHelper.AuthHandler;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Monitor.Common;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.PacketCache;
using BRADAZA.Monitor.SysLogHelper;
using Org.BouncyCastle.Bcpg.OpenPgp;
using PacketDotNet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using static BRADAZA.Consts.GlobalUtilities;
using Task = System.Threading.Tasks.Task;

namespace BRADAZA.Monitor.Proxy
{
    public class BradazaProxy
    {
        private IOAuthentHandler _authHandler;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Receives every verdict except those for packets that come back from the block page host.
        /// </summary>
        internal TrafficMonitor TrafficMonitor;

        /// <summary>
        /// Raised with an empty string and true each time a block page is counted.
        /// </summary>
        public event System.EventHandler<Tuple<string, bool>> OnBlockPageEvent;

        public event System.EventHandler<int> OnSessionIncrease;

        /// <summary>
        /// The codes that cause redirection to the block page and are stored in the block-page
        /// cache instead of the allow cache.
        /// </summary>
        private List<int> _blockPageStatusCode;
        /// <summary>
        /// Loaded once from an embedded resource and kept across restarts; every request is
        /// encrypted to it.
        /// </summary>
        private PgpPublicKey _publicKey;

        private string _zstpAddress;
        private int _port;
        private string _apiHostName;

        /// <summary>
        /// Replaced on every start and cancelled by Stop, so request tasks created after a stop
        /// fail with status 400.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Volatile because IsRunning reads it without taking _startStopLock.
        /// </summary>
        private volatile bool _running;
        private bool _isRunInStartUp;
        private WinDivertCapturePacket _captureDevice;
        private BradazaCacheRequest _cacheRequest;
        /// <summary>
        /// Holds block counts keyed by the formatted current time. The dictionary itself is the
        /// lock object.
        /// </summary>
        private Dictionary<string, int> _threatDayDictionary = new Dictionary<string, int>();

        private object _blockPageLock = new object();
        /// <summary>
        /// Indexed by the client's local port and holding the original destination port, so replies
        /// from the block page host can be rewritten back. With 65536 entries every ushort port is
        /// a valid index.
        /// </summary>
        private readonly ushort[] _v4ReturnPorts = new ushort[65536];
        private readonly ushort[] _v6ReturnPorts = new ushort[65536];

        /// <summary>
        /// Sent first in every request frame.
        /// </summary>
        private readonly byte[] ZSTPP_VERSION = Core.Helpers.Utilities.GetByte((ushort)2);

        /// <summary>
        /// Read by GetDomainNameLookup; an address with no entry is keyed by its IP string.
        /// </summary>
        internal ConcurrentDictionary<IPAddress, string> DnsLookup = new ConcurrentDictionary<IPAddress, string>();

        private readonly object _startStopLock = new object();

        /// <summary>
        /// Guards _pendingZstpTunnelCheckTasks. A semaphore is used instead of lock because the
        /// code awaits on either side of it.
        /// </summary>
        private readonly SemaphoreSlim _tunnelZstpLockTask = new SemaphoreSlim(1);

        /// <summary>
        /// One running request per wildcard domain, so packets that arrive together for the same
        /// site share a single server round trip.
        /// </summary>
        private readonly Dictionary<string, Task<ushort>> _pendingZstpTunnelCheckTasks =
            new Dictionary<string, Task<ushort>>();

        /// <summary>
        /// The time each domain's block page was last counted, used to suppress repeat counts
        /// within 3 seconds.
        /// </summary>
        private Dictionary<string, DateTime> _blockPageCheck = new Dictionary<string, DateTime>();

        internal ConcurrentDictionary<(AddressFamily, uint), (int ProcessId, DateTime LastedAccessTime)>
            packetProcessIdMaps = new ConcurrentDictionary<(AddressFamily, uint), (int ProcessId, DateTime LastedAccessTime)>();

        public List<ApplicationInfoDto> WinStoreApplication = new List<ApplicationInfoDto>();

        public BradazaProxy(IBradazaApiConsumer mainApi, IOAuthentHandler authHandler, SessionPushLog sessionPushLog,
            AppConfigDto appConfig)
        {
            _authHandler = authHandler;
            _zstpAddress = Core.Helpers.ConfigHelper.GetByKey("ZSTP_SERVER");
            // int.Parse throws if the configured port is not an integer, so the proxy cannot be
            // constructed without a valid port.
            _port = int.Parse(Core.Helpers.ConfigHelper.GetByKey("ZSTP_PORT"));

            // The capture device resolves this as a host name, so only the host of the API base URL
            // is kept.
            _apiHostName = new Uri(appConfig.ApiHostName).Host;
            TrafficMonitor = new TrafficMonitor(sessionPushLog, this);

            _blockPageStatusCode = new List<int>
            {
                (int)BradazaCode.MAL_REDIRECT,
                (int)BradazaCode.UNCATEGORIZED_TYPE_2,
                (int)BradazaCode.UNCATEGORIZED_TYPE_1
            };

            _cacheRequest = new BradazaCacheRequest(mainApi);
        }

        public async void StartCapturePacket(bool isRunInStartUp = false)
        {
            // Start and Stop take the same lock, so they never interleave, and a second start
            // while running does nothing.
            lock (_startStopLock)
            {
                if (_running)
                {
                    return;
                }

                try
                {
                    _cancellationTokenSource = new CancellationTokenSource();

                    //Import Public Key
                    ImportPublicKey();
                    // The key must be loaded before capture begins, because every request sent on
                    // a cache miss encrypts to it.
                    CacheJsonParser();
                    _cacheRequest.InitData();

                    TrafficMonitor.SetSessionCountCallback(OnSessionIncreaseHandler);
                    TrafficMonitor.Start();

                    // The block page host is started before the capture device, so packets
                    // redirected to it have a listener.
                    StartBlockPageHost();

                    // Stop sets the device to null, so every restart after a stop builds a new
                    // capture device.
                    if (_captureDevice == null)
                    {
                        _captureDevice = new WinDivertCapturePacket(this, _zstpAddress,
                            _apiHostName);
                    }

                    if (_captureDevice != null && !_captureDevice.Started)
                    {
                        _captureDevice.StartCapture();
                    }

                    _running = true;
                    _isRunInStartUp = isRunInStartUp;
                    _logger.Info("[CaptureEngine] Capture engine started.");
                }
                catch (Exception e)
                {
                    // Stop releases only a running proxy, so this attempt is marked running for
                    // Stop to release the monitor, host and device it has already started.
                    _running = true;
                    Stop();

                    _logger.Info($"[Trace] Bradaza proxy start error, Bradaza proxy not started");
                    _logger.Error(e, "[Trace] 236 Occur an error when start proxy");
                }
            }

            await Task.CompletedTask;
        }

        private void StartBlockPageHost()
        {
            BlockRequestHost.SetNewMessageHandler(OnNewMessage);
            BlockRequestHost.Start();
        }

        /// <summary>
        /// Builds the block page HTML for a request reaching the block page host. Returns an empty
        /// string when neither the wildcard domain nor the remote IP string is in the block-page
        /// cache. The IP lookup covers destinations that had no DNS entry and were therefore cached
        /// under their address.
        /// </summary>
        private string OnNewMessage(BlockHostHttpMessageInfo messageInfo)
        {
            string content = string.Empty;
            string wildcardDomainName = PacketUtil.GetWildCardDomainName(messageInfo.Host);

            if (_cacheRequest.GetBlockPageCache(wildcardDomainName, out var zstpCode)
                || _cacheRequest.GetBlockPageCache(messageInfo.RemoteAddress.ToString(), out zstpCode))
            {
                if (_blockPageStatusCode.Contains(zstpCode.Code))
                {
                    if (zstpCode.Code == (int)BradazaCode.MAL_REDIRECT)
                    {
                        content = Resource.CF_block_1;

                    }
                    else if (zstpCode.Code == (int)BradazaCode.UNCATEGORIZED_TYPE_1)
                    {
                        content = Resource.CF_block_2;

                    }
                    else
                    {
                       content = Resource.CF_block;
                    }

                    var blockMessage = zstpCode.BlockMessage ?? string.Empty;

                    // The server's own block message is shown only for UNCATEGORIZED_TYPE_1. For
                    // every other code the page shows the requested host, HTML-encoded.
                    if (zstpCode.Code != (int)BradazaCode.UNCATEGORIZED_TYPE_1)
                    {
                        blockMessage = WebUtility.HtmlEncode(messageInfo.Host ?? string.Empty);
                    }

                    content = content
                        .Replace("{{blockMessage}}", blockMessage);
                }

                // Runs on every cache hit and counts at most once per domain every 3 seconds. For
                // example, a block at t=0 is counted, one at t=2 returns without counting, and one
                // at t=5 is counted and resets the timestamp. An empty domain is never recorded,
                // so it is counted every time.
                lock (_blockPageLock)
                {
                    if (_blockPageCheck.TryGetValue(wildcardDomainName, out var dateTime))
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

                    InspectThreatByDay();

                    OnBlockPageEvent?.Invoke(this, new Tuple<string, bool>(string.Empty, true));
                }
            }

            return content;
        }

        private void ImportPublicKey()
        {
            if (_publicKey != null)
            {
                return;
            }

            using (var ms = new MemoryStream(Resource.pgp_key_prod))
            {
                // Only runs the first time, because _publicKey stays set after a successful load.
                _publicKey = BradazaPgpUtilities.ReadPublicKey(ms);
            }
        }

        internal ushort CheckCache(string wildcardDomainName)
        {
            return _cacheRequest.CheckZstpCache(wildcardDomainName);
        }

        /// <summary>
        /// Entry point for each captured packet. Throws OperationCanceledException once Stop has
        /// cancelled the token. The packet is held until a verdict exists: either straight away
        /// from the cache, or later in the continuation of the server request.
        /// </summary>
        internal void TunnelZstpPacket(IPPacket ipPacket)
        {
            var tcpPacket = PacketUtil.ExtractTcp(ipPacket);

            _cancellationTokenSource.Token.ThrowIfCancellationRequested();

            var hostNameOrIp = GetDomainNameLookup(ipPacket.DestinationAddress, out var wildcardDomainName);

            var zstpStatus = CheckCache(wildcardDomainName);
            // Zero is treated as a cache miss; any other value is a stored verdict.
            if (zstpStatus > 0)
            {
                // Packets coming back from the block page host's proxy ports are not reported to
                // the traffic monitor.
                if (tcpPacket.SourcePort != BlockRequestHost.V4HttpsProxyPort
                    && tcpPacket.SourcePort != BlockRequestHost.V6HttpsProxyPort)
                {
                    this.TrafficMonitor.MonitorTrafic(ipPacket, tcpPacket, zstpStatus, hostNameOrIp);
                }

                ProcessPacketResult(ipPacket, zstpStatus, true);
            }
            else
            {
                var awaiter = ProcessZstpRequest(ipPacket.DestinationAddress, tcpPacket.DestinationPort,
                        hostNameOrIp, wildcardDomainName).GetAwaiter();

                // The continuation runs when the shared request finishes, so every packet waiting
                // on the same domain is released with the same status.
                awaiter.OnCompleted(() =>
                    {
                        var requestStatus = awaiter.GetResult();

                        if (tcpPacket.SourcePort != BlockRequestHost.V4HttpsProxyPort
                            && tcpPacket.SourcePort != BlockRequestHost.V6HttpsProxyPort)
                        {
                            this.TrafficMonitor.MonitorTrafic(ipPacket, tcpPacket, requestStatus, hostNameOrIp);
                        }

                        ProcessPacketResult(ipPacket, requestStatus, false);
                    });
            }
        }

        /// <summary>
        /// isInCache is false only for a verdict that just arrived from the server. In that case a
        /// TCP reset is injected toward the local client before the packet is redirected; a cached
        /// block only redirects. Every other code, including the 400 used for local failures, lets
        /// the packet go out unchanged.
        /// </summary>
        internal void ProcessPacketResult(IPPacket ipPacket, ushort zstpCode, bool isInCache)
        {
            if (_blockPageStatusCode.Contains(zstpCode))
            {
                if (!isInCache)
                {
                    var resetPacket = PacketUtil.CreateTcpResetReply(ipPacket);
                    _captureDevice.SendPacketToInbound(resetPacket);
                }

                RedirectPacketToBlockPageHost(ipPacket);
            }
            else
            {
                if (zstpCode == (int)BradazaCode.TOKEN_AUTHENTICATION_FAIL)
                {
                    _logger.Info("[Trace] Token status 403");
                }

                SendPacketDirectly(ipPacket);
            }
        }

        /// <summary>
        /// Returns the status code for a destination and makes sure only one server request runs
        /// per wildcard domain. Callers that find a pending task simply await it. Only the caller
        /// that created the task removes it afterwards, so the next cache miss for that domain
        /// starts a new request.
        /// </summary>
        public async Task<ushort> ProcessZstpRequest(IPAddress dstAddress, int dstPort,
            string hostName, string wildcardDomainName)
        {
            var createdTask = false;

            await _tunnelZstpLockTask.WaitAsync();
            Task<ushort> task;
            try
            {
                if (!_pendingZstpTunnelCheckTasks.TryGetValue(wildcardDomainName, out task))
                {
                    task = Task.Run(async () =>
                    {
                        // Default value, overwritten by the server status or by 400 on every
                        // failure path.
                        var zstpStatus = (ushort)BradazaCode.ACL_PERMIT;

                        try
                        {
                            _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                            // The session key travels inside the encrypted request and is later
                            // used as the passphrase for decrypting the response.
                            var sessionKey = Core.Helpers.Utilities.GenSessionKey();

                            var zstpRequestId = Core.Helpers.Utilities.GetZstpRequestId();
                            ZstpRequestDataDto zstpData = new ZstpRequestDataDto
                            {
                                DID = UserSessionInfo.Node_UUID,
                                Id = zstpRequestId,
                                Host = hostName,
                                IPVersion = PacketUtil.GetIPVersion(dstAddress),
                                IPAddress = dstAddress.ToString(),
                                Port = dstPort,
                                Token = _authHandler.GetAccessTokenValue(),
                                SessionKey = Core.Helpers.Utilities.Base64Encode(sessionKey),
                                Timestamp = Core.Helpers.Utilities.GetCurrentTimeStamp(),
                                SessionKeyOrigin = sessionKey
                            };

                            var rawData = BradazaPgpUtilities.Encrypt(zstpData, _publicKey);

                            // Frame layout is version bytes, then the ciphertext length, then the
                            // ciphertext itself.
                            var sendByteList = new[]
                            {
                                ZSTPP_VERSION,
                                Core.Helpers.Utilities.GetByte((ushort)rawData.Length),
                                rawData
                            };

                            var sendBytes = CombineBytes(sendByteList);

                            using (TcpClient client = new TcpClient())
                            {
                                client.NoDelay = true;
                                client.SendTimeout = 2000;
                                client.ReceiveTimeout = 2000;

                                // Lingering for 2 seconds lets Close wait that long for unsent
                                // data before dropping the connection.
                                client.LingerState = new LingerOption(true, 2);
                                // Connect ignores the socket timeouts, so it is given the same limit.
                                await client.ConnectAsync(_zstpAddress, _port)
                                    .WaitAsync(TimeSpan.FromMilliseconds(client.SendTimeout));

                                using (NetworkStream stream = client.GetStream())
                                {
                                    stream.Write(sendBytes, 0, sendBytes.Length);

                                    // The 4-byte header is read first, then exactly as many
                                    // bytes as its length field gives, however they are split.
                                    var resultBytes = new byte[4];
                                    stream.ReadExactly(resultBytes, 0, 4);
                                    resultBytes = CombineBytes(resultBytes,
                                        new byte[Core.Helpers.Utilities.GetNumberFromBigByteOrder(CopyByteArray(resultBytes, 2, 2))]);
                                    stream.ReadExactly(resultBytes, 4, resultBytes.Length - 4);
                                    int bytes = resultBytes.Length;

                                    // The response carries a length field at bytes 2 to 3 and its
                                    // content from byte 4. For example, 6 bytes read gives a bare
                                    // status at bytes 4 to 5. A read of 300 bytes whose length
                                    // field says 296 is decrypted from 296 bytes at offset 4, and
                                    // a reply shorter than its length field gives 400.
                                    if (bytes < 6)
                                    {
                                        zstpStatus = 400;
                                    }
                                    else if (bytes == 6)
                                    {
                                        zstpStatus = (ushort)Core.Helpers.Utilities.GetNumberFromBigByteOrder(CopyByteArray(resultBytes, 4, 2));
                                    }
                                    else
                                    {
                                        var length = Core.Helpers.Utilities.GetNumberFromBigByteOrder(CopyByteArray(resultBytes, 2, 2));
                                        if (bytes != length + 4)
                                        {
                                            zstpStatus = 400;
                                        }
                                        else
                                        {
                                            var recivedData = BradazaPgpUtilities.Decrypt(
                                                CopyByteArray(resultBytes, 4, bytes - 4),
                                                zstpData.SessionKeyOrigin.ToCharArray());

                                            // Caching before returning lets later packets to this
                                            // domain take the synchronous path in
                                            // TunnelZstpPacket.
                                            SaveCacheBaList(recivedData, wildcardDomainName);

                                            zstpStatus = (ushort)recivedData.Code;
                                        }
                                    }
                                }
                            }

                        }
                        catch (OperationCanceledException e)
                        {
                            _logger.Error(e,
                                $"##### Tunnel ZSTP cancel dstAddress: {dstAddress} , dstPort: {dstPort}");

                            zstpStatus = 400;
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, $"##### Tunnel ZSTP error dstAddress: {dstAddress} , dstPort: {dstPort}");

                            zstpStatus = 400;
                        }

                        return await Task.FromResult(zstpStatus);
                    });
                    _pendingZstpTunnelCheckTasks[wildcardDomainName] = task;
                    createdTask = true;
                }
            }
            finally
            {
                _tunnelZstpLockTask.Release();
            }

            // Awaited outside the semaphore, so requests for other domains are not held up while
            // this one runs.
            var status = await task;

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

            return status;
        }

        /// <summary>
        /// Rewrites a packet so that it travels between the local client and the block page host
        /// while the client still sees the original remote endpoint. For example, client port 50000
        /// to remote port 443: the entry for 50000 becomes 443, the addresses are swapped, and the
        /// destination port becomes the proxy port. The host's reply from the proxy port to 50000
        /// gets source port 443 back from that entry and its addresses swapped again.
        /// </summary>
        internal void RedirectPacketToBlockPageHost(IPPacket ipPacket)
        {
            var tcpPayloadPacket = PacketUtil.ExtractTcp(ipPacket);

            if (ipPacket.DestinationAddress.AddressFamily ==
                AddressFamily.InterNetwork)
            {
                if (tcpPayloadPacket.SourcePort == BlockRequestHost.V4HttpsProxyPort)
                {
                    tcpPayloadPacket.SourcePort =
                        Volatile.Read(ref _v4ReturnPorts[tcpPayloadPacket.DestinationPort]);

                    (ipPacket.DestinationAddress, ipPacket.SourceAddress) =
                        (ipPacket.SourceAddress, ipPacket.DestinationAddress);
                }
                else
                {
                    (ipPacket.DestinationAddress, ipPacket.SourceAddress) =
                        (ipPacket.SourceAddress, ipPacket.DestinationAddress);

                    // Entries are never cleared; a later connection from the same client port
                    // overwrites its entry.
                    Volatile.Write(ref _v4ReturnPorts[tcpPayloadPacket.SourcePort],
                        tcpPayloadPacket.DestinationPort);

                    tcpPayloadPacket.DestinationPort = BlockRequestHost.V4HttpsProxyPort;
                }
            }
            else
            {
                if (tcpPayloadPacket.SourcePort == BlockRequestHost.V6HttpsProxyPort)
                {
                    tcpPayloadPacket.SourcePort =
                        Volatile.Read(ref _v6ReturnPorts[tcpPayloadPacket.DestinationPort]);

                    (ipPacket.DestinationAddress, ipPacket.SourceAddress) =
                        (ipPacket.SourceAddress, ipPacket.DestinationAddress);
                }
                else
                {
                    (ipPacket.DestinationAddress, ipPacket.SourceAddress) =
                        (ipPacket.SourceAddress, ipPacket.DestinationAddress);

                    Volatile.Write(ref _v6ReturnPorts[tcpPayloadPacket.SourcePort],
                        tcpPayloadPacket.DestinationPort);

                    tcpPayloadPacket.DestinationPort = BlockRequestHost.V6HttpsProxyPort;
                }
            }

            PacketUtil.UpdateIpPacket(ipPacket);
            _captureDevice.SendPacketToInbound(ipPacket);
        }

        /// <summary>
        /// The packet is dropped silently when capture is not running.
        /// </summary>
        private void SendPacketDirectly(IPPacket ipPacket)
        {
            if (_captureDevice == null || !_captureDevice.Started)
            {
                return;
            }

            _captureDevice.SendPacketToOutbound(ipPacket);
        }

        internal string GetDomainNameLookup(IPAddress ipAddress, out string wildcardDomainName)
        {
            var hostName = string.Empty;
            if (DnsLookup.TryGetValue(ipAddress, out hostName))
            {
                wildcardDomainName = PacketUtil.GetWildCardDomainName(hostName);
                return hostName;
            }

            wildcardDomainName = ipAddress.ToString();
            return wildcardDomainName;
        }

        private void CacheJsonParser()
        {
            var request = new ZstpRequestDataDto();
            var requestJson = request.ToJson();

            var responseJson =
                "{\"id\":508877,\"code\":400,\"RWH\":[],\"CF_block_target\":\"\"}";
            var response = ZstpResponseDto.ToObject(responseJson);
        }

        public void SetThreatLocalInit(int threatCount = 0)
        {
            InspectThreatByDay(threatCount, true);
        }

        /// <summary>
        /// With isInit the current key is set to localData, overwriting any earlier count.
        /// Otherwise the count is raised by one and persisted. For example, init with 5 followed by
        /// two blocks saves 6 and then 7. A new key, and so a fresh count, starts whenever the
        /// threat bucket (Utilities.GetThreatTime) changes.
        /// </summary>
        private void InspectThreatByDay(int localData = 0, bool isInit = false)
        {
            lock (_threatDayDictionary)
            {
                {
                    var keyThreat = Core.Helpers.Utilities.GetThreatTime()
                        .ToString(AppConsts.DATE_TIME_FORMAT_HOURS);

                    // Init Dictionary
                    if (!_threatDayDictionary.ContainsKey(keyThreat))
                    {
                        // On the increment path localData is 0, so the first block under a new key
                        // is stored as 1.
                        _threatDayDictionary.Add(keyThreat, localData);
                    }

                    if (!isInit)
                    {
                        _threatDayDictionary[keyThreat] += 1;

                        SqlProvider.SaveThreatCurrentDay(_threatDayDictionary[keyThreat]);
                    }
                    else
                    {
                        _threatDayDictionary[keyThreat] = localData;
                    }
                }
            }
        }

        /// <summary>
        /// Permitted domains go to the allow cache with 7200 and blocked ones to the block-page
        /// cache. Any other code is cached with the shorter 60, so it is asked again sooner; a token
        /// failure is not cached, so the next packet asks again once the token is renewed.
        /// </summary>
        private void SaveCacheBaList(ZstpResponseDto zstpResponse, string wildCardDomain)
        {

            if (zstpResponse.Code == (int)BradazaCode.ACL_PERMIT)
            {
                _cacheRequest.AddWhiteListRealtimeCache(wildCardDomain, 7200u);
            }
            else if (_blockPageStatusCode.Contains(zstpResponse.Code))
            {
                _cacheRequest.AddBlockPageCache(wildCardDomain, zstpResponse);
            }
            else if (zstpResponse.Code != (int)BradazaCode.TOKEN_AUTHENTICATION_FAIL)
            {
                _cacheRequest.AddWhiteListRealtimeCache(wildCardDomain, 60u);
            }
        }

        public void RefreshBaList()
        {
            // After clearing, every destination misses the cache and is checked with the server
            // again.
            _cacheRequest.ClearAllCache();
        }

        public void Dispose()
        {
            _logger.Info("[Trace] Stop bradaza service from: 1341");

            Stop();
        }

        ~BradazaProxy()
        {
            _logger.Info("[Trace] Stop bradaza service from: 1361");

            Stop();
        }

        public void Stop()
        {
            try
            {
                lock (_startStopLock)
                {
                    if (!_running)
                    {
                        return;
                    }

                    _running = false;

                    // Cancelling first makes request tasks that have not yet connected fail fast
                    // with status 400 before capture is torn down.
                    _cancellationTokenSource.Cancel();
                    // After a failed start the device may not exist yet.
                    _captureDevice?.StopCapture();

                    BlockRequestHost.Stop();

                    TrafficMonitor.Stop();

                    _captureDevice = null;

                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"[Bradaza proxy] exception occur when stop bradaza services");
            }
        }

        public bool IsRunning => _running;

        public bool IsRunInStartUp
        {
            get => _isRunInStartUp;
            set => _isRunInStartUp = value;
        }

        public void SetWinStoreApps(List<ApplicationInfoDto> input)
        {
            WinStoreApplication = input;
        }

        /// <summary>
        /// Reloads the 7-day session count from the database and pushes it into the traffic monitor
        /// before returning it; returns 0 when there is no monitor.
        /// </summary>
        public int GetScanSessionCount()
        {
            if (TrafficMonitor != null)
            {
                var countOnDb = SqlProvider.GetSessionScanLocal7Day();
                TrafficMonitor._sessionCountDatabase = countOnDb;

                return countOnDb;
            }

            return 0;
        }

        /// <summary>
        /// Forwards the traffic monitor's session count callback to subscribers of
        /// OnSessionIncrease.
        /// </summary>
        private void OnSessionIncreaseHandler(int lastSessionCount)
        {
            OnSessionIncrease?.Invoke(this, lastSessionCount);
        }
    }
}
