/*
 * Groups intercepted TCP packets into sessions keyed by destination address and port and stores
 * them on a timer. Producers call MonitorTrafic, which copies packet fields into a bounded queue
 * and wakes the consumer loop; the loop drains batches and WriteTraficLog merges each packet into
 * a session, starting a new one after 2.5 s of idleness. A 10 s timer saves today's count, closes
 * idle sessions and writes completed ones through SessionPushLog; a 5 min timer starts uploads.
 * _sessionLock orders session changes between loop and timer. Stop sets a flag and disposes the
 * timers; Start raises a run id so an older loop exits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Helpers;
using BRADAZA.Monitor.Database;
using Newtonsoft.Json;
using NLog;
using PacketDotNet;
using Timer = System.Timers.Timer;

namespace BRADAZA.Monitor.Proxy;

/// <summary>
/// Serialised with the JSON names below; the three DateTime properties are ignored, and duration
/// and start time are derived from them.
/// </summary>
[Serializable]
public class SessionItem
{
    [JsonProperty("client_ip")] public string ClientIp { get; set; }
    [JsonProperty("target_ip")] public string TargetIp { get; set; }
    [JsonProperty("target_port")] public int TargetPort { get; set; }
    [JsonProperty("domain")] public string Domain { get; set; }
    [JsonProperty("path")] public string Path { get; set; }

    /// <summary>
    /// Milliseconds from start to the FIN time when one was seen, otherwise to the last packet.
    /// Example: start at t, last packet at t+1.5 s, no FIN gives 1500.
    /// </summary>
    [JsonProperty("duration_time")]
    public int DurationTime
    {
        get
        {
            if (FinAccessTime == null)
            {
                return (int)(AccessTime - StartTimeObj).TotalMilliseconds;
            }
            else
            {
                return (int)((DateTime)FinAccessTime - StartTimeObj).TotalMilliseconds;
            }
        }
    }

    [JsonProperty("start_time")]
    public long StartTime => BRADAZA.Core.Helpers.Utilities.GetTimeMiliseconds(StartTimeObj);

    /// <summary>
    /// Accumulates the IP total length of each packet merged into the session, including the first.
    /// </summary>
    [JsonProperty("traffic_up")] public int TrafficUp { get; set; }
    [JsonProperty("traffic_down")] public int TrafficDown { get; set; }
    [JsonProperty("type")] public string Type { get; set; }
    [JsonProperty("response_code")] public int ResponseCode { get; set; }

    [JsonIgnore] public DateTime StartTimeObj { get; set; }
    [JsonIgnore] public DateTime? FinAccessTime { get; set; }
    [JsonIgnore] public DateTime AccessTime { get; set; }

    /// <summary>
    /// Values come in the same order as the JSON properties, so a reader that takes them by index
    /// depends on that order.
    /// </summary>
    public object[] ToDrawSessionItem()
    {
        return new object[]
        {
            ClientIp,
            TargetIp,
            TargetPort,
            Domain,
            Path,
            DurationTime,
            StartTime,
            TrafficUp,
            TrafficDown,
            Type,
            ResponseCode
        };
    }
}

/// <summary>
/// Equality uses only the destination address and port, so different clients reaching the same
/// endpoint share one session.
/// </summary>
public class SessionKeyItem
{
    public IPAddress DestAddress { get; set; }
    public int DestPort { get; set; }

    public override bool Equals(object obj)
    {
        var other = (SessionKeyItem)obj;
        return Equals(DestAddress, other.DestAddress) && Equals(DestPort, other.DestPort);
    }

    public override int GetHashCode()
    {
        // Hashes the same two fields Equals compares, which keeps the dictionary lookup
        // consistent.
        return new { DestAddress, DestPort }.GetHashCode();
    }
}

/// <summary>
/// Holds only the packet fields the session code uses, copied when the packet is queued.
/// </summary>
public class PacketQueueItem
{
    public string HostNameOrIP { get; set; }
    public int ResponseCode { get; set; }
    public IPAddress SrcAddress { get; set; }
    public IPAddress DestAddress { get; set; }
    public bool IsSync { get; set; }
    public bool IsACK { get; set; }
    public int DestPort { get; set; }
    public int PackageLenght { get; set; }
    public bool Finished { get; set; }
}

public class TrafficMonitor
{
    private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// One entry per day, keyed by the date in AppConsts.DATE_FORMAT, counting new connections seen
    /// that day.
    /// </summary>
    private ConcurrentDictionary<string, int> _sessionDayDictionary = new ConcurrentDictionary<string, int>();
    /// <summary>
    /// Open sessions, at most one per destination endpoint; closed ones move to _sessionComplete.
    /// </summary>
    private ConcurrentDictionary<SessionKeyItem, SessionItem> _sessions = new ConcurrentDictionary<SessionKeyItem, SessionItem>();
    private bool _disposed = false;

    /// <summary>
    /// A session with no packet for 2.5 s counts as ended.
    /// </summary>
    private TimeSpan _sessionTimeOut { get; set; } = TimeSpan.FromMilliseconds(2500);

    private List<SessionItem> _sessionComplete = new List<SessionItem>();
    private object _lockSessionCompleted = new object();

    /// <summary>
    /// Count of one, so it acts as a mutex that WriteTraficLog can await and the timer can wait on
    /// synchronously.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock = new SemaphoreSlim(1);
    private readonly Queue<PacketQueueItem> _packetQueue = new();
    /// <summary>
    /// Wake-up signal for the consumer loop; producers release only when its count is 0, so it
    /// normally stays at 0 or 1.
    /// </summary>
    private readonly SemaphoreSlim _packetSenderSemaphore = new SemaphoreSlim(0);

    /// <summary>
    /// Released once per drained batch so producers blocked on a full queue recheck its size.
    /// </summary>
    private readonly SemaphoreSlim _packetSentEvent = new SemaphoreSlim(0);
    private const int MAX_QUEUE_SIZE = 100;

    private BRADAZA.Monitor.SysLogHelper.SessionPushLog _sessionPushLog;
    private Action<int> _sessionIncreaseFnc;
    private List<Timer> _appJobs;
    /// <summary>
    /// New connections counted since the last day change or reload of the database base.
    /// </summary>
    private int _lastSessionNumber = 0;

    /// <summary>
    /// Seven-day total loaded from the database; the callback reports this plus _lastSessionNumber.
    /// </summary>
    internal int _sessionCountDatabase = 0;

    /// <summary>
    /// Raised by each Start; a background loop started before it ends.
    /// </summary>
    private int _runId;

    public TrafficMonitor(BRADAZA.Monitor.SysLogHelper.SessionPushLog sessionPushLog)
    {
        _sessionPushLog = sessionPushLog;

        // Seeds today's entry at 0 so same-day increments do not trigger the new-day reload.
        _sessionDayDictionary.TryAdd(DateTime.Now.ToString(AppConsts.DATE_FORMAT), 0);
        _appJobs = new List<Timer>();
    }

    public void SetSessionCountCallback(Action<int> sessionIncreaseFnc)
    {
        _sessionIncreaseFnc = sessionIncreaseFnc;
    }

    public async Task MonitorTrafic(IPPacket ipPacket, TcpPacket tcpPacket, int responseCode, string hostNameOrIP)
    {
        // Backpressure: while more than 100 items are queued the producer wakes the consumer, then
        // waits up to 1 s for a batch signal and checks again. The timeout means it rechecks even
        // when no signal comes.
        while (_packetQueue.Count > MAX_QUEUE_SIZE)
        {
            var toRelease = 1 - _packetSenderSemaphore.CurrentCount;
            if (toRelease > 0)
                _packetSenderSemaphore.Release(toRelease);

            await _packetSentEvent.WaitAsync(1000);
        }

        // The same lock the consumer takes while draining, so enqueueing and draining never
        // overlap.
        lock (_packetQueue)
        {
            var packetQueueItem = new PacketQueueItem
            {
                ResponseCode = responseCode,
                HostNameOrIP = hostNameOrIP,
                SrcAddress = ipPacket.SourceAddress,
                DestAddress = ipPacket.DestinationAddress,
                IsSync = tcpPacket.Synchronize,
                IsACK = tcpPacket.Acknowledgment,
                DestPort = tcpPacket.DestinationPort,
                PackageLenght = ipPacket.TotalPacketLength,
                Finished = tcpPacket.Finished
            };

            _packetQueue.Enqueue(packetQueueItem);

            var toRelease = 1 - _packetSenderSemaphore.CurrentCount;
            if (toRelease > 0)
                _packetSenderSemaphore.Release(toRelease);
        }
    }

    /// <summary>
    /// Only a SYN without ACK, the opening packet of a TCP handshake, bumps the counters. A session
    /// started after a timeout mid-stream is created without counting. Example: a base of 40 and a
    /// third new connection report 43.
    /// </summary>
    private void AddSession(SessionKeyItem key, IPAddress srcIpAddress, IPAddress dstAddress, bool isSync, bool isAck,
        int dstPort, int packetLength, string hostNameOrIP, int responseCode)
    {
        if (isSync && !isAck)
        {
            //Increase by day, first, as a new day resets this run's count
            IncreaseSessionByDay();

            Interlocked.Increment(ref _lastSessionNumber);
            _sessionIncreaseFnc?.Invoke(_lastSessionNumber + _sessionCountDatabase);
        }


        var session = new SessionItem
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

        // The counter below is applied to the local object; when TryAdd succeeds that object is
        // the stored session.
        _sessions.TryAdd(key, session);

        session.TrafficUp += packetLength;
    }

    /// <summary>
    /// Raising _runId makes a loop from an earlier Start leave its while loop on its next check.
    /// </summary>
    public void Start()
    {
        _disposed = false;
        _runId++;
        RegisterJobSaveSession();
    }

    /// <summary>
    /// The order matters: today's count and the seven-day base are loaded from the database
    /// before packet processing starts, so the later increments build on them.
    /// </summary>
    public void RegisterJobSaveSession()
    {
        // Today's stored count becomes the starting value of today's entry through the init call.
        var sessionCurrentDay = SqlProvider.GetScanSessionCurrentDay();
        IncreaseSessionByDay(sessionCurrentDay, true);

        // Not awaited: the loop keeps running in the background after this method returns, having
        // captured the current run id.
        MonitorTraficTask();
        //Timer 1 Job saving session each 10 sec
        var timerSaveSession = new Timer();
        // System.Timers raises Elapsed on thread-pool threads, so the save job can run alongside
        // the consumer loop; that is why both share the locks.
        timerSaveSession.Interval = 10000;
        timerSaveSession.Elapsed += OnSaveSessionLog;
        timerSaveSession.Start();

        _appJobs.Add(timerSaveSession);

        //Timer 2 Upload session info to bradaza (Each 5 minutes)
        var timerPushLog = new Timer();
        timerPushLog.Interval = 300000;
        timerPushLog.Elapsed += async (object source, ElapsedEventArgs e) =>
        {
            await _sessionPushLog.StartUploadSessionToBradazaCloude();
        };

        timerPushLog.Start();
        _appJobs.Add(timerPushLog);
    }

    /// <summary>
    /// Single consumer: under the queue lock it moves every queued item into a reused list, then
    /// processes them outside the lock so producers can keep enqueueing. With nothing queued it
    /// waits on the wake-up semaphore.
    /// </summary>
    private async Task MonitorTraficTask()
    {
        var packets = new List<PacketQueueItem>();
        var runId = _runId;

        try
        {
            // Ends after Stop or once a newer Start has changed _runId.
            while (!_disposed && runId == _runId)
            {
                if (_disposed)
                    return;
                lock (_packetQueue)
                {
                    packets.Clear();
                    while (_packetQueue.Count != 0)
                    {
                        // A null item throws here, which ends the loop through the catch below.
                        var packet = _packetQueue.Peek() ??
                                     throw new Exception("Null packet should not be in the queue.");
                        _packetQueue.Dequeue();

                        packets.Add(packet);
                        if (_disposed)
                            return;
                    }
                }

                if (packets.Count > 0)
                {
                    // The first release runs the loop once more; the second wakes any producer
                    // blocked on backpressure.
                    _packetSenderSemaphore.Release();
                    _packetSentEvent.Release();
                    foreach (var packet in packets)
                    {
                        await WriteTraficLog(packet);
                    }
                }
                else
                    await _packetSenderSemaphore.WaitAsync();
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "[Monitor Traffic]");
        }

        // One extra release on exit, so a loop from a newer run that is waiting on the semaphore
        // wakes and rechecks the queue.
        _packetSenderSemaphore.Release();
    }

    /// <summary>
    /// Three cases: a fresh session gets its access time, FIN time and length updated; an idle one
    /// is closed and a new session starts from this packet; with no session a new one is made.
    /// Example: last packet at t, next at t+3 s, 3 s ≥ 2.5 s, so the old session closes.
    /// </summary>
    private async Task WriteTraficLog(PacketQueueItem packet)
    {
        try
        {
            await _sessionLock.WaitAsync();

            var sessionKeyItem = new SessionKeyItem
            { DestAddress = packet.DestAddress, DestPort = packet.DestPort };

            if (_sessions.TryGetValue(sessionKeyItem, out var session))
            {
                if (FastDateTime.Now - session.AccessTime >= _sessionTimeOut)
                {
                    //Once session timout we start new session
                    lock (_lockSessionCompleted)
                    {
                        _sessionComplete.Add(session);
                        _sessions.TryRemove(sessionKeyItem, out _);
                    }

                    AddSession(sessionKeyItem, packet.SrcAddress, packet.DestAddress, packet.IsSync, packet.IsACK,
                        packet.DestPort, packet.PackageLenght, packet.HostNameOrIP, packet.ResponseCode);
                    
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
                    packet.DestPort, packet.PackageLenght, packet.HostNameOrIP, packet.ResponseCode);
            }
        }
        catch (Exception er)
        {
            _logger.Error(er, "[MonitorTrafic] ERROR");
        }
        finally
        {
            // Released in finally so a failed update does not block the timer's Wait or the next
            // packet.
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Runs every 10 s. It saves today's count, closes sessions idle past the timeout and flushes
    /// completed sessions to file under the same lock the writer uses.
    /// </summary>
    private void OnSaveSessionLog(Object source, ElapsedEventArgs e)
    {
        try
        {
            //Update socket session
            var dayNow = System.DateTime.Now.ToString(AppConsts.DATE_FORMAT);
            // If the date has changed and no new connection has arrived since, today's key is
            // missing and nothing is saved on this tick.
            if (_sessionDayDictionary.TryGetValue(dayNow, out var number))
            {
                SqlProvider.UpdateScanSession(number);
            }

            // A session whose endpoint sees no further packet is closed here, taking the
            // semaphore and then the lock in the same order as WriteTraficLog.
            _sessionLock.Wait();
            try
            {
                lock (_lockSessionCompleted)
                {
                    // ConcurrentDictionary allows removing entries while it is being enumerated.
                    foreach (var item in _sessions.Where(x => FastDateTime.Now - x.Value.AccessTime >= _sessionTimeOut))
                    {
                        _sessionComplete.Add(item.Value);
                        _sessions.TryRemove(item.Key, out _);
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
                    // The write and the Clear happen under one lock, so no session added by
                    // WriteTraficLog falls between them.
                    _sessionPushLog.WritePacketLogToFile(_sessionComplete);
                    _sessionComplete.Clear();
                }
            }
        }
        catch (Exception er)
        {
            _logger.Error(er, "[Bradaza proxy] Collection trafic occur an error");
        }
    }

    /// <summary>
    /// The first call on a new day, and the init call, create that day's entry, reload the
    /// seven-day base and reset the per-run counter. The init call overwrites the count with the
    /// database value instead of incrementing it.
    /// </summary>
    private void IncreaseSessionByDay(int localData = 0, bool isInit = false)
    {
        // Example, new day: the key is missing, so it is added at 0, the base is reloaded, the run
        // counter resets, and the increment makes it 1. Init with a stored 25: the entry is set to
        // 25 whether or not it already existed.
        var dayNow = System.DateTime.Now.ToString(AppConsts.DATE_FORMAT);
        if (_sessionDayDictionary.ContainsKey(dayNow) == false || isInit)
        {
            _sessionDayDictionary.TryAdd(dayNow, localData);
            _sessionCountDatabase = SqlProvider.GetSessionScanLocal7Day();
            _lastSessionNumber = 0;
        }

        if (isInit == false)
        {
            _sessionDayDictionary[dayNow] += 1;
        }
        else
        {
            _sessionDayDictionary[dayNow] = localData;
        }
    }

    public void Stop()
    {
        // The background loop sees this flag only between batches, or on its next wake-up,
        // which the release below brings about.
        _disposed = true;
        // Wakes the loop if it is waiting, so it sees the flag and exits.
        _packetSenderSemaphore.Release();

        if (_appJobs != null && _appJobs.Any())
        {
            foreach (var job in _appJobs)
            {
                job.Dispose();
            }

            // A fresh list lets the next Start register new timers without disposed ones left in
            // it.
            _appJobs = new List<Timer>();
        }
    }
}
