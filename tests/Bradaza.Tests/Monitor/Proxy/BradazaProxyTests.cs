using BRADAZA.Core.Dtos.ZstpDtos;
using BRADAZA.Monitor.Database;
using BRADAZA.Monitor.PacketCache;
using BRADAZA.Monitor.Proxy;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static Bradaza.Tests.Monitor.Proxy.ProxyKit;

namespace Bradaza.Tests.Monitor.Proxy
{
    public class BradazaProxyTests
    {
        private static Func<string, byte[]> Reply(string kind, int code) => sessionKey =>
        {
            if (kind == "six")
            {
                return new byte[] { 0, 2, 0, 2, (byte)(code >> 8), (byte)code };
            }
            var target = kind == "long" ? new string('x', 1100) : "policy-message";
            var body = Encrypt($"{{\"id\":\"9\",\"code\":{code},\"RWH\":[],\"CF_block_target\":\"{target}\"}} ", sessionKey);
            if (kind == "tampered")
            {
                body[^23] ^= 0x2A; // the JSON's trailing space, just before the 22-byte integrity packet
            }
            return Frame(body, kind == "badlength" ? 1 : 0);
        };

        /// <summary>
        /// One verdict per connection: permit cached as realtime allow, a block code in the block
        /// cache, any other code allowed for a short while, a token failure not cached; a reply
        /// longer than one read is read whole; a bare 6-byte status, a wrong length field, a reply
        /// altered in transit and an unreachable server are not cached.
        /// </summary>
        [Theory]
        [InlineData("encrypted", 204, 204, 204)]
        [InlineData("encrypted", 451, 451, 451)]
        [InlineData("encrypted", 500, 500, 204)]
        [InlineData("encrypted", 403, 403, 0)]
        [InlineData("long", 204, 204, 204)]
        [InlineData("six", 403, 403, 0)]
        [InlineData("badlength", 204, 400, 0)]
        [InlineData("tampered", 204, 400, 0)]
        [InlineData("none", 0, 400, 0)]
        public async Task ProcessZstpRequest_AsksThePolicyServerAndCachesItsVerdict(string kind, int code, int status, int cached)
        {
            var proxy = NewProxy();
            try
            {
                StartWithoutDriver(proxy);
                using var peer = kind == "none" ? null : new ZstpPeer(Reply(kind, code));

                Assert.Equal(status, await proxy.ProcessZstpRequest(IPAddress.Parse("192.0.2.1"), 443, "www.site.test", "*.site.test"));

                if (peer != null)
                {
                    var request = await peer.Request;
                    Assert.Equal(("www.site.test", 443, Token), ((string)request["host"], (int)request["port"], (string)request["token"]));
                }
                Assert.Equal(cached, proxy.CheckCache("*.site.test"));
            }
            finally
            {
                Halt();
            }
        }

        /// <summary>
        /// A request reaching the block page host for a blocked host gets the page of its code;
        /// the block is counted once (not again within 3 s, not for a host that is not blocked),
        /// and a second blocked host seconds later adds to the same threat bucket.
        /// </summary>
        [Theory]
        [InlineData(301, "known to be malicious", false)]
        [InlineData(451, "security policy", false)]
        [InlineData(412, "content policy", true)]
        public async Task BlockPage_NamesTheBlockedHostAndCountsTheThreat(int code, string page, bool showsServerMessage)
        {
            FreshDb();
            var proxy = NewProxy();
            var events = 0;
            proxy.OnBlockPageEvent += (_, _) => events++;
            try
            {
                StartWithoutDriver(proxy);
                async Task<string> Block(string address, string name)
                {
                    var ip = IPAddress.Parse(address);
                    proxy.DnsLookup[ip] = name;
                    var named = proxy.GetDomainNameLookup(ip, out var wildcard);
                    using (new ZstpPeer(Reply("encrypted", code)))
                    {
                        Assert.Equal(code, await proxy.ProcessZstpRequest(ip, 80, named, wildcard));
                    }
                    return named;
                }
                var host = await Block("192.0.2.2", "www.blocked.test");

                using var http = new HttpClient();
                async Task<string> Get(string name)
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{BlockRequestHost.V4HttpsProxyPort}/");
                    request.Headers.Host = name;
                    return await (await http.SendAsync(request)).Content.ReadAsStringAsync();
                }

                var body = await Get(host);
                Assert.Contains(page, body);
                Assert.Contains(showsServerMessage ? "policy-message" : host, body);
                await Get(host);
                await Get("www.allowed.test");

                Assert.Equal(1, events);
                Assert.Equal(1, SqlProvider.GetThreatLocal(out _).Single().Value);

                await Task.Delay(1100);
                await Get(await Block("192.0.2.3", "www.other.test"));
                Assert.Equal(2, events);
                Assert.Equal(2, SqlProvider.GetThreatLocal(out _).Single().Value);
            }
            finally
            {
                Halt();
            }
        }

        /// <summary>
        /// The capture device resolves what it is handed for the API (to leave that traffic alone):
        /// a host name, not the API base URL.
        /// </summary>
        [Fact]
        public void ApiHostHandedToCapture_ResolvesAsAHostName()
        {
            var apiHost = (string)typeof(BradazaProxy).GetField("_apiHostName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(NewProxy());
            Assert.NotEmpty(Dns.GetHostEntry(apiHost).AddressList);
        }

        /// <summary>
        /// Verdicts written by the cache are read back by the next start (an expired allow is
        /// dropped); RefreshBaList empties memory and database and asks the API again.
        /// </summary>
        [Fact]
        public async Task Verdicts_AreKeptAcrossRestartAndRefreshedFromTheApi()
        {
            FreshDb();
            using var api = new LoopbackApi { Reply = _ => (200, "{\"version\":\"7\",\"sha256\":{\"allow\":{\"domain\":[\"ab12\"]}}}") };
            int Hits() => api.Requests.Count(r => r.Path.Contains("/balist/"));
            var before = new BradazaCacheRequest(null);
            before.AddWhiteListRealtimeCache("*.allowed.test", 600);
            before.AddBlockPageCache("*.blocked.test", new ZstpResponseDto { Code = 451, CFBlockTarget = "t" });
            Assert.True(SqlProvider.InsertWhiteList("*.expired.test", DateTime.Now.AddMinutes(-1)));
            await Until(() => SqlProvider.GetBlockCache().Count == 1 && SqlProvider.GetByPassListRealTime().Result.Count == 1);

            var proxy = NewProxy();
            try
            {
                proxy.StartCapturePacket();
                await Until(() => proxy.CheckCache("*.blocked.test") == 451 && proxy.CheckCache("*.allowed.test") == 204);
                Assert.Equal((0, 2), (proxy.CheckCache("*.expired.test"), Hits()));

                proxy.RefreshBaList();
                await Until(() => Hits() == 4);
                Assert.Equal((0, 0), (proxy.CheckCache("*.blocked.test"), proxy.CheckCache("*.allowed.test")));
                Assert.Empty(SqlProvider.GetBlockCache());
                Assert.Empty(await SqlProvider.GetByPassListRealTime());
            }
            finally
            {
                Halt();
            }
        }
    }
}
