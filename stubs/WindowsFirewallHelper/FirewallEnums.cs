// Stand-in for the Windows firewall library, written from the setup program's calls: the profiles,
// actions and directions a rule takes.
using System;

namespace WindowsFirewallHelper
{
    [Flags]
    public enum FirewallProfiles
    {
        Domain = 1,
        Private = 2,
        Public = 4
    }

    public enum FirewallAction
    {
        Block,
        Allow
    }

    public enum FirewallDirection
    {
        Inbound,
        Outbound
    }
}
