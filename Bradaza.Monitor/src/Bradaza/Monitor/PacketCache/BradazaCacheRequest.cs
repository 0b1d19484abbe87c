/*
 * Keeps three in-memory caches of filtering decisions: allow entries keyed by hash, fetched from
 * the API with a 30-day expiry; time-limited realtime allow entries keyed by wildcard domain; and
 * block results keyed by wildcard domain. New entries are written to SqlProvider on background
 * tasks. GetGlobalList refills memory from the API and, by default, from the database.
 * CheckZstpCache answers lookups, with realtime allowances taking precedence over cached blocks.
 */
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.Proxy;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRADAZA.Monitor.PacketCache
{
    internal class BradazaCacheRequest : IDisposable
    {
        private bool _disposed;
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Keys are SHA-256 values, the form that CheckWhiteListAPI produces with EncryptSHA256 and
        /// that the API's Sha256 lists supply.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _whiteList = [];
        private ConcurrentDictionary<string, DateTime> _whiteListRealtime = [];
        /// <summary>
        /// Value pairs a block status code with its block target.
        /// </summary>
        private ConcurrentDictionary<string, (ushort, string)> _blockWebsiteCache = [];
        private IBradazaApiConsumer _mainApi;
        /// <summary>
        /// Minimum interval between cleanup sweeps of the allow caches.
        /// </summary>
        public TimeSpan TimeToClean { get; set; } = TimeSpan.FromMinutes(3);
        private DateTime _lastCleanupTime = FastDateTime.Now;
        private readonly object _lockObject = new();
        public BradazaCacheRequest(IBradazaApiConsumer mainApi)
        {
            _mainApi = mainApi;
        }
        /// <summary>
        /// async void, so callers cannot await the refill; errors inside GetGlobalList are caught
        /// there.
        /// </summary>
        public async void InitData()
        {
            lock (_lockObject)
            {
                _whiteList.Clear();
                _whiteListRealtime.Clear();
                _blockWebsiteCache.Clear();
            }
            await GetGlobalList();
        }
        public void AddWhiteListRealtimeCache(string domain, uint seconds)
        {
            var expiredOn = FastDateTime.Now.AddSeconds(seconds);
            // AddOrUpdate replaces the expiry rather than extending it. Sixty seconds at 10:00:00
            // gives 10:01:00; then 30 s at 10:00:50 gives 10:01:20, while 10 s at 10:00:50
            // shortens it to 10:01:00.
            _whiteListRealtime.AddOrUpdate(domain, expiredOn, (key, oldValue) => expiredOn);
            _ = Task.Run(() =>
            {
                _ = SqlProvider.InsertWhiteList(domain, expiredOn);
            });
            _ = Task.Run(() =>
            {
                CleanUp();
            });
        }
        public void AddBlockPageCache(string wildcardDomain, Core.Dtos.ZstpDtos.ZstpResponseDto data)
        {
            // The first block result for a domain wins; later ones are ignored until the cache is
            // cleared.
            if (string.IsNullOrEmpty(wildcardDomain) || _blockWebsiteCache.ContainsKey(wildcardDomain))
            {
                return;
            }
            _ = _blockWebsiteCache.TryAdd(wildcardDomain, ((ushort)data.Code, data.CFBlockTarget));
            _ = Task.Run(() =>
            {
                _ = SqlProvider.AddBlockWebsiteCache(wildcardDomain, (ushort)data.Code, data.CFBlockTarget);
            });
        }

        private void CleanUp()
        {
            // Sweeps at most once per TimeToClean: with the default 3 minutes, a call 2 minutes
            // after the last sweep returns at once. The block cache is never swept here.
            if (FastDateTime.Now - _lastCleanupTime < TimeToClean)
            {
                return;
            }
            _lastCleanupTime = FastDateTime.Now;
            foreach (var item in _whiteList.Where(x => x.Value <= FastDateTime.Now))
            {
                _whiteList.TryRemove(item.Key, out _);
            }
            foreach (var item in _whiteListRealtime.Where(x => x.Value <= FastDateTime.Now))
            {
                _whiteListRealtime.TryRemove(item.Key, out _);
            }
        }
        public ushort CheckZstpCache(string wildCardDomain)
        {
            try
            {
                //Realtime whitelist
                if (CheckWhiteListRealTime(wildCardDomain))
                {
                    // 204 signals a realtime allowance, 0 means no cached decision, and anything
                    // else is the stored block code.
                    return (ushort)BradazaCode.ACL_PERMIT;
                }
                if (_blockWebsiteCache.TryGetValue(wildCardDomain, out var blockInfo))
                {
                    return blockInfo.Item1;
                }
            }
            catch { }
            return 0;
        }

        private bool CheckWhiteListAPI(string host, string ipAddress, long currentTimestamp)
        {
            try
            {
                // Either the host hash or the IP hash with an unexpired entry is enough.
                if ((_whiteList.TryGetValue(Core.Helpers.Utilities.EncryptSHA256(host), out var hostExpiredAt) && hostExpiredAt >= FastDateTime.Now)
                    || (_whiteList.TryGetValue(Core.Helpers.Utilities.EncryptSHA256(ipAddress), out var ipExpiredAt) && ipExpiredAt >= FastDateTime.Now))
                {
                    return true;
                }
                return false;
            }
            catch { }
            return false;
        }

        private bool CheckWhiteListRealTime(string wildCardDomain)
        {
            if (_whiteListRealtime.TryGetValue(wildCardDomain, out var value))
            {
                if (FastDateTime.Now <= value)
                {
                    return true;
                }
                // An expired entry is removed when it is read.
                _ = _whiteListRealtime.TryRemove(wildCardDomain, out _);
            }
            return false;
        }
        public bool GetBlockPageCache(string wildcardDomain, out (ushort Code, string BlockMessage) blockInfo)
        {
            return _blockWebsiteCache.TryGetValue(wildcardDomain, out blockInfo);
        }
        public async void ClearAllCache()
        {
            lock (_lockObject)
            {
                _whiteList.Clear();
                _whiteListRealtime.Clear();
                _blockWebsiteCache.Clear();
            }
            _ = SqlProvider.DeleteByPassList(true);
            _ = SqlProvider.DeleteBlockCache();
            // false, so the stores just asked to delete are not read back.
            await GetGlobalList(false);
        }
        public async Task GetGlobalList(bool isGetDatabase = true)
        {
            try
            {
                // true fetches the global list and false the personal one, both for the current
                // node.
                var resultGlobal = await this._mainApi.GetBypassListDomain(true, Core.Dtos.Authent.UserSessionInfo.Node_UUID);
                var resultPersonal = await this._mainApi.GetBypassListDomain(false, Core.Dtos.Authent.UserSessionInfo.Node_UUID);
                var expireon = FastDateTime.Now.AddDays(30);
                var globalWhiteList = CollectWhiteList(resultGlobal.Sha256).Where(x => !string.IsNullOrEmpty(x));
                var personalWhiteList = CollectWhiteList(resultPersonal.Sha256).Where(x => !string.IsNullOrEmpty(x));
                if (globalWhiteList != null && globalWhiteList.Any())
                {
                    foreach (var item in globalWhiteList)
                    {
                        // TryAdd keeps an existing entry with its original expiry.
                        _whiteList.TryAdd(item, expireon);
                    }
                }
                if (personalWhiteList != null && personalWhiteList.Any())
                {
                    foreach (var item in personalWhiteList)
                    {
                        _whiteList.TryAdd(item, expireon);
                    }
                }
                if (isGetDatabase)
                {
                    var whiteListItems = await SqlProvider.GetByPassListRealTime();
                    // The block cache is replaced wholesale by the database copy.
                    _blockWebsiteCache = SqlProvider.GetBlockCache();
                    if (whiteListItems != null && whiteListItems.Count > 0)
                    {
                        foreach (var item in whiteListItems)
                        {
                            // Entries already in memory keep their own expiry.
                            if (!_whiteListRealtime.ContainsKey(item.Domain))
                            {
                                _ = _whiteListRealtime.TryAdd(item.Domain, item.ExpiredAt);
                            }
                        }
                    }
                }
                // Stored as "millisecond timestamp:version".
                _ = SqlProvider.SaveConfigByKey("globalUpdateLog", string.Format("{0}:{1}", Core.Helpers.Utilities.GetTimeMiliseconds(DateTime.Now), resultGlobal.Version));
                _ = SqlProvider.SaveConfigByKey("personUpdateLog", string.Format("{0}:{1}", Core.Helpers.Utilities.GetTimeMiliseconds(DateTime.Now), resultPersonal.Version));
            }
            catch (Exception ex)
            {
                // Entries added before the failure stay in memory.
                _logger.Warn(ex, $"[Bradaza proxy] Block/allow: get global ba list fail");
            }
        }
        private List<string> CollectWhiteList(BradazaDomainIPRule input)
        {
            var result = new List<string>();
            // A null rule gives an empty list; null allow sections are skipped, and domains,
            // suffixes and IPs merge into one list.
            if (input == null)
            {
                return result;
            }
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

        public void Dispose()
        {
            // The lock guards only the flag, so a second Dispose returns at once.
            lock (_lockObject)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
            }
            _whiteList.Clear();
            _whiteListRealtime.Clear();
            _blockWebsiteCache.Clear();
        }
    }
}
