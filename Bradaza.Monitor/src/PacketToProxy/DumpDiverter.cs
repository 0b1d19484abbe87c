/*
 * Implements the diverter contract with Start and Stop doing nothing; IsRunning is never assigned,
 * so it always reads false.
 */
using CitadelCore.Diversion;
using CitadelCore.Net.Proxy;

namespace PacketToProxy
{
    internal class DumpDiverter:IDiverter
    {
        public void Start(int numThreads)
        {

        }

        public void Stop()
        {

        }

        public bool IsRunning { get; }

        public bool DropExternalProxies { get; set; }
        public FirewallCheckCallback ConfirmDenyFirewallAccess { get; set; }
    }
}
