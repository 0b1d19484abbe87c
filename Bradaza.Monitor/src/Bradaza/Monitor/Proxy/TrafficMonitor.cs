/*
 * Turns captured TCP packets into sessions per destination and keeps daily and rolling session
 * counts. MonitorTrafic is the producer: it records each packet as a PacketQueueItem on a bounded
 * queue and wakes the consumer through a semaphore. MonitorTraficTask, started by Start, drains
 * the queue in batches and passes each packet to WriteTraficLog, which extends, closes or opens a
 * session. A session that has been idle past the timeout is moved to the completed list when its
 * next packet arrives or by a 10-second timer, which writes that list to file and stores the day's
 * count, and a 5-minute timer triggers the upload.
 */
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Helpers;
using BRADAZA.Monitor.Common;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.SysLogHelper;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace BRADAZA.Monitor.Proxy
{
    public partial class BaItemCache
    {
        public BaItemCache(string value, DateTime time)
        {
            Domain = value;
            ExpiredAt = time;
        }

        public string Domain { get; set; }
        public DateTime ExpiredAt { get; set; }
    }

    public class TrafficMonitor
    {
        private Logger _logger = LogManager.GetCurrentClassLogger();

        private bool _disposed = false;
        /// <summary>
        /// Queue length above which MonitorTrafic waits for the consumer before enqueuing.
        /// </summary>
        private const int MAX_QUEUE_SIZE = 100;

        /// <summary>
        /// Session count per calendar day, keyed by the date string in AppConsts.DATE_FORMAT; the
        /// constructor seeds today with 0.
        /// </summary>
        private ConcurrentDictionary<string, int> _sessionDayDictionary = new ConcurrentDictionary<string, int>();
        private ConcurrentDictionary<SessionKeyItem, SessionItem> _sessions = new ConcurrentDictionary<SessionKeyItem, SessionItem>();
        /// <summary>
        /// Sessions closed by timeout that wait for the next save, guarded by
        /// _lockSessionCompleted.
        /// </summary>
        private List<SessionItem> _sessionComplete = new List<SessionItem>();

        private SessionPushLog _sessionPushLog;
        private Action<int> _sessionIncreaseFnc;
        private List<System.Timers.Timer> _appJobs;
        /// <summary>
        /// _lastSessionNumber counts new sessions since the 7-day count was last loaded and
        /// _sessionCountDatabase holds that stored 7-day count, and their sum is what the count
        /// callback receives.
        /// </summary>
        private int _lastSessionNumber = 0;
        internal int _sessionCountDatabase = 0;
        private readonly BradazaProxy _client;

        /// <summary>
        /// A session whose last packet is at least 2.5 seconds old is closed when the next packet
        /// for its key arrives.
        /// </summary>
        private TimeSpan _sessionTimeOut { get; set; } = TimeSpan.FromMilliseconds(2500);
        private Object _lockSessionCompleted = new Object();
        /// <summary>
        /// Makes WriteTraficLog handle one packet at a time, so lookup, replacement and counter
        /// updates for a key never interleave.
        /// </summary>
        private readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1);

        private readonly Queue<PacketQueueItem> _packetQueue = new Queue<PacketQueueItem>();
        /// <summary>
        /// Wakes the consumer; producers top it up to a count of at most one, so repeated signals
        /// do not pile up.
        /// </summary>
        private readonly SemaphoreSlim _packetSenderSemaphore = new SemaphoreSlim(0);
        private readonly SemaphoreSlim _packetSentEvent = new SemaphoreSlim(0);
        /// <summary>
        /// Application info cached per process id; CleanUp drops an entry once its process's port
        /// mapping goes stale.
        /// </summary>
        internal ConcurrentDictionary<int, ApplicationInfoDto> processIdAppInfoMaps = new ConcurrentDictionary<int, ApplicationInfoDto>();
        /// <summary>
        /// Both how often CleanUp may run and how long a port-to-process entry may go unused before
        /// it is removed.
        /// </summary>
        private readonly TimeSpan _cleanProccessCacheTimeOut = TimeSpan.FromSeconds(30);
        private DateTime _lastCleanupTime = FastDateTime.Now;
        /// <summary>
        /// Raised by each Start; a consumer loop started before it ends.
        /// </summary>
        private int _runId;

        public TrafficMonitor(SessionPushLog sessionPushLog, BradazaProxy client)
        {
            _sessionPushLog = sessionPushLog;
            _sessionDayDictionary.TryAdd(DateTime.Now.ToString(AppConsts.DATE_FORMAT), 0);
            _appJobs = new List<System.Timers.Timer>();
            _client = client;
        }

        public void SetSessionCountCallback(Action<int> sessionIncreaseFnc)
        {
            _sessionIncreaseFnc = sessionIncreaseFnc;
        }

        public async Task MonitorTrafic(PacketDotNet.IPPacket ipPacket, PacketDotNet.TcpPacket tcpPacket, int responseCode, string hostNameOrIP)
        {
            // While more than 100 packets are queued, the caller signals the consumer and waits up
            // to one second per round, so a busy consumer slows packet intake.
            while (_packetQueue.Count > MAX_QUEUE_SIZE)
            {
                // Brings the semaphore's count up to one: a count of zero gives a release of 1,
                // and one or more gives none.
                var toRelease = 1 - _packetSenderSemaphore.CurrentCount;
                if (toRelease > 0)
                {
                    _packetSenderSemaphore.Release(toRelease);
                }
                await _packetSentEvent.WaitAsync(1000);
            }
            lock (_packetQueue)
            {
                // The owning process is found by the source address family and source port in the
                // proxy's map.
                var success = _client.packetProcessIdMaps.TryGetValue((ipPacket.SourceAddress.AddressFamily, (uint)tcpPacket.SourcePort), out var processDto);
                // ProcessId becomes 0 when no mapping exists or the process id is 0 or 4, and such
                // packets never get application info.
                var newPacket = new PacketQueueItem
                {
                    ResponseCode = responseCode,
                    HostNameOrIP = hostNameOrIP,
                    SrcAddress = ipPacket.SourceAddress,
                    DestAddress = ipPacket.DestinationAddress,
                    IsSync = tcpPacket.Synchronize,
                    IsACK = tcpPacket.Acknowledgment,
                    DestPort = tcpPacket.DestinationPort,
                    PackageLenght = ipPacket.TotalPacketLength,
                    Finished = tcpPacket.Finished,
                    ProcessId = !success || IsSytemProcess(processDto.ProcessId) ? 0 : processDto.ProcessId
                };
                _packetQueue.Enqueue(newPacket);

                var toRelease = 1 - _packetSenderSemaphore.CurrentCount;
                if (toRelease > 0)
                {
                    _packetSenderSemaphore.Release(toRelease);
                }
            }
        }

        private bool IsSytemProcess(int processId)
        {
            return processId == 4 || processId == 0;
        }

        /// <summary>
        /// Opens a new session for the key and counts the first packet's length as upload traffic.
        /// Only a packet with SYN set and ACK clear, which is the opening packet of a TCP
        /// handshake, raises the counters; any other packet still opens a session but is not
        /// counted.
        /// </summary>
        private void AddSession(SessionKeyItem key, IPAddress srcIpAddress, IPAddress dstAddress, bool isSync, bool isAck, int dstPort, int packetLength,
            string hostNameOrIP, int responseCode, int processId)
        {
            if (isSync && !isAck)
            {
                // On the first call for a new date, this also reloads the stored 7-day count and
                // resets _lastSessionNumber to 0, before this session is counted.
                IncreaseSessionByDay();
                Interlocked.Increment(ref _lastSessionNumber);
                // For example, a stored 7-day count of 5 plus the third new session since the last
                // reset reports 8.
                _sessionIncreaseFnc?.Invoke(_lastSessionNumber + _sessionCountDatabase);
            }

            CleanUp();
            ApplicationInfoDto applicationInfo = null;
            // Only a real process id missing from the cache triggers a lookup, and a failed lookup
            // caches nothing, so it is retried on the next new session.
            if (processId > 0 && !processIdAppInfoMaps.TryGetValue(processId, out applicationInfo))
            {
                try
                {
                    string processPath = PacketUtil.GetProcessName(processId);
                    // Paths containing WindowsApps are matched against the known Store apps by
                    // install path; any other path is read from the executable's version resource.
                    if (processPath.Contains("WindowsApps"))
                    {
                        applicationInfo = _client.WinStoreApplication.FirstOrDefault(x => processPath.Contains(x.InstallPath));
                    }
                    else
                    {
                        FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(processPath);
                        if (fvi != null)
                        {
                            var productName = (fvi.ProductName ?? string.Empty).Trim();
                            // Without a product name no info is created, and the session gets no
                            // app fields.
                            if (!string.IsNullOrEmpty(productName))
                            {
                                //tao doi tuong 
                                applicationInfo = new ApplicationInfoDto();
                                applicationInfo.DisplayName = productName;
                                applicationInfo.Publisher = (fvi.CompanyName ?? string.Empty).Trim();
                                applicationInfo.Version = (fvi.ProductVersion ?? string.Empty).Trim();
                                applicationInfo.IconPath = (fvi.FileName ?? string.Empty).Trim();
                            }
                        }
                    }
                }
                catch (Exception ex) { }

                if (applicationInfo != null)
                {
                    processIdAppInfoMaps.TryAdd(processId, applicationInfo);
                }
            }

            // Start and access times both begin now, so DurationTime stays 0 until another packet
            // extends the session.
            var session = new SessionItem()
            {
                ClientIp = srcIpAddress.ToString(),
                TargetIp = dstAddress.ToString(),
                TargetPort = dstPort,
                Path = string.Empty,
                Type = "TCP",
                ResponseCode = responseCode,
                StartTimeObj = FastDateTime.Now,
                Domain = hostNameOrIP,
                AccessTime = FastDateTime.Now
            };

            if (applicationInfo != null)
            {
                session.AddApplicationInfo(applicationInfo);
            }

            _sessions.TryAdd(key, session);
            session.TrafficUp += packetLength;
        }

        /// <summary>
        /// Runs at most once per 30 seconds and only from AddSession. It removes port-to-process
        /// entries unused for more than 30 seconds and drops the cached application info for their
        /// process ids, so that a reused id is looked up again. For example, an entry last used 40
        /// seconds ago is removed, while one used 20 seconds ago stays.
        /// </summary>
        private void CleanUp()
        {
            try
            {
                if ((FastDateTime.Now - _lastCleanupTime) < _cleanProccessCacheTimeOut)
                {
                    return;
                }

                // Stamped before the scan, so even a scan that fails waits the full interval
                // before the next try.
                _lastCleanupTime = FastDateTime.Now;
                List<int> removeKeys = new List<int>();
                foreach (var item in _client.packetProcessIdMaps)
                {
                    if ((FastDateTime.Now - item.Value.LastedAccessTime) > _cleanProccessCacheTimeOut)
                    {
                        removeKeys.Add(item.Value.ProcessId);
                        _client.packetProcessIdMaps.TryRemove(item.Key, out var _);
                    }
                }

                if (removeKeys != null)
                {
                    foreach (var key in removeKeys)
                    {
                        processIdAppInfoMaps.TryRemove(key, out var info);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each call starts its own consumer loop, which replaces any earlier one, and its own
        /// pair of timers.
        /// </summary>
        public void Start()
        {
            _disposed = false;
            _runId++;
            RegisterJobSaveSession();
        }

        public void RegisterJobSaveSession()
        {
            // Today's stored count is loaded and set as today's value, and the stored 7-day count
            // is reloaded, so counting resumes from the saved numbers instead of from 0.
            var sessionCurrentDay = SqlProvider.GetScanSessionCurrentDay();
            IncreaseSessionByDay(sessionCurrentDay, true);

            // Not awaited: the consumer loop keeps running in the background until _disposed is
            // set.
            MonitorTraficTask();

            //save log to file
            var jobSaveToLog = new System.Timers.Timer();
            // Every 10 seconds OnSaveSessionLog stores today's count and writes out closed
            // sessions.
            jobSaveToLog.Interval = 10 * 1000; // 10 seconds
            jobSaveToLog.Elapsed += OnSaveSessionLog;
            jobSaveToLog.Start();
            _appJobs.Add(jobSaveToLog);

            var jobSaveToBradazaCloude = new System.Timers.Timer();
            jobSaveToBradazaCloude.Interval = 300 * 1000; // 5 munites
            // Timer events run on pool threads, so an upload lasting longer than 5 minutes can
            // overlap the next one.
            jobSaveToBradazaCloude.Elapsed += async (source, e) =>
            {
                await _sessionPushLog.StartUploadSessionToBradazaCloude();
            };
            jobSaveToBradazaCloude.Start();
            _appJobs.Add(jobSaveToBradazaCloude);
        }

        /// <summary>
        /// Takes everything queued in one locked pass, then processes the batch outside the lock so
        /// producers are not held during session updates. An empty pass waits on
        /// _packetSenderSemaphore until a producer signals. After a batch, the loop releases the
        /// semaphore once, so the next pass runs even without a signal; if that pass finds nothing,
        /// it uses up the count and goes round once more before really waiting.
        /// </summary>
        private async Task MonitorTraficTask()
        {
            List<PacketQueueItem> packets = new List<PacketQueueItem>();
            var runId = _runId;
            try
            {
                while (!_disposed && runId == _runId)
                {
                    if (_disposed)
                    {
                        return;
                    }

                    lock (_packetQueue)
                    {
                        packets.Clear();
                        while (_packetQueue.Count != 0)
                        {
                            PacketQueueItem packet = _packetQueue.Peek() ?? throw new Exception("Null packet should not be in the queue.");
                            packet = _packetQueue.Dequeue();

                            if (packet != null)
                            {
                                packets.Add(packet);
                            }

                            if (_disposed)
                            {
                                return;
                            }
                        }
                    }

                    if (packets.Count > 0)
                    {
                        _packetSenderSemaphore.Release();
                        // Wakes producers held back while the queue was full.
                        _packetSentEvent.Release();

                        foreach (var packet in packets)
                        {
                            await WriteTraficLog(packet);
                        }
                    }
                    else
                    {
                        await _packetSenderSemaphore.WaitAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[Monitor Traffic]");
            }
            _packetSenderSemaphore.Release();
        }

        /// <summary>
        /// For a known key, a session idle at least 2.5 seconds is moved to the completed list and
        /// the packet opens a new one; otherwise the packet refreshes AccessTime, records any FIN
        /// time and adds its length to TrafficUp. Take packets to one destination at 0, 1 and 4
        /// seconds: the first opens a session and the second extends it. The third finds it 3
        /// seconds idle, closes it with a duration of 1000 ms and opens a new one.
        /// </summary>
        private async Task WriteTraficLog(PacketQueueItem packet)
        {
            try
            {
                await _sessionLock.WaitAsync();
                var sessionKeyItem = new SessionKeyItem()
                {
                    DestAddress = packet.DestAddress,
                    DestPort = packet.DestPort
                };

                if (_sessions.TryGetValue(sessionKeyItem, out SessionItem session))
                {
                    if (FastDateTime.Now - session.AccessTime >= _sessionTimeOut)
                    {
                        // Done under the lock that OnSaveSessionLog holds while writing and
                        // clearing the list.
                        lock (_lockSessionCompleted)
                        {
                            _sessionComplete.Add(session);
                            _sessions.TryRemove(sessionKeyItem, out var _);
                        }

                        AddSession(sessionKeyItem, packet.SrcAddress, packet.DestAddress, packet.IsSync, packet.IsACK,
                            packet.DestPort, packet.PackageLenght, packet.HostNameOrIP, packet.ResponseCode, packet.ProcessId);
                        return;
                    }

                    session.AccessTime = FastDateTime.Now;
                    if (packet.Finished)
                    {
                        session.FinAccessTime = FastDateTime.Now;
                    }
                    session.TrafficUp += packet.PackageLenght;
                }
                else
                {
                    AddSession(sessionKeyItem, packet.SrcAddress, packet.DestAddress, packet.IsSync, packet.IsACK,
                        packet.DestPort, packet.PackageLenght, packet.HostNameOrIP, packet.ResponseCode, packet.ProcessId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[MonitorTrafic] ERROR");
            }
            finally
            {
                // Released in finally, including on the early return after a session is replaced.
                _sessionLock.Release();
            }
        }

        /// <summary>
        /// Stores today's count, closes sessions idle past the timeout, then writes and empties the
        /// completed list under its lock, so sessions closed during the write wait for the next
        /// tick. If writing throws, the list is not cleared and the same sessions are written again
        /// 10 seconds later.
        /// </summary>
        private void OnSaveSessionLog(Object source, ElapsedEventArgs e)
        {
            try
            {
                string currentDay = DateTime.Now.ToString(AppConsts.DATE_FORMAT);
                // A date has no entry until its first session or the initial load, and until then
                // nothing is stored for it.
                if (_sessionDayDictionary.TryGetValue(currentDay, out int scanNumber))
                {
                    SqlProvider.UpdateScanSession(scanNumber);
                }

                // A session whose endpoint sees no further packet is closed here, taking the
                // semaphore and then the lock in the same order as WriteTraficLog.
                _sessionLock.Wait();
                try
                {
                    lock (_lockSessionCompleted)
                    {
                        foreach (var item in _sessions.Where(x => FastDateTime.Now - x.Value.AccessTime >= _sessionTimeOut))
                        {
                            _sessionComplete.Add(item.Value);
                            _sessions.TryRemove(item.Key, out var _);
                        }
                    }
                }
                finally
                {
                    _sessionLock.Release();
                }

                lock (_lockSessionCompleted)
                {
                    if (_sessionComplete.Count > 0)
                    {
                        _sessionPushLog.WritePacketLogToFile(_sessionComplete);
                        _sessionComplete.Clear();
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[Bradaza proxy] Collection trafic occur an error");
            }
        }

        /// <summary>
        /// When the current date is not yet in the dictionary, or on the initial load, adds it with
        /// localData, reloads the 7-day stored count and resets _lastSessionNumber. It then either
        /// adds one (normal calls) or overwrites the day with localData (isInit). For example, an
        /// init with 12 sets today to 12, and three counted sessions later it reads 15.
        /// </summary>
        private void IncreaseSessionByDay(int localData = 0, bool isInit = false)
        {
            var currentDay = DateTime.Now.ToString(AppConsts.DATE_FORMAT); ;
            if (!_sessionDayDictionary.ContainsKey(currentDay) || isInit)
            {
                _sessionDayDictionary.TryAdd(currentDay, localData);
                _sessionCountDatabase = SqlProvider.GetSessionScanLocal7Day();
                _lastSessionNumber = 0;
            }

            if (!isInit)
            {
                _sessionDayDictionary[currentDay] = _sessionDayDictionary[currentDay] + 1; ;
            }
            else
            {
                _sessionDayDictionary[currentDay] = localData;
            }
        }

        /// <summary>
        /// Sets the flag the consumer loop checks, wakes the loop so that it ends, and disposes the
        /// timers; open sessions and the completed list are left as they are and are not saved here.
        /// </summary>
        public void Stop()
        {
            _disposed = true;
            _packetSenderSemaphore.Release();
            if (_appJobs != null && _appJobs.Any())
            {
                foreach (var job in _appJobs)
                {
                    job.Dispose();
                }
                _appJobs = new List<System.Timers.Timer>();
            }
        }
    }
}
