// Stand-in for the Windows firewall library, written from the setup program's calls: the firewall is a
// host service, kept here as an in-memory rule list for this process.
using System.Collections.Generic;

namespace WindowsFirewallHelper
{
    public class FirewallManager
    {
        public static FirewallManager Instance { get; } = new FirewallManager();

        public ICollection<IFirewallRule> Rules { get; } = new List<IFirewallRule>();

        public IFirewallRule CreateApplicationRule(FirewallProfiles profiles, string name, FirewallAction action, string filename)
        {
            return new FirewallRule(name);
        }
    }
}
