/*
 * Stand-in for the CitadelCore filtering proxy library, written from its callers: the contract of a
 * packet diverter, which sends the machine's traffic into the proxy's listeners. The proxy server
 * creates one through ProxyServer.CreateDiverter and starts and stops it with itself.
 */
using CitadelCore.Net.Proxy;

namespace CitadelCore.Diversion
{
    public interface IDiverter
    {
        void Start(int numThreads);

        void Stop();

        bool IsRunning { get; }

        bool DropExternalProxies { get; set; }

        FirewallCheckCallback ConfirmDenyFirewallAccess { get; set; }
    }
}
