/*
 * Stand-in for the CitadelCore filtering proxy library, written from its callers: the firewall
 * check, by which a diverter asks the host whether an application's traffic is to be filtered.
 * No diversion is rebuilt here, so the proxy itself never asks.
 */
namespace CitadelCore.Net.Proxy
{
    public enum FirewallAction
    {
        FilterApplication
    }

    public class FirewallRequest
    {
    }

    public class FirewallResponse
    {
        private readonly FirewallAction _action;
        private readonly bool? _encryptedHint;

        public FirewallResponse(FirewallAction action, bool? encryptedHint)
        {
            _action = action;
            _encryptedHint = encryptedHint;
        }
    }

    public delegate FirewallResponse FirewallCheckCallback(FirewallRequest request);
}
