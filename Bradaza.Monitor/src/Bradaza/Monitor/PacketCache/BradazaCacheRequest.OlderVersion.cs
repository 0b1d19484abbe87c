/*
 * Holds the in-memory allow and block caches that packet handling consults, backed by a local
 * database and a remote bypass-list API. GetGlobalList fills the hashed allow list from the API's
 * global and personal lists and, when asked, reloads realtime allow entries and cached block
 * responses from the database. AddWhiteListRealtimeCache and AddBlockPageCache add entries at run
 * time and write new ones to the database on background tasks. CheckZstpCache answers lookups and
 * lets an unexpired realtime allow entry win over a cached block response. Expired allow entries
 * are pruned by a throttled CleanUp that runs after realtime additions, while block entries stay
 * until the maps are cleared.
 */
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.Proxy;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Helpers;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRADAZA.Core.Dtos.ZstpDtos;

namespace BRADAZA.Monitor.PacketCache
{
    internal class BradazaCacheRequest : IDisposable
    {

        /// <summary>
        /// Guards the bulk clears in InitData, ClearAllCache and Dispose and the disposed flag;
        /// single-entry reads and writes rely on the concurrent dictionaries alone.
        /// </summary>
        readonly object _lockObject = new object();
        private bool _disposed = false;
        /// <summary>
        /// Minimum gap between two CleanUp passes; with the default of three minutes, calls that
        /// arrive sooner after the last pass return without scanning.
        /// </summary>
        public TimeSpan TimeToClean { get; set; } = TimeSpan.FromMinutes(3);
        private static Logger _logger { get; } = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// KEY: IPAddress or website domain, VALUE: TimeToLive
        /// </summary>
        private ConcurrentDictionary<string, long> _whiteList = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// KEY: wilcard-domain, VALUE: TimeToLive
        /// </summary>
        private ConcurrentDictionary<string, WhiteListCacheItem> _whiteListRealtime = new ConcurrentDictionary<string, WhiteListCacheItem>();
        /// <summary>
        /// KEY: wildcard domain, VALUE: cached block response
        /// </summary>
        private ConcurrentDictionary<string, ZstpResponseDto> _blockWebsiteCache = new ConcurrentDictionary<string, ZstpResponseDto>();

        readonly IBradazaApiConsumer _mainApi;
        /// <summary>
        /// Starts at construction time, so the first CleanUp pass can run only once TimeToClean has
        /// passed since the object was created.
        /// </summary>
        private DateTime _lastCleanupTime = FastDateTime.Now;

        public BradazaCacheRequest(IBradazaApiConsumer mainApi)
        {
            _mainApi = mainApi;
        }

        /// <summary>
        /// Load list website bypass
        /// </summary>
        /// <returns></returns>
        public async void InitData()
        {
            // Clearing all three maps under the lock before the reload means entries from an
            // earlier load never survive; the reload itself runs outside the lock, and because the
            // method is async void the caller cannot await it.
            lock (_lockObject)
            {
                _whiteList.Clear();
                _whiteListRealtime.Clear();
                _blockWebsiteCache.Clear();
            }
            // Passes the default true, so realtime allow entries and the block cache are also read
            // back from the database.
            await GetGlobalList();
        }


        /// <summary>
        /// Add to white list in realtime (seconds)
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="seconds"></param>
        public void AddWhiteListRealtimeCache(string domain, long seconds, int zstpStatusCode)
        {
            // A new domain gets an entry whose expiry is now plus the given seconds, on the same
            // timestamp scale that lookups compare against, and is written to the database once; a
            // known domain only has a new expiry assigned to the retrieved item, with no database
            // write.
            if (!_whiteListRealtime.TryGetValue(domain, out WhiteListCacheItem itemCache))
            {
                var addItem = new WhiteListCacheItem
                {
                    TimeToLive = Utilities.AddTimeStamp(seconds),
                    ZstpResponseCode = zstpStatusCode,
                };
                _whiteListRealtime.TryAdd(domain, addItem);
                // The insert runs on a background task so the caller does not wait on storage; the
                // in-memory entry is already visible before it completes.
                Task.Run(() =>
                {
                    SqlProvider.InsertWhiteList(new BaItemCache(domain, addItem.TimeToLive, zstpStatusCode), false);
                });
            }
            else
            {
                itemCache.TimeToLive = Utilities.AddTimeStamp(seconds);
            }
            // Every call schedules a cleanup, and CleanUp itself limits the real work to one pass
            // per TimeToClean.
            Task.Run(() =>
            {
                //clean up white lists
                CleanUp();
            });
        }

        /// <summary>
        /// add block by dns cache result
        /// </summary>
        /// <param name="wildcardDomain"></param>
        /// <param name="data"></param>
        public void AddBlockPageCache(string wildcardDomain, ZstpResponseDto data)
        {
            // Empty keys are ignored, and the first response stored for a domain wins: a later
            // call for the same domain changes neither memory nor the database.
            if (string.IsNullOrEmpty(wildcardDomain)) return;
            if (_blockWebsiteCache.ContainsKey(wildcardDomain)) return;
            _blockWebsiteCache.TryAdd(wildcardDomain, data);
            Task.Run(() =>
            {
                SqlProvider.AddBlockWebsiteCache(wildcardDomain, data);
            });
        }

        /// <summary>
        /// Clean up to white lists
        /// </summary>
        private void CleanUp()
        {
            // With TimeToClean at three minutes and the last pass two minutes ago, the method
            // returns here; at three minutes or more it records the new time and scans.
            if (FastDateTime.Now - _lastCleanupTime < TimeToClean) { return; }
            _lastCleanupTime = FastDateTime.Now;

            var currentTimestamp = Utilities.GetCurrentTimeStamp();

            // Entries are removed only when their expiry is strictly earlier than now, which
            // matches lookups that still accept an expiry equal to now.
            var clearWhiteLstApi = _whiteList.Where(x => x.Value < currentTimestamp);
            if (clearWhiteLstApi != null && clearWhiteLstApi.Count() > 0)
            {
                foreach (var item in clearWhiteLstApi)
                {
                    _whiteList.TryRemove(item.Key, out long x);
                }
            }

            // Realtime entries use the same rule; the block cache is never pruned here.
            var clearWhiteLstRealtime = _whiteListRealtime.Where(x => x.Value.TimeToLive < currentTimestamp);
            if (clearWhiteLstRealtime != null && clearWhiteLstRealtime.Count() > 0)
            {
                foreach (var item in clearWhiteLstRealtime)
                {
                    _whiteListRealtime.TryRemove(item.Key, out WhiteListCacheItem x);
                }
            }
        }

        /// <summary>
        /// Check wild card domain in cache
        /// </summary>
        /// <param name="wildCardDomain"></param>
        /// <returns></returns>
        public ZstpResponseDto CheckZstpCache(string wildCardDomain)
        {
            // Without a hit, this fresh result with its default fields is returned, and the same
            // happens if any step throws, because the catch swallows the exception.
            ZstpResponseDto result = new ZstpResponseDto();
            try
            {
                var currentTimestamp = Utilities.GetCurrentTimeStamp();

                // The realtime allow entry is checked first, so it overrides a cached block
                // response for the same domain; the answer is always code 204, not the status code
                // stored with the entry.
                if (CheckWhiteListRealTime(wildCardDomain, currentTimestamp))
                {
                    result.IsCached = true;
                    result.Code = 204;
                    return result;
                }

                if (_blockWebsiteCache.ContainsKey(wildCardDomain))
                {
                    // This returns the stored instance itself, so setting IsCached here also marks
                    // the cached object for every later reader.
                    result = _blockWebsiteCache[wildCardDomain];
                    result.IsCached = true;
                    return result;
                }
            }
            catch
            {
            }
            return result;
        }

        private bool CheckWhiteListAPI(string host, string ipAddress, long currentTimestamp)
        {
            try
            {
                // Keys in the API allow list are the SHA-256 strings delivered by GetGlobalList,
                // so host and IP are hashed before lookup; a match on either one with an unexpired
                // timestamp is enough, and any exception yields false.
                if ((_whiteList.TryGetValue(Utilities.EncryptSHA256(host), out long dValue) && dValue >= currentTimestamp)
                    || (_whiteList.TryGetValue(Utilities.EncryptSHA256(ipAddress), out long ipValue) && ipValue >= currentTimestamp)) { return true; }
            }
            catch
            {
            }
            return false;
        }

        private bool CheckWhiteListRealTime(string wildCardDomain, long currentTimestamp)
        {
            try
            {
                // An entry counts only while its expiry is at or after the given timestamp;
                // expired entries still in the map are treated as absent.
                if ((_whiteListRealtime.TryGetValue(wildCardDomain, out WhiteListCacheItem item) && item.TimeToLive >= currentTimestamp))
                { return true; }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// get block result from dns cache
        /// </summary>
        /// <param name="wildcardDomain"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        public bool GetBlockPageCache(string wildcardDomain, out ZstpResponseDto output)
        {
            // Plain lookup with no expiry check; unlike CheckZstpCache, it leaves IsCached
            // untouched.
            return _blockWebsiteCache.TryGetValue(wildcardDomain, out output);
        }


        public async Task GetGlobalList(bool isGetDatabase = true)
        {
            try
            {
                // The global and personal lists are fetched one after the other; if either call
                // throws, nothing is added and the catch logs a warning.
                var resultGlobal = await _mainApi.GetBypassListDomain(true, UserSessionInfo.Node_UUID);
                var resultPersonal = await _mainApi.GetBypassListDomain(false, UserSessionInfo.Node_UUID);

                // Every API entry gets the same expiry, 2,592,000 seconds (30 days) from now.
                var expiredTime = Utilities.AddTimeStamp(2592000L);

                var global = CollectWhiteList(resultGlobal.Sha256).Where(x => !string.IsNullOrEmpty(x));
                var personal = CollectWhiteList(resultPersonal.Sha256).Where(x => !string.IsNullOrEmpty(x));

                if (global != null && global.Any())
                {
                    foreach (var item in global)
                    {
                        // TryAdd leaves an existing key untouched, so a reload does not extend the
                        // expiry of entries already present, and an entry found in both lists is
                        // stored once.
                        _whiteList.TryAdd(item, expiredTime);
                    }
                }

                if (personal != null && personal.Any())
                {
                    foreach (var item in personal)
                    {
                        _whiteList.TryAdd(item, expiredTime);
                    }
                }

                if (isGetDatabase)
                {
                    //Set realtime
                    var realTimeWhiteList = await SqlProvider.GetAllowBlockListRealTime();
                    // Replaces the whole block-cache map with the database copy instead of merging
                    // into it.
                    _blockWebsiteCache = SqlProvider.GetBlockCache();

                    if (realTimeWhiteList != null && realTimeWhiteList.Count > 0)
                    {
                        foreach (var item in realTimeWhiteList)
                        {
                            // Realtime entries already in memory keep their values; database rows
                            // only fill in domains not yet present.
                            if (!_whiteListRealtime.ContainsKey(item.Value))
                            {
                                _whiteListRealtime.TryAdd(item.Value, new WhiteListCacheItem(item.Timestamp, item.ZstpResponseCode));
                            }
                        }
                    }
                }

                // Save local time
                SqlProvider.SaveConfigByKey("globalUpdateLog", $"{Utilities.GetTimeMiliseconds(DateTime.Now)}:{resultGlobal.Version}");
                // Both records hold the current time in milliseconds and the list version,
                // separated by a colon, and are written only when every step above succeeded.
                SqlProvider.SaveConfigByKey("personUpdateLog", $"{Utilities.GetTimeMiliseconds(DateTime.Now)}:{resultPersonal.Version}");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"[Bradaza proxy] Block/allow: get global ba list fail");
            }
        }

        /// <summary>
        /// Collect allowed entries into a list
        /// </summary>
        /// <param name="input"></param>
        private List<string> CollectWhiteList(BradazaDomainIPRule input)
        {
            List<string> result = new List<string>();
            // A null rule yields an empty list; otherwise domains, domain suffixes and IPs are
            // concatenated in that order with duplicates kept, and the caller filters out empty
            // strings.
            if (input is null) return result;

            if (input.Allow.Domain != null && input.Allow.Domain.Any())
            {
                result.AddRange(input.Allow.Domain);
            }

            if (input.Allow.DomainSuffix != null && input.Allow.DomainSuffix.Any())
            {
                result.AddRange(input.Allow.DomainSuffix);
            }

            if (input.Allow.Ip != null && input.Allow.Ip.Any())
            {
                result.AddRange(input.Allow.Ip);
            }
            return result;
        }



        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // The lock lets only the first call proceed, and later calls return at once; only
            // memory is cleared, while the database is left as it is.
            lock (_lockObject)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _whiteList?.Clear();
            _whiteListRealtime?.Clear();
            _blockWebsiteCache?.Clear();
        }

        public async void ClearAllCache()
        {
            // Memory is cleared under the lock, then the stored bypass list and block cache are
            // deleted, and the reload passes false so it takes only API data and skips the
            // database step.
            lock (_lockObject)
            {
                _whiteList?.Clear();
                _whiteListRealtime?.Clear();
                _blockWebsiteCache?.Clear();
            }
            SqlProvider.DeleteBlockByPassList(true);
            SqlProvider.DeleteBlockCache();

            await GetGlobalList(false);
        }

        private static void DebugLog(string message)
        {
        }
    }
}
