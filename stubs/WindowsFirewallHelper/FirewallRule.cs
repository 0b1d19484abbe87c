// Stand-in for the Windows firewall library, written from the setup program's calls: a rule letting one
// application through, as CreateApplicationRule makes it.
namespace WindowsFirewallHelper
{
    public interface IFirewallRule
    {
        string Name { get; }
        FirewallDirection Direction { get; set; }
    }

    public class FirewallRule : IFirewallRule
    {
        public FirewallRule(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public FirewallDirection Direction { get; set; }
    }
}
