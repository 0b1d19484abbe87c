/*
 * Hosts the proxy server but gives it a diverter that diverts no packets, passing on only the
 * configuration's setting for blocking external proxies.
 */
#region

using System.Net;
using CitadelCore.Net.Proxy;

#endregion

namespace PacketToProxy;

internal class BlockPageHost:ProxyServer
{
    private readonly ProxyServerConfiguration _sourceCfg;
    public BlockPageHost(ProxyServerConfiguration configuration) : base(configuration)
    {
        _sourceCfg = configuration;
    }

    protected override CitadelCore.Diversion.IDiverter CreateDiverter(IPEndPoint ipv4HttpEp
        , IPEndPoint ipv4HttpsEp
        , IPEndPoint ipv6HttpEp
        , IPEndPoint ipv6HttpsEp)
    {
        // A null configuration leaves external proxies dropped.
        return new DumpDiverter
        {
            DropExternalProxies = _sourceCfg?.BlockExternalProxies ?? true
        };
    }
}
